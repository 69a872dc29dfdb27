using CALVATIA.DICOMApp;
using CALVATIA.DSP;
using Microsoft.Owin.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DICOMAppTests
{
    /// <summary>
    /// Browse, search and view studies through the web contracts of the service started
    /// in-process: a CT series of four 32x32 slices and a CR image of 48x40, made with dump2dcm
    /// and stored through Model.Import.
    /// </summary>
    public class StudiesFixture : IDisposable
    {
        /// <summary>
        /// The UIDs are fixed: instances are &lt;study&gt;.1.&lt;n&gt;, and the series is
        /// &lt;study&gt;.1.
        /// </summary>
        public const string CT = "1.2.826.0.1.3680043.9999.11.1";
        public const string CR = "1.2.826.0.1.3680043.9999.11.2";

        readonly IDisposable _server;

        /// <summary>
        /// xUnit builds this once for all StudiesTests, so the studies are imported and the service
        /// is started a single time.
        /// </summary>
        public StudiesFixture()
        {
            // DICOMAppTests' static constructor deletes the databases; let it run before they are used.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DICOMAppTests).TypeHandle);
            // The folder is kept because the file-size check reads the .dcm files back from it.
            string folder = Path.Combine(Path.GetTempPath(), "StudiesTests");
            Directory.CreateDirectory(folder);
            var model = new Model();
            for (int z = 0; z < 4; z++)
            {
                // 32 by 32 pixels of 2 bytes each make 2048 bytes.
                var pixels = new byte[32 * 32 * 2];
                for (int i = 0; i < 32 * 32; i++)
                {
                    int x = i % 32, y = i / 32;
                    // Pixels are 1024 outside and 1824 inside a disc about the centre. Its radius
                    // grows with the slice, from 6 at z=0 to 12 at z=3. With intercept -1024 these
                    // read as 0 and 800. BitConverter writes in machine byte order, which matches
                    // LittleEndianExplicit on little-endian hosts.
                    BitConverter.GetBytes((ushort)(1024 + ((x - 16) * (x - 16) + (y - 16) * (y - 16) < (6 + 2 * z) * (6 + 2 * z) ? 800 : 0))).CopyTo(pixels, i * 2);
                }
                // Slices lie 2 mm apart with 1 mm pixels, so a coronal plane of the series is 32
                // columns by 4 slices.
                Import(model, folder, "ct" + z, pixels, "OW", CT, "1.2.840.10008.5.1.4.1.1.2", "CT", "19990115", "STUDIESTEST^CT", "CHEST", 32, 32, 16, z,
                    "(0020,0032) DS [-16\\-16\\" + (z * 2) + "]", "(0020,0037) DS [1\\0\\0\\0\\1\\0]", "(0028,0030) DS [1\\1]", "(0028,1052) DS [-1024]", "(0028,1053) DS [1]");
            }
            // The image is 48 by 40 at 8 bits, and each value is five times its column, from 0 to
            // 235. The description holds the word that the zebra search finds.
            Import(model, folder, "cr", Enumerable.Range(0, 48 * 40).Select(i => (byte)(i % 48 * 5)).ToArray(), "OB", CR, "1.2.840.10008.5.1.4.1.1.1", "CR", "19990301", "STUDIESTEST^CR", "ZEBRA HAND", 48, 40, 8, 0);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/viewer/";
            listener.Stop();
            _server = WebApp.Start<DICOMApp.Startup>(Url);
            Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.GZip });
            var login = Client.PostAsync(Url + "login", new FormUrlEncodedContent(new Dictionary<string, string> { { "Id", "Admin" }, { "Password", "password" } })).Result;
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        }

        public string Url { get; }

        public HttpClient Client { get; }

        /// <summary>
        /// The extra lines are placed before the generated ones.
        /// </summary>
        internal static void Import(Model model, string folder, string name, byte[] pixels, string vr, string study, string sopClass, string modality, string date, string patient, string description, int width, int height, int bits, int number, params string[] more)
        {
            string raw = Path.Combine(folder, name + ".raw"), dump = Path.Combine(folder, name + ".txt"), file = Path.Combine(folder, name + ".dcm");
            File.WriteAllBytes(raw, pixels);
            var lines = new List<string>
            {
                "(0002,0010) UI =LittleEndianExplicit", "(0002,0002) UI [" + sopClass + "]", "(0002,0003) UI [" + study + ".1." + (number + 1) + "]",
                "(0008,0016) UI [" + sopClass + "]", "(0008,0018) UI [" + study + ".1." + (number + 1) + "]", "(0008,0020) DA [" + date + "]", "(0008,0060) CS [" + modality + "]",
                "(0008,1030) LO [" + description + "]", "(0010,0010) PN [" + patient + "]", "(0010,0020) LO [" + patient.Replace("^", "") + "]",
                "(0020,000d) UI [" + study + "]", "(0020,000e) UI [" + study + ".1]", "(0020,0013) IS [" + (number + 1) + "]",
                "(0028,0002) US 1", "(0028,0004) CS [MONOCHROME2]", "(0028,0010) US " + height, "(0028,0011) US " + width,
                "(0028,0100) US " + bits, "(0028,0101) US " + bits, "(0028,0102) US " + (bits - 1), "(0028,0103) US 0",
            };
            lines.InsertRange(0, more);
            // dump2dcm reads the pixel data from the raw file.
            lines.Add("(7fe0,0010) " + vr + " =" + raw);
            File.WriteAllLines(dump, lines);
            using (var p = Process.Start(new ProcessStartInfo("dump2dcm", "--write-file \"" + dump + "\" \"" + file + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                // A failed conversion stops here, before Model.Import is given a file that was
                // never written.
                Assert.Equal(0, p.ExitCode);
            }
            Assert.Equal(ImportStatus.Success, model.Import(file, DBMethod.Storage, "Admin", null).Status);
        }

        public void Dispose()
        {
            Client.Dispose();
            _server.Dispose();
        }
    }

    public class StudiesTests : IClassFixture<StudiesFixture>
    {
        readonly StudiesFixture _f;

        public StudiesTests(StudiesFixture fixture)
        {
            _f = fixture;
        }

        async Task<string> Get(string path, HttpStatusCode status = HttpStatusCode.OK)
        {
            var response = await _f.Client.GetAsync(_f.Url + "api/" + path);
            Assert.Equal(status, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        static int[] PngSize(byte[] png)
        {
            // The PNG signature comes first. IHDR then holds the width at bytes 16 to 19 and the
            // height at 20 to 23, big-endian.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
            return new[] { png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23] };
        }

        [Fact]
        public async Task SearchFiltersByNameModalityDateAndWord()
        {
            string search = "Studies/Search?offset=0&limit=50";
            // The first three filters match only the CT study, and the word filter only the CR
            // one. The closing quote stops a UID from matching as the prefix of a longer one.
            foreach (var filter in new[] { "&patientName=STUDIESTEST%5ECT", "&modality=CT", "&studyDate=1999/01/01~1999/01/31", "&word=zebra" })
            {
                string json = await Get(search + filter);
                bool ct = filter != "&word=zebra";
                Assert.Equal(ct, json.Contains(StudiesFixture.CT + "\""));
                Assert.Equal(!ct, json.Contains(StudiesFixture.CR + "\""));
            }
        }

        [Fact]
        public async Task ViewRendersFrameAndCoronalPlaneAsPng()
        {
            var request = await _f.Client.PostAsync(_f.Url + "api/View/Request", new StringContent(""));
            // Item 3 after splitting on quotes is the value of the first JSON property: {"Id":"v"}
            // gives {, Id, :, v, }.
            string id = (await request.Content.ReadAsStringAsync()).Split('"')[3];

            // The 48 by 40 image at zoom 2 renders as 96 by 80.
            var png = await _f.Client.GetByteArrayAsync(_f.Url + "api/Images/Png?id=" + id + "&uid=" + StudiesFixture.CR + ".1.1&width=96&height=80&zoom=2&ww=255&wc=127");
            Assert.Equal(new[] { 96, 80 }, PngSize(png));

            string planes = await Get("Images/CoronalInfo?id=" + id + "&uid=c." + StudiesFixture.CT + ".1");
            // There is one coronal plane per row, numbered up to 31 for 32 rows. Plane 16 is 32
            // columns by 4 slices.
            Assert.Contains("\"c." + StudiesFixture.CT + ".1.31\"", planes);
            png = await _f.Client.GetByteArrayAsync(_f.Url + "api/Images/Png?id=" + id + "&uid=c." + StudiesFixture.CT + ".1.16&width=32&height=4&ww=400&wc=40");
            Assert.Equal(new[] { 32, 4 }, PngSize(png));
        }

        [Fact]
        public async Task CircleAndPolygonMeasureThePixelsTheyEnclose()
        {
            // The CR image's pixel value is five times its column.
            var request = await _f.Client.PostAsync(_f.Url + "api/View/Request", new StringContent(""));
            string image = "?id=" + (await request.Content.ReadAsStringAsync()).Split('"')[3] + "&uid=" + StudiesFixture.CR + ".1.1&";
            // A shape centred on column 30 averages 30 × 5 = 150. The second ellipse is cut by the
            // top edge but stays symmetric about that column.
            Assert.Contains("\"Mean\":150.0,", await Get("Images/Circle" + image + "x=30&y=20&radiusX=3&radiusY=3"));
            Assert.Contains("\"Mean\":150.0,", await Get("Images/Circle" + image + "x=30&y=1&radiusX=10&radiusY=2"));
            // The square from 10 to 20 includes both edges: 11 × 11 = 121 pixels.
            Assert.Contains("\"Count\":121}", await Get("Images/Polygon" + image + "points=10&points=10&points=20&points=10&points=20&points=20&points=10&points=20"));
        }

        [Fact]
        public async Task MarkingAFavouriteSetsTheStudysFlag()
        {
            // The flag stays set on the shared study for the rest of the class.
            var update = await _f.Client.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), _f.Url + "api/Studies/Update?uid=" + StudiesFixture.CR + "&isfavorite=true"));
            Assert.Equal(HttpStatusCode.OK, update.StatusCode);
            Assert.Contains("\"IsFavorite\":true", await Get("Studies/Find?uid=" + StudiesFixture.CR));
            string favorites = await Get("Studies/Search?offset=0&limit=50&isfavorite=true");
            Assert.Contains(StudiesFixture.CR + "\"", favorites);
            Assert.DoesNotContain(StudiesFixture.CT + "\"", favorites);
        }

        [Fact]
        public void PatientAgeCountsWholeYearsUpToTheStudyDate()
        {
            var model = new Model();
            // One day short of the birthday gives 53. Both date forms are read, and an empty birth
            // date gives -1.
            Assert.Equal(53, model.GetPatientAge("2024/05/09", "1970/05/10"));
            Assert.Equal(54, model.GetPatientAge("20240510", "19700510"));
            Assert.Equal(-1, model.GetPatientAge("2024/05/10", ""));
        }

        [Fact]
        public async Task StoredStudyHoldsSizesBodyPartsAndPhysicianOfItsInstances()
        {
            // This test uses a third study of its own, so the fixture's studies keep their
            // contents.
            const string uid = "1.2.826.0.1.3680043.9999.11.3";
            string folder = Path.Combine(Path.GetTempPath(), "StudiesTests");
            var parts = new[] { "HEAD", "NECK" };
            for (int n = 0; n < 2; n++)
            {
                // 8 by 8 at 8 bits is 64 bytes. Each instance gets its own body part and the same
                // referring physician.
                StudiesFixture.Import(new Model(), folder, "ot" + n, new byte[64], "OB", uid, "1.2.840.10008.5.1.4.1.1.7", "OT", "19990401", "STUDIESTEST^OT", "OT", 8, 8, 8, n,
                    "(0020,000e) UI [" + uid + "." + (n + 1) + "]", "(0018,0015) CS [" + parts[n] + "]", "(0008,0090) PN [STUDIES^REFERRING]");
            }
            string study = await Get("Studies/Find?uid=" + uid);
            // FileSize is the sum of both stored files.
            Assert.Contains("\"FileSize\":" + (new FileInfo(Path.Combine(folder, "ot0.dcm")).Length + new FileInfo(Path.Combine(folder, "ot1.dcm")).Length) + ",", study);
            Assert.Contains("\"BodyPartsInStudy\":\"HEAD NECK\"", study);
            Assert.Contains("\"ReferringPhysicianName\":\"STUDIES^REFERRING\"", study);
            // UpdatedAt must be set, not left at the default DateTime of year 1.
            Assert.DoesNotContain("\"UpdatedAt\":\"0001", study);
            Assert.Contains("\"HEAD NECK\"", await Get("BodyParts/All?study=true"));
            Assert.Contains("\"STUDIES^REFERRING\"", await Get("Studies/ReferringPhysicianNames"));
        }

        [Fact]
        public async Task UnknownUidGives404()
        {
            await Get("Studies/Find?uid=9.9.9", HttpStatusCode.NotFound);
            await Get("Instances/MetaData?uid=9.9.9", HttpStatusCode.NotFound);
            await Get("Images/Thumbnail?uid=9.9.9", HttpStatusCode.NotFound);
        }
    }
}
