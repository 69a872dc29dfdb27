using CALVATIA.DICOMApp;
using Microsoft.Owin.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;

namespace DICOMAppTests
{
    /// <summary>
    /// DICOM nodes, AE titles and events through the web contracts served by DICOMApp.
    /// </summary>
    public class AdminTests
    {
        static AdminTests()
        {
            // DICOMAppTests' static constructor makes a fresh database: it has to run before any
            // test here opens the database.
            RuntimeHelpers.RunClassConstructor(typeof(DICOMAppTests).TypeHandle);
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused loopback port. The listener is stopped at once
        /// so the code under test can bind that port.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs dcmtk's echoscu against the given called AE title on the local host. The tests
        /// treat exit code 0 as an answered echo and anything else as no answer.
        /// </summary>
        static async Task<int> Echo(string calledAETitle, int port)
        {
            var info = new ProcessStartInfo("echoscu", "-aec " + calledAETitle + " 127.0.0.1 " + port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                // Both redirected streams are drained together, so neither pipe can fill up and
                // stall echoscu before WaitForExit. A hang past 30 seconds fails the test instead
                // of blocking it.
                await Task.WhenAll(p.StandardOutput.ReadToEndAsync(), p.StandardError.ReadToEndAsync());
                Assert.True(p.WaitForExit(30000), "echoscu did not finish");
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Starts the web side on a free port and logs in as the seeded administrator.
        /// </summary>
        static async Task<Tuple<IDisposable, HttpClient, string>> SignIn()
        {
            // Each call hosts its own instance on a port of its own. The caller owns the returned
            // host and client and must dispose both.
            string url = "http://127.0.0.1:" + FreePort() + "/viewer/";
            var app = WebApp.Start<DICOMApp.Startup>(url);
            // The cookie container keeps the login session, so the api calls that follow are made
            // as the administrator.
            var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.GZip });
            var login = await client.PostAsync(url + "login", new FormUrlEncodedContent(new Dictionary<string, string> { { "Id", "Admin" }, { "Password", "password" } }));
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            return Tuple.Create(app, client, url + "api/");
        }

        /// <summary>
        /// Arguments are read as alternating name and value. An odd count throws on the last name,
        /// and a repeated name throws from Dictionary.Add.
        /// </summary>
        static FormUrlEncodedContent Form(params string[] pairs)
        {
            var values = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2) values.Add(pairs[i], pairs[i + 1]);
            return new FormUrlEncodedContent(values);
        }

        [Fact]
        public async Task ProviderCreatedEchoesMovesWithItsPortAndStopsWhenDeleted()
        {
            var model = new Model();
            // Exactly one seeded provider is expected. It is moved to a free port so its listener
            // cannot collide with a port taken earlier.
            var seeded = model.AllProviders().Single();
            seeded.Port = FreePort();
            Assert.True(model.UpdateProvider(seeded));
            int first = FreePort(), second = FreePort();

            var web = await SignIn();
            // Started only after the seeded provider's port has been changed.
            ServerManager.Instance.ServerStart();
            try
            {
                var client = web.Item2;
                var created = await client.PostAsync(web.Item3 + "Providers/Create", Form("name", "Admin test", "aeTitle", "ADMINTEST", "port", first.ToString()));
                Assert.Equal(HttpStatusCode.OK, created.StatusCode);
                int no = model.FindProviderFromPort(first).Single().No;
                Assert.Equal(0, await Echo("ADMINTEST", first));

                var moved = await client.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), web.Item3 + "Providers/Update") { Content = Form("no", no.ToString(), "port", second.ToString()) });
                Assert.Equal(HttpStatusCode.OK, moved.StatusCode);
                Assert.Equal(0, await Echo("ADMINTEST", second));
                // After the move, the old port must no longer answer.
                Assert.NotEqual(0, await Echo("ADMINTEST", first));

                var deleted = await client.DeleteAsync(web.Item3 + "Providers/Delete?no=" + no);
                Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
                Assert.Null(model.FindProvider(no));
                Assert.NotEqual(0, await Echo("ADMINTEST", second));
            }
            finally
            {
                // Runs even when an assertion fails, so the DICOM listeners and the web host do
                // not outlive the test.
                ServerManager.Instance.ServerStop();
                web.Item2.Dispose();
                web.Item1.Dispose();
            }
        }

        [Fact]
        public async Task AETitleCreatedTwiceIsAConflict()
        {
            var web = await SignIn();
            using (web.Item1)
            using (web.Item2)
            {
                var first = await web.Item2.PostAsync(web.Item3 + "AETitles/Create", Form("title", "DUPLICATE", "name", "first"));
                Assert.Equal(HttpStatusCode.OK, first.StatusCode);
                var second = await web.Item2.PostAsync(web.Item3 + "AETitles/Create", Form("title", "DUPLICATE", "name", "second"));
                Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
                Assert.Equal("first", new Model().FindAETitle("DUPLICATE").Name);
            }
        }

        [Fact]
        public async Task LoginIsListedByEventsAll()
        {
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            var web = await SignIn();
            using (web.Item1)
            using (web.Item2)
            {
                var all = await web.Item2.GetAsync(web.Item3 + "Events/All?name=Login");
                Assert.Equal(HttpStatusCode.OK, all.StatusCode);
                var events = Newtonsoft.Json.JsonConvert.DeserializeObject<CALVATIA.DSP.Entities.Event[]>(await all.Content.ReadAsStringAsync());
                Assert.Contains(events, e => e.Name == "Login" && e.Account == "admin" && e.CreatedAt >= before);
            }
        }
    }
}
