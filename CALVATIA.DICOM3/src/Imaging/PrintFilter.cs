using System;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Turns a decoded frame into print samples, keeping its size.
    /// </summary>
    public class PrintFilter
    {
        public PrintFilter(Image image)
        {
            Image = image;
        }

        private Image Image { get; }

        /// <summary>
        /// 12-bit MONOCHROME2 samples (0..4095), one per pixel, after the window, inversion
        /// (MONOCHROME1 is inverted as well) and flips. Colour pixels are windowed per sample and
        /// combined by luminance. smallest and largest are the lowest and highest sample written.
        /// </summary>
        public ushort[] Get12BitMonocrome2(byte[] pixels, int windowWidth, int windowCenter, int max, int min, bool invert, bool flipHorizontal, bool flipVertical, out int smallest, out int largest)
        {
            const int levels = 4096;
            var lut = new DisplayLut(Image, pixels, windowWidth, windowCenter, max, min, null, invert, levels);
            var width = Image.Width;
            var height = Image.Height;
            var samples = Image.SamplesPerPixel;
            var output = new ushort[width * height];

            smallest = levels - 1;
            largest = 0;
            for (int y = 0; y < height; y++)
            {
                var sy = flipVertical ? height - 1 - y : y;
                for (int x = 0; x < width; x++)
                {
                    var sx = flipHorizontal ? width - 1 - x : x;
                    var index = (sy * width + sx) * samples;

                    int level;
                    if (samples == 3)
                    {
                        level = (int)Math.Round(
                            0.299 * lut.Levels[Image.GetSample(pixels, index) - lut.Offset] +
                            0.587 * lut.Levels[Image.GetSample(pixels, index + 1) - lut.Offset] +
                            0.114 * lut.Levels[Image.GetSample(pixels, index + 2) - lut.Offset]);
                    }
                    else
                    {
                        level = lut.Levels[Image.GetSample(pixels, index) - lut.Offset];
                    }

                    output[y * width + x] = (ushort)level;
                    if (level < smallest)
                        smallest = level;
                    if (level > largest)
                        largest = level;
                }
            }

            return output;
        }
    }
}
