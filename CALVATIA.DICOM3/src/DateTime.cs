/*
 * Holds a date-time as eight text parts, from year down to UTC offset, read from the named groups
 * of ValuePattern.DateTime. The string constructor checks a 26-character limit and the pattern.
 * The numeric and System.DateTime constructors format their values into that text form and pass it
 * through the string constructor. ToString concatenates the parts in order, and equality and
 * hashing compare the concatenated text. Inside this namespace the class hides System.DateTime,
 * which is why the framework type is always written in full here.
 */
using CALVATIA.DICOM3.Util;
using System;

namespace CALVATIA.DICOM3
{
    public class DateTime : IEquatable<DateTime>
    {
        public DateTime() : this("") { }
        public DateTime(string value)
        {
            // Empty or null input sets every part to "".
            if (!string.IsNullOrEmpty(value))
            {
                // 26 is the length of the fullest form: 14 digits for date and time, a point, 6
                // fraction digits and a 5-character offset such as "+0900".
                if (value.Length > 26)
                    throw new ArgumentOutOfRangeException("value.Length");
                else if (!ValuePattern.DateTime.IsMatch(value))
                    throw new ArgumentException("value");

                // A named group that took no part in the match has an empty Value rather than
                // null.
                var match = ValuePattern.DateTime.Match(value);
                Year = match.Groups["Year"].Value;
                Month = match.Groups["Month"].Value;
                Day = match.Groups["Day"].Value;
                Hour = match.Groups["Hour"].Value;
                Minute = match.Groups["Minute"].Value;
                Second = match.Groups["Second"].Value;
                Millisecond = match.Groups["Millisecond"].Value;
                OffsetFromUTC = match.Groups["Offset"].Value;
            }
            else
            {
                Year = "";
                Month = "";
                Day = "";
                Hour = "";
                Minute = "";
                Second = "";
                Millisecond = "";
                OffsetFromUTC = "";
            }
            return;
        }
        /// <summary>
        /// Forms without an offset pass 0 through, which writes no offset.
        /// </summary>
        public DateTime(int year, int month, int day) : this(new System.DateTime(year, month, day, 0, 0, 0, 0))
        {

        }
        public DateTime(int year, int month, int day, int offsetFromUTC) : this(new System.DateTime(year, month, day, 0, 0, 0, 0),offsetFromUTC)
        {

        }
        public DateTime(int year, int month, int day, int hour, int minute, int second) : this(new System.DateTime(year, month, day, hour, minute, second, 0))
        {
        }
        public DateTime(int year, int month, int day, int hour, int minute, int second, int millisecond) : this(new System.DateTime(year, month, day, hour, minute, second, millisecond))
        {
        }
        /// <summary>
        /// offsetFromUTC is written as hour and minute digits, not as a count of minutes: 900
        /// becomes "+0900" and -500 becomes "-0500".
        /// </summary>
        public DateTime(int year, int month, int day, int hour, int minute, int second, int millisecond, int offsetFromUTC) : this(new System.DateTime(year, month, day, hour, minute, second, millisecond),offsetFromUTC)
        {
        }
        public DateTime(System.DateTime value) : this(value,0)
        {

        }
        /// <summary>
        /// FFFFFF drops trailing zero fraction digits, and drops the point too when the fraction is
        /// zero, so 500 ms gives ".5" and a whole second ends at the seconds digits. The offset is
        /// appended only when non-zero, with "+" added by hand for positive values because D4
        /// writes only a minus sign.
        /// </summary>
        public DateTime(System.DateTime value,int offsetFromUTC) : this(value.ToString("yyyyMMddHHmmss.FFFFFF") + (offsetFromUTC == 0 ? "" : offsetFromUTC > -1 ? "+" + offsetFromUTC.ToString("D4") : offsetFromUTC.ToString("D4")))
        {

        }

        public string Year { get; }
        public string Month { get; }
        public string Day { get; }
        public string Hour { get; }
        public string Minute { get; }
        public string Second { get; }
        public string Millisecond { get; }
        public string OffsetFromUTC { get; }

        public static explicit operator string(DateTime dateTime)
        {
            return dateTime.ToString();
        }
        public override string ToString()
        {
            // Empty parts add nothing, so an instance built from "" prints as "".
            return Year + Month + Day + Hour + Minute + Second + Millisecond + OffsetFromUTC;
        }
        public static DateTime Parse(string s)
        {
            return new DateTime(s);
        }
        public static bool TryParse(string s, out DateTime result)
        {
            result = null;
            if (string.IsNullOrEmpty(s))
                return false;
            // These are the same limit and pattern the constructor checks, so the constructor call
            // below does not fail those checks.
            if (s.Length > 26)
                return false;
            else if (!ValuePattern.DateTime.IsMatch(s))
                return false;
            else
            {
                result = new DateTime(s);
                return true;
            }
        }

        public static bool operator ==(DateTime c1, DateTime c2)
        {
            if (ReferenceEquals(c1, c2))
                return true;
            if (ReferenceEquals(c1, null))
                return false;
            if (ReferenceEquals(c2, null))
                return false;
            return c1.Equals(c2);
        }
        public static bool operator !=(DateTime c1, DateTime c2)
        {
            return !(c1 == c2);
        }
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
                return false;
            // Compares the concatenated text, so values must agree part by part, including the
            // offset and fraction digits.
            return this.ToString() == obj.ToString();
        }
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
        public bool Equals(DateTime other)
        {
            if ((object)other == null)
                return false;
            return ToString() == (string)other;
        }
    }
}
