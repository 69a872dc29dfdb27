using CALVATIA.DICOMApp;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DICOMAppTests
{
    /// <summary>
    /// A connector registered through Connectors.Create, signing the Uploader contract with its
    /// access key.
    /// </summary>
    public class ConnectorTests
    {
        static ConnectorTests()
        {
            RuntimeHelpers.RunClassConstructor(typeof(DICOMAppTests).TypeHandle);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// TcpListener.Start throws SocketException when the port is already bound, which fails the
        /// test. Binding IPAddress.Any also catches a listener on any local address.
        /// </summary>
        static void AssertNotBound(int port)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public async Task AccessKeyOfCreatedConnectorSignsUploaderAndItsProviderIsNotServedLocally()
        {
            var model = new Model();
            var seeded = model.AllProviders().Single();
            seeded.Port = FreePort();
            Assert.True(model.UpdateProvider(seeded));
            string url = "http://127.0.0.1:" + FreePort() + "/viewer/";
            int port = FreePort();
            int provider = 0;
            using (WebApp.Start<DICOMApp.Startup>(url))
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.GZip }))
            {
                ServerManager.Instance.ServerStart();
                try
                {
                    await client.PostAsync(url + "login", new FormUrlEncodedContent(new Dictionary<string, string> { { "Id", "Admin" }, { "Password", "password" } }));
                    var created = JObject.Parse(await (await client.PostAsync(url + "api/Connectors/Create", new FormUrlEncodedContent(new Dictionary<string, string> { { "name", "Site" } }))).Content.ReadAsStringAsync());
                    // The text after the first 32 characters of the activation key is base64 UTF-8
                    // JSON holding URL, ConnectorID and UploaderKey.
                    var key = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(created["ActivationKey"].ToString().Substring(32))));
                    Assert.Equal(url, key["URL"].ToString());

                    // Every Uploader call is signed with id and uploaderKey: as form fields on
                    // POST, and as the query string on GET.
                    var signature = new Dictionary<string, string> { { "id", key["ConnectorID"].ToString() }, { "uploaderKey", key["UploaderKey"].ToString() } };
                    var added = await client.PostAsync(key["URL"] + "api/uploader/AddProvider", new FormUrlEncodedContent(signature.Concat(new Dictionary<string, string> { { "name", "Site" }, { "aeTitle", "SITE" }, { "port", port.ToString() } })));
                    provider = (int)JObject.Parse(await added.Content.ReadAsStringAsync())["No"];
                    // A provider added through a connector must not get a local listener, neither
                    // right away nor after the server is started again.
                    AssertNotBound(port);
                    ServerManager.Instance.ServerStart();
                    AssertNotBound(port);

                    var all = JArray.Parse(await client.GetStringAsync(key["URL"] + "api/uploader/AllProviders?" + string.Join("&", signature.Select(p => p.Key + "=" + p.Value))));
                    Assert.Equal(port, (int)all.Single()["Port"]);
                }
                finally
                {
                    ServerManager.Instance.ServerStop();
                    // provider stays 0 when AddProvider failed before its number was read, and
                    // then there is nothing to delete.
                    if (provider > 0) model.DeleteProvider(provider);
                }
            }
        }

        [Fact]
        public async Task ConnectorNetworkStartedWithTheAccessKeySendsItsHeartbeat()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/viewer/";
            using (WebApp.Start<DICOMApp.Startup>(url))
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.GZip }))
            {
                await client.PostAsync(url + "login", new FormUrlEncodedContent(new Dictionary<string, string> { { "Id", "Admin" }, { "Password", "password" } }));
                var created = JObject.Parse(await (await client.PostAsync(url + "api/Connectors/Create", new FormUrlEncodedContent(new Dictionary<string, string> { { "name", "Edge" } }))).Content.ReadAsStringAsync());
                Assert.Equal("Unregistered", created["Status"].ToString());

                // ConnectorNetwork reads AccessKey beside itself; with no provider it keeps running after its start.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AccessKey"), created["ActivationKey"].ToString());
                // Main is private and static, so it is invoked by reflection, in this process,
                // with no arguments.
                typeof(global::ConnectorNetwork.ConnectorNetwork).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
                string status = null;
                // Up to 100 polls 100 ms apart, about 10 seconds, for the status to go from
                // Unregistered to Enabled.
                for (int i = 0; i < 100 && status != "Enabled"; i++)
                {
                    await Task.Delay(100);
                    status = JObject.Parse(await client.GetStringAsync(url + "api/Connectors/Find?no=" + created["No"]))["Status"].ToString();
                }
                Assert.Equal("Enabled", status);
            }
        }
    }
}
