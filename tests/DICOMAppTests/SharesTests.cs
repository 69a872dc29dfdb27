/*
 * Checks who may see which studies through the web app, and how. Each test imports CR studies with
 * dump2dcm and Model, starts the app on a free port, and logs in separate clients, each with its
 * own cookies, as Admin and as accounts made by AddAccount. Roles are created through Model and
 * attached to accounts through Accounts/Create. The password of each added account is its id plus
 * "-pass", which the later Login calls depend on. xUnit disposes the class instance after each
 * test, removing the added accounts, so tests may reuse ids.
 */
using CALVATIA.DICOMApp;
using CALVATIA.DSP;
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
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;

namespace DICOMAppTests
{
    /// <summary>
    /// Shares, teleradiology and billing through the web contracts served by DICOMApp.
    /// </summary>
    public class SharesTests : IDisposable
    {
        public void Dispose() => DICOMAppTests.DeleteAddedAccounts();

        static SharesTests()
        {
            // DICOMAppTests' static constructor makes a fresh database: it has to run first.
            RuntimeHelpers.RunClassConstructor(typeof(DICOMAppTests).TypeHandle);
        }

        /// <summary>
        /// Returns the api base and hands back the running app through app, which the caller must
        /// dispose to stop the server. The port is picked by the OS and freed just before the app
        /// binds it.
        /// </summary>
        static string StartUrl(out IDisposable app)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string url = "http://127.0.0.1:" + port + "/viewer/";
            app = WebApp.Start<DICOMApp.Startup>(url);
            return url + "api/";
        }

        /// <summary>
        /// Each call makes its own HttpClient and cookie container, so several accounts stay signed
        /// in at once without sharing a session. The login URL replaces api/ with login, so a base
        /// ending in viewer/api/ becomes one ending in viewer/login.
        /// </summary>
        static async Task<HttpClient> Login(string api, string id, string password)
        {
            var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.GZip });
            var login = await client.PostAsync(api.Replace("api/", "login"), Form("Id", id, "Password", password));
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            return client;
        }

        /// <summary>
        /// Same alternating name and value scheme as in ReportsTests; the number of arguments must
        /// be even.
        /// </summary>
        static FormUrlEncodedContent Form(params string[] pairs)
        {
            var values = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                values.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            }
            return new FormUrlEncodedContent(values);
        }

        static string NewUID()
        {
            // A GUID's 16 bytes plus a trailing zero are read by BigInteger as little-endian with
            // a zero top byte, so the number is never negative. Its decimal form, at most 39
            // digits since 2^128 is about 3.4 × 10^38, follows the 2.25 root.
            return "2.25." + new BigInteger(Guid.NewGuid().ToByteArray().Concat(new byte[] { 0 }).ToArray());
        }

        /// <summary>Archives a one-image study of the patient (a dump2dcm file imported by Model).</summary>
        static string AddStudy(string patientID)
        {
            // Each call gets new study, series and SOP UIDs, so a study from an earlier test never
            // matches the one a test checks.
            string study = NewUID();
            string dump = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dump");
            // The transfer syntax line tells dump2dcm which encoding to write. The modality is CR,
            // which the institution filters in the role restriction test compare against.
            File.WriteAllText(dump, string.Join("\n",
                "(0002,0010) UI =LittleEndianExplicit", "(0008,0016) UI =SecondaryCaptureImageStorage",
                "(0008,0018) UI [" + NewUID() + "]", "(0008,0060) CS [CR]", "(0010,0010) PN [Test^Patient]",
                "(0010,0020) LO [" + patientID + "]", "(0020,000d) UI [" + study + "]", "(0020,000e) UI [" + NewUID() + "]",
                "(0028,0002) US 1", "(0028,0004) CS [MONOCHROME2]", "(0028,0010) US 2", "(0028,0011) US 2",
                "(0028,0100) US 8", "(0028,0101) US 8", "(0028,0102) US 7", "(0028,0103) US 0", "(7fe0,0010) OB 00\\40\\80\\ff"));
            string file = Path.ChangeExtension(dump, ".dcm");
            // Here dump2dcm gets only the input and output paths. WaitForExit ensures the .dcm
            // file is finished before Import reads it.
            using (var p = Process.Start(new ProcessStartInfo("dump2dcm", dump + " " + file) { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
            // Admin is passed to Import here, and the teleradiology test later expects Admin as
            // the study's Uploader.
            Assert.Equal(ImportStatus.Success, new Model().Import(file, DBMethod.Import, "Admin", null).Status);
            return study;
        }

        /// <summary>An account of a new role; without targets the role lets it see no study by itself.</summary>
        static async Task AddAccount(HttpClient admin, string api, string id, string permissions, string teleradiology = null, Targets targets = null, int institution = 0)
        {
            // The role is added through Model, not over HTTP, and its number becomes the account's
            // authority. Null targets become an empty Targets, and institution 0 is passed when
            // none is given.
            int role = new Model().AddRole(new Role { Name = id + " role", Permissions = permissions, Targets = targets ?? new Targets(), Institution = institution, Teleradiology = teleradiology });
            // The password is always id + "-pass", matching the Login calls in the tests.
            var created = await admin.PostAsync(api + "Accounts/Create", Form("id", id, "authority", role.ToString(), "password", id + "-pass"));
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        }

        /// <summary>
        /// Returns the raw text after the first "name": up to the next comma or closing brace, with
        /// quotes trimmed. For {"No":5} and name No, IndexOf gives 1, start = 1 + 2 + 3 = 6, and
        /// the next '}' is at 7, so the result is "5". Only the first match is read, and a value is
        /// expected to hold no comma or brace, since the scan stops at the first one.
        /// </summary>
        static string Value(string json, string name)
        {
            int start = json.IndexOf("\"" + name + "\":") + name.Length + 3;
            return json.Substring(start, json.IndexOfAny(new[] { ',', '}' }, start) - start).Trim('"');
        }

        [Fact]
        public async Task AStudySharedWithAnAccountOpensAsThatAccountByItsAccessKey()
        {
            string study = AddStudy("PID-SHARED");
            IDisposable app;
            string api = StartUrl(out app);
            using (app)
            using (var admin = await Login(api, "Admin", "password"))
            {
                // With no permissions and no targets, reader starts out unable to reach the study
                // by any route below.
                await AddAccount(admin, api, "reader", "{}");
                using (var reader = await Login(api, "reader", "reader-pass"))
                {
                    // Every route that names the study, reading or writing, must answer 404 for
                    // this account.
                    Assert.Equal(HttpStatusCode.NotFound, (await reader.GetAsync(api + "Studies/Find?uid=" + study)).StatusCode);
                    Assert.Equal(HttpStatusCode.NotFound, (await reader.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), api + "Studies/Update?uid=" + study + "&note=unseen"))).StatusCode);
                    Assert.Equal(HttpStatusCode.NotFound, (await reader.GetAsync(api + "KeyImages/Search?offset=0&limit=10&studyInstanceUID=" + study)).StatusCode);
                    Assert.Equal(HttpStatusCode.NotFound, (await reader.GetAsync(api + "DoseReports/FindFromStudy?uid=" + study)).StatusCode);
                    // The favorite is added for Admin through Model. The same number must be
                    // hidden from reader with 404 while Admin opens it with 200.
                    int favorite = new Model().AddFavorite(new Favorite { StudyInstanceUID = study, Account = "Admin", CreatedAt = DateTime.UtcNow });
                    Assert.Equal(HttpStatusCode.NotFound, (await reader.GetAsync(api + "Favorites/Find?no=" + favorite)).StatusCode);
                    Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(api + "Favorites/Find?no=" + favorite)).StatusCode);

                    // Sharing with a named account returns an AccessKey in the JSON body, read
                    // with Value.
                    var share = await admin.PostAsync(api + "ShareStudies/Create", Form("studyInstanceUID", study, "account", "reader"));
                    Assert.Equal(HttpStatusCode.OK, share.StatusCode);
                    string accessKey = Value(await share.Content.ReadAsStringAsync(), "AccessKey");

                    // Opening by key must return the study, and afterwards plain Find works too,
                    // so the share grants access beyond the key call itself.
                    var opened = await reader.GetAsync(api + "Studies/FromAccessKey?accessKey=" + accessKey);
                    Assert.Equal(HttpStatusCode.OK, opened.StatusCode);
                    Assert.Contains(study, await opened.Content.ReadAsStringAsync());
                    Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync(api + "Studies/Find?uid=" + study)).StatusCode);
                }
            }
        }

        [Fact]
        public async Task ARoleRestrictionHoldsInAnInstitutionThatRestrictsAnotherField()
        {
            // The study has modality CR and no institution name, as written by AddStudy.
            string study = AddStudy("PID-ELSEWHERE");
            // This institution admits CR studies only, which this study would pass.
            int institution = new Model().AddInstitution(new Institution { Name = "CR only", Targets = new Targets { Modality = new[] { "CR" } } });
            IDisposable app;
            string api = StartUrl(out app);
            using (app)
            using (var admin = await Login(api, "Admin", "password"))
            {
                // The role admits only studies from Other Hospital. It must still hide the study
                // although the account's institution would allow it, so two restrictions on
                // different fields do not widen each other.
                await AddAccount(admin, api, "visitor", "{\"View\":true}", null, new Targets { InstitutionName = new[] { "Other Hospital" } }, institution);
                using (var visitor = await Login(api, "visitor", "visitor-pass"))
                {
                    Assert.Equal(HttpStatusCode.NotFound, (await visitor.GetAsync(api + "Studies/Find?uid=" + study)).StatusCode);
                    // Search answers 200 with the study left out, rather than refusing the
                    // request.
                    var found = await visitor.GetAsync(api + "Studies/Search?offset=0&limit=50");
                    Assert.Equal(HttpStatusCode.OK, found.StatusCode);
                    Assert.DoesNotContain(study, await found.Content.ReadAsStringAsync());
                }
                // A second institution restricts both modality and institution name, to a name
                // that differs from the role's; the study must stay hidden here too.
                int disjoint = new Model().AddInstitution(new Institution { Name = "CR of another hospital", Targets = new Targets { Modality = new[] { "CR" }, InstitutionName = new[] { "Another Hospital" } } });
                await AddAccount(admin, api, "outsider", "{\"View\":true}", null, new Targets { InstitutionName = new[] { "Other Hospital" } }, disjoint);
                using (var outsider = await Login(api, "outsider", "outsider-pass"))
                {
                    Assert.Equal(HttpStatusCode.NotFound, (await outsider.GetAsync(api + "Studies/Find?uid=" + study)).StatusCode);
                    Assert.DoesNotContain(study, await outsider.GetStringAsync(api + "Studies/Search?offset=0&limit=50"));
                }
            }
        }

        [Fact]
        public async Task APatientShareWithAnExpiryInThePastIsRefused()
        {
            string study = AddStudy("PID-EXPIRED");
            IDisposable app;
            string api = StartUrl(out app);
            using (app)
            using (var admin = await Login(api, "Admin", "password"))
            {
                await AddAccount(admin, api, "latecomer", "{}");
                // The share is accepted even though its expiry has already passed; the refusal
                // only shows when the key is used.
                var share = await admin.PostAsync(api + "SharePatients/Create", Form("patientid", "PID-EXPIRED", "account", "latecomer", "expiresat", "2000-01-01 00:00:00"));
                Assert.Equal(HttpStatusCode.OK, share.StatusCode);
                string accessKey = Value(await share.Content.ReadAsStringAsync(), "AccessKey");

                using (var latecomer = await Login(api, "latecomer", "latecomer-pass"))
                {
                    var opened = await latecomer.GetAsync(api + "Studies/FromAccessKey?accessKey=" + accessKey);
                    // An expired key yields an empty JSON array rather than an error status, and
                    // it grants no access to the study either.
                    Assert.Equal("[]", await opened.Content.ReadAsStringAsync());
                    Assert.Equal(HttpStatusCode.NotFound, (await latecomer.GetAsync(api + "Studies/Find?uid=" + study)).StatusCode);
                }
            }
        }

        [Fact]
        public async Task UnsignedContractsPassTheGateAndAShareGuestSignsInToItsStudyOnly()
        {
            string shared = AddStudy("PID-GUEST");
            string hidden = AddStudy("PID-HIDDEN");
            IDisposable app;
            string api = StartUrl(out app);
            using (app)
            using (var anonymous = new HttpClient())
            using (var admin = await Login(api, "Admin", "password"))
            {
                // The anonymous client has no cookies. These two operations need no sign-in, while
                // Studies/Search answers 401.
                Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync(api + "AuthLock/Find")).StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync(api + "Service/Info")).StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(api + "Studies/Search?offset=0&limit=10")).StatusCode);

                // Shares made with a password but no account create guest keys; the second one has
                // an expiry in the past.
                string key = Value(await (await admin.PostAsync(api + "ShareStudies/Create", Form("studyInstanceUID", shared, "password", "guest-pass"))).Content.ReadAsStringAsync(), "AccessKey");
                string expired = Value(await (await admin.PostAsync(api + "ShareStudies/Create", Form("studyInstanceUID", hidden, "password", "guest-pass", "expiresat", "2000-01-01 00:00:00"))).Content.ReadAsStringAsync(), "AccessKey");
                // A guest signs in with Id "%" followed by the access key. A wrong password and an
                // expired key each get 401.
                Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync(api.Replace("api/", "login"), Form("Id", "%" + key, "Password", "wrong-pass"))).StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync(api.Replace("api/", "login"), Form("Id", "%" + expired, "Password", "guest-pass"))).StatusCode);

                // The guest session must see the shared study in search and not the other one,
                // although both were imported the same way.
                using (var guest = await Login(api, "%" + key, "guest-pass"))
                {
                    string found = await (await guest.GetAsync(api + "Studies/Search?offset=0&limit=10")).Content.ReadAsStringAsync();
                    Assert.Contains(shared, found);
                    Assert.DoesNotContain(hidden, found);
                }
            }
        }

        [Fact]
        public async Task ASubscriptionAttemptIsAnsweredUnpaid()
        {
            var billing = new StripeBilling.UnpaidStripeHttpClient();
            CALVATIA.DSP.Stripe.StripeService.SetApiKey("sk_test_standin");
            // The billing client is handed to Stripe.net's StripeClient as its HTTP client, so
            // Stripe requests made in this process go to it rather than the network. The project's
            // StripeService gets an API key set as well.
            Stripe.StripeConfiguration.StripeClient = new Stripe.StripeClient("sk_test_standin", httpClient: billing);
            var model = new Model();
            // A customer record must exist first, since AddCard below takes that customer's Id.
            Assert.True(model.UpdateCustomer(new Customer("owner@example.org") { Name = "Owner" }));
            // AddCard returns the card id that is sent as cardId below.
            string card = billing.AddCard(model.GetCustomer().Id, "Visa", "4242", 12, 2030);

            IDisposable app;
            string api = StartUrl(out app);
            using (app)
            using (var admin = await Login(api, "Admin", "password"))
            {
                var subscribed = await admin.PostAsync(api + "Subscriptions/Create", Form("plan", "BasicPlan", "cardId", card, "web", "1"));
                // The subscription request must be refused with 402 Payment Required.
                Assert.Equal(HttpStatusCode.PaymentRequired, subscribed.StatusCode);
                // Find returns the JSON literal null, so no subscription was kept after the
                // refused attempt.
                Assert.Equal("null", await (await admin.GetAsync(api + "Subscriptions/Find")).Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task ATeleradiologyOrderAssignedByTheCompanyIsSeenByTheRadiologist()
        {
            string study = AddStudy("PID-TELE");
            var model = new Model();
            // Teleradiology is turned on through Config for this test only; the finally block
            // deletes it so later tests run without it.
            Assert.True(model.AddConfig(new Config("Teleradiology") { Value = "true" }));
            try
            {
                IDisposable app;
                string api = StartUrl(out app);
                using (app)
                using (var admin = await Login(api, "Admin", "password"))
                {
                    // Three accounts get the teleradiology roles institution, company and
                    // radiologist. The hospital and radiologist accounts belong to institutions
                    // targeting all studies, while the company account has no targets.
                    await AddAccount(admin, api, "hospital", "{\"AddAssignment\":true}", "institution", new Targets { All = true }, model.AddInstitution(new Institution { Name = "Hospital", Targets = new Targets { All = true } }));
                    await AddAccount(admin, api, "company", "{\"UpdateAssignment\":true}", "company");
                    int center = model.AddInstitution(new Institution { Name = "Reading center", Targets = new Targets { All = true } });
                    await AddAccount(admin, api, "radiologist", "{}", "radiologist", new Targets { All = true }, center);
                    using (var hospital = await Login(api, "hospital", "hospital-pass"))
                    using (var company = await Login(api, "company", "company-pass"))
                    using (var radiologist = await Login(api, "radiologist", "radiologist-pass"))
                    {
                        // An earlier low-priority order on another new study means the order under
                        // test is not the only one stored.
                        Assert.Equal(HttpStatusCode.OK, (await hospital.PostAsync(api + "Orders/Create", Form("study", AddStudy("PID-TELE-FIRST"), "priority", "Low"))).StatusCode);
                        var ordered = await hospital.PostAsync(api + "Orders/Create", Form("study", study, "priority", "High"));
                        Assert.Equal(HttpStatusCode.OK, ordered.StatusCode);
                        // The order's No from the response identifies it in every later call.
                        string order = Value(await ordered.Content.ReadAsStringAsync(), "No");
                        // Before assignment, the radiologist gets 404 for the order, even with a
                        // role that targets all studies.
                        Assert.Equal(HttpStatusCode.NotFound, (await radiologist.GetAsync(api + "Orders/Find?no=" + order)).StatusCode);

                        // The company account assigns the order to the radiologist account by its
                        // id, with expiresat sent empty.
                        var assigned = await company.PostAsync(api + "Assignments/Create", Form("order", order, "assign", "radiologist", "expiresat", ""));
                        Assert.Equal(HttpStatusCode.OK, assigned.StatusCode);
                        Assert.Equal(order, Value(await company.GetStringAsync(api + "Assignments/FromOrder?no=" + order), "Order"));
                        // Admin is the account AddStudy passed to Import, and the hospital's
                        // search must show it as Uploader.
                        Assert.Contains("\"Uploader\":\"Admin\"", await hospital.GetStringAsync(api + "Teleradiology/Search?offset=0&limit=100"));

                        // After assignment, the radiologist's Assigned list holds the study and
                        // the order opens with 200.
                        var jobs = await radiologist.GetAsync(api + "Teleradiology/Assigned?offset=0&limit=10");
                        Assert.Equal(HttpStatusCode.OK, jobs.StatusCode);
                        Assert.Contains(study, await jobs.Content.ReadAsStringAsync());
                        Assert.Equal(HttpStatusCode.OK, (await radiologist.GetAsync(api + "Orders/Find?no=" + order)).StatusCode);
                    }
                }
            }
            finally
            {
                model.DeleteConfig("Teleradiology");
            }
        }
    }
}
