/*
 * Holds two optional Dates and renders them as range text: both set give "lower-upper", only upper
 * gives "-upper", only lower gives "lower-", and neither gives the empty string.
 */
namespace CALVATIA.DICOM3
{
    public class DateRange
    {
        public DateRange()
        {
        }

        public DateRange(Date lower, Date upper)
        {
            Lower = lower;
            Upper = upper;
        }

        public Date Lower { get; }
        public Date Upper { get; }

        public static explicit operator string(DateRange dateRange)
        {
            return dateRange.ToString();
        }

        public override string ToString()
        {
            if (Lower == null && Upper == null)
                return "";

            return (Lower == null ? "-" : Lower.ToString() + "-") + (Upper == null ? "" : Upper.ToString());
        }
    }
}
