using CALVATIA.DICOMApp;
using CALVATIA.DSP.Entities;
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

        /// <summary>The trial licence allows few accounts: a test removes the ones it added.</summary>
        internal static void DeleteAddedAccounts()
        {
            var model = new Model();
            foreach (var account in model.AllAccounts().Where(a => a.Id != "Admin" && a.Id != "0"))
            {
                Assert.True(model.DeleteAccount(account.Id));
            }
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
        public async Task ViewerPageIsServedAndLoginWithTheSeededAccountThenSignedReturnsIt()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/viewer/";
            using (WebApp.Start<DICOMApp.Startup>(url))
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.GZip }))
            {
                // index.html from the password-protected resources zip beside the service.
                Assert.Contains("<title>DICOMApp</title>", await client.GetStringAsync(url));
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
        public void SeededProviderAnswersTheEchoOfTheProgramsScu()
        {
            var model = new Model();
            var provider = model.AllProviders().Single();
            provider.Port = FreePort();
            Assert.True(model.UpdateProvider(provider));

            ServerManager.Instance.ServerStart();
            try
            {
                // The program's own echo job (CALVATIA.DSP SCU) against the provider it serves (CALVATIA.DSP Server
                // with the handler from DICOMApiHandlerCreator); anonymous callers are allowed.
                var echo = model.SendEcho(new Provider(0) { AETitle = "ECHOSCU" }, new User(0, provider.No) { AETitle = provider.AETitle, IPAddress = "127.0.0.1", Port = provider.Port });
                Assert.True(echo.TcpResult);
                Assert.NotNull(echo.AssociateAcknowledge);
                Assert.Equal("0000", echo.Status);
            }
            finally
            {
                ServerManager.Instance.ServerStop();
            }
        }
    }
}
