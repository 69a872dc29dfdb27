// Stand-in for WPF's System.Windows.Media.PixelFormat and PixelFormats (PresentationCore): only the
// two formats CALVATIA.DICOM3.Imaging creates bitmaps in.
namespace System.Windows.Media
{
    public struct PixelFormat : IEquatable<PixelFormat>
    {
        internal PixelFormat(string name, int bitsPerPixel)
        {
            Name = name;
            BitsPerPixel = bitsPerPixel;
        }

        internal string Name { get; }

        public int BitsPerPixel { get; }

        public bool Equals(PixelFormat other) => Name == other.Name;

        public override bool Equals(object obj) => obj is PixelFormat other && Equals(other);

        public override int GetHashCode() => Name == null ? 0 : Name.GetHashCode();

        public static bool operator ==(PixelFormat left, PixelFormat right) => left.Equals(right);

        public static bool operator !=(PixelFormat left, PixelFormat right) => !left.Equals(right);

        public override string ToString() => Name;
    }

    public static class PixelFormats
    {
        /// <summary>One byte of gray per pixel.</summary>
        public static PixelFormat Gray8 => new PixelFormat("Gray8", 8);

        /// <summary>Three bytes per pixel in the order blue, green, red.</summary>
        public static PixelFormat Bgr24 => new PixelFormat("Bgr24", 24);
    }
}
