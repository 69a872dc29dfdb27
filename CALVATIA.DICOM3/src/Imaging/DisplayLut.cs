using System;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Maps the stored values of a decoded frame to display levels 0..255: rescale (monochrome
    /// only), the window as PS3.3 C.11.2.1.2 defines it, the tone curve, and inversion.
    /// </summary>
    internal sealed class DisplayLut
    {
        private readonly byte[] _table;
        private readonly int _offset;

        /// <summary>
        /// The table covers every stored value between the frame's extremes and the given min and
        /// max. For example, min 0, max 4095 and frame values -10 to 3000 give 4106 entries with
        /// Offset -10.
        /// </summary>
        internal DisplayLut(Image image, byte[] pixels, int windowWidth, int windowCenter, int max, int min, NonlinearTable nonlinearTable, bool invert, int levels = 256)
        {
            var count = image.Width * image.Height * image.SamplesPerPixel;
            var lo = Math.Min(min, max);
            var hi = Math.Max(min, max);
            for (int i = 0; i < count; i++)
            {
                var v = image.GetSample(pixels, i);
                if (v < lo)
                    lo = v;
                if (v > hi)
                    hi = v;
            }

            var monochrome = image.SamplesPerPixel == 1;
            // MONOCHROME1 shows low values bright, so it flips the inversion the caller asked for.
            var inverse = invert ^ (monochrome && image.IsMonochrome1);
            var width = Math.Max(1, windowWidth);
            var top = levels - 1;

            _offset = lo;
            _table = new byte[hi - lo + 1];
            Levels = new int[_table.Length];
            for (int v = lo; v <= hi; v++)
            {
                var x = monochrome ? image.Rescale(v) : v;
                double y;
                // For example, center 40 and width 400: x up to -160 gives 0, x above 239 gives 1,
                // and x 40 gives about 0.501.
                if (x <= windowCenter - 0.5 - (width - 1) / 2.0)
                    y = 0;
                else if (x > windowCenter - 0.5 + (width - 1) / 2.0)
                    y = 1;
                else
                    y = (x - (windowCenter - 0.5)) / (width - 1) + 0.5;

                y = Math.Max(0, Math.Min(1, y));
                // The tone curve is indexed by the 8-bit level 0 to 255, so Table needs 256
                // entries.
                if (nonlinearTable != null)
                    y = nonlinearTable.Table[(int)Math.Round(y * 255)] / 255.0;
                if (inverse)
                    y = 1 - y;

                // Levels uses the requested depth, while _table always holds 8-bit levels.
                Levels[v - lo] = (int)Math.Floor(y * top);
                _table[v - lo] = (byte)Math.Floor(y * 255);
            }
        }

        /// <summary>
        /// Output levels 0..levels-1 by stored value, for outputs deeper than 8 bits.
        /// </summary>
        internal int[] Levels { get; }

        internal int Offset => _offset;

        internal byte this[int storedValue] => _table[storedValue - _offset];
    }
}
