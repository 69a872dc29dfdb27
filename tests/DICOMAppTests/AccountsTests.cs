using CALVATIA.DICOMApp;
using CALVATIA.DSP.Entities;
using Microsoft.Owin.Hosting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DICOMAppTests
{
    /// <summary>
    /// Roles, password policy and login lockout of DICOMApp, through its web contracts.
    /// </summary>
    public class AccountsTests : IDisposable
    {
        /// <summary>
        /// Accounts added by a test are removed after it, so that the licence count and the ids
        /// stay the same for the next test.
        /// </summary>
        public void Dispose() => DICOMAppTests.DeleteAddedAccounts();

        static AccountsTests()
        {
            // The databases are reset once, by DICOMAppTests, before any test uses them.
            RuntimeHelpers.RunClassConstructor(typeof(DICOMAppTests).TypeHandle);
        }

        static string StartUrl(out IDisposable app)
        {
            // Binding to port 0 picks a free port, which is released before WebApp.Start binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The URL ends in "/viewer/", so callers can append relative paths such as "login".
            string url = "http://127.0.0.1:" + port + "/viewer/";
            app = WebApp.Start<DICOMApp.Startup>(url);
            return url;
        }

        static async Task<HttpClient> LoginAsync(string url, string id, string password)
        {
            // The cookie container keeps whatever the login response sets, so later requests from
            // this client go out as the logged-in user.
            var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.GZip });
            var login = await client.PostAsync(url + "login", Form("Id", id, "Password", password));
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            return client;
        }

        static FormUrlEncodedContent Form(params string[] pairs)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // Arguments come in name/value pairs. An odd count throws
                // IndexOutOfRangeException, and a repeated name throws from Dictionary.Add.
                form.Add(pairs[i], pairs[i + 1]);
            }
            return new FormUrlEncodedContent(form);
        }

        static Task<HttpResponseMessage> Patch(HttpClient client, string url, params string[] pairs)
        {
            return client.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), url) { Content = Form(pairs) });
        }

        /// <summary>
        /// Posts a login from the given loopback address and returns the HTTP status.
        /// </summary>
        static int LoginFrom(string from, string url, string id, string password)
        {
            var uri = new Uri(url + "login");
            using (var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                tcp.Connect(uri.Host, uri.Port);
                // The body is not URL-encoded, and Content-Length counts characters. Both hold
                // only for ASCII ids and passwords without '&', '=' or '+'.
                string body = "Id=" + id + "&Password=" + password;
                byte[] request = Encoding.ASCII.GetBytes("POST " + uri.AbsolutePath + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                var stream = tcp.GetStream();
                stream.Write(request, 0, request.Length);
                // The status line reads "HTTP/1.1 401 Unauthorized", so the second token is the
                // code.
                return int.Parse(new StreamReader(stream).ReadLine().Split(' ')[1]);
            }
        }

        [Fact]
        public void AccountsBeyondTheLicenceLimitAreRefused()
        {
            var model = new Model();
            // Item1 is the account limit and Item2 the current count. The loop fills the remaining
            // slots, or adds none if the limit is already reached.
            int limit = model.GetAccountCount().Item1;
            for (int i = model.GetAccountCount().Item2; i < limit; i++)
            {
                Assert.True(model.AddAccount(new Account("limited" + i), "password"));
            }
            Assert.False(model.AddAccount(new Account("beyond"), "password"));
            Assert.DoesNotContain(model.AllAccounts(), a => a.Id == "beyond");
        }

        [Fact]
        public async Task ARolePermitsItsPermissionAndRefusesOthers()
        {
            // The role grants only AccountManagement, so the AuthConfig call below must be
            // refused.
            int role = new Model().AddRole(new Role { Name = "Account managers", Permissions = "{\"AccountManagement\":true}", Targets = new Targets() });
            IDisposable app;
            string url = StartUrl(out app);
            using (app)
            using (var admin = await LoginAsync(url, "Admin", "password"))
            {
                var created = await admin.PostAsync(url + "api/Accounts/Create", Form("id", "manager", "authority", role.ToString(), "password", "manager1"));
                Assert.Equal(HttpStatusCode.OK, created.StatusCode);

                using (var manager = await LoginAsync(url, "manager", "manager1"))
                {
                    var search = await manager.GetAsync(url + "api/Accounts/Search?offset=0&limit=10&id=manager");
                    Assert.Equal(HttpStatusCode.OK, search.StatusCode);
                    Assert.Contains("\"Authority\":" + role, await search.Content.ReadAsStringAsync());
                    Assert.Equal(HttpStatusCode.Unauthorized, (await manager.GetAsync(url + "api/AuthConfig/Find")).StatusCode);
                }
            }
        }

        [Fact]
        public async Task APasswordWeakerThanThePolicyIsRefused()
        {
            IDisposable app;
            string url = StartUrl(out app);
            using (app)
            using (var admin = await LoginAsync(url, "Admin", "password"))
            {
                // The account gets its password before the policy is tightened, so "first" is
                // still accepted.
                Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync(url + "api/Accounts/Create", Form("id", "policy", "password", "first"))).StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await Patch(admin, url + "api/PasswordConfig/Update", "minimumPasswordLength", "8", "containsNumber", "true")).StatusCode);
                try
                {
                    // "abcdefgh" meets the 8-character minimum but has no digit. "abcdefg1" meets
                    // both rules.
                    Assert.Equal(HttpStatusCode.BadRequest, (await Patch(admin, url + "api/Accounts/Update", "id", "policy", "password", "abcdefgh")).StatusCode);
                    Assert.Equal(HttpStatusCode.OK, (await Patch(admin, url + "api/Accounts/Update", "id", "policy", "password", "abcdefg1")).StatusCode);
                }
                finally
                {
                    // The policy is set back to a 4-character minimum with no digit, so later
                    // tests that set short passwords without digits are not refused.
                    await Patch(admin, url + "api/PasswordConfig/Update", "minimumPasswordLength", "4", "containsNumber", "false");
                }
            }
        }

        [Fact]
        public async Task WrongPasswordsUpToTheThresholdLockTheCallersAddress()
        {
            const string from = "127.0.0.2";
            int threshold = new Model().FindAuthConfig().Threshold;
            IDisposable app;
            string url = StartUrl(out app);
            using (app)
            {
                // Exactly threshold wrong passwords are sent. The lock must exist after the last
                // one.
                for (int i = 0; i < threshold; i++)
                {
                    Assert.Equal(401, LoginFrom(from, url, "Admin", "wrong"));
                }
                Assert.NotNull(new Model().FindAuthLock(from));
                // Once the address is locked, even the right password is refused from it.
                Assert.Equal(401, LoginFrom(from, url, "Admin", "password"));

                using (var admin = await LoginAsync(url, "Admin", "password"))
                {
                    string month = await (await admin.GetAsync(url + "api/AuthLocked/Month")).Content.ReadAsStringAsync();
                    Assert.Contains("\"IPAddress\":\"127.0.0.2\",\"Account\":\"Admin\",\"Locked\":true", month);
                }
            }
        }
    }
}
