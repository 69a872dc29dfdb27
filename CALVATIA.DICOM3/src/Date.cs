/*
 * Holds a date as separate year, month and day text taken from an eight-character form. The string
 * constructor trims spaces and NULs, removes dots and slashes, checks the length and
 * ValuePattern.IsDate, and reads the named groups of ValuePattern.Date. The other constructors
 * format a System.DateTime and pass the text through it. ToString joins the three parts, and
 * equality and hashing compare that joined text.
 */
using CALVATIA.DICOM3.Util;
using System;

namespace CALVATIA.DICOM3
{
    public class Date : IEquatable<Date>
    {
        /// <summary>
        /// The parameterless form is the first day of year 1, "00010101".
        /// </summary>
        public Date() : this("00010101") { }
        public Date(string value)
        {
            // Null or empty input leaves Year, Month and Day null. ToString then gives "" and
            // ToSlashDateString gives "0001/01/01".
            if (!string.IsNullOrEmpty(value))
            {
                // Removing separators lets both "YYYY.MM.DD" and "YYYY/MM/DD" shapes reduce to
                // eight characters.
                string newValue = value.Trim(new char[] { ' ', '\0' }).Replace(".", "");
                newValue = newValue.Replace("/", "");
                if (newValue.Length != 8)
                    throw new ArgumentOutOfRangeException("value.Length");
                else if (!ValuePattern.IsDate.IsMatch(newValue))
                    throw new FormatException("value");

                var match = ValuePattern.Date.Match(newValue);
                Year = match.Groups["Year"].Value;
                Month = match.Groups["Month"].Value;
                Day = match.Groups["Day"].Value;
            }
            return;
        }
        /// <summary>
        /// System.DateTime checks the ranges, so a month of 13 throws ArgumentOutOfRangeException
        /// before any text is built.
        /// </summary>
        public Date(int year,int month,int day) : this(new System.DateTime(year, month, day))
        {

        }
        /// <summary>
        /// yyyyMMdd pads each part, so year 1 is written "0001".
        /// </summary>
        public Date(System.DateTime value) : this(value.ToString("yyyyMMdd"))
        {

        }

        public string Year { get; }
        public string Month { get; }
        public string Day { get; }

        public static explicit operator string(Date date)
        {
            return date.ToString();
        }
        public override string ToString()
        {
            return Year + Month + Day;
        }
        public static Date Parse(string s)
        {
            return new Date(s);
        }
        public static bool TryParse(string s, out Date result)
        {
            result = null;
            if (string.IsNullOrEmpty(s))
                return false;
            string newValue = s.Trim(new char[] { ' ', '\0' }).Replace(".", "").Replace("/","");
            if (newValue.Length != 8)
                return false;
            else if (!ValuePattern.Date.IsMatch(newValue))
                return false;
            else
            {
                // newValue already has its separators removed; the constructor trims and strips it
                // again.
                result = new Date(newValue);
                return true;
            }
        }

        public static bool operator ==(Date c1, Date c2)
        {
            if (ReferenceEquals(c1, c2))
                return true;
            if (ReferenceEquals(c1, null))
                return false;
            if (ReferenceEquals(c2, null))
                return false;
            return c1.Equals(c2);
        }
        public static bool operator !=(Date c1, Date c2)
        {
            return !(c1 == c2);
        }
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
                return false;
            // Compares the joined eight-character text, so dates first written with different
            // separators are equal.
            return this.ToString() == obj.ToString();
        }
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
        public bool Equals(Date other)
        {
            if ((object)other == null)
                return false;
            return ToString() == (string)other;
        }

        /// <summary>
        /// Each missing part gets its own default: year 0001, month 01, day 01.
        /// </summary>
        public string ToSlashDateString()
        {
            string year = "0001";
            if (!string.IsNullOrEmpty(Year))
                year = Year;
            string month = "01";
            if (!string.IsNullOrEmpty(Month))
                month = Month;
            string day = "01";
            if (!string.IsNullOrEmpty(Day))
                day = Day;
            return year + "/" + month + "/" + day;
        }
    }
}
