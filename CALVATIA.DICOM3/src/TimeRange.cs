/*
 * Pairs an optional lower and upper Time and writes them as one hyphen-joined range string.
 */
namespace CALVATIA.DICOM3
{
    public class TimeRange
    {
        public TimeRange() { }
        public TimeRange(Time lower, Time upper)
        {
            Lower = lower;
            Upper = upper;
        }
        public Time Lower { get; }
        public Time Upper { get; }

        public static explicit operator string(TimeRange timeRange)
        {
            return timeRange.ToString();
        }
        /// <summary>
        /// Either end may be null: lower only gives "lower-", upper only gives "-upper", and both
        /// null gives "".
        /// </summary>
        public override string ToString()
        {
            if (Lower == null && Upper == null)
                return "";
            return (Lower == null ? "-" : Lower.ToString() + "-") + (Upper == null ? "" : Upper.ToString());
        }
    }
}
