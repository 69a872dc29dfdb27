namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Pixel Spacing (0028,0030): X is the distance between columns, Y between rows, in mm.
    /// </summary>
    public class PixelSpacing
    {
        public PixelSpacing(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    /// <summary>
    /// Pixel Aspect Ratio (0028,0034): the vertical to horizontal size of a pixel.
    /// </summary>
    public class PixelAspectRatio
    {
        public PixelAspectRatio(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; set; }

        public int Y { get; set; }
    }

    /// <summary>
    /// Image Orientation (Patient) (0020,0037): direction cosines of the first row and column.
    /// </summary>
    public class ImageOrientationPatient
    {
        public ImageOrientationPatient(double[] row, double[] column)
        {
            Row = row;
            Column = column;
        }

        public double[] Row { get; set; }

        public double[] Column { get; set; }

        /// <summary>
        /// The slice normal, row x column.
        /// </summary>
        internal double[] Normal => new[]
        {
            Row[1] * Column[2] - Row[2] * Column[1],
            Row[2] * Column[0] - Row[0] * Column[2],
            Row[0] * Column[1] - Row[1] * Column[0],
        };
    }

    /// <summary>
    /// Image Position (Patient) (0020,0032): the centre of the first pixel in mm.
    /// </summary>
    public class ImagePositionPatient
    {
        public ImagePositionPatient(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }
    }

    /// <summary>
    /// A window: values from Center - Width / 2 to Center + Width / 2 span the display range.
    /// </summary>
    public class WindowLevel
    {
        public WindowLevel(int width, int center)
        {
            Width = width;
            Center = center;
        }

        public int Width { get; set; }

        public int Center { get; set; }
    }
}
