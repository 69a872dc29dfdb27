/*
 * Drives the report service end to end over HTTP. Each test opens a Session, which starts the web
 * app on a free loopback port and logs in as Admin with a client that keeps cookies; the test then
 * calls api operations through Send or Status. Studies are written as dump2dcm text, converted to
 * DICOM and stored through Model before the web calls need them. Several checks read study state
 * back through Model directly rather than over HTTP. Send fails the test on any status but 200, so
 * expected refusals go through Status, which only returns the code.
 */
using CALVATIA.DICOMApp;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
    /// Reports, documents, key images, templates and annotations through the web contracts of the
    /// DICOMApp service started in-process (same startup folder and databases as DICOMAppTests).
    /// </summary>
    public class ReportsTests
    {
        /// <summary>
        /// RunClassConstructor does nothing if that constructor has already run, so the preparation
        /// happens once however many test classes ask for it.
        /// </summary>
        static ReportsTests()
        {
            // DICOMAppTests starts from fresh databases; let it do so before these tests use them.
            RuntimeHelpers.RunClassConstructor(typeof(DICOMAppTests).TypeHandle);
        }

        /// <summary>
        /// Owns one running web app and one logged-in client, and disposing it stops both, so each
        /// test wraps it in a using block.
        /// </summary>
        sealed class Session : IDisposable
        {
            readonly IDisposable _app;
            /// <summary>
            /// Its handler keeps cookies, so the session set by the login in the constructor is
            /// sent with every later Send and Status call.
            /// </summary>
            public readonly HttpClient Client;
            /// <summary>
            /// Base for operations: the app URL plus api/, to which names such as Reports/Create
            /// are appended.
            /// </summary>
            public readonly string Api;

            public Session()
            {
                // Port 0 makes the OS pick a free loopback port; the listener is stopped right
                // away so the web app can bind that port instead.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/viewer/";
                listener.Stop();
                // Starting the app with this URL serves it under the /viewer/ path, which the
                // login and api URLs below build on.
                _app = WebApp.Start<DICOMApp.Startup>(url);
                Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.GZip });
                Api = url + "api/";
                // The login form is posted to viewer/login, outside api/. .Result blocks because a
                // constructor cannot await, and any status but 200 fails the test before the
                // session is used.
                var login = Client.PostAsync(url + "login", Form("Id", "Admin", "Password", "password")).Result;
                Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            }

            public async Task<JToken> Send(HttpMethod method, string operation, HttpContent content = null)
            {
                // Each call builds a fresh request; content may be null, which sends no body, as
                // the GET and DELETE calls here do.
                var response = await Client.SendAsync(new HttpRequestMessage(method, Api + operation) { Content = content });
                string body = await response.Content.ReadAsStringAsync();
                // The failure message carries the operation, numeric status and response body, so
                // a refused call shows why in the test output.
                Assert.True(response.StatusCode == HttpStatusCode.OK, operation + ": " + (int)response.StatusCode + " " + body);
                // An empty body yields null rather than a parse error, so operations that answer
                // with no content still pass.
                return body.Length == 0 ? null : JToken.Parse(body);
            }

            public async Task<HttpStatusCode> Status(HttpMethod method, string operation)
            {
                // Unlike Send, no status is asserted and no content is sent, so parameters go in
                // the query string; tests use this for expected 400, 404 and 409 answers.
                return (await Client.SendAsync(new HttpRequestMessage(method, Api + operation))).StatusCode;
            }

            public void Dispose()
            {
                Client.Dispose();
                _app.Dispose();
            }
        }

        static FormUrlEncodedContent Form(params string[] pairs)
        {
            // Arguments alternate name and value: Form("uid", s, "name", "CT chest") gives
            // uid=s&name=CT+chest. An odd count makes pairs[i + 1] read past the end and throw.
            var values = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                values.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            }
            return new FormUrlEncodedContent(values);
        }

        /// <summary>
        /// A one-image CT study made with dcmtk's dump2dcm and stored through Model.Import.
        /// </summary>
        static void ImportStudy(string study, string series, string sop)
        {
            // A fresh folder per call, named from a new GUID, keeps repeated imports from sharing
            // dump or output files.
            string folder = Path.Combine(Path.GetTempPath(), "reports-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string dump = Path.Combine(folder, "ct.txt"), file = Path.Combine(folder, "ct.dcm");
            // Rows and columns are 2 with 8 bits allocated, so the pixel data holds 2 × 2 × 1 = 4
            // bytes; the empty last entry ends the text with a newline.
            File.WriteAllText(dump, string.Join("\n",
                "(0008,0016) UI =CTImageStorage", "(0008,0018) UI [" + sop + "]", "(0008,0060) CS [CT]",
                "(0010,0010) PN [Report^Test]", "(0010,0020) LO [RPT1]", "(0020,000d) UI [" + study + "]",
                "(0020,000e) UI [" + series + "]", "(0028,0002) US 1", "(0028,0004) CS [MONOCHROME2]",
                "(0028,0010) US 2", "(0028,0011) US 2", "(0028,0100) US 8", "(0028,0101) US 8", "(0028,0102) US 7",
                "(0028,0103) US 0", "(7fe0,0010) OB 00\\40\\80\\ff", ""));
            // --write-file makes dump2dcm write a file with meta information, and WaitForExit
            // makes sure ct.dcm is complete before Import reads it.
            using (var p = Process.Start(new ProcessStartInfo("dump2dcm", "--write-file \"" + dump + "\" \"" + file + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
            var result = new Model().Import(file, DBMethod.Storage, null, null);
            // The folder is deleted before the status is checked, so a failed import still removes
            // its files.
            Directory.Delete(folder, true);
            Assert.Equal(ImportStatus.Success, result.Status);
        }

        [Fact]
        public async Task DocumentWithKeyImageIsEditedAndTheStudysReportStatusFollows()
        {
            // Ticks make each run's UIDs new, and the series and SOP UIDs extend the study UID:
            // study S gives S.1 and S.1.1.
            string study = "1.2.826.0.1.3680043.8.9999." + DateTime.Now.Ticks, series = study + ".1", sop = series + ".1";
            ImportStudy(study, series, sop);
            using (var s = new Session())
            {
                // The report's No is used below to attach documents to it.
                var report = await s.Send(HttpMethod.Post, "Reports/Create", Form("uid", study, "name", "CT chest"));

                // A key image of the study: the contract makes a draft document for it.
                var upload = new MultipartFormDataContent();
                upload.Add(new StringContent(study), "StudyInstanceUID");
                upload.Add(new StringContent(sop), "SOPInstanceUID");
                upload.Add(new ByteArrayContent(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }), "file", "key.jpg");
                // The response's Document names the draft document made for the key image, and its
                // No names the key image itself; both are reused below.
                var keyImage = await s.Send(HttpMethod.Post, "KeyImages/Create", upload);
                Assert.Equal((int)ReportStatus.Draft, (int)new Model().FindStudy(study).ReportStatus);

                // A newer preliminary document listed first does not hide that draft from the next key image.
                await s.Send(HttpMethod.Post, "Documents/Create", Form("report", (string)report["No"], "title", "Prelim", "status", "UnVerified"));
                var again = new MultipartFormDataContent();
                again.Add(new StringContent(study), "StudyInstanceUID");
                again.Add(new StringContent(sop), "SOPInstanceUID");
                again.Add(new ByteArrayContent(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }), "file", "key.jpg");
                // Equal Document values mean the second upload joined the first draft instead of
                // starting a new one.
                Assert.Equal((string)keyImage["Document"], (string)(await s.Send(HttpMethod.Post, "KeyImages/Create", again))["Document"]);

                // Passing images as the key image's No asks for that key image in the new
                // document.
                var document = await s.Send(HttpMethod.Post, "Documents/Create", Form("report", (string)report["No"], "title", "CT chest",
                    "status", "Draft", "findings", "No nodule.", "images", (string)keyImage["No"]));
                var copies = await s.Send(HttpMethod.Get, "KeyImages/FromDocument?id=" + document["Id"]);
                Assert.Single(copies);
                // A different No means the key image was copied into the new document rather than
                // moved; the search by document below must return that same copy.
                Assert.NotEqual((int)keyImage["No"], (int)copies[0]["No"]);
                var searched = await s.Send(HttpMethod.Get, "KeyImages/Search?offset=0&limit=10&document=" + document["Id"]);
                Assert.Equal((int)copies[0]["No"], (int)searched["Items"].Single()["No"]);

                // Edit saves a new, final copy that carries the key image; the study follows.
                var final = await s.Send(HttpMethod.Put, "Documents/Edit", Form("id", (string)document["Id"], "status", "Final", "findings", "Small nodule."));
                Assert.Equal("Small nodule.", (string)final["Findings"]);
                // The final copy has its own Id, and it again holds exactly one key image.
                Assert.Single(await s.Send(HttpMethod.Get, "KeyImages/FromDocument?id=" + final["Id"]));
                // Status is read back through Model, so the change must reach the stored study,
                // not just the documents.
                Assert.Equal((int)ReportStatus.Final, (int)new Model().FindStudy(study).ReportStatus);
                // Documents/Titles must include the title given when the documents were created.
                Assert.Contains("CT chest", (await s.Send(HttpMethod.Get, "Documents/Titles")).ToObject<string[]>());
            }
        }

        [Fact]
        public async Task TemplateFolderWithItemsIsSearchedMovedThenDeleted()
        {
            using (var s = new Session())
            {
                // Both folders are made with parent 0, so they sit side by side. Each response's
                // No is the folder's key for the calls below.
                var from = await s.Send(HttpMethod.Post, "TemplateFolders/Create", Form("parent", "0", "name", "Chest"));
                var to = await s.Send(HttpMethod.Post, "TemplateFolders/Create", Form("parent", "0", "name", "Archive"));
                await s.Send(HttpMethod.Post, "TemplateItems/Create", Form("parent", (string)from["No"], "name", "Normal", "findings", "Clear lungs."));
                await s.Send(HttpMethod.Post, "TemplateItems/Create", Form("parent", (string)from["No"], "name", "Pneumonia", "findings", "Consolidation."));
                // ItemCount on the folder must reflect the two items just created under it.
                Assert.Equal(2, (int)(await s.Send(HttpMethod.Get, "TemplateFolders/Find?no=" + from["No"]))["ItemCount"]);
                Assert.Equal("Chest", (string)(await s.Send(HttpMethod.Get, "TemplateFolders/Search?offset=0&limit=10&no=" + from["No"]))["Items"].Single()["Name"]);
                Assert.Equal(2, (int)(await s.Send(HttpMethod.Get, "TemplateItems/Search?offset=0&limit=10&parent=" + from["No"]))["Count"]);

                // PATCH moves Chest under Archive; the form body carries no and parent.
                await s.Send(new HttpMethod("PATCH"), "TemplateFolders/Update", Form("no", (string)from["No"], "parent", (string)to["No"]));
                var children = await s.Send(HttpMethod.Get, "TemplateFolders/FromParent?no=" + to["No"]);
                Assert.Equal((int)from["No"], (int)children.Single()["No"]);
                // Archive is now Chest's parent, so this asks to put a folder under its own child,
                // and the service must answer 400. Parameters ride in the query string because
                // Status sends no body.
                Assert.Equal(HttpStatusCode.BadRequest, await s.Status(new HttpMethod("PATCH"), "TemplateFolders/Update?no=" + to["No"] + "&parent=" + from["No"]));

                // After deletion, Find on the folder must answer 404 rather than an empty result.
                await s.Send(HttpMethod.Delete, "TemplateFolders/Delete?no=" + from["No"]);
                Assert.Equal(HttpStatusCode.NotFound, await s.Status(HttpMethod.Get, "TemplateFolders/Find?no=" + from["No"]));
            }
        }

        [Fact]
        public async Task AnnotationSavedOnAnInstanceIsReadBackFromTheStudyAndAnEditReplacesIt()
        {
            // No study is imported: the annotation is saved against these UIDs alone, and Ticks
            // keep them new for each run.
            string study = "1.2.826.0.1.3680043.8.9998." + DateTime.Now.Ticks;
            using (var s = new Session())
            {
                // The data field must come back as exactly the same string when read by study
                // below.
                var saved = await s.Send(HttpMethod.Post, "Annotations/Create", Form("viewid", "v1", "patientid", "P1", "studyinstanceuid", study,
                    "seriesinstanceuid", study + ".1", "sopinstanceuid", study + ".1.1", "data", "{\"arrow\":[1,2]}"));
                var read = (await s.Send(HttpMethod.Get, "Annotations/FromStudy?uid=" + study)).Single();
                Assert.Equal("{\"arrow\":[1,2]}", (string)read["Data"]);
                Assert.Equal(study + ".1.1", (string)read["SOPInstanceUID"]);

                // Edit answers with a new record, and the lookup by instance returns only that
                // one. Its No matches the edit's, and its ReferenceNo points back to the saved
                // record.
                var edited = await s.Send(HttpMethod.Put, "Annotations/Edit", Form("no", (string)saved["No"], "viewid", "v1", "data", "{\"arrow\":[3,4]}"));
                read = (await s.Send(HttpMethod.Get, "Annotations/FromInstance?uid=" + study + ".1.1")).Single();
                Assert.Equal((int)edited["No"], (int)read["No"]);
                Assert.Equal((int)saved["No"], (int)read["ReferenceNo"]);
                // Once the edit refers to it, deleting the original must be refused with 409.
                Assert.Equal(HttpStatusCode.Conflict, await s.Status(HttpMethod.Delete, "Annotations/Delete?no=" + saved["No"]));
            }
        }
    }
}
