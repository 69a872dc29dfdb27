using System;
using System.Windows;

namespace CALVATIA.DICOM3.Imaging
{
    public static class Calculator
    {
        /// <summary>
        /// The magnification that fits an image of the given size inside the box, keeping its
        /// aspect.
        /// </summary>
        public static double ZoomMapping(Size box, Size image)
        {
            return Math.Min(box.Width / image.Width, box.Height / image.Height);
        }

        /// <summary>
        /// Where the top-left corner of an image of the given size goes to centre it in the box.
        /// </summary>
        public static Point LocationCenterMapping(Size box, Size image)
        {
            return new Point((box.Width - image.Width) / 2, (box.Height - image.Height) / 2);
        }
    }
}
