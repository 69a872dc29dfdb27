/*
 * Starts a connector that reads a base64 JSON access key from beside the executable and takes its
 * API address and uploader key from it. Its ID comes from that key when the key carries one, or
 * else from a hash of the machine's SID. With these it fetches its providers and their users from
 * the web API, starts one Server per provider with that provider's users, and then waits without
 * end. Every HTTP call builds its own HttpClient and attaches a client certificate when the JSON
 * settings file enables one; Info.Cert decodes that certificate file and its password. Info.Cert
 * also holds the matching encoders, which add a marker, hex-encode, and for certificates insert
 * one byte at a position taken from the clock. ComputerSid wraps the Win32 calls that look up the
 * local computer account's SID.
 */
using System;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;

namespace ConnectorNetwork
{
    public class ConnectorNetwork
    {
        /// <summary>
        /// Order matters here: the access key must parse before any request, providers must load
        /// before users, since users are fetched per provider, and servers start only after both
        /// lists are known.
        /// </summary>
        static async Task Main(string[] args)
        {
            // The access key file sits beside the exe.
            var exePath = AppDomain.CurrentDomain.BaseDirectory;
            var accKeyPath = Path.Combine(exePath, "AccessKey");
            string b64str = "";

            if (File.Exists(accKeyPath))
            {
                using (var sr = new StreamReader(accKeyPath))
                {
                    b64str = sr.ReadToEnd();
                }
            }
            else
            {
                Console.WriteLine("AccessKey file not found: " + accKeyPath);
                return;
            }
            // A file shorter than 32 characters cannot hold the prefix that is skipped below, so
            // the program stops instead of letting Substring throw.
            if (b64str.Length < 32)
            {
                Console.WriteLine("AccessKey file is too short: " + accKeyPath);
                return;
            }

            // Only the text after the first 32 characters is read as base64; the prefix is dropped
            // unread.
            b64str = b64str.Substring(32);

            // Certificate settings load before any request because every call below takes them;
            // without the settings file this is a default Cert with isClientCert false, so no
            // client certificate is sent.
            Info.Cert cert = getCertSettings();
            
            var byteArray = Convert.FromBase64String(b64str);
            string jsonStr = System.Text.Encoding.UTF8.GetString(byteArray);
            var connector = new ConnectorNetwork();
            var conInfo = connector.GetConnectorInfo(jsonStr);
            string url = conInfo.URL;
            // The SID-derived ID is the fallback; a non-empty ConnectorID in the access key
            // replaces it.
            var id = connector.GetconnectorID();
            if (!string.IsNullOrEmpty(conInfo.ConnectorID))
                id = conInfo.ConnectorID;

            List<Info.ProvidersInfo> pros = await connector.GetProvidersInfo(url, id, conInfo.UploaderKey, cert);
            // GetProvidersInfo returns null on any failure: a network error, a body that is not a
            // provider list, and so on. No server can be configured without providers, so the
            // program exits.
            if (pros == null)
            {
                Console.WriteLine("Unable to get ConnectorID.");
                return;
            }
            Console.WriteLine("Heartbeat: " + await connector.GetHeartbeat(url, id, conInfo.UploaderKey, cert));

            // A null result here means some user request failed; the loop below then treats it as
            // no users at all rather than stopping.
            List<Info.UsersInfo> users = await connector.GetUsersInfo(url, pros, id, conInfo.UploaderKey, cert);

            // One DICOM server per provider, admitting that provider's users.
            foreach (var pro in pros)
            {
                // Users are matched to a provider by their Provider field against the provider's
                // No, so each server admits only its own users.
                var proUsers = (users ?? new List<Info.UsersInfo>()).Where(u => u.Provider == pro.No).ToArray();
                Console.WriteLine("Provider " + pro.No + ": " + pro.Name + " AE " + pro.AETitle + " port " + pro.Port);
                foreach (var u in proUsers)
                    Console.WriteLine("  User " + u.No + ": " + u.Name + " AE " + u.AETitle + " " + u.IPAddress + ":" + u.Port);

                // CreateDirectory does nothing when the folder already exists, so repeating it for
                // each provider is harmless.
                Directory.CreateDirectory(Path.Combine(exePath, "Save"));
                var server = new Server
                {
                    Port = pro.Port,
                    AETitle = pro.AETitle,
                    IsAnonymous = pro.IsAnonymous,
                    AllowAnonymousUsers = pro.AllowAnonymousUsers,
                    Users = proUsers.Select(u => new User { AETitle = u.AETitle, IPAddress = u.IPAddress, Port = u.Port }).ToArray(),
                    providerNo = pro.No,
                    id = id,
                    key = conInfo.UploaderKey,
                    url = url,
                    ImplementationClassUID = new CALVATIA.DICOM3.UID("1.2.392.200224.1.2000"),
                    ImplementationVersionName = "1.0",
                    TempFolder = Path.Combine(exePath, "Temp"),
                    SaveFolder = Path.Combine(exePath, "Save"),
                    LogPath = Path.Combine(exePath, "Logs")
                };
                server.Start();
            }
            // An infinite delay keeps Main, and with it the process, from ending after the servers
            // are started.
            await Task.Delay(System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Any JSON that does not parse as ConnectorInfo yields null instead of an exception.
        /// </summary>
        public Info.ConnectorInfo GetConnectorInfo(string jsonStr)
        {
            try
            {
                var rtnInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<Info.ConnectorInfo>(jsonStr);
                return rtnInfo;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Builds the query from the base URL, which must end with a slash because the path is
        /// appended directly. GetRequest returns the body whatever the status, so an error page
        /// that is not JSON fails deserialization and ends up as null.
        /// </summary>
        public async Task<List<Info.ProvidersInfo>> GetProvidersInfo(string url,string id, string key, Info.Cert cert)
        {
            try
            {
                string jsonStr = await GetRequest(url + "api/uploader/allproviders?id=" + id + "&uploaderkey=" + key, cert);
                var rtnInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Info.ProvidersInfo>>(jsonStr);
                return rtnInfo;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Same request as GetProvidersInfo, but it blocks on the task's Result and returns the raw
        /// body text instead of a parsed list; any failure gives null.
        /// </summary>
        public string GetProvidersInfo2(string url, string id, string key, Info.Cert cert)
        {
            try
            {
                var task = GetRequest(url + "api/uploader/allproviders?id=" + id + "&uploaderkey=" + key, cert);
                return task.Result;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Requests run one provider at a time and their lists are concatenated. A failure for any
        /// single provider, including a body of JSON null that makes AddRange throw, discards
        /// everything and returns null.
        /// </summary>
        public async Task<List<Info.UsersInfo>> GetUsersInfo(string url, List<Info.ProvidersInfo> pinfo, string id, string key, Info.Cert cert)
        {
            try
            {
                var userInfo = new List<Info.UsersInfo>();

                foreach (var pro in pinfo)
                {
                    string jsonStr = await GetRequest(url + "api/uploader/allusers?provider=" + pro.No.ToString() + "&id=" + id + "&uploaderkey=" + key, cert);
                    var rtnInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Info.UsersInfo>>(jsonStr);
                    userInfo.AddRange(rtnInfo);
                }
                return userInfo;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Sends id and key as query parameters on a GET. A 200 response yields "200 " followed by
        /// the body; any other status yields the code, a failure text and the request description.
        /// </summary>
        public async Task<string> GetHeartbeat(string url, string id, string key, Info.Cert cert)
        {
            Dictionary<string, string> dValue = new Dictionary<string, string>() { { "id", id }, { "uploaderkey", key } };
            X509Certificate2 cert2 = null;
            if (cert.isClientCert)
            {
                // The certificate file and password are decoded on each call through readFL and
                // readPS, and the private key is placed in the machine key set.
                cert2 = new X509Certificate2(Info.Cert.readFL(cert.path), Info.Cert.readPS(cert.certps), X509KeyStorageFlags.MachineKeySet);
            }
            using (var handler = new WebRequestHandler())
            using (var client = new HttpClient(handler))
            {
                if (cert2 != null)
                {
                    handler.ClientCertificates.Add(cert2);
                }
                if (handler.SupportsAutomaticDecompression)
                {
                    handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }

                client.DefaultRequestHeaders.Add("User-Agent", UserAgent);

                var request = new FormUrlEncodedContent(dValue);
                var response = await client.GetAsync(url + "api/uploader/heartbeat?id=" + id + "&uploaderkey=" + key).ConfigureAwait(false);
                string rtn = "";

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string status = ((int)response.StatusCode).ToString();
                    string resstr = await response.Content.ReadAsStringAsync();
                    rtn = status + " " + resstr;
                }
                else
                {
                    rtn = ((int)response.StatusCode).ToString() + " Heartbeat failed." + response.RequestMessage?.ToString();
                }
                return rtn;
            }
        }

        /// <summary>
        /// Produces an 8-character lowercase hex ID: the SID string's ASCII bytes are hashed with
        /// SHA-512, giving 128 hex characters once dashes are removed, and the characters at
        /// indices 17 through 24 are kept.
        /// </summary>
        public string GetconnectorID()
        {
            string rtnstr = "";
            try
            {
                var lst = new List<byte>();
                var sid = ComputerSid.GetComputerSid();
                var sidbyte = System.Text.Encoding.ASCII.GetBytes(sid);
                if (sidbyte != null)
                {
                    lst.AddRange(sidbyte);
                }

                if (lst.Count > 0)
                {
                    using (var sha = new System.Security.Cryptography.SHA512CryptoServiceProvider())
                    {
                        rtnstr = BitConverter.ToString(sha.ComputeHash(lst.ToArray())).ToLower().Replace("-", "").Substring(17, 8);
                    }
                }

                // An empty SID gives "Unknown" even though a hash was already computed; a lookup
                // that throws gives the same value through the catch below.
                if (string.IsNullOrEmpty(sid))
                {
                    rtnstr = "Unknown";
                }

            }
            catch
            {
                rtnstr = "Unknown";
            }

            return rtnstr;
        }

        /// <summary>
        /// Shared GET used by the provider and user lookups.
        /// HttpCompletionOption.ResponseHeadersRead returns as soon as headers arrive, and the body
        /// is then read in full. The status code is not checked, so callers see error bodies as
        /// ordinary text.
        /// </summary>
        public async Task<string> GetRequest(string uri, Info.Cert cert)
        {
            X509Certificate2 cert2 = null;
            if (cert.isClientCert)
            {
                cert2 = new X509Certificate2(Info.Cert.readFL(cert.path), Info.Cert.readPS(cert.certps), X509KeyStorageFlags.MachineKeySet);
            }
            using (var handler = new WebRequestHandler())
            using (var client = new HttpClient(handler))
            {
                if (cert2 != null)
                {
                    handler.ClientCertificates.Add(cert2);
                }
                if (handler.SupportsAutomaticDecompression)
                {
                    handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }

                client.DefaultRequestHeaders.Add("User-Agent", UserAgent);
                return await (await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)).Content.ReadAsStringAsync();
            }
        }
        /// <summary>
        /// Registers a provider by POSTing its fields as form data together with id and key. Each
        /// status code the switch handles is turned into a text that starts with the numeric code,
        /// and 200 also carries the response body.
        /// </summary>
        public async Task<string> ProviderAddPostRequest(string uri, Info.ProvidersInfo pros, string id, string key, Info.Cert cert)
        {
            Dictionary<string, string> dValue = new Dictionary<string, string>() { { "id", id },{ "uploaderkey",key },
                { "name", pros.Name }, { "aetitle", pros.AETitle }, { "port", pros.Port.ToString() },
                { "isanonymous", pros.IsAnonymous.ToString() }, { "allowanonymoususers", pros.AllowAnonymousUsers.ToString() } };

            X509Certificate2 cert2 = null;
            if (cert.isClientCert)
            {
                cert2 = new X509Certificate2(Info.Cert.readFL(cert.path), Info.Cert.readPS(cert.certps), X509KeyStorageFlags.MachineKeySet);
            }
            using (var handler = new WebRequestHandler())
            using (var client = new HttpClient(handler))
            {
                if (cert2 != null)
                {
                    handler.ClientCertificates.Add(cert2);
                }
                if (handler.SupportsAutomaticDecompression)
                {
                    handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }

                client.DefaultRequestHeaders.Add("User-Agent", UserAgent);

                var request = new FormUrlEncodedContent(dValue);

                var response = await client.PostAsync(uri, request).ConfigureAwait(false);
                string rtn = "";

                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        string status = ((int)response.StatusCode).ToString();
                        string resstr = await response.Content.ReadAsStringAsync();
                        rtn = status + " " + resstr;
                        break;
                    case HttpStatusCode.Forbidden:
                        rtn = ((int)response.StatusCode).ToString() + " .";
                        break;
                    case HttpStatusCode.BadRequest:
                        // For this endpoint a 400 response is reported as the provider already
                        // existing.
                        rtn = ((int)response.StatusCode).ToString() + " Already exists.";
                        break;
                    case HttpStatusCode.Unauthorized:
                        rtn = ((int)response.StatusCode).ToString() + " ID or key is wrong.";
                        break;
                    case HttpStatusCode.InternalServerError:
                        rtn = ((int)response.StatusCode).ToString() + " Cloud internal error.";
                        break;
                    default:
                        rtn = ((int)response.StatusCode).ToString() + " Unknown error." + response.RequestMessage?.ToString();
                        break;
                }
                return rtn;
            }
        }

        /// <summary>
        /// Registers a user for a provider by POSTing its fields as form data; the results are
        /// built the same way as in ProviderAddPostRequest, with messages for this endpoint.
        /// </summary>
        public async Task<string> UserAddPostRequest(string uri, Info.UsersInfo user, string id, string key, Info.Cert cert)
        {
            Dictionary<string, string> dValue = new Dictionary<string, string>() { { "provider", user.Provider.ToString() },{ "Port", user.Port.ToString() },
                { "name", user.Name }, { "ipaddress", user.IPAddress }, { "aetitle", user.AETitle } , { "id", id }, { "uploaderkey", key }};

            X509Certificate2 cert2 = null;
            if (cert.isClientCert)
            {
                cert2 = new X509Certificate2(Info.Cert.readFL(cert.path), Info.Cert.readPS(cert.certps), X509KeyStorageFlags.MachineKeySet);
            }
            using (var handler = new WebRequestHandler())
            using (var client = new HttpClient(handler))
            {
                if (cert2 != null)
                {
                    handler.ClientCertificates.Add(cert2);
                }
                if (handler.SupportsAutomaticDecompression)
                {
                    handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }

                client.DefaultRequestHeaders.Add("User-Agent", UserAgent);

                var request = new FormUrlEncodedContent(dValue);

                var response = await client.PostAsync(uri, request).ConfigureAwait(false);

                string rtn = "";

                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        string status = ((int)response.StatusCode).ToString();
                        string resstr = await response.Content.ReadAsStringAsync();
                        rtn = status + " " + resstr;
                        break;
                    case HttpStatusCode.Forbidden:
                        // The 403 message has the configured certificate path appended to it.
                        rtn = ((int)response.StatusCode).ToString() + " DICOM Connection limit." + cert.path;
                        break;
                    case HttpStatusCode.BadRequest:
                        rtn = ((int)response.StatusCode).ToString() + " Information input error.";
                        break;
                    case HttpStatusCode.Unauthorized:
                        rtn = ((int)response.StatusCode).ToString() + " ID or key is wrong.";
                        break;
                    case HttpStatusCode.InternalServerError:
                        rtn = ((int)response.StatusCode).ToString() + " Cloud internal error.";
                        break;
                    default:
                        rtn = ((int)response.StatusCode).ToString() + " Unknown error." + response.RequestMessage?.ToString();
                        break;
                }

                return rtn;
            }
        }

        /// <summary>
        /// Reads the JSON settings file beside the assembly into a Cert; the Cert's properties
        /// match the JSON keys path, certps, isClientCert and url.
        /// </summary>
        private static Info.Cert getCertSettings()
        {
            //Check if file exists
            Info.Cert rtn = new Info.Cert();
            if (File.Exists(SettingsPath))
            {
                //Read file
                string json = File.ReadAllText(SettingsPath);

                rtn = JsonConvert.DeserializeObject<Info.Cert>(json);
            }
            return rtn;
        }

        /// <summary>
        /// Uses the directory of the executing assembly's location, which Main does not use; Main
        /// resolves its files from the AppDomain base directory.
        /// </summary>
        private static string SettingsPath
        {
            get
            {
                var a = Assembly.GetExecutingAssembly();

                return Path.Combine(Path.GetDirectoryName(a.Location),
                    "sdc-settings.json");
            }
        }

        /// <summary>
        /// Reads the whole file into a buffer sized from its length with one Read call.
        /// </summary>
        private byte[] ReadFileAsBytes(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[(int)fs.Length];
                fs.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }
        /// <summary>
        /// Sends a named JSON value with a PUT as form data, under its own user-agent string
        /// instead of the shared one.
        /// </summary>
        public async Task<string> MonitorAddPutRequest(string uri, string json, string id, string name, Info.Cert cert)
        {
            Dictionary<string, string> dValue = new Dictionary<string, string>() { { "id", id },{ "value",json }, { "name", name } };

            X509Certificate2 cert2 = null;
            if (cert.isClientCert)
            {
                cert2 = new X509Certificate2(Info.Cert.readFL(cert.path), Info.Cert.readPS(cert.certps), X509KeyStorageFlags.MachineKeySet);
            }

            using (var handler = new WebRequestHandler())
            using (var client = new HttpClient(handler))
            {
                //TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                if (cert2 != null)
                {
                    handler.ClientCertificates.Add(cert2);
                }
                if (handler.SupportsAutomaticDecompression)
                {
                    handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }

                client.DefaultRequestHeaders.Add("User-Agent", "MW/1.0");

                var request = new FormUrlEncodedContent(dValue);

                var response = await client.PutAsync(uri, request).ConfigureAwait(false);

                string rtn = "";

                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        string status = ((int)response.StatusCode).ToString();
                        string resstr = await response.Content.ReadAsStringAsync();
                        rtn = status + " " + resstr;
                        break;
                    case HttpStatusCode.Unauthorized:
                        // On this endpoint a 401 response is reported as a wrong ID only, since no
                        // uploader key is sent.
                        rtn = ((int)response.StatusCode).ToString() + " ID is wrong.";
                        break;
                    case HttpStatusCode.InternalServerError:
                        rtn = ((int)response.StatusCode).ToString() + " Cloud internal error.";
                        break;
                    default:
                        rtn = ((int)response.StatusCode).ToString() + " Unknown error." + response.RequestMessage?.ToString();
                        break;
                }

                return rtn;
            }
        }

        /// <summary>
        /// Shared user-agent header for every request except MonitorAddPutRequest.
        /// </summary>
        private string UserAgent = "SDC/1.0";
    }


    public class Info
    {
        /// <summary>
        /// Shape of the JSON held in the access key; URL is the API base onto which request paths
        /// are appended.
        /// </summary>
        public class ConnectorInfo
        {
            public string UpdatedAt { get; set; }
            public string UploaderKey { get; set; }
            public string URL { get; set; }
            public string Name { get; set; }
            public string Ver { get; set; }
            public string ConnectorID { get; set; }
        }

        /// <summary>
        /// No identifies the provider in user queries and is matched against UsersInfo.Provider;
        /// Port and AETitle configure that provider's server.
        /// </summary>
        public class ProvidersInfo
        {
            public bool AllowAnonymousUsers { get; set; }
            public bool IsAnonymous { get; set; }
            public int Port { get; set; }
            public int No { get; set; }
            public string Connector { get; set; }
            public string AETitle { get; set; }
            public string Name { get; set; }
        }

        public class UsersInfo
        {
            public int Port { get; set; }
            public int Provider { get; set; }
            public int No { get; set; }
            public string AETitle { get; set; }
            public string IPAddress { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Settings for the optional client certificate: path names the certificate file, which
        /// readFL decodes, and certps holds its password, which readPS decodes.
        /// </summary>
        public class Cert
        {
            public string path { get; set; }
            public string certps { get; set; }
            public bool isClientCert { get; set; }
            public string url { get; set; }

            /// <summary>
            /// Reverses saveFL. The file is read as text and hex-decoded; if that fails or the
            /// decoded bytes do not contain the marker text, the raw file bytes are returned
            /// unchanged. Otherwise the hex form of the marker is removed and the next 6 hex
            /// characters, three ASCII digits, give a number n. The inserted byte is then cut at
            /// hex offset (n % 12) * 2 and the rest is decoded. Example: n = 437 gives offset 10,
            /// so hex characters 10 and 11 (byte 5) are dropped.
            /// </summary>
            public static byte[] readFL(string fielpath)
            {
                using (StreamReader sr = new StreamReader(fielpath))
                {
                    string b64str = sr.ReadToEnd();

                    var salt = "calvaTia";
                    var useSalt = true;
                    try
                    {
                        // Convert.ToByte throws FormatException on a non-hex character, which
                        // lands in the catch and also selects the raw-bytes path.
                        if (System.Text.Encoding.UTF8.GetString(StringToBytes(b64str)).Contains(salt) == false)
                            useSalt = true;
                        else
                            useSalt = false;
                    }
                    catch
                    {
                        useSalt = true;
                    }

                    if (useSalt) 
                    {
                        using (FileStream fs = new FileStream(fielpath, FileMode.Open, FileAccess.Read))
                        {
                            byte[] buffer = new byte[(int)fs.Length];
                            fs.Read(buffer, 0, buffer.Length);
                            return buffer;
                        }
                    }

                    byte[] saltByte = System.Text.Encoding.UTF8.GetBytes(salt);

                    // Every occurrence of the marker's hex form is removed, not only the prefix.
                    b64str = b64str.Replace(BytesToString(saltByte), "");
                    
                    string rstr = "";
                    // Fewer than 6 characters means the three-digit number is missing, and the
                    // method returns the bytes of an error text instead of throwing.
                    if(b64str.Length < 6)
                    {
                        rstr = "Error : Failed to TryParse";
                        return System.Text.Encoding.UTF8.GetBytes(rstr);
                    }
                    salt = System.Text.Encoding.UTF8.GetString(StringToBytes(b64str.Substring(0, 6)));
                    int rstN = -1;
                    if (int.TryParse(salt, out rstN) == false)
                    {
                        rstr = "Error : File length short";
                        return System.Text.Encoding.UTF8.GetBytes(rstr);
                    }
                    b64str = b64str.Substring(6, b64str.Length - 6);
                    int sp = (rstN % 12) * 2;
                    if (sp > b64str.Length)
                        sp = b64str.Length;

                    
                    b64str = b64str.Remove(sp, 2);
                    return StringToBytes(b64str);
                }
            }

            /// <summary>
            /// Encodes a certificate file. The output is the marker bytes, then the current
            /// millisecond as three ASCII digits ("000" to "999"), then the file with one byte from
            /// the table inserted. The result is written as uppercase hex. Example: millisecond 437
            /// puts table entry 437 % 26 = 21 after the first 437 % 12 = 5 bytes of the file.
            /// readFL undoes this.
            /// </summary>
            public static string saveFL(string srcpath, string savepath)
            {
                using (FileStream fs = new FileStream(srcpath, FileMode.Open))
                {
                    byte[] appendbytes = { 0x41, 0x42, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x6A, 0x6B, 0x6C, 0x6D, 0x6E, 0x6F, 0x70, 0x71, 0x72, 0x53, 0x54, 0x55, 0x76, 0x77, 0x78, 0x79, 0x7A };

                    byte[] resultbyte;

                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);
                    fs.Close();


                    var salt = "calvaTia";
                    var saltbyte = System.Text.Encoding.UTF8.GetBytes(salt);

                    int rstN = 0;
                    // The "fff" format always gives exactly three digits, which matches the 6 hex
                    // characters readFL reads back.
                    salt = DateTime.Now.ToString("fff");
                    if (int.TryParse(salt, out rstN) == false)
                    {
                        return "Error : Failed to TryParse";
                    }
                    var saltbyte2 = System.Text.Encoding.UTF8.GetBytes(salt);

                    int sp = rstN % 12;

                    var firbytes = buffer.Skip(0).Take(sp).ToArray();
                    var lstbytes = buffer.Skip(sp).Take(buffer.Length).ToArray();

                    var appendByte = new byte[] { appendbytes[rstN % 26] };


                    resultbyte = saltbyte.Concat(saltbyte2).ToArray().Concat(firbytes.Concat(appendByte).ToArray()).ToArray().Concat(lstbytes).ToArray();

                    using (StreamWriter swTest = new StreamWriter(savepath, false))
                    {
                        swTest.Write(BytesToString(resultbyte));
                        swTest.Close();
                    }
                    return "Sucsess";
                }
            }


            /// <summary>
            /// Hex-decodes the stored password and removes the marker text when it is present.
            /// Input that is not hex, or whose decoded text lacks the marker, is returned as given,
            /// so a plain password also works.
            /// </summary>
            public static string readPS(string stPs)
            {
                try
                {
                    byte[] ba = StringToBytes(stPs);
                    string baStr = System.Text.Encoding.UTF8.GetString(ba);

                    var salt = "calvaTia";
                    if (baStr.Contains(salt) == false)
                        return stPs;

                    baStr = baStr.Replace(salt, "");
                    return baStr;
                }
                catch
                {
                    return stPs;
                }
            }

            /// <summary>
            /// Encodes a password as the marker's UTF-8 bytes followed by the password's UTF-8
            /// bytes, written as uppercase hex; readPS reverses it.
            /// </summary>
            public static string savePS(string stPs)
            {
                try
                {
                    var salt = "calvaTia";
                    var saltbyte = System.Text.Encoding.UTF8.GetBytes(salt);
                    var psbyte = System.Text.Encoding.UTF8.GetBytes(stPs);
                    var resultbyte = saltbyte.Concat(psbyte).ToArray();
                    return BytesToString(resultbyte);
                }
                catch
                {
                    return stPs;
                }
            }

            /// <summary>
            /// Decodes pairs of hex digits in either case; with an odd length the last character is
            /// ignored, and a non-hex pair throws FormatException.
            /// </summary>
            public static byte[] StringToBytes(string str)
            {
                List<byte> lst = new List<byte>();
                for (int i = 0; i < str.Length / 2; i++)
                {
                    lst.Add(Convert.ToByte(str.Substring(i * 2, 2), 16));
                }
                return lst.ToArray();
            }

            /// <summary>
            /// Gives uppercase hex with two characters per byte, so the output length is twice the
            /// byte count.
            /// </summary>
            public static string BytesToString(byte[] bs)
            {
                return BitConverter.ToString(bs).Replace("-", string.Empty);
            }
        }

    }

    /// <summary>
    /// P/Invoke wrapper that finds the SID of the local computer account; GetconnectorID hashes its
    /// result.
    /// </summary>
    public static class ComputerSid
    {

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LookupAccountName(
            string lpSystemName, string lpAccountName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
            ref uint cbSid, StringBuilder ReferencedDomainName, ref uint cbReferencedDomainName, out SID_NAME_USE peUse);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertSidToStringSid(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pSID, out IntPtr ptrSid);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Win32 error code that the first LookupAccountName call is expected to return when it is
        /// given no buffer.
        /// </summary>
        const int ERROR_INSUFFICIENT_BUFFER = 122;

        public enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer,
            SidTypeLabel
        }
        /// <summary>
        /// Uses the standard two-call pattern: the first lookup passes a null buffer only to learn
        /// the needed SID and domain sizes, and the second fills buffers of those sizes. The binary
        /// SID is then turned into its "S-1-..." string form.
        /// </summary>
        public static string GetComputerSid()
        {
            var computerName = Environment.MachineName;
            byte[] sid = null;
            uint sidLength = 0;

            var domainName = new StringBuilder(256);
            var domainNameLength = (uint)domainName.Capacity;


            // Failure is expected here; only an error other than insufficient buffer is raised,
            // since that one just reports the sizes.
            if (!LookupAccountName(null, computerName, null, ref sidLength, domainName, ref domainNameLength, out SID_NAME_USE sidUse))
            {
                var error = Marshal.GetLastWin32Error();
                if (error != ERROR_INSUFFICIENT_BUFFER)
                    throw new Win32Exception(error);
            }

            sid = new byte[sidLength];
            // The first call may report a longer domain name than 256 characters, so the builder
            // is grown to the reported length before the second call.
            domainName.EnsureCapacity((int)domainNameLength);

            if (!LookupAccountName(null, computerName, sid, ref sidLength, domainName, ref domainNameLength, out SID_NAME_USE sidUse2))
                throw new Win32Exception();

            if (!ConvertSidToStringSid(sid, out IntPtr ssidPtr))
                throw new Win32Exception();

            var stringSid = Marshal.PtrToStringUni(ssidPtr);

            // The string from ConvertSidToStringSid is allocated by the system and must be freed
            // with LocalFree, which returns null on success; the text is copied into a managed
            // string before it is freed.
            if (LocalFree(ssidPtr) != IntPtr.Zero)
                throw new Win32Exception();

            return stringSid;
        }
    }

}
