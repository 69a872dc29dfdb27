using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Util;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Net;
using CALVATIA.ServiceModel;
using Moq;
using Xunit;

namespace DSPTests
{
    /// <summary>
    /// 010's DICOM network jobs against Debian's dcmtk tools on 127.0.0.1.
    /// </summary>
    public class DicomNetworkTests : IDisposable
    {
        private const string CTImageStorage = "1.2.840.10008.5.1.4.1.1.2";
        private const string ExplicitLittle = "1.2.840.10008.1.2.1";
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "dsptests-" + Guid.NewGuid().ToString("N"));

        public DicomNetworkTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            try { Directory.Delete(_folder, true); } catch (Exception) { }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Tuple<int, string> Run(string tool, string args, int timeoutMs = 30000)
        {
            var info = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(timeoutMs), tool + " did not finish");
                return Tuple.Create(p.ExitCode, output + err.Result);
            }
        }

        private static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; }
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("nothing listens on " + port);
        }

        /// <summary>A small CT image in explicit VR little endian, written by dcmtk's dump2dcm.</summary>
        private string MakeImage(string sopInstanceUID)
        {
            var dump = Path.Combine(_folder, "image.dump");
            var pixels = string.Join("\\", Enumerable.Range(0, 16).Select(i => (i * 16).ToString("x2")));
            File.WriteAllText(dump, string.Join("\n",
                "(0008,0016) UI [" + CTImageStorage + "]",
                "(0008,0018) UI [" + sopInstanceUID + "]",
                "(0008,0060) CS [CT]",
                "(0010,0010) PN [Test^Patient]",
                "(0010,0020) LO [P001]",
                "(0020,000d) UI [1.2.826.0.1.3680043.2.1343.9.1]",
                "(0020,000e) UI [1.2.826.0.1.3680043.2.1343.9.2]",
                "(0028,0002) US 1",
                "(0028,0004) CS [MONOCHROME2]",
                "(0028,0010) US 4",
                "(0028,0011) US 4",
                "(0028,0100) US 8",
                "(0028,0101) US 8",
                "(0028,0102) US 7",
                "(0028,0103) US 0",
                "(7fe0,0010) OB " + pixels) + "\n");
            var file = Path.Combine(_folder, sopInstanceUID + ".dcm");
            var r = Run("dump2dcm", "+te \"" + dump + "\" \"" + file + "\"");
            Assert.True(r.Item1 == 0, r.Item2);
            return file;
        }

        /// <summary>Reads the file's elements; their values stay in the stream, so it is kept open while they are used.</summary>
        private static T ReadFile<T>(string file, Func<ElementSet, T> use)
        {
            var set = new ElementSet();
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            using (var reader = new ElementReader(fs))
            {
                while (fs.Length > fs.Position)
                    set.Add(reader.Read());
                return use(set);
            }
        }

        private static string SopInstanceUID(string file)
        {
            return ReadFile(file, set => DataReader.Read(set[Tag.SOP_INSTANCE_UID]).ToString().TrimEnd('\0', ' '));
        }

        private static SCU Connect(int port, string abstractSyntax, string transferSyntax, out AssociateResponse response)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(new IPEndPoint(IPAddress.Loopback, port));
            var scu = new SCU(socket);
            var context = new AssociateRQPresentationContext { PresentationContextID = 1, AbstractSyntaxUID = new UID(abstractSyntax) };
            context.TransferSyntaxUIDs.Add(new UID(transferSyntax));
            var request = new AssociateRequest
            {
                CalledAETitle = new ApplicationEntity("DSP"),
                CallingAETitle = new ApplicationEntity("TESTSCU"),
                ImplementationClassUID = new UID("1.2.826.0.1.3680043.2.1343.9"),
                ImplementationVersionName = "DSPTESTS",
            };
            request.AssociateRQPresentationContexts.Add(context);
            response = scu.SendAssociateRequest(request);
            return scu;
        }

        /// <summary>A handler that accepts the calling AE and records what Import is given.</summary>
        private Mock<IDICOMApiHandler> Handler(Action<string> imported)
        {
            var api = new Mock<IDICOMApiHandler> { DefaultValue = DefaultValue.Mock };
            var provider = new Provider(1) { Name = "P1", AETitle = "DSP", IsAnonymous = false, AllowAnonymousUsers = false };
            var config = new SCPConfig { TempFolder = Path.Combine(_folder, "temp"), Provider = provider, ImplementationClassUID = new UID("1.2.826.0.1.3680043.2.1343.8"), ImplementationVersionName = "DSP", Logger = Mock.Of<IDICOMServerLogger>() };
            api.Setup(a => a.GetSCPConfig(1)).Returns(config);
            api.Setup(a => a.FindUsersFromProvider(1, It.IsAny<OrderBy[]>())).Returns(new[] { new User(1, 1) { AETitle = "TESTSCU" } });
            api.Setup(a => a.Import(It.IsAny<string>(), It.IsAny<string>(), DBMethod.Storage, It.IsAny<string>(), It.IsAny<int?>()))
                .Returns((string file, string name, DBMethod m, string uploader, int? institution) =>
                {
                    imported(file);
                    return new ImportResult(ImportStatus.Success, file);
                });
            return api;
        }

        private static Server StartServer(Mock<IDICOMApiHandler> api, out int port)
        {
            port = FreePort();
            var creator = new Mock<IDICOMApiHandlerCreator>();
            creator.Setup(c => c.Create()).Returns(api.Object);
            var server = new Server(1, port, creator.Object);
            server.Start();
            return server;
        }

        [Fact]
        public void ScuEchoesToServer()
        {
            var api = Handler(f => { });
            using (var server = StartServer(api, out var port))
            using (var scu = Connect(port, "1.2.840.10008.1.1", TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN, out var response))
            {
                Assert.Equal(AssociateResponseType.Acknowledge, response.ResponseType);
                var echo = scu.SendEchoRequest(1);
                Assert.NotNull(echo);
                Assert.Equal(0, (int)DataReader.Read(echo[Tag.STATUS]).ToDoubleArray()[0]);
                scu.SendReleaseRequest();
            }
        }

        [Fact]
        public void ServerStoresFileFromStorescu()
        {
            var uid = "1.2.826.0.1.3680043.2.1343.9.3";
            var file = MakeImage(uid);
            string importedUid = null;
            var api = Handler(f => importedUid = SopInstanceUID(f));
            using (var server = StartServer(api, out var port))
            {
                var r = Run("storescu", "-v -aet TESTSCU -aec DSP 127.0.0.1 " + port + " \"" + file + "\"");
                Assert.True(r.Item1 == 0, r.Item2);
                Assert.Contains("Received Store Response (Success)", r.Item2);
            }
            Assert.Equal(uid, importedUid);
        }

        [Fact]
        public void ScuStoresFileToStorescp()
        {
            var uid = "1.2.826.0.1.3680043.2.1343.9.4";
            var file = MakeImage(uid);
            var output = Path.Combine(_folder, "received");
            Directory.CreateDirectory(output);
            var port = FreePort();
            var info = new ProcessStartInfo("storescp", "-aet DSP -od \"" + output + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var storescp = Process.Start(info))
            {
                try
                {
                    WaitForPort(port);
                    using (var scu = Connect(port, CTImageStorage, ExplicitLittle, out var response))
                    {
                        Assert.Equal(AssociateResponseType.Acknowledge, response.ResponseType);
                        var result = ReadFile(file, set => scu.SendStorageRequest(1, set));
                        Assert.NotNull(result);
                        Assert.Equal(0, (int)DataReader.Read(result[Tag.STATUS]).ToDoubleArray()[0]);
                        scu.SendReleaseRequest();
                    }
                    var received = Directory.GetFiles(output);
                    Assert.Single(received);
                    Assert.Equal(uid, SopInstanceUID(received[0]));
                }
                finally
                {
                    storescp.Kill();
                    storescp.WaitForExit();
                }
            }
        }
    }
}
