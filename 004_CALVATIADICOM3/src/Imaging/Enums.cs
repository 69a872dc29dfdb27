namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// How a scaled image is resampled.
    /// </summary>
    public enum ImageInterpolation
    {
        NearestNeighbor = 0,
        Bilinear = 1,
        Bicubic = 2,
    }

    /// <summary>
    /// Colour map applied to the displayed gray levels of a monochrome image.
    /// </summary>
    public enum PseudoColor
    {
        None = 0,
        /// <summary>Black through red and yellow to white.</summary>
        Hot = 1,
        /// <summary>Blue through cyan, yellow and red.</summary>
        Rainbow = 2,
    }
}

namespace CALVATIA.DICOM3.Imaging.UIDs
{
    /// <summary>
    /// The kinds of UID a caller asks a new value for.
    /// </summary>
    public enum UIDName
    {
        SeriesInstanceUID,
    }
}
