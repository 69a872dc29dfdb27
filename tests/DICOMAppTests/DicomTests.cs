/*
 * Network tests of DICOMApp's DICOM server, driven by dcmtk command-line tools. xUnit creates a
 * new instance for each test. The constructor moves the first provider to a free port with
 * anonymous users allowed, saves it and starts ServerManager, and Dispose stops the server and
 * deletes the per-instance work folder. MakeFile writes a tiny secondary capture image with
 * dump2dcm and Store sends files with storescu. The tests then query, move, serve a worklist and
 * check the study limit, reading results from tool output and from the model or database.
 */
using CALVATIA.DICOMApp;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using Xunit;

namespace DICOMAppTests
{
    /// <summary>
    /// The DICOM network jobs of DICOMApp through the running ServerManager, driven by dcmtk.
    /// </summary>
    public class DicomTests : IDisposable
    {
        /// <summary>
        /// This is a unique temporary folder for this instance's dump files, DICOM files and
        /// received files.
        /// </summary>
        private readonly string _work = Path.Combine(Path.GetTempPath(), "dicomtests-" + Guid.NewGuid().ToString("N"));
        private readonly Provider _provider;

        static DicomTests()
        {
            // DICOMAppTests' static constructor starts from fresh databases; it must run before
            // this class opens them, not in the middle of its tests.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DICOMAppTests).TypeHandle);
        }

        public DicomTests()
        {
            Directory.CreateDirectory(_work);
            var model = new Model();
            _provider = model.AllProviders().First();
            // The port and anonymous access are saved before ServerStart is called; every dcmtk
            // call below connects to _provider.Port.
            _provider.Port = FreePort();
            _provider.AllowAnonymousUsers = true;
            Assert.True(model.UpdateProvider(_provider));
            ServerManager.Instance.ServerStart();
        }

        public void Dispose()
        {
            ServerManager.Instance.ServerStop();
            Directory.Delete(_work, true);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string NewUID()
        {
            // A GUID's 16 bytes are read as a little-endian BigInteger; the appended zero byte
            // keeps the sign bit clear, so the number is never negative. It has at most 39 digits,
            // so the UID stays within 44 characters, below DICOM's 64-character limit.
            return "2.25." + new BigInteger(Guid.NewGuid().ToByteArray().Concat(new byte[] { 0 }).ToArray());
        }

        static string Run(string tool, string args)
        {
            var info = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + error.Result;
                // A tool that runs longer than one minute fails the test; reading stderr
                // asynchronously keeps either pipe from blocking the child.
                Assert.True(p.WaitForExit(60000), tool + " did not finish");
                return output;
            }
        }

        /// <summary>Writes a small secondary capture file of one study through dump2dcm.</summary>
        string MakeFile(string study, string patientID, string patientName)
        {
            string dump = Path.Combine(_work, Guid.NewGuid().ToString("N") + ".dump");
            string sop = NewUID();
            // The image is 2x2 at 8 bits, four pixel bytes in all. Each call gets new SOP instance
            // and series UIDs, so every file is a new series in the given study.
            File.WriteAllText(dump, string.Join("\n",
                "(0002,0010) UI =LittleEndianExplicit",
                "(0008,0016) UI =SecondaryCaptureImageStorage",
                "(0008,0018) UI [" + sop + "]",
                "(0008,0020) DA [20240105]",
                "(0008,0060) CS [OT]",
                "(0010,0010) PN [" + patientName + "]",
                "(0010,0020) LO [" + patientID + "]",
                "(0020,000d) UI [" + study + "]",
                "(0020,000e) UI [" + NewUID() + "]",
                "(0028,0002) US 1", "(0028,0004) CS [MONOCHROME2]", "(0028,0010) US 2", "(0028,0011) US 2",
                "(0028,0100) US 8", "(0028,0101) US 8", "(0028,0102) US 7", "(0028,0103) US 0",
                "(7fe0,0010) OB 00\\40\\80\\ff"));
            string file = Path.ChangeExtension(dump, ".dcm");
            Run("dump2dcm", dump + " " + file);
            return file;
        }

        string Store(params string[] files)
        {
            // -v makes storescu print each store response, which the tests count or search for.
            return Run("storescu", "-v -aet TESTSCU -aec " + _provider.AETitle + " 127.0.0.1 " + _provider.Port + " " + string.Join(" ", files));
        }

        [Fact]
        public void StorescuArchivesTwoPatientsAndFindscuFindsThem()
        {
            string study1 = NewUID(), study2 = NewUID();
            // The first patient ID takes the eight characters right after the 2.25. prefix of the
            // study UID; the second file has an empty patient ID, which must be stored as an empty
            // string.
            string output = Store(MakeFile(study1, "PID-" + study1.Substring(5, 8), "Alpha^Anna"), MakeFile(study2, "", "Beta^Bob"));
            // Each of the two files yields one success line.
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("Received Store Response (Success)")));

            var model = new Model();
            var instance = model.FindInstancesFromStudy(study2).Single();
            Assert.Equal("", instance.PatientID);
            Assert.True(File.Exists(model.GetFile(instance).Result));

            // This is a study root query at STUDY level; the backslash between the two UIDs forms
            // a list match, so both patients come back in one query.
            string found = Run("findscu", "-S -aet TESTSCU -aec " + _provider.AETitle + " -k QueryRetrieveLevel=STUDY -k PatientName -k 'StudyInstanceUID=" + study1 + "\\" + study2 + "' 127.0.0.1 " + _provider.Port);
            Assert.Contains("Alpha^Anna", found);
            Assert.Contains("Beta^Bob", found);

            // This patient root query matches the name Beta^Bob, whose stored patient ID is empty.
            found = Run("findscu", "-P -aet TESTSCU -aec " + _provider.AETitle + " -k QueryRetrieveLevel=PATIENT -k PatientName=Beta^Bob -k PatientID 127.0.0.1 " + _provider.Port);
            Assert.Contains("Beta^Bob", found);

            // A SERIES level query under study1 must return the series UID that the import
            // created.
            found = Run("findscu", "-S -aet TESTSCU -aec " + _provider.AETitle + " -k QueryRetrieveLevel=SERIES -k StudyInstanceUID=" + study1 + " -k SeriesInstanceUID 127.0.0.1 " + _provider.Port);
            Assert.Contains(model.FindInstancesFromStudy(study1).Single().SeriesInstanceUID, found);

            // Open-ended date ranges include the boundary day, as closed ranges do.
            found = Run("findscu", "-S -aet TESTSCU -aec " + _provider.AETitle + " -k QueryRetrieveLevel=STUDY -k PatientName -k StudyDate=20240105- -k StudyInstanceUID=" + study1 + " 127.0.0.1 " + _provider.Port);
            Assert.Contains("Alpha^Anna", found);
            found = Run("findscu", "-S -aet TESTSCU -aec " + _provider.AETitle + " -k QueryRetrieveLevel=STUDY -k PatientName -k StudyDate=-20240105 -k StudyInstanceUID=" + study1 + " 127.0.0.1 " + _provider.Port);
            Assert.Contains("Alpha^Anna", found);
        }

        [Fact]
        public void MovescuSendsAStudyToARegisteredNode()
        {
            string study = NewUID();
            Store(MakeFile(study, "MOVE1", "Move^Me"));

            int port = FreePort();
            var model = new Model();
            // The move destination is registered as a user with AE title MOVEDEST at the port
            // where storescp listens; finally removes it again.
            int no = model.AddUser(new User(0, _provider.No) { Name = "MoveDest", AETitle = "MOVEDEST", IPAddress = "127.0.0.1", Port = port });
            string received = Directory.CreateDirectory(Path.Combine(_work, "received")).FullName;
            var storescp = Process.Start(new ProcessStartInfo("storescp", "-aet MOVEDEST -od " + received + " " + port) { UseShellExecute = false });
            try
            {
                System.Threading.Thread.Sleep(500);
                // movescu asks the server to send the study to MOVEDEST; success means the single
                // image arrived in the received folder.
                string output = Run("movescu", "-v -S -aet TESTSCU -aec " + _provider.AETitle + " -aem MOVEDEST -k QueryRetrieveLevel=STUDY -k StudyInstanceUID=" + study + " 127.0.0.1 " + _provider.Port);
                Assert.Contains("Received Final Move Response (Success)", output);
                Assert.Single(Directory.GetFiles(received));
            }
            finally
            {
                storescp.Kill();
                storescp.WaitForExit();
                model.DeleteUser(no);
            }
        }

        [Fact]
        public void FindscuWorklistReturnsAReadyWorkInADateRangeAndMarksItSent()
        {
            string uid = NewUID();
            // The work's study date is two days ahead in yyyy/MM/dd form. The query range runs
            // from today to three days ahead in DICOM yyyyMMdd form, so that date falls inside it.
            var work = new ModalityWork(uid)
            {
                PatientID = "MWL1", PatientName = "Work^List", Modality = "CR", Account = "admin",
                StudyDate = DateTime.Now.AddDays(2).ToString("yyyy/MM/dd"), CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
            };
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (var mwm = new ModalityWorkModel(connection, null))
            {
                Assert.True(mwm.Add(work));
                string range = DateTime.Now.ToString("yyyyMMdd") + "-" + DateTime.Now.AddDays(3).ToString("yyyyMMdd");
                string found = Run("findscu", "-W -aet MWLSCU -aec " + _provider.AETitle + " -k PatientName -k PatientID=MWL1 -k StudyInstanceUID -k StudyDate=" + range + " 127.0.0.1 " + _provider.Port);
                Assert.Contains("Work^List", found);
                // Answering the worklist query marks the work as sent and records the querying AE
                // title, MWLSCU, which is read back here.
                work = mwm.Find(uid);
                Assert.NotNull(work.SendAt);
                Assert.Equal("MWLSCU", work.AETitle);
                mwm.Delete(uid);
            }
        }

        [Fact]
        public void StorescuOfANewStudyIsRefusedOutOfResourcesAtTheStudyLimit()
        {
            uint limit = CALVATIA.DICOMApp.License.Instance.GetLicenseStatus().LimitNumberOfStudies;
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (var studies = new StudyModel(connection, null))
            {
                // Fillers top the study table up to the license limit: with a limit of 100 and 97
                // studies present, three are added. Math.Max gives no fillers when the table is
                // already at or over the limit.
                var filler = Enumerable.Range(0, Math.Max(0, (int)limit - studies.Count())).Select(i => NewUID()).ToArray();
                try
                {
                    foreach (var uid in filler)
                    {
                        Assert.True(studies.Add(new Study { StudyInstanceUID = uid, PatientID = "FILL" }));
                    }
                    string study = NewUID();
                    string output = Store(MakeFile(study, "LIMIT1", "Over^Limit"));
                    // At the limit a new study is refused with OutOfResources and not stored;
                    // finally deletes the fillers even if the asserts fail.
                    Assert.Contains("Refused: OutOfResources", output);
                    Assert.Null(studies.Find(study));
                }
                finally
                {
                    foreach (var uid in filler)
                    {
                        studies.Delete(uid);
                    }
                }
            }
        }
    }
}
