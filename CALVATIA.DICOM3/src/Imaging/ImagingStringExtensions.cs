using System;
using System.Globalization;
using System.Linq;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Turns attribute values kept as DICOM text (values split by a backslash) into the Image
    /// types. Text that is empty or does not hold enough numbers gives null.
    /// </summary>
    public static class ImagingStringExtensions
    {
        public static PixelSpacing ToPixelSpacing(this string value)
        {
            // The first value is the row spacing (Y), the second the column spacing (X).
            var values = ToDoubles(value);
            if (values == null || values.Length < 2)
                return null;

            return new PixelSpacing(values[1], values[0]);
        }

        public static PixelAspectRatio ToPixelAspectRatio(this string value)
        {
            // Vertical first, then horizontal.
            var values = ToDoubles(value);
            if (values == null || values.Length < 2)
                return null;

            return new PixelAspectRatio((int)values[1], (int)values[0]);
        }

        public static ImageOrientationPatient ToImageOrientationPatient(this string value)
        {
            var values = ToDoubles(value);
            if (values == null || values.Length < 6)
                return null;

            return new ImageOrientationPatient(values.Take(3).ToArray(), values.Skip(3).Take(3).ToArray());
        }

        public static ImagePositionPatient ToImagePositionPatient(this string value)
        {
            var values = ToDoubles(value);
            if (values == null || values.Length < 3)
                return null;

            return new ImagePositionPatient(values[0], values[1], values[2]);
        }

        /// <summary>
        /// Pairs Window Width values with Window Center values in order; a width without a
        /// matching center is dropped.
        /// </summary>
        public static WindowLevel[] ToWindowLevels(this string width, string center)
        {
            var widths = ToDoubles(width);
            var centers = ToDoubles(center);
            if (widths == null || centers == null)
                return null;

            var count = Math.Min(widths.Length, centers.Length);
            if (count == 0)
                return null;

            return Enumerable.Range(0, count)
                .Select(i => new WindowLevel((int)Math.Round(widths[i]), (int)Math.Round(centers[i])))
                .ToArray();
        }

        private static double[] ToDoubles(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var parts = value.Trim('\0', ' ').Split('\\');
            var values = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim('\0', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    return null;
            }

            return values;
        }
    }
}
