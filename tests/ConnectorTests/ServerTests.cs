using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CALVATIA.DICOM3;
using ConnectorNetwork;
using Xunit;

namespace ConnectorTests
{
    /// <summary>
    /// ConnectorNetwork's DICOM Server/SCP against Debian's dcmtk tools on 127.0.0.1. The provider admits one
    /// user (KNOWNSCU from 127.0.0.1) and does not allow anonymous users.
    /// </summary>
    public class ServerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "connectortests-" + Guid.NewGuid().ToString("N"));
        private readonly Server _server;
        private readonly int _port;

        public ServerTests()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so that the server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Only Save is created here, because Directory.GetFiles in StoredFileLandsInSaveFolder
            // throws if the folder is missing.
            Directory.CreateDirectory(Path.Combine(_folder, "Save"));
            // Users holds the one caller these tests may use: AE title KNOWNSCU from 127.0.0.1.
            // With anonymous users refused, any other calling AE title is turned away, as
            // UnknownCallerIsRejected expects.
            _server = new Server
            {
                Port = _port,
                AETitle = "CONNSCP",
                IsAnonymous = false,
                AllowAnonymousUsers = false,
                Users = new[] { new User { AETitle = "KNOWNSCU", IPAddress = "127.0.0.1", Port = 104 } },
                ImplementationClassUID = new UID("1.2.392.200224.1.2000"),
                ImplementationVersionName = "1.0",
                TempFolder = Path.Combine(_folder, "Temp"),
                SaveFolder = Path.Combine(_folder, "Save"),
                LogPath = Path.Combine(_folder, "Logs")
            };
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
            // Failures here are swallowed so that a file still held open cannot fail a test that
            // has already passed.
            try { Directory.Delete(_folder, true); } catch (Exception) { }
        }

        private static Tuple<int, string> Run(string tool, string args)
        {
            var info = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                // Stderr is read asynchronously while stdout is read to the end. Neither pipe can
                // then fill up and stall the tool before it exits.
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000), tool + " did not finish");
                return Tuple.Create(p.ExitCode, output + err.Result);
            }
        }

        [Fact]
        public void EchoFromKnownUserSucceeds()
        {
            var r = Run("echoscu", "-v -aet KNOWNSCU -aec CONNSCP 127.0.0.1 " + _port);
            Assert.True(r.Item1 == 0, r.Item2);
            Assert.Contains("Received Echo Response (Success)", r.Item2);
        }

        [Fact]
        public void StoredFileLandsInSaveFolder()
        {
            var dump = Path.Combine(_folder, "ct.dump");
            File.WriteAllText(dump, string.Join("\n",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.2]",
                "(0008,0018) UI [1.2.826.0.1.3680043.2.1143.11011.1]",
                "(0010,0020) LO [C011]",
                "(0020,000d) UI [1.2.826.0.1.3680043.2.1143.11011.2]",
                "(0020,000e) UI [1.2.826.0.1.3680043.2.1143.11011.3]") + "\n");
            var file = Path.Combine(_folder, "ct.dcm");
            // +te makes dump2dcm write Explicit VR Little Endian. The exit code must be 0 before
            // anything is sent.
            Assert.Equal(0, Run("dump2dcm", "+te \"" + dump + "\" \"" + file + "\"").Item1);

            var r = Run("storescu", "-v -aet KNOWNSCU -aec CONNSCP 127.0.0.1 " + _port + " \"" + file + "\"");

            Assert.True(r.Item1 == 0, r.Item2);
            Assert.Contains("Received Store Response (Success)", r.Item2);
            // The saved file name is expected to end in "_" followed by the SOP Instance UID
            // (0008,0018) from the dump above.
            var saved = Directory.GetFiles(Path.Combine(_folder, "Save"), "*_1.2.826.0.1.3680043.2.1143.11011.1.dcm");
            Assert.Single(saved);
        }

        [Fact]
        public void UnknownCallerIsRejected()
        {
            var r = Run("echoscu", "-v -aet STRANGER -aec CONNSCP 127.0.0.1 " + _port);
            Assert.NotEqual(0, r.Item1);
            // echoscu exits non-zero when the association is rejected, and it prints the rejection
            // reason.
            Assert.Contains("Calling AE Title Not Recognized", r.Item2);
        }
    }
}
