using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;
using Xunit;
using Image = CALVATIA.DICOM3.Imaging.Image;

namespace ImagingTests
{
    public class ImagingTests : IDisposable
    {
        private const string ExplicitLittle = "1.2.840.10008.1.2.1";

        /// <summary>
        /// One folder per test instance, deleted with everything in it by Dispose.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ImagingTests" + Guid.NewGuid().ToString("N"));

        public ImagingTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Monochrome2_16bit_is_rescaled_windowed_and_encoded_to_png()
        {
            // Stored values with intercept -1024: -1024, -100, 0, 50, 100 and 1024 HU.
            var stored = new ushort[] { 0, 924, 1024, 1074, 1124, 2048 };
            var file = WriteFile("mono.dcm", 3, 2, "MONOCHROME2", 16, 1, 1, -1024, OW(stored));

            var image = Read(file);
            var pixels = new PixelDataDecoder(image).DecodeFirstFrame();
            // The window 200 wide at 0 spans -100 to 100 HU: 0 gives 128, 50 gives 192, and values
            // at or past either end clamp to 0 and 255.
            var bitmap = new BilinearFilter(image).GetBitmap(PseudoColor.None, 0, pixels, 1.0, 0, 0, 3, 2, false, false, false, 200, 0, image.MaxValues[0], image.MinValues[0]);

            // Pixels are read back after encoding to PNG.
            using (var png = ToPng(bitmap))
            {
                Assert.Equal(new[] { 0, 0, 128, 192, 255, 255 }, Grays(png, 3, 2));
            }
        }

        [Fact]
        public void Rgb_with_planar_configuration_1_keeps_its_colours()
        {
            // Red, green, blue and white, stored plane by plane.
            var planes = new byte[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255 };
            var file = WriteFile("rgb.dcm", 2, 2, "RGB", 8, 3, 1, 0, new ElementCreator(0x7FE0, 0x0010, ExplicitLittle).Create(false, planes));

            var image = Read(file);
            var pixels = new PixelDataDecoder(image).DecodeFirstFrame();
            var bitmap = new BilinearFilter(image).GetBitmap(PseudoColor.None, 0, pixels, 1.0, 0, 0, 2, 2, false, false, false, 255, 127, image.MaxValues[0], image.MinValues[0]);

            using (var png = ToPng(bitmap))
            {
                // Pixel 0 takes the first byte of each plane, pixel 3 the last.
                Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), png.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), png.GetPixel(1, 0).ToArgb());
                Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), png.GetPixel(0, 1).ToArgb());
                Assert.Equal(Color.FromArgb(255, 255, 255).ToArgb(), png.GetPixel(1, 1).ToArgb());
            }
        }

        [Fact]
        public void Rle_pixel_data_is_decoded_through_dcmtk()
        {
            // Values 0 to 1500 in steps of 100.
            var stored = Enumerable.Range(0, 16).Select(i => (ushort)(i * 100)).ToArray();
            var native = WriteFile("native.dcm", 4, 4, "MONOCHROME2", 16, 1, 1, 0, OW(stored));
            var rle = Path.Combine(_folder, "rle.dcm");
            // dcmcrle must be on the PATH; the paths are quoted so a temp folder with spaces still
            // works.
            using (var process = Process.Start(new ProcessStartInfo("dcmcrle", "\"" + native + "\" \"" + rle + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            var image = Read(rle);
            // 1.2.840.10008.1.2.5 is RLE Lossless, so the file really was re-encoded.
            Assert.Equal("1.2.840.10008.1.2.5", image.TransferSyntaxUID);

            var pixels = new PixelDataDecoder(image).DecodeFirstFrame();
            // RLE is lossless, so every decoded little-endian 16-bit sample equals its stored
            // value.
            Assert.Equal(stored, Enumerable.Range(0, 16).Select(i => BitConverter.ToUInt16(pixels, i * 2)));
            // 15 * 100 = 1500, the largest stored value.
            Assert.Equal(1500, image.MaxValues[0]);
        }

        [Fact]
        public void Rectangle_statistics_are_rescaled_values()
        {
            var stored = new ushort[] { 10, 20, 30, 40, 50, 60, 70, 80, 90 };
            var file = WriteFile("measure.dcm", 3, 3, "MONOCHROME2", 16, 1, 2, -5, OW(stored));
            var image = Read(file);

            // Columns 1-2 of rows 0-1: 20, 30, 50, 60, times 2 minus 5.
            var value = image.FileMetadata.FrameBuffer.GetMinMax(0, 1, 0, 2, 1, true);

            Assert.Equal(4, value.Count);
            Assert.Equal(35, value.Min);
            Assert.Equal(115, value.Max);
            // The rescaled 35, 55, 95 and 115 sum to 300, so the mean is 75.
            Assert.Equal(75, value.Mean);
        }

        [Fact]
        public void Coronal_plane_takes_one_row_of_every_slice_top_slice_first()
        {
            var images = new Image[3];
            for (int k = 0; k < 3; k++)
            {
                // Slice k holds 100 * k + pixel index; slices are written out of order.
                var z = new[] { 2, 0, 1 }[k];
                var stored = Enumerable.Range(0, 4).Select(i => (ushort)(100 * z + i)).ToArray();
                // Passing z writes position and orientation, which place each slice in the stack.
                var file = WriteFile("slice" + k + ".dcm", 2, 2, "MONOCHROME2", 16, 1, 1, 0, OW(stored), z);
                images[k] = Read(file);
            }

            var creator = new MPRCreator(images);
            Assert.True(creator.ReadyCoronal());

            var frame = creator.DecodeCoronalFrame(1);
            var values = Enumerable.Range(0, 6).Select(i => BitConverter.ToUInt16(frame, i * 2)).ToArray();

            // Row 1 of slices z = 2, 1, 0.
            Assert.Equal(new ushort[] { 202, 203, 102, 103, 2, 3 }, values);
            // The coronal frame is as high as there are slices (3) and as wide as a slice (2).
            Assert.Equal(3, creator.Results[1].Height);
            Assert.Equal(203, creator.Results[1].MaxValues[0]);
        }

        [Fact]
        public void Print_samples_are_windowed_to_12_bits_and_flipped()
        {
            var stored = new ushort[] { 0, 1000 };
            var file = WriteFile("print.dcm", 2, 1, "MONOCHROME1", 16, 1, 1, 0, OW(stored));
            var image = Read(file);
            var pixels = new PixelDataDecoder(image).DecodeFirstFrame();

            int smallest, largest;
            // 12 bits span 0 to 4095.
            var samples = new PrintFilter(image).Get12BitMonocrome2(pixels, 1000, 500, 1000, 0, false, true, false, out smallest, out largest);

            // MONOCHROME1 is inverted and the row is flipped, so 1000 (black) comes first.
            Assert.Equal(new ushort[] { 0, 4095 }, samples);
            Assert.Equal(0, smallest);
            Assert.Equal(4095, largest);
        }

        private static Element OW(ushort[] values) => new ElementCreator(0x7FE0, 0x0010, ExplicitLittle).Create(true, values);

        private Image Read(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                var image = ImageReader.Read(stream);
                image.SourceFile = file;
                return image;
            }
        }

        private string WriteFile(string name, int width, int height, string photometric, int bitsAllocated, int samples, double slope, int intercept, Element pixelData, double? z = null)
        {
            // The media storage UIDs match the dataset's SOP Class and SOP Instance UIDs, as the
            // file meta group requires; both instance UIDs come from the file name.
            var meta = new List<Element>
            {
                new ElementCreator(0x0002, 0x0002, ExplicitLittle).Create(new UID("1.2.840.10008.5.1.4.1.1.7")),
                new ElementCreator(0x0002, 0x0003, ExplicitLittle).Create(new UID("1.2.3.4." + Math.Abs(name.GetHashCode()))),
                new ElementCreator(0x0002, 0x0010, ExplicitLittle).Create(new UID(ExplicitLittle)),
            };

            var set = new List<Element>
            {
                new ElementCreator(0x0008, 0x0016, ExplicitLittle).Create(new UID("1.2.840.10008.5.1.4.1.1.7")),
                new ElementCreator(0x0008, 0x0018, ExplicitLittle).Create(new UID("1.2.3.4." + Math.Abs(name.GetHashCode()))),
            };
            if (z.HasValue)
            {
                // Position 0,0,z with rows along x and columns along y stacks the slices along z.
                set.Add(new ElementCreator(0x0020, 0x0032, ExplicitLittle).Create(new DecimalString("0"), new DecimalString("0"), new DecimalString(z.Value.ToString())));
                set.Add(new ElementCreator(0x0020, 0x0037, ExplicitLittle).Create(new[] { "1", "0", "0", "0", "1", "0" }.Select(v => new DecimalString(v)).ToArray()));
            }

            set.Add(new ElementCreator(0x0028, 0x0002, ExplicitLittle).Create(false, (ushort)samples));
            set.Add(new ElementCreator(0x0028, 0x0004, ExplicitLittle).Create(new CodeString(photometric)));
            // Planar configuration 1 (plane by plane) is written only for three-sample images.
            if (samples == 3)
                set.Add(new ElementCreator(0x0028, 0x0006, ExplicitLittle).Create(false, (ushort)1));
            set.Add(new ElementCreator(0x0028, 0x0010, ExplicitLittle).Create(false, (ushort)height));
            set.Add(new ElementCreator(0x0028, 0x0011, ExplicitLittle).Create(false, (ushort)width));
            set.Add(new ElementCreator(0x0028, 0x0100, ExplicitLittle).Create(false, (ushort)bitsAllocated));
            // Bits stored and high bit, with high bit one less: 12 and 11 for 16-bit, 8 and 7 for
            // 8-bit.
            set.Add(new ElementCreator(0x0028, 0x0101, ExplicitLittle).Create(false, (ushort)(bitsAllocated == 16 ? 12 : 8)));
            set.Add(new ElementCreator(0x0028, 0x0102, ExplicitLittle).Create(false, (ushort)(bitsAllocated == 16 ? 11 : 7)));
            // Pixel representation 0 means unsigned samples.
            set.Add(new ElementCreator(0x0028, 0x0103, ExplicitLittle).Create(false, (ushort)0));
            set.Add(new ElementCreator(0x0028, 0x1052, ExplicitLittle).Create(new DecimalString(intercept.ToString())));
            set.Add(new ElementCreator(0x0028, 0x1053, ExplicitLittle).Create(new DecimalString(slope.ToString())));
            set.Add(pixelData);

            var path = Path.Combine(_folder, name);
            using (var stream = new FileStream(path, FileMode.Create))
            using (var writer = new ElementWriter(stream))
            {
                // The group length element must hold the byte count of the meta elements after it,
                // so they are written once to memory to measure them.
                var group = new MemoryStream();
                using (var measure = new ElementWriter(group, true))
                    measure.Write(meta);

                // Order: magic number, group length, the meta group it measures, then the dataset.
                writer.WriteMagicNumber();
                writer.Write(new ElementCreator(0x0002, 0x0000, ExplicitLittle).Create((uint)group.Length));
                writer.Write(meta);
                writer.Write(set);
            }

            return path;
        }

        private static Bitmap ToPng(BitmapSource bitmap)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // The stream is never closed because a GDI+ Bitmap reads from its stream as long as
            // the bitmap lives; Position is reset so decoding starts at the first byte.
            var memory = new MemoryStream();
            encoder.Save(memory);
            memory.Position = 0;

            return new Bitmap(memory);
        }

        private static int[] Grays(Bitmap png, int width, int height)
        {
            // Row by row, the order of the stored array.
            var grays = new List<int>();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = png.GetPixel(x, y);
                    // With no pseudo colour every pixel must be gray.
                    Assert.True(c.R == c.G && c.G == c.B);
                    grays.Add(c.R);
                }

            return grays.ToArray();
        }
    }
}
