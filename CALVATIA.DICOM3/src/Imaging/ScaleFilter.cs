using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Renders a frame of an Image into a bitmap of the requested size. The frame is flipped,
    /// rotated clockwise by angle degrees about its centre, scaled by zoom and placed with the top
    /// left of its (rotated) bounds at (x, y); what falls outside the image is black. Gray levels
    /// come from the window, the tone curve and inversion; PseudoColor.None is the only pseudo
    /// colour. The subclasses choose how pixels are resampled.
    /// </summary>
    public abstract class ScaleFilter
    {
        private double _zoom = 1.0;
        private double _x;
        private double _y;
        private int _angle;
        private bool _flipHorizontal;
        private bool _flipVertical;

        protected ScaleFilter(Image image)
        {
            Image = image;
        }

        protected Image Image { get; }

        public NonlinearTable NonlinearTable { get; set; }

        /// <summary>
        /// Renders a frame cached under the image's TempFolder (the file named by the frame index),
        /// or decodes it from the source when it is not cached.
        /// </summary>
        public BitmapSource GetBitmap(PseudoColor pseudoColor, int angle, int frame, double zoom, int x, int y, int width, int height, bool invert, bool flipHorizontal, bool flipVertical, int windowWidth, int windowCenter)
        {
            byte[] pixels = null;

            var file = string.IsNullOrEmpty(Image.TempFolder) ? null : Path.Combine(Image.TempFolder, frame.ToString());
            if (file != null && File.Exists(file))
            {
                pixels = File.ReadAllBytes(file);
            }
            else
            {
                using (var decoder = new PixelDataDecoder(Image))
                {
                    var index = 0;
                    foreach (var decoded in decoder.DecodeFrames())
                    {
                        if (index++ == frame)
                        {
                            pixels = decoded;
                            break;
                        }
                    }
                }
            }

            if (pixels == null)
                return null;

            var max = Image.MaxValues != null && frame < Image.MaxValues.Length ? Image.MaxValues[frame] : 0;
            var min = Image.MinValues != null && frame < Image.MinValues.Length ? Image.MinValues[frame] : 0;

            return GetBitmap(pseudoColor, angle, pixels, zoom, x, y, width, height, invert, flipHorizontal, flipVertical, windowWidth, windowCenter, max, min);
        }

        /// <summary>
        /// Renders a decoded frame (as PixelDataDecoder gives it). max and min are the frame's
        /// largest and smallest stored values.
        /// </summary>
        public BitmapSource GetBitmap(PseudoColor pseudoColor, int angle, byte[] pixels, double zoom, int x, int y, int width, int height, bool invert, bool flipHorizontal, bool flipVertical, int windowWidth, int windowCenter, int max, int min)
        {
            _zoom = zoom;
            _x = x;
            _y = y;
            _angle = angle;
            _flipHorizontal = flipHorizontal;
            _flipVertical = flipVertical;

            var lut = new DisplayLut(Image, pixels, windowWidth, windowCenter, max, min, NonlinearTable, invert);

            var samples = Image.SamplesPerPixel == 3 ? 3 : 1;
            var count = Image.Width * Image.Height;
            var planes = new byte[samples][];
            for (int s = 0; s < samples; s++)
            {
                var plane = new byte[count];
                for (int i = 0; i < count; i++)
                    plane[i] = lut[Image.GetSample(pixels, i * Image.SamplesPerPixel + s)];

                planes[s] = plane;
            }

            var color = samples == 3;
            var channels = color ? 3 : 1;
            var stride = width * channels;
            var buffer = new byte[stride * height];
            var values = new double[samples];

            for (int v = 0; v < height; v++)
            {
                for (int u = 0; u < width; u++)
                {
                    var offset = v * stride + u * channels;
                    double ix, iy;
                    if (!ToImage(u + 0.5, v + 0.5, out ix, out iy))
                        continue;

                    for (int s = 0; s < samples; s++)
                        values[s] = Interpolate(planes[s], Image.Width, Image.Height, ix - 0.5, iy - 0.5);

                    if (samples == 3)
                    {
                        buffer[offset + 0] = ToByte(values[2]);
                        buffer[offset + 1] = ToByte(values[1]);
                        buffer[offset + 2] = ToByte(values[0]);
                    }
                    else
                    {
                        buffer[offset] = ToByte(values[0]);
                    }
                }
            }

            return BitmapSource.Create(width, height, 96, 96, color ? PixelFormats.Bgr24 : PixelFormats.Gray8, null, buffer, stride);
        }

        /// <summary>
        /// The image pixel under a point of the last rendered bitmap (before any rendering, a point
        /// of the image itself), kept inside the image.
        /// </summary>
        public Point Reset(double x, double y)
        {
            double ix, iy;
            ToImage(x, y, out ix, out iy);

            return new Point(
                Math.Max(0, Math.Min(Image.Width - 1, Math.Floor(ix))),
                Math.Max(0, Math.Min(Image.Height - 1, Math.Floor(iy))));
        }

        /// <summary>
        /// The value at (x, y) in pixel-centre coordinates of a plane of display levels.
        /// </summary>
        protected abstract double Interpolate(byte[] plane, int width, int height, double x, double y);

        protected static byte At(byte[] plane, int width, int height, int x, int y)
        {
            x = x < 0 ? 0 : (x >= width ? width - 1 : x);
            y = y < 0 ? 0 : (y >= height ? height - 1 : y);
            return plane[y * width + x];
        }

        /// <summary>
        /// Maps a point of the output to image coordinates (pixel i spans i to i + 1); false when it
        /// falls outside the image.
        /// </summary>
        private bool ToImage(double u, double v, out double ix, out double iy)
        {
            double cos, sin;
            var angle = ((_angle % 360) + 360) % 360;
            switch (angle)
            {
                case 0: cos = 1; sin = 0; break;
                case 90: cos = 0; sin = 1; break;
                case 180: cos = -1; sin = 0; break;
                case 270: cos = 0; sin = -1; break;
                default:
                    cos = Math.Cos(angle * Math.PI / 180);
                    sin = Math.Sin(angle * Math.PI / 180);
                    break;
            }

            double w = Image.Width, h = Image.Height;
            var boundsWidth = Math.Abs(w * cos) + Math.Abs(h * sin);
            var boundsHeight = Math.Abs(w * sin) + Math.Abs(h * cos);

            var qx = (u - _x) / _zoom - boundsWidth / 2;
            var qy = (v - _y) / _zoom - boundsHeight / 2;

            ix = qx * cos + qy * sin + w / 2;
            iy = -qx * sin + qy * cos + h / 2;

            if (_flipHorizontal)
                ix = w - ix;
            if (_flipVertical)
                iy = h - iy;

            return ix >= 0 && ix < w && iy >= 0 && iy < h;
        }

        private static byte ToByte(double value) => (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
    }

    public class NearestNeighborFilter : ScaleFilter
    {
        public NearestNeighborFilter(Image image)
            : base(image)
        {
        }

        protected override double Interpolate(byte[] plane, int width, int height, double x, double y)
        {
            return At(plane, width, height, (int)Math.Floor(x + 0.5), (int)Math.Floor(y + 0.5));
        }
    }

    public class BilinearFilter : ScaleFilter
    {
        public BilinearFilter(Image image)
            : base(image)
        {
        }

        protected override double Interpolate(byte[] plane, int width, int height, double x, double y)
        {
            var x0 = (int)Math.Floor(x);
            var y0 = (int)Math.Floor(y);
            var fx = x - x0;
            var fy = y - y0;

            var top = At(plane, width, height, x0, y0) * (1 - fx) + At(plane, width, height, x0 + 1, y0) * fx;
            var bottom = At(plane, width, height, x0, y0 + 1) * (1 - fx) + At(plane, width, height, x0 + 1, y0 + 1) * fx;

            return top * (1 - fy) + bottom * fy;
        }
    }

    public class BicubicFilter : ScaleFilter
    {
        public BicubicFilter(Image image)
            : base(image)
        {
        }

        protected override double Interpolate(byte[] plane, int width, int height, double x, double y)
        {
            var x0 = (int)Math.Floor(x);
            var y0 = (int)Math.Floor(y);
            var fx = x - x0;
            var fy = y - y0;

            double sum = 0;
            for (int j = -1; j <= 2; j++)
            {
                var wy = Weight(j - fy);
                for (int i = -1; i <= 2; i++)
                    sum += At(plane, width, height, x0 + i, y0 + j) * Weight(i - fx) * wy;
            }

            return sum;
        }

        /// <summary>
        /// Keys' cubic convolution kernel with a = -0.5.
        /// </summary>
        private static double Weight(double d)
        {
            d = Math.Abs(d);
            if (d <= 1)
                return (1.5 * d - 2.5) * d * d + 1;
            if (d < 2)
                return ((-0.5 * d + 2.5) * d - 4) * d + 2;

            return 0;
        }
    }
}
