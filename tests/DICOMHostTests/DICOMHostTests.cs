/*
 * Starts DICOMHost's web app in-process over a DICOMDIR in a temporary folder and checks what it
 * serves. The checks cover the page, the study list and metadata, plus refusals for unknown
 * studies, missing image files and unauthenticated account changes. Startup.Model is a static, so
 * each test sets it before WebApp.Start. One test also runs DICOMHost.exe under mono as a separate
 * process, and others use dcmtk's dump2dcm and storescp as outside tools. Ports come from the OS
 * through a listener bound to port 0.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using DICOMHost;
using Microsoft.Owin.Hosting;
using Xunit;

namespace DICOMHostTests
{
    public class DICOMHostTests
    {
        [Fact]
        public async Task MediaViewerServesItsPageListsTheDicomdirStudiesAndRefusesChanges()
        {
            // A DICOMDIR with one study, written by the project's own DIR and read back as the start does.
            var folder = Path.Combine(Path.GetTempPath(), "DICOMHostTests", Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Patient, study, series and image are linked through their constructors by the parent
            // object or its UID, forming a one-study hierarchy.
            var patient = new DIRPatient { PatientID = "PID001", PatientName = "Doe^Jane" };
            var study = new DIRStudy(patient) { StudyInstanceUID = "1.2.3.1", StudyID = "S1", StudyDate = "2024/01/05" };
            var series = new DIRSeries(study.StudyInstanceUID) { SeriesInstanceUID = "1.2.3.1.1", Modality = "CT" };
            // ReferencedFileID points at a file that is never created, so the image requests below
            // cannot find it.
            var image = new DIRImage(series.SeriesInstanceUID) { SOPInstanceUID = "1.2.3.1.1.1", ReferencedFileID = "DICOM\\IM00001",
                ReferencedSOPClassUIDInFile = "1.2.840.10008.5.1.4.1.1.2", ReferencedTransferSyntaxUIDInFile = TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN };
            // ToElementSet turns the records into the DICOMDIR data set written next.
            var set = new DIR { Patients = new[] { patient }, Studies = new[] { study }, Series = new[] { series }, Images = new[] { image },
                FileSetID = "", ImplementationClassUID = "1.2.3.4", ImplementationVersionName = "1", SOPInstanceUID = "1.2.3.5" }.ToElementSet();
            // The magic number goes first, then the data set. The using block closes the file
            // before DIRReader.Read opens it.
            using (var writer = new ElementWriter(File.Create(Path.Combine(folder, "DICOMDIR")), false))
            {
                writer.WriteMagicNumber();
                writer.Write(set);
            }

            // The Model gets the folder and the DIR read back from the file just written, so the
            // write and read round trip is exercised too.
            Startup.Model = new Model(folder) { DIR = DIRReader.Read(Path.Combine(folder, "DICOMDIR")) };
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The URL has no path, so the page is served at its root.
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();

            using (WebApp.Start<Startup>(url))
            using (var client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip }))
            {
                // Responses may be gzip-compressed, which the handler undoes before the checks.
                Assert.Contains("<title>DICOMHost</title>", await client.GetStringAsync(url));
                var studies = await client.GetStringAsync(url + "api/studies/search?offset=0&limit=10");
                Assert.Contains("\"StudyInstanceUID\":\"1.2.3.1\"", studies);
                Assert.Contains("\"PatientName\":\"Doe^Jane\"", studies);

                // A UID that is not in the DICOMDIR must answer 404.
                var unknown = await client.GetAsync(url + "api/studies/find?uid=9.9.9");
                Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

                // The image file was never written, so its view image is not found.
                var view = await (await client.PostAsync(url + "api/view/request", new StringContent(""))).Content.ReadAsStringAsync();
                // The view Id is pulled from the request's JSON with a regex and sent with the
                // image UID. Since the file is missing, info must answer 404.
                var info = await client.GetAsync(url + "api/images/info?id=" + Regex.Match(view, "\"Id\":\"([^\"]*)\"").Groups[1].Value + "&uid=" + image.SOPInstanceUID);
                Assert.Equal(HttpStatusCode.NotFound, info.StatusCode);

                var change = new HttpRequestMessage(new HttpMethod("PATCH"), url + "api/accounts/update")
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string> { { "id", "admin" }, { "password", "NewSecret1!" } })
                };
                // Without sign-in, the password change must get 401.
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(change)).StatusCode);
            }

            // A refresh whose loads fail, as the image file was never written and "1" is too short for a uid,
            // leaves the DICOMHost process running.
            var hostUrl = "http://localhost:" + FreePort() + "/";
            // DICOMHost.exe runs under mono from the test's base directory, with the folder and
            // port as arguments.
            using (var host = Process.Start(new ProcessStartInfo("mono", "DICOMHost.exe " + folder + " " + new System.Uri(hostUrl).Port)
                { UseShellExecute = false, WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory }))
            using (var client = new HttpClient())
            {
                try
                {
                    // Polls the page up to 50 times, 200 ms apart (about 10 s), stopping once it
                    // answers or the process has exited.
                    for (var i = 0; i < 50 && !host.HasExited; i++)
                        try { await client.GetStringAsync(hostUrl); break; } catch (HttpRequestException) { await Task.Delay(200); }
                    // FormUrlEncodedContent allows a repeated key, so both series values are sent
                    // under series: the real UID and "1".
                    var refresh = await client.PutAsync(hostUrl + "api/view/refresh", new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("id", "refresh1"),
                        new KeyValuePair<string, string>("series", series.SeriesInstanceUID), new KeyValuePair<string, string>("series", "1") }));
                    Assert.True(refresh.IsSuccessStatusCode);
                    // The one-second wait gives the refresh's loads time to fail before the
                    // process is checked.
                    await Task.Delay(1000);
                    Assert.False(host.HasExited);
                }
                finally
                {
                    // Runs even when an assert above fails, and kills the host only if it is still
                    // running.
                    if (!host.HasExited) host.Kill();
                }
            }
        }

        /// <summary>
        /// The listener is stopped before returning, so the port is free for the caller to bind but
        /// is not reserved.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task DicomdirMadeByReadFolderServesTheMetaDataOfItsImages()
        {
            // IMAGES/IM0001 written by dcmtk's dump2dcm, its DICOMDIR by DIRReader.ReadFolder.
            var folder = Path.Combine(Path.GetTempPath(), "DICOMHostTests", Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "IMAGES"));
            // The dump gives the SOP, study and series UIDs that ReadFolder files the image under.
            var dump = Path.GetTempFileName();
            File.WriteAllLines(dump, new[] { "(0002,0010) UI =LittleEndianExplicit", "(0008,0016) UI =SecondaryCaptureImageStorage",
                "(0008,0018) UI 1.2.3.9.1.1", "(0020,000d) UI 1.2.3.9", "(0020,000e) UI 1.2.3.9.1", "(7fe0,0010) OB 00\\00" });
            // WaitForExit makes sure IM0001 exists before ReadFolder scans the folder.
            Process.Start(new ProcessStartInfo("dump2dcm", "--write-file " + dump + " " + Path.Combine(folder, "IMAGES", "IM0001")) { UseShellExecute = false }).WaitForExit();
            File.Delete(dump);
            // The progress callback ignores its total, index and error arguments.
            var dir = await DIRReader.ReadFolder(folder, true, (total, index, error) => { });
            using (var writer = new ElementWriter(File.Create(Path.Combine(folder, "DICOMDIR")), false))
            {
                writer.WriteMagicNumber();
                writer.Write(dir.ToElementSet());
            }

            Startup.Model = new Model(folder) { DIR = DIRReader.Read(Path.Combine(folder, "DICOMDIR")) };
            var url = "http://127.0.0.1:" + FreePort() + "/";
            using (WebApp.Start<Startup>(url))
            using (var client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip }))
            {
                // Metadata for the SOP UID must echo that UID as a Value in its JSON.
                var metaData = await client.GetAsync(url + "api/instances/metadata?uid=1.2.3.9.1.1");
                Assert.Equal(HttpStatusCode.OK, metaData.StatusCode);
                Assert.Contains("\"Value\":\"1.2.3.9.1.1\"", await metaData.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task EchoToARefusingPeerReportsTheRejection()
        {
            var port = FreePort();
            // storescp started with --refuse rejects associations on the given port.
            using (var refuser = Process.Start(new ProcessStartInfo("storescp", "--refuse " + port) { UseShellExecute = false }))
            {
                try
                {
                    // A fixed 500 ms gives storescp time to start listening before the echo.
                    Thread.Sleep(500);
                    // The Model points at the temp folder with no DICOMDIR read, since the echo
                    // needs none.
                    Startup.Model = new Model(Path.GetTempPath());
                    var url = "http://127.0.0.1:" + FreePort() + "/";
                    using (WebApp.Start<Startup>(url))
                    using (var client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip }))
                    {
                        // The echo goes from calling title DICOMHOST to called title STORESCP at
                        // the refuser's port.
                        var echo = await client.PostAsync(url + "api/DICOMEcho/Request", new FormUrlEncodedContent(new Dictionary<string, string>
                            { { "callingAETitle", "DICOMHOST" }, { "calledAETitle", "STORESCP" }, { "ipAddress", "127.0.0.1" }, { "port", port.ToString() } }));
                        Assert.Equal(HttpStatusCode.OK, echo.StatusCode);
                        // The rejection comes back inside a 200 response, as AssociateReject with
                        // Result RejectedPermanent.
                        Assert.Contains("\"AssociateReject\":{\"Result\":\"RejectedPermanent\"", await echo.Content.ReadAsStringAsync());
                    }
                }
                finally
                {
                    // Kill and then WaitForExit, so the refuser has ended before the using block
                    // disposes it.
                    refuser.Kill();
                    refuser.WaitForExit();
                }
            }
        }
    }
}
