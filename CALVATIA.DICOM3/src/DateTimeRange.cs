/*
 * Renders two optional date-times in the same way as DateRange: "lower-upper", "-upper", "lower-"
 * or empty. DateTime here is not System.DateTime, since it exposes OffsetFromUTC and can be null.
 */
using System;

namespace CALVATIA.DICOM3
{
    public class DateTimeRange
    {
        public DateTimeRange()
        {
        }

        public DateTimeRange(DateTime lower, DateTime upper)
        {
            // A bound that carries a UTC offset is rejected with a FormatException naming that
            // bound; null bounds are allowed.
            if (!(lower == null || string.IsNullOrEmpty(lower.OffsetFromUTC)))
                throw new FormatException("lower.OffsetFromUTC");

            if (!(upper == null || string.IsNullOrEmpty(upper.OffsetFromUTC)))
                throw new FormatException("upper.OffsetFromUTC");

            Lower = lower;
            Upper = upper;
        }

        public DateTime Lower { get; }
        public DateTime Upper { get; }

        public static explicit operator string(DateTimeRange dateTimeRange)
        {
            return dateTimeRange.ToString();
        }

        public override string ToString()
        {
            if (Lower == null && Upper == null)
                return "";

            return (Lower == null ? "-" : Lower.ToString() + "-") + (Upper == null ? "" : Upper.ToString());
        }
    }
}
