/*
 * Stores a Min and Max value count. Both constructors reject a zero Max and accept a negative Max
 * only as -1 or, with two arguments, as -Min.
 */
using System;

namespace CALVATIA.DICOM3
{
    public struct ValueMultiplicity
    {
        public ValueMultiplicity(int max)
        {
            if (max == 0 || max < -1) throw new ArgumentOutOfRangeException("max");

            Max = max;
            // The single-argument form sets Min equal to Max, so an argument of -1 yields Min -1.
            Min = Max;
        }

        public ValueMultiplicity(int min, int max)
        {
            if (min < 1) throw new ArgumentOutOfRangeException("min");
            if (max == 0) throw new ArgumentOutOfRangeException("max");
            if (max < 0 && max != -1 && max != (-min)) throw new ArgumentOutOfRangeException("max");
            if (max > 0 && min > max) throw new ArgumentOutOfRangeException("max");

            Max = max;
            Min = min;
        }

        public int Max { get; }
        public int Min { get; }
    }
}
