using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CALVATIA.Owin.FileSystems;
using Ionic.Zip;
using Microsoft.Owin.FileSystems;
using Owin;
using Xunit;

namespace WebTests
{
    public class ZipStartup
    {
        public static string ZipPath;
        public const string Password = "test-password";

        // The static file part of DICOMApp's Startup.
        public void Configuration(IAppBuilder app)
        {
            var option = new Microsoft.Owin.StaticFiles.FileServerOptions
            {
                FileSystem = new MemoryFileSystem(new ZipDirectoryEnumerator(ZipPath, Password)),
                EnableDefaultFiles = true
            };
            option.DefaultFilesOptions.DefaultFileNames.Clear();
            option.DefaultFilesOptions.DefaultFileNames.Add("index.html");
            option.StaticFileOptions.ServeUnknownFileTypes = true;
            app.UseFileServer(option);
        }
    }

    public class FileServerTests
    {
        [Fact]
        public async Task PasswordZipIsServedWithDefaultFile()
        {
            ZipStartup.ZipPath = Path.Combine(Path.GetTempPath(), "webtests-" + Path.GetRandomFileName());
            using (var zip = new ZipFile())
            {
                zip.Password = ZipStartup.Password;
                zip.AddEntry("index.html", "<html>viewer</html>", Encoding.UTF8);
                zip.AddEntry("Js/App.js", "var a = 1;", Encoding.UTF8);
                zip.Save(ZipStartup.ZipPath);
            }
            try
            {
                using (var server = TestServer.Start<ZipStartup>())
                using (var client = server.CreateClient())
                {
                    Assert.Equal("<html>viewer</html>", await client.GetStringAsync(""));
                    var script = await client.GetAsync("js/app.js");
                    Assert.Equal(HttpStatusCode.OK, script.StatusCode);
                    Assert.Equal("application/javascript", script.Content.Headers.ContentType.MediaType);
                    Assert.Equal("var a = 1;", await script.Content.ReadAsStringAsync());
                    Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("missing.html")).StatusCode);
                }
            }
            finally
            {
                File.Delete(ZipStartup.ZipPath);
            }
        }

        [Fact]
        public void ZipEnumeratorListsNestedFolderUnderItsParent()
        {
            var data = new MemoryStream();
            using (var zip = new System.IO.Compression.ZipArchive(data, System.IO.Compression.ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry("docs/img/a.png").Open()))
                writer.Write("png");
            data.Position = 0;

            var fileSystem = new MemoryFileSystem(new ZipEnumerator(data));

            IEnumerable<IFileInfo> contents;
            Assert.True(fileSystem.TryGetDirectoryContents("/docs", out contents));
            Assert.Equal(new[] { "img" }, contents.Where(x => x.IsDirectory).Select(x => x.Name));
        }
    }
}
