// Stand-in for WPF's System.Windows.Media.PixelFormat and PixelFormats (PresentationCore): only the
// two formats CALVATIA.DICOM3.Imaging creates bitmaps in.
namespace System.Windows.Media
{
    public struct PixelFormat
    {
        internal PixelFormat(bool gray)
        {
            IsGray = gray;
        }

        /// <summary>One byte of gray per pixel; otherwise three bytes in the order blue, green, red.</summary>
        internal bool IsGray { get; }
    }

    public static class PixelFormats
    {
        /// <summary>One byte of gray per pixel.</summary>
        public static PixelFormat Gray8 => new PixelFormat(true);

        /// <summary>Three bytes per pixel in the order blue, green, red.</summary>
        public static PixelFormat Bgr24 => new PixelFormat(false);
    }
}
