using CALVATIA.DICOMApp;
using Microsoft.Owin.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace DICOMAppTests
{
    /// <summary>
    /// The DICOMApp service's web and DICOM sides, started in-process. The startup folder is the
    /// folder of CALVATIA.DICOMApp.dll (no service key in the registry; xunit.runner.json turns
    /// shadow copying off), where settings.json, the resources zip and the databases are.
    /// </summary>
    public class DICOMAppTests
    {
        static DICOMAppTests()
        {
            string startup = SettingsManager.Instance.StartupPath;
            foreach (var db in new[] { "dicom.sdf", "report.sdf" })
            {
                File.Delete(Path.Combine(startup, db));
            }
            File.WriteAllText(Path.Combine(startup, "settings.json"), "{ \"Database\": \"SqlServerCompact\" }");
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task LoginWithTheSeededAccountThenSignedReturnsIt()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/viewer/";
            using (WebApp.Start<DICOMApp.Startup>(url))
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.GZip }))
            {
                var wrong = await client.PostAsync(url + "login", new FormUrlEncodedContent(new Dictionary<string, string> { { "Id", "Admin" }, { "Password", "wrong" } }));
                Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(url + "api/Accounts/Signed")).StatusCode);

                var login = await client.PostAsync(url + "login", new FormUrlEncodedContent(new Dictionary<string, string> { { "Id", "Admin" }, { "Password", "password" } }));
                Assert.Equal(HttpStatusCode.OK, login.StatusCode);

                var signed = await client.GetAsync(url + "api/Accounts/Signed");
                Assert.Equal(HttpStatusCode.OK, signed.StatusCode);
                string json = await signed.Content.ReadAsStringAsync();
                Assert.Contains("\"Id\":\"Admin\"", json);
                Assert.Contains("\"Authority\":1", json);
            }
        }

        [Fact]
        public async Task EchoscuIsAnsweredByTheSeededProvider()
        {
            var model = new Model();
            var provider = model.AllProviders().Single();
            provider.Port = FreePort();
            Assert.True(model.UpdateProvider(provider));

            ServerManager.Instance.ServerStart();
            try
            {
                var info = new ProcessStartInfo("echoscu", "-v 127.0.0.1 " + provider.Port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(info))
                {
                    var error = p.StandardError.ReadToEndAsync();
                    string output = await p.StandardOutput.ReadToEndAsync() + await error;
                    Assert.True(p.WaitForExit(30000), "echoscu did not finish");
                    Assert.True(p.ExitCode == 0, output);
                    Assert.Contains("Received Echo Response (Success)", output);
                }
            }
            finally
            {
                ServerManager.Instance.ServerStop();
            }
        }
    }
}
