/*
 * Runs integration tests of the blob layer against a local Azurite blob server, and skips them
 * when the server program is not on PATH. Each test wraps its body in Azurite.Start. That call
 * reuses a server already listening on port 10000, or launches one and kills it on dispose. The
 * tests point the shared BlobManager and BlobUploader singletons at development storage and at a
 * new bucket name each run, so runs never see each other's blobs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CALVATIA.DSP;
using CALVATIA.ServiceModel.Blob;
using Xunit;

namespace LibsTests
{
    public class BlobTests
    {
        [AzuriteFact]
        public async Task UploadsListsDownloadsAndDeletesABlobInAzurite()
        {
            using (Azurite.Start())
            {
                // Nothing in the program sets AccessKey; its host would, with a storage connection string.
                BlobManager.Instance.AccessKey = "UseDevelopmentStorage=true";
                // The Guid "N" format adds 32 lowercase hex digits with no hyphens. The result is
                // a 41-character name of lowercase letters and digits that is new on each run.
                var model = BlobManager.Instance.GetBlobModel("libstests" + Guid.NewGuid().ToString("N"));
                var file = Path.GetTempFileName();
                var back = Path.GetTempFileName();
                File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5 });
                try
                {
                    await model.BucketCreate();
                    Assert.True(await model.BucketExists());
                    Assert.True(await model.Upload("pacs/study.blob", file));
                    // The bucket is new, so the one uploaded key is the only entry Find can
                    // return.
                    Assert.Equal(new[] { "pacs/study.blob" }, model.Find());
                    Assert.True(await model.Download("pacs/study.blob", back));
                    // The empty temp file at back must now hold the same five bytes that were
                    // written to file.
                    Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(back));
                    Assert.True(await model.Delete("pacs/study.blob"));
                    Assert.False(await model.Exists("pacs/study.blob"));
                }
                finally
                {
                    File.Delete(file);
                    File.Delete(back);
                }
            }
        }

        [AzuriteFact]
        public async Task BlobUploaderStoresAFileUnderTheKeyOfAPacsNameWithAnUnderscore()
        {
            using (Azurite.Start())
            {
                BlobManager.Instance.AccessKey = "UseDevelopmentStorage=true";
                var cache = Path.Combine(Path.GetTempPath(), "libstests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(cache);
                var file = Path.Combine(cache, "source.dcm");
                File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
                BlobUploader.Instance.CacheFolder = cache;
                BlobUploader.Instance.BucketName = "libstests" + Guid.NewGuid().ToString("N");
                BlobUploader.Instance.Interval = 100;
                try
                {
                    Assert.True(await BlobUploader.Instance.Ready());
                    var files = new BlobFileModel();
                    Assert.True(files.Upload("1.2.3", "1.2.3.1", "1.2.3.1.1", "main_pacs", file, false, 0, 0));
                    BlobUploader.Instance.StartTimer();
                    var model = BlobManager.Instance.GetBlobModel(BlobUploader.Instance.BucketName);
                    // Polls up to 50 times at 200 ms, about 10 seconds, for the timer-driven
                    // upload to show a blob, and stops as soon as Find returns anything.
                    for (var i = 0; i < 50 && model.Find().Length == 0; i++)
                        await Task.Delay(200);
                    // The stored key must equal the one GetKey derives from the same study,
                    // series, instance and PACS arguments.
                    Assert.Equal(new[] { files.GetKey("1.2.3", "1.2.3.1", "1.2.3.1.1", "main_pacs", false, 0, 0) }, model.Find());
                }
                finally
                {
                    // The timer is stopped before the cache folder it was given is deleted
                    // recursively.
                    await BlobUploader.Instance.StopTimer();
                    Directory.Delete(cache, true);
                }
            }
        }
    }

    /// <summary>A fact that is skipped when Azurite's blob server (npm package azurite) is not on PATH.</summary>
    public sealed class AzuriteFactAttribute : FactAttribute
    {
        public AzuriteFactAttribute()
        {
            // Program is null when no PATH directory holds azurite-blob, so xunit reports the test
            // as skipped instead of failed.
            if (Azurite.Program == null)
                Skip = "azurite-blob is not on PATH; install it with: npm install -g azurite@3.37.0";
        }
    }

    /// <summary>Starts Azurite's blob server on 127.0.0.1:10000 (the development storage account) unless one listens there.</summary>
    internal static class Azurite
    {
        /// <summary>
        /// Checks the PATH entries in order and keeps the first that holds a file named exactly
        /// azurite-blob. An unset PATH becomes one empty entry, which checks the current directory.
        /// </summary>
        public static readonly string Program = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, "azurite-blob"))
            .FirstOrDefault(File.Exists);

        public static IDisposable Start()
        {
            // A server already on the port is reused, and a Started with no process leaves it
            // running on dispose.
            if (Listening())
                return new Started(null);
            var process = Process.Start(new ProcessStartInfo(Program,
                "--blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence --disableTelemetry --silent")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            var started = new Started(process);
            // Makes up to 100 checks 200 ms apart, about 20 seconds, for the port to accept
            // connections, then returns the handle either way.
            for (var i = 0; i < 100 && !Listening(); i++)
            {
                // An early exit is reported with everything the process wrote to its redirected
                // output and error streams.
                if (process.HasExited)
                    throw new InvalidOperationException("azurite-blob exited: " + process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd());
                Thread.Sleep(200);
            }
            return started;
        }

        private static bool Listening()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // A completed connect means something accepts on the port, while a refused one
                    // raises SocketException.
                    client.Connect("127.0.0.1", 10000);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private sealed class Started : IDisposable
        {
            private readonly Process process;

            public Started(Process process)
            {
                this.process = process;
            }

            public void Dispose()
            {
                // Null marks a reused server, which this handle does not own.
                if (process == null)
                    return;
                if (!process.HasExited)
                    process.Kill();
                // Waits for the killed or finished process to end before its handle is disposed.
                process.WaitForExit();
                process.Dispose();
            }
        }
    }
}
