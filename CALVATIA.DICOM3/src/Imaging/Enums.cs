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
    }
}
