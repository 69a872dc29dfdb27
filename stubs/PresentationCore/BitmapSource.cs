// Stand-in for WPF's System.Windows.Media.Imaging.BitmapSource, BitmapPalette and BitmapFrame
// (PresentationCore): an in-memory pixel buffer made by BitmapSource.Create, frozen by Freeze and
// wrapped by BitmapFrame.Create for the encoders. Only the members the project uses.
using System.Windows.Media;

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource
    {
        internal BitmapSource(int pixelWidth, int pixelHeight, PixelFormat format, byte[] pixels, int stride)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Format = format;
            Pixels = pixels;
            Stride = stride;
        }

        internal int PixelWidth { get; }

        internal int PixelHeight { get; }

        internal PixelFormat Format { get; }

        internal byte[] Pixels { get; }

        internal int Stride { get; }

        internal bool IsFrozen { get; private set; }

        /// <summary>
        /// Makes a bitmap from a pixel array of the given format; rows are stride bytes apart. The
        /// pixels are copied, as WPF does. Only byte arrays are taken.
        /// </summary>
        public static BitmapSource Create(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, BitmapPalette palette, Array pixels, int stride)
        {
            if (pixels == null)
                throw new ArgumentNullException(nameof(pixels));
            if (pixelWidth <= 0 || pixelHeight <= 0)
                throw new ArgumentOutOfRangeException(pixelWidth <= 0 ? nameof(pixelWidth) : nameof(pixelHeight));
            if (pixelFormat != PixelFormats.Gray8 && pixelFormat != PixelFormats.Bgr24)
                throw new NotSupportedException(pixelFormat.ToString());

            var bytes = pixels as byte[];
            if (bytes == null)
                throw new NotSupportedException(pixels.GetType().Name);
            if (stride < (pixelWidth * pixelFormat.BitsPerPixel + 7) / 8 || (long)stride * pixelHeight > bytes.Length)
                throw new ArgumentException("stride");

            var copy = new byte[stride * pixelHeight];
            Buffer.BlockCopy(bytes, 0, copy, 0, copy.Length);

            return new CreatedBitmap(pixelWidth, pixelHeight, pixelFormat, copy, stride);
        }

        /// <summary>
        /// Marks the bitmap read-only so that other threads may use it. The stand-in never changes a
        /// bitmap after it is made, so nothing else is needed.
        /// </summary>
        public void Freeze()
        {
            IsFrozen = true;
        }

        private sealed class CreatedBitmap : BitmapSource
        {
            internal CreatedBitmap(int pixelWidth, int pixelHeight, PixelFormat format, byte[] pixels, int stride)
                : base(pixelWidth, pixelHeight, format, pixels, stride)
            {
            }
        }
    }

    /// <summary>
    /// A colour table for indexed formats. The project only passes null for it.
    /// </summary>
    public sealed class BitmapPalette
    {
        private BitmapPalette()
        {
        }
    }

    public abstract class BitmapFrame : BitmapSource
    {
        internal BitmapFrame(BitmapSource source)
            : base(source.PixelWidth, source.PixelHeight, source.Format, source.Pixels, source.Stride)
        {
        }

        /// <summary>
        /// Wraps a bitmap as one frame for an encoder.
        /// </summary>
        public static BitmapFrame Create(BitmapSource source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            return new SourceFrame(source);
        }

        private sealed class SourceFrame : BitmapFrame
        {
            internal SourceFrame(BitmapSource source)
                : base(source)
            {
            }
        }
    }
}
