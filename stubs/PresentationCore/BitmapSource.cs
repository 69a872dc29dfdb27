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

        /// <summary>
        /// Makes a bitmap from a byte array of pixels in the given format; rows are stride bytes
        /// apart. The array is kept, not copied: the project makes a new one for each bitmap.
        /// </summary>
        public static BitmapSource Create(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, BitmapPalette palette, Array pixels, int stride)
        {
            return new CreatedBitmap(pixelWidth, pixelHeight, pixelFormat, (byte[])pixels, stride);
        }

        /// <summary>
        /// Marks the bitmap read-only so that other threads may use it. The stand-in never changes a
        /// bitmap after it is made, so nothing is needed.
        /// </summary>
        public void Freeze()
        {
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
