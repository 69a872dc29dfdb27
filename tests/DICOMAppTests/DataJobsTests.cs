/*
 * Integration tests for DICOMApp's data jobs. Most tests import a newly generated secondary
 * capture file through Model.Import and host the app on a free loopback port with WebApp.Start.
 * They log in as Admin with a cookie-keeping HttpClient, post a job request, take the job Id from
 * the JSON reply and poll the matching Find endpoint until Running is false. Results are checked
 * through Model, through dcmdump output, or through files left by dcmtk SCP processes started as
 * peers. All tests share the databases of DICOMAppTests, and each import uses a new study UID and
 * patient name.
 */
using CALVATIA.DICOMApp;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using Microsoft.Owin.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DICOMAppTests
{
    /// <summary>
    /// Edit, delete/trash/restore, export, C-STORE send, print, echo and auto delete of DICOMApp,
    /// through its web contracts where it has one. Test files are made with dcmtk's dump2dcm.
    /// </summary>
    public class DataJobsTests
    {
        /// <summary>
        /// RunClassConstructor runs a type's static constructor at most once, so calling it from
        /// several test classes still triggers a single reset.
        /// </summary>
        static DataJobsTests()
        {
            // The databases are reset once, by DICOMAppTests, before any test uses them.
            RuntimeHelpers.RunClassConstructor(typeof(DICOMAppTests).TypeHandle);
        }

        static int FreePort()
        {
            // Binding to port 0 lets the operating system pick an unused loopback port; the
            // listener is stopped at once so the port is free for the server or peer started
            // afterwards.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static async Task<HttpClient> StartAsync(string url)
        {
            // The cookie container keeps the session cookie set by the login POST, so every later
            // call on this client is made as Admin; gzip replies are unpacked automatically.
            var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.GZip });
            var login = await client.PostAsync(url + "login", Form("Id", "Admin", "Password", "password"));
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            return client;
        }

        static FormUrlEncodedContent Form(params string[] pairs)
        {
            var form = new List<KeyValuePair<string, string>>();
            // Arguments alternate name and value: Form("a", "1", "b", "2") gives a=1&b=2. An odd
            // count makes pairs[i + 1] run past the end and throw.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                form.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            }
            return new FormUrlEncodedContent(form);
        }

        static string Field(string json, string name)
        {
            // Takes the first "name": anywhere in the text, nested objects included, skips an
            // optional opening quote and captures up to the next quote, comma or closing brace.
            // For {"Id":7,"Running":false}, Field(json, "Running") is "false" and Field(json,
            // "Id") is "7". A missing name yields an empty string, and a value containing a comma
            // is cut at the comma.
            return Regex.Match(json, "\"" + name + "\":\"?([^\",}]*)").Groups[1].Value;
        }

        /// <summary>Polls a job's Find operation until it stops running; returns its JSON.</summary>
        static async Task<string> WaitAsync(HttpClient client, string url)
        {
            // At most 100 polls 200 ms apart, about 20 seconds plus request time, before the job
            // counts as stuck.
            for (int i = 0; i < 100; i++)
            {
                string json = await client.GetStringAsync(url);
                if (Field(json, "Running") == "false")
                {
                    return json;
                }
                await Task.Delay(200);
            }
            throw new TimeoutException(url);
        }

        static string Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                // Standard error is drained asynchronously while standard output is read, so a
                // child that fills one pipe cannot block on it; the text returned is all of stdout
                // followed by all of stderr.
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + error.Result;
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Imports one 8x8 secondary capture image of a new study (and series) and returns it.
        /// </summary>
        static Instance ImportNew(string patientName, string studyDate)
        {
            // The ticks make the study root differ on each call; the series and instance UIDs add
            // suffixes to it, so one call gives one new study with one series and one image.
            string root = "1.2.826.0.1.3680043.10.1." + DateTime.UtcNow.Ticks;
            string dump = Path.GetTempFileName();
            string file = dump + ".dcm";
            // The dump describes 8 rows by 8 columns at 8 bits, so the pixel data holds 64 bytes,
            // i*4 for i from 0 to 63, written in hex as 00, 04 … fc.
            File.WriteAllLines(dump, new[]
            {
                "(0002,0001) OB 00\\01", "(0002,0002) UI =SecondaryCaptureImageStorage", "(0002,0003) UI " + root + ".1.1",
                "(0002,0010) UI =LittleEndianExplicit", "(0008,0016) UI =SecondaryCaptureImageStorage", "(0008,0018) UI " + root + ".1.1",
                "(0008,0020) DA " + studyDate, "(0008,0060) CS OT", "(0010,0010) PN " + patientName, "(0010,0020) LO " + patientName,
                "(0020,000d) UI " + root, "(0020,000e) UI " + root + ".1", "(0020,0013) IS 1", "(0028,0002) US 1",
                "(0028,0004) CS MONOCHROME2", "(0028,0010) US 8", "(0028,0011) US 8", "(0028,0100) US 8", "(0028,0101) US 8",
                "(0028,0102) US 7", "(0028,0103) US 0", "(0028,0030) DS 0.5\\0.5", "(7fe0,0010) OB " + string.Join("\\", Enumerable.Range(0, 64).Select(i => (i * 4).ToString("x2"))),
            });
            Run("dump2dcm", "--write-file " + dump + " " + file);
            // Import runs directly on the model as Admin rather than through the web app. The
            // generated files are deleted right after, and later checks reach the stored image
            // through model.GetFile.
            ImportResult result = new Model().Import(file, DBMethod.Import, "Admin", null);
            File.Delete(dump);
            File.Delete(file);
            Assert.Equal(ImportStatus.Success, result.Status);
            return result.Instance;
        }

        [Fact]
        public async Task EditingThePatientNameRewritesTheDicomHeader()
        {
            Instance instance = ImportNew("Before^Edit", "20200102");
            string url = "http://127.0.0.1:" + FreePort() + "/viewer/";
            using (WebApp.Start<DICOMApp.Startup>(url))
            using (var client = await StartAsync(url))
            {
                var request = await client.PostAsync(url + "api/EditStudy/Request", Form("uid", instance.StudyInstanceUID, "patientName", "After^Edit"));
                // The request reply carries the job Id; once the job stops running, its status
                // JSON gives the Description and the new StudyInstanceUID.
                string status = await WaitAsync(client, url + "api/EditStudy/Find?id=" + Field(await request.Content.ReadAsStringAsync(), "Id"));
                Assert.Equal("Completed", Field(status, "Description"));

                var model = new Model();
                // After the edit, no instance remains under the old study UID. The edited image
                // sits under the UID the job reports, and its file must show the new name, the SOP
                // instance UID the database holds, and no dcmdump warning lines.
                Assert.Empty(model.FindInstancesFromStudy(instance.StudyInstanceUID));
                Instance edited = model.FindInstancesFromStudy(Field(status, "StudyInstanceUID")).Single();
                string dump = Run("dcmdump", await model.GetFile(edited));
                Assert.Contains("[After^Edit]", dump);
                Assert.Contains("(0008,0018) UI [" + edited.SOPInstanceUID + "]", dump);
                Assert.DoesNotContain("W: ", dump);
            }
        }

        [Fact]
        public async Task DeletedSeriesGoesToTheTrashBoxAndComesBackOnRestore()
        {
            Instance instance = ImportNew("Trash^Me", "20200103");
            var model = new Model();
            DeleteStatus deleting = model.Delete("admin", null, new[] { instance.SeriesInstanceUID }, null, null);
            // Delete runs as a job; its status is polled up to 100 times at 100 ms intervals
            // before the outcome is checked.
            for (int i = 0; i < 100 && model.FindDeleteStatus(deleting.Id).Running; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("Completed", deleting.Description);
            Assert.Null(model.FindInstance(instance.SOPInstanceUID));
            // The deleted image must be gone from the instance table and present exactly once in
            // the trash.
            TrashInstance trashed = model.FindTrashInstancesFromSeries(instance.SeriesInstanceUID).Single();

            string url = "http://127.0.0.1:" + FreePort() + "/viewer/";
            using (WebApp.Start<DICOMApp.Startup>(url))
            using (var client = await StartAsync(url))
            {
                // The trash tree names the series node Series-<No>, while the restore request is
                // sent with the id series-<No>.
                Assert.Contains("\"Series-" + trashed.No + "\"", await client.GetStringAsync(url + "api/TrashBox/Tree"));
                var request = await client.PostAsync(url + "api/TrashBox/RestoreRequest", Form("id", "series-" + trashed.No));
                string status = await WaitAsync(client, url + "api/TrashBox/FindRestoring?id=" + Field(await request.Content.ReadAsStringAsync(), "Id"));
                Assert.Equal("Completed", Field(status, "Description"));
                // Exactly one instance is restored; afterwards the image and its file must exist
                // again and the trash must hold nothing for the series.
                Assert.Equal("1", Field(status, "SuccessCount"));
            }
            Assert.NotNull(model.FindInstance(instance.SOPInstanceUID));
            Assert.True(File.Exists(await model.GetFile(instance)));
            Assert.Empty(model.FindTrashInstancesFromSeries(instance.SeriesInstanceUID));
        }

        [Fact]
        public async Task ZipExportOfAStudyHoldsADicomdir()
        {
            Instance instance = ImportNew("Export^Me", "20200104");
            string url = "http://127.0.0.1:" + FreePort() + "/viewer/";
            using (WebApp.Start<DICOMApp.Startup>(url))
            using (var client = await StartAsync(url))
            {
                var request = await client.PostAsync(url + "api/DICOMExport/Request", Form("studies", instance.StudyInstanceUID, "packType", "Zip", "exportType", "DICOMDIR"));
                string id = Field(await request.Content.ReadAsStringAsync(), "Id");
                Assert.Equal("Completed", Field(await WaitAsync(client, url + "api/DICOMExport/Find?id=" + id), "Description"));
                // The zip's entry names are stored as plain text in its headers.
                string zip = System.Text.Encoding.ASCII.GetString(await client.GetByteArrayAsync(url + "api/DICOMExport/Download?id=" + id));
                Assert.StartsWith("PK", zip);
                Assert.Contains("DICOMDIR", zip);
                Assert.Contains("IMAGE/00000000", zip);
            }
        }

        [Fact]
        public async Task StorageSendsAStudyToAStorescp()
        {
            Instance instance = ImportNew("Send^Me", "20200105");
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            int port = FreePort();
            // storescp writes each received object as a file under folder and listens on port; the
            // 500 ms sleep gives it time to start listening before the send.
            using (var storescp = Process.Start(new ProcessStartInfo("storescp", "-od " + folder + " " + port) { UseShellExecute = false }))
            {
                try
                {
                    Thread.Sleep(500);
                    string url = "http://127.0.0.1:" + FreePort() + "/viewer/";
                    using (WebApp.Start<DICOMApp.Startup>(url))
                    using (var client = await StartAsync(url))
                    {
                        // With column set to PatientName, the copy that arrives is expected to
                        // carry an empty patient name, as asserted below, while keeping the same
                        // SOP instance UID.
                        var request = await client.PostAsync(url + "api/DICOMStorage/Request", Form("studies", instance.StudyInstanceUID, "calledAETitle", "STORESCP",
                            "callingAETitle", "DICOMAPP", "ipAddress", "127.0.0.1", "port", port.ToString(), "column", "PatientName"));
                        string status = await WaitAsync(client, url + "api/DICOMStorage/Find?id=" + Field(await request.Content.ReadAsStringAsync(), "Id"));
                        Assert.Equal("Completed", Field(status, "Description"));
                    }
                    string received = Directory.GetFiles(folder).Single();
                    string dump = Run("dcmdump", received);
                    Assert.Contains(instance.SOPInstanceUID, dump);
                    Assert.Contains("(0010,0010) PN (no value available)", dump);
                }
                finally
                {
                    // The SCP runs until killed, so finally kills it, waits for it and removes the
                    // folder whether or not the asserts passed.
                    storescp.Kill();
                    storescp.WaitForExit();
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public async Task PrintToADcmprscpEndsCompletedWithAFilm()
        {
            Instance instance = ImportNew("Print^Me", "20200107");
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "database"));
            int port = FreePort();
            // The system dcmpstat.cfg is copied with its port line rewritten, so dcmprscp listens
            // on a free port rather than the one in the file. dcmprscp then runs in folder as
            // printer IHEFULL.
            File.WriteAllText(Path.Combine(folder, "print.cfg"), File.ReadAllText("/etc/dcmtk/dcmpstat.cfg").Replace("Port = 10005", "Port = " + port));
            using (var dcmprscp = Process.Start(new ProcessStartInfo("dcmprscp", "-c print.cfg -p IHEFULL") { UseShellExecute = false, WorkingDirectory = folder }))
            {
                try
                {
                    Thread.Sleep(500);
                    // A decimal comma culture still sends the requested image size with a point.
                    CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
                    string url = "http://127.0.0.1:" + FreePort() + "/viewer/";
                    using (WebApp.Start<DICOMApp.Startup>(url))
                    using (var client = await StartAsync(url))
                    {
                        // Print options are sent as form fields; format STANDARD\1,1 is the
                        // standard display format of one column and one row, a single image box.
                        var request = await client.PostAsync(url + "api/DICOMPrint/Request", Form("viewId", "print", "instance", instance.SOPInstanceUID, "frameIndex", "0",
                            "invertColor", "false", "flipHorizontal", "false", "flipVertical", "false", "realSize", "true", "windowCenter", "128", "windowWidth", "256",
                            "calledAETitle", "IHEFULL", "callingAETitle", "DICOMAPP", "ipAddress", "127.0.0.1", "port", port.ToString(),
                            "filmSize", "8INX10IN", "orientation", "PORTRAIT", "format", "STANDARD\\1,1"));
                        string status = await WaitAsync(client, url + "api/DICOMPrint/Find?id=" + Field(await request.Content.ReadAsStringAsync(), "Id"));
                        Assert.Equal("Completed", Field(status, "Description"));
                    }
                    // The print SCP keeps each printed film as a hardcopy grayscale image.
                    Assert.Contains("(0028,0010) US 8", Run("dcmdump", Directory.GetFiles(Path.Combine(folder, "database"), "HG_*.dcm").Single()));
                }
                finally
                {
                    CultureInfo.DefaultThreadCurrentCulture = null;
                    dcmprscp.Kill();
                    dcmprscp.WaitForExit();
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public async Task EchoIsAnsweredByAStorescpARefusingPeerReportsTheRejectionAndAClosedPortNoConnection()
        {
            // There are three echo targets: a storescp that accepts, a storescp started with
            // --refuse, and a newly chosen free port on which nothing listens.
            int port = FreePort();
            int refusing = FreePort();
            using (var storescp = Process.Start(new ProcessStartInfo("storescp", port.ToString()) { UseShellExecute = false }))
            using (var refuser = Process.Start(new ProcessStartInfo("storescp", "--refuse " + refusing) { UseShellExecute = false }))
            {
                try
                {
                    Thread.Sleep(500);
                    string url = "http://127.0.0.1:" + FreePort() + "/viewer/";
                    using (WebApp.Start<DICOMApp.Startup>(url))
                    using (var client = await StartAsync(url))
                    {
                        string json = await (await client.PostAsync(url + "api/DICOMEcho/Request", Form("callingAETitle", "DICOMAPP", "calledAETitle", "STORESCP", "ipAddress", "127.0.0.1", "port", port.ToString()))).Content.ReadAsStringAsync();
                        // A successful echo reports a TCP connection and a status of 0000.
                        Assert.Equal("true", Field(json, "TcpResult"));
                        Assert.Equal("0000", Field(json, "Status"));

                        json = await (await client.PostAsync(url + "api/DICOMEcho/Request", Form("callingAETitle", "DICOMAPP", "calledAETitle", "STORESCP", "ipAddress", "127.0.0.1", "port", refusing.ToString()))).Content.ReadAsStringAsync();
                        Assert.Equal("true", Field(json, "TcpResult"));
                        // The refusing peer still accepts the TCP connection, so the failure shows
                        // as an associate reject with result RejectedPermanent.
                        Assert.Contains("\"AssociateReject\":{\"Result\":\"RejectedPermanent\"", json);

                        json = await (await client.PostAsync(url + "api/DICOMEcho/Request", Form("callingAETitle", "DICOMAPP", "calledAETitle", "NOBODY", "ipAddress", "127.0.0.1", "port", FreePort().ToString()))).Content.ReadAsStringAsync();
                        // Nothing listens on this port, so the TCP connection itself fails and
                        // Status holds FFFFFFFF.
                        Assert.Equal("false", Field(json, "TcpResult"));
                        Assert.Equal("FFFFFFFF", Field(json, "Status"));
                    }
                }
                finally
                {
                    storescp.Kill();
                    storescp.WaitForExit();
                    refuser.Kill();
                    refuser.WaitForExit();
                }
            }
        }

        [Fact]
        public void AutoDeleteMovesTheOldestStudyPastTheNumberToTheTrashBox()
        {
            // The early study date makes this study sort before the newer one when studies are
            // ordered by StudyDate.
            Instance oldest = ImportNew("Oldest^Study", "19000101");
            Instance newer = ImportNew("Newer^Study", "20200106");
            var model = new Model();
            // This counts every study now in the shared database, including those left by other
            // tests.
            int count = model.AllStudies(0, -1).Items.Length;
            // Auto delete is enabled with a limit one below the current count, ordered by
            // StudyDate, and with Hour set to the current local hour in which RunScheduledDeletes
            // is called. The run must therefore remove exactly one study.
            Assert.True(model.UpdateAutoDeleteSetting(new AutoDeleteSetting
            {
                Enabled = true,
                NumberOfStudies = count - 1,
                NumberOfStudiesColumn = "StudyDate",
                Hour = DateTime.Now.Hour,
            }));

            model.RunScheduledDeletes();

            Assert.Equal(count - 1, model.AllStudies(0, -1).Items.Length);
            Assert.Null(model.FindStudy(oldest.StudyInstanceUID));
            Assert.NotNull(model.FindStudy(newer.StudyInstanceUID));
            // The removed study goes to the trash marked as created by Trash.AUTO, and today's
            // auto delete result records one removed study.
            Assert.Equal(Trash.AUTO, model.FindTrashInstancesFromStudy(oldest.StudyInstanceUID).Single().CreatedBy);
            Assert.Equal(1, model.GetTodayAutoDeleteResult("").RemovedStudies);

            var result = model.GetTodayAutoDeleteResult("");
            // Both the auto delete result and a trash delete result are stored with an Error text
            // and read back, so the error field must round-trip.
            result.Error = "FailedToAutoDelete";
            Assert.True(model.UpdateAutoDeleteResult(result));
            Assert.Equal("FailedToAutoDelete", model.FindAutoDeleteResult(result.No).Error);
            int trash = model.AddTrashDeleteResult(new TrashDeleteResult { CreatedAt = DateTime.UtcNow, TimeZone = "", Settings = "{}", Error = "FailedToDeleteTrash" });
            Assert.Equal("FailedToDeleteTrash", model.FindTrashDeleteResult(trash).Error);
        }
    }
}
