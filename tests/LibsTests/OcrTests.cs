using System.Diagnostics;
using System.IO;
using Xunit;
using Xunit.Abstractions;

namespace LibsTests
{
    public class OcrTests
    {
        private readonly ITestOutputHelper output;

        public OcrTests(ITestOutputHelper output)
        {
            this.output = output;
        }

        // Reader looks for tessdata beside the entry assembly, which a test host does not have, so the
        // example runs as its own program (OcrExample.exe): it renders the text into a PNG and prints
        // what Reader reads from it.
        [Fact]
        public void ExampleReadsTheTextOfAPngItRenders()
        {
            const string text = "CALVATIA-2024";
            var exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "OcrExample.exe");
            var png = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            var start = new ProcessStartInfo("mono", $"\"{exe}\" {text} \"{png}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                var read = process.StandardOutput.ReadToEnd().Trim();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                File.Delete(png);
                output.WriteLine($"rendered '{text}', read '{read}' {error}");
                Assert.Equal(0, process.ExitCode);
                Assert.Equal(text, read);
            }
        }
    }
}
