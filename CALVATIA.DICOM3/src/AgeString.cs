/*
 * Holds an age as three digit characters plus a unit letter, built from a number and unit or
 * parsed from text. Parse and TryParse normalize the text the same way: trim spaces and NULs, cut
 * it after a unit letter, and left-pad it to four characters. They then split it into a
 * three-digit number and a unit letter, which ParseAgeUnit reads. ToString rebuilds the
 * four-character form, and AgeUnitExtensions.ToValueString supplies the letter.
 */
using CALVATIA.DICOM3.Util;
using System;

namespace CALVATIA.DICOM3
{
    public class AgeString
    {
        public AgeString()
        {
            Value = "000";
            Unit = AgeUnit.Year;
        }
        public AgeString(int value, AgeUnit unit)
        {
            // D3 pads with zeros to at least three digits, so 5 with Month stores "005".
            Value = value.ToString("D3");
            Unit = unit;
        }
        public AgeString(string value)
        {
            // Parse does all validation and may throw; only its Value and Unit are kept.
            var age = Parse(value);
            Unit = age.Unit;
            Value = age.Value;
            return;
        }

        public string Value { get; }
        public AgeUnit Unit { get; }

        public override string ToString()
        {
            // Prefixing "000" and keeping the last three characters fixes the number at three
            // digits, so "005" becomes "000005" and then "005", followed by the unit letter.
            string value = "000" + Value;
            return value.Substring(value.Length - 3, 3) + Unit.ToValueString();
        }
        /// <summary>
        /// Only the four upper-case letters are accepted; any other character, including lower
        /// case, throws ArgumentException.
        /// </summary>
        static AgeUnit ParseAgeUnit(char unit)
        {
            if (unit == 'Y')
                return AgeUnit.Year;
            else if (unit == 'M')
                return AgeUnit.Month;
            else if (unit == 'W')
                return AgeUnit.Week;
            else if (unit == 'D')
                return AgeUnit.Day;
            else
                throw new ArgumentException("unit");
        }

        public static explicit operator string(AgeString age)
        {
            return age.ToString();
        }
        /// <summary>
        /// An empty string counts as all digits, since the loop never runs.
        /// </summary>
        static bool AllNum(string s)
        {
            foreach (char c in s)
                if (c < '0' || c > '9')
                    return false;
            return true;
        }

        public static AgeString Parse(string s)
        {
            // Null and empty input both throw ArgumentNullException.
            if (string.IsNullOrEmpty(s))
                throw new ArgumentNullException("s");
            string value = s.Trim(new char[] { ' ', '\0' });

            int indexOfY = value.IndexOf('Y');
            int indexOfM = value.IndexOf('M');
            int indexOfW = value.IndexOf('W');
            int indexOfD = value.IndexOf('D');
            // The first letter found, tried in the order Y, M, W, D rather than by position,
            // decides where the text is cut; everything after it is dropped, so "45M ago" becomes
            // "45M".
            if (indexOfY > -1)
                value = value.Substring(0, indexOfY + 1);
            else if (indexOfM > -1)
                value = value.Substring(0, indexOfM + 1);
            else if (indexOfW > -1)
                value = value.Substring(0, indexOfW + 1);
            else if (indexOfD > -1)
                value = value.Substring(0, indexOfD + 1);
            // Padding runs in two steps, so "5Y" becomes "005Y" and "45M" becomes "045M". A
            // two-character input is already four long after the first step and skips the second.
            if (value.Length == 2)
                value = "00" + value;
            if (value.Length == 3)
                value = "0" + value;

            // Text left at one character, or at five or more, such as "5" or "1000Y", ends here.
            if (value.Length != 4)
                throw new ArgumentOutOfRangeException("s.Length");

            // Four digits with no unit letter are read as years, so "0030" gives 30 Year, stored
            // as "030".
            if (AllNum(value))
                return new AgeString(int.Parse(value), AgeUnit.Year);
            else if (ValuePattern.IsAge.IsMatch(value))
                return new AgeString(int.Parse(value.Substring(0, 3)), ParseAgeUnit(value[3]));
            else
                throw new FormatException("s");
        }
        public static bool TryParse(string s, out AgeString result)
        {
            // result stays null on every path that returns false.
            result = null;
            if (string.IsNullOrEmpty(s))
                return false;
            string value = s.Trim(new char[] { ' ', '\0' });

            int indexOfY = value.IndexOf('Y');
            int indexOfM = value.IndexOf('M');
            int indexOfW = value.IndexOf('W');
            int indexOfD = value.IndexOf('D');
            if (indexOfY > -1)
                value = value.Substring(0, indexOfY + 1);
            else if (indexOfM > -1)
                value = value.Substring(0, indexOfM + 1);
            else if (indexOfW > -1)
                value = value.Substring(0, indexOfW + 1);
            else if (indexOfD > -1)
                value = value.Substring(0, indexOfD + 1);
            if (value.Length == 2)
                value = "00" + value;
            if (value.Length == 3)
                value = "0" + value;

            if (value.Length != 4)
                return false;

            // Unlike Parse, a unit letter is required here, so an all-digit "0030" returns false.
            if (value[3] != 'Y' && value[3] != 'M' && value[3] != 'W' && value[3] != 'D')
                return false;

            if (!ValuePattern.IsAge.IsMatch(value))
                return false;

            int age = 0;


            if (!int.TryParse(value.Substring(0, 3), out age))
                return false;
            result = new AgeString(age, ParseAgeUnit(value[3]));
            return true;
        }

    }
    public static class AgeUnitExtensions
    {
        /// <summary>
        /// Maps each unit to its single letter. Any other AgeUnit value gives an empty string, so
        /// ToString then writes only the digits.
        /// </summary>
        public static string ToValueString(this AgeUnit unit)
        {
            switch (unit)
            {
                case AgeUnit.Year:
                    return "Y";
                case AgeUnit.Month:
                    return "M";
                case AgeUnit.Week:
                    return "W";
                case AgeUnit.Day:
                    return "D";
                default:
                    return "";
            }
        }
    }
}
