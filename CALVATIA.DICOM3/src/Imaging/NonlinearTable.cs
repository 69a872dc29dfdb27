using System;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// A tone curve for the windowed gray levels: a cubic Bezier from (0, 0) to (1, 1) with the
    /// control points (cx1, cy1) and (cx2, cy2).
    /// </summary>
    public class NonlinearTable
    {
        public NonlinearTable(double cx1, double cx2, double cy1, double cy2)
        {
            var table = new byte[256];
            for (int i = 0; i < table.Length; i++)
            {
                var t = Solve(i / 255.0, cx1, cx2);
                var y = Bezier(t, cy1, cy2);
                table[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(y * 255)));
            }

            Table = table;
        }

        internal byte[] Table { get; }

        private static double Bezier(double t, double p1, double p2)
        {
            var u = 1 - t;
            return 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t;
        }

        /// <summary>
        /// The curve parameter whose x is the given value, by bisection (x(t) need not be
        /// monotonic, so the first crossing from 0 is taken).
        /// </summary>
        private static double Solve(double x, double p1, double p2)
        {
            double lo = 0, hi = 1;
            for (int i = 0; i < 40; i++)
            {
                var mid = (lo + hi) / 2;
                if (Bezier(mid, p1, p2) < x)
                    lo = mid;
                else
                    hi = mid;
            }

            return (lo + hi) / 2;
        }
    }
}
