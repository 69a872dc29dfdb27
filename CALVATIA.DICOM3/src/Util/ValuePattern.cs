/*
 * Keeps one Regex per value check in static fields, created once and shared by all callers. Most
 * kinds come in pairs: an Is-prefixed pattern and a second one with identical text, except Year,
 * Date, Time and DateTime. The FromDate, FromTime and FromDateTime patterns pull one part out of a
 * longer value. Lookbehinds keep the earlier parts out of Match.Value. Text kinds treat space and
 * NUL as padding around the match, not part of it.
 */
using System;
using System.Text.RegularExpressions;

namespace CALVATIA.DICOM3.Util
{
    public static class ValuePattern
    {
        // AS
        public static readonly Regex IsAge = new Regex(@"^[0-9]{3,3}[YMWD]$");
        /// <summary>
        /// Same text as IsAge: exactly three digits, then Y, M, W or D, as the whole string. '045Y'
        /// matches, but '45Y' and '045Y ' do not.
        /// </summary>
        public static readonly Regex Age = new Regex(@"^[0-9]{3,3}[YMWD]$");

        // AE
        public static readonly Regex IsApplicationEntity = new Regex(@"(?<=^[\ \u0000]*)[!-~](([!-~]|\ +[!-~])*)(?=([\ \u0000]*$))");
        /// <summary>
        /// Same text as IsApplicationEntity. The lookarounds allow only space or NUL padding around
        /// the match, so Match.Value is trimmed: ' AB CD \0' yields 'AB CD'. Characters run from
        /// '!' to '~', and each inner run of spaces must be followed by such a character.
        /// </summary>
        public static readonly Regex ApplicationEntity = new Regex(@"(?<=^[\ \u0000]*)[!-~](([!-~]|\ +[!-~])*)(?=([\ \u0000]*$))");

        // CS
        public static readonly Regex IsCode = new Regex(@"(?<=^[\ \u0000]*)[0-9A-Z_](([0-9A-Z_]|\ +[0-9A-Z_])*)(?=([\ \u0000]*$))");
        /// <summary>
        /// Same text as IsCode, but limited to digits, uppercase letters and underscore, with inner
        /// spaces allowed. 'ABC_1 X' matches whole, and 'abc' finds no match.
        /// </summary>
        public static readonly Regex Code = new Regex(@"(?<=^[\ \u0000]*)[0-9A-Z_](([0-9A-Z_]|\ +[0-9A-Z_])*)(?=([\ \u0000]*$))");

        // DS
        public static readonly Regex IsDecimal = new Regex(@"(?<=^[\ \u0000]*)[-+]?([0-9]+(\.[0-9]*)?|\.[0-9]+)([eE][-+]?[0-9]+)?(?=[\ \u0000]*$)|(?=([\ \u0000]+$))$");
        /// <summary>
        /// Same text as IsDecimal. The first alternative takes an optional sign, digits with an
        /// optional fraction or a fraction starting with '.', and an optional exponent, all inside
        /// padding. ' -1.5e3 ' yields '-1.5e3', and '1.' and '.5' both match.
        /// </summary>
        public static readonly Regex Decimal = new Regex(@"(?<=^[\ \u0000]*)[-+]?([0-9]+(\.[0-9]*)?|\.[0-9]+)([eE][-+]?[0-9]+)?(?=[\ \u0000]*$)|(?=([\ \u0000]+$))$");

        // DA
        public static readonly Regex IsYear = new Regex(@"^[0-9]{4}$");
        /// <summary>
        /// Unlike IsYear, this has no end anchor, so it takes the first four digits of a longer
        /// value.
        /// </summary>
        public static readonly Regex Year = new Regex(@"^[0-9]{4}");

        public static readonly Regex IsMonth = new Regex(@"^(0[1-9]|1[0-2])$");
        public static readonly Regex Month = new Regex(@"^(0[1-9]|1[0-2])$");
        /// <summary>
        /// The lookbehind needs four leading digits without consuming them, so Match.Value is only
        /// the month digits 01 to 12.
        /// </summary>
        public static readonly Regex MonthFromDate = new Regex(@"(?<=^[0-9]{4})(0[1-9]|1[0-2])");

        public static readonly Regex IsDay = new Regex(@"^(3[01]|[12][0-9]|0[1-9])$");
        public static readonly Regex Day = new Regex(@"^(3[01]|[12][0-9]|0[1-9])$");
        public static readonly Regex DayFromDate = new Regex(@"(?<=^[0-9]{4}(0[1-9]|1[0-2]))(3[01]|[12][0-9]|0[1-9])");

        public static readonly Regex IsDate = new Regex(@"^[0-9]{4}(0[1-9]|1[0-2])(3[01]|[12][0-9]|0[1-9])$");
        /// <summary>
        /// Named groups Year, Month and Day hold the parts. With no end anchor, text after the day
        /// is ignored rather than rejected, unlike IsDate.
        /// </summary>
        public static readonly Regex Date = new Regex(@"(?<Year>^[0-9]{4})(?<Month>(0[1-9]|1[0-2]))(?<Day>(3[01]|[12][0-9]|0[1-9]))");

        // TM
        public static readonly Regex IsHour = new Regex(@"^([01][0-9]|2[0-3])$");
        /// <summary>
        /// Same text as IsHour: 00 to 23 as the whole string, so '24' fails.
        /// </summary>
        public static readonly Regex Hour = new Regex(@"^([01][0-9]|2[0-3])$");
        public static readonly Regex HourFromTime = new Regex(@"^[01][0-9]|2[0-3]");
        public static readonly Regex HourFromDateTime = new Regex(@"(?<=^[0-9]{4}(0[1-9]|1[0-2])(3[01]|[12][0-9]|0[1-9]))([01][0-9]|2[0-3])");

        public static readonly Regex IsMinute = new Regex(@"^[0-5][0-9]$");
        public static readonly Regex MinuteFromTime = new Regex(@"(?<=^[01][0-9]|2[0-3])[0-5][0-9]");
        public static readonly Regex MinuteFromDateTime = new Regex(@"(?<=^[0-9]{4}(0[1-9]|1[0-2])(3[01]|[12][0-9]|0[1-9])([01][0-9]|2[0-3]))[0-5][0-9]");

        public static readonly Regex IsSecond = new Regex(@"^[0-5][0-9]$");
        public static readonly Regex Second = new Regex(@"^[0-5][0-9]$");
        /// <summary>
        /// Takes the seconds after an HHMM prefix at the start, so '143005' yields '05'.
        /// </summary>
        public static readonly Regex SecondFromTime = new Regex(@"(?<=^([01][0-9]|2[0-3])([0-5][0-9]))[0-5][0-9]");
        public static readonly Regex SecondFromDateTime = new Regex(@"(?<=^[0-9]{4}(0[1-9]|1[0-2])(3[01]|[12][0-9]|0[1-9])([01][0-9]|2[0-3])([0-5][0-9]))[0-5][0-9]");

        /// <summary>
        /// With a leading dot, at most six digits may fill the rest of the string; without a dot,
        /// only the empty string matches. '.25' and '.' pass, and '25' fails.
        /// </summary>
        public static readonly Regex IsMillisecond = new Regex(@"^(\.)?(?(1)[0-9]{0,6}|$)$");
        public static readonly Regex Millisecond = new Regex(@"^(\.)?(?(1)[0-9]{0,6}|$)$");
        /// <summary>
        /// The conditional (?(3)...) depends on whether the dot was captured. With a dot, up to six
        /// digits follow; without one, only padding may remain. E.g. ".250" from "143005.250 ".
        /// </summary>
        public static readonly Regex MillisecondFromTime = new Regex(@"(?<=^([01][0-9]|2[0-3])([0-5][0-9][0-5][0-9]))(\.)?(?(3)[0-9]{0,6}|(?=([\ \u0000]*$)))(?=([\ \u0000]*$))");
        /// <summary>
        /// The five groups inside the lookbehind are counted first, so the optional dot is group 6
        /// and the conditional tests 6. Adding an earlier capturing group shifts that number.
        /// </summary>
        public static readonly Regex MillisecondFromDateTime = new Regex(@"(?<=^[0-9]{4}(0[1-9]|1[0-2])(3[01]|[12][0-9]|0[1-9])([01][0-9]|2[0-3])([0-5][0-9])([0-5][0-9]))(\.)?(?(6)[0-9]{0,6}|(?=([\ \u0000]*$)))(?=([\ \u0000]*$))");

        /// <summary>
        /// Accepts HH, HHMM, HHMMSS, or HHMMSS followed by a dot and up to six digits, each then
        /// only padding. The lookaheads hold groups 3 and 6 and the dot is group 8, hence
        /// (?(8)...). For '1430' the end check fails after '14', so the minute branch takes '30'.
        /// </summary>
        public static readonly Regex IsTime = new Regex(@"^([01][0-9]|2[0-3])((?=([\ \u0000]*$))|([0-5][0-9])((?=([\ \u0000]*$))|([0-5][0-9])(\.)?(?(8)[0-9]{0,6}|(?=([\ \u0000]*$)))))(?=([\ \u0000]*$))");
        /// <summary>
        /// .NET numbers unnamed groups before named ones, so the dot inside Millisecond is group 6.
        /// For '14', only Hour succeeds.
        /// </summary>
        public static readonly Regex Time = new Regex(@"(?<Hour>^([01][0-9]|2[0-3]))((?=([\ \u0000]*$))|(?<Minute>[0-5][0-9])((?=([\ \u0000]*$))|(?<Second>[0-5][0-9])(?<Millisecond>(\.)?(?(6)[0-9]{0,6}|(?=([\ \u0000]*$))))))(?=([\ \u0000]*$))");

        // DT		
        public static readonly Regex IsOffsetFromUTC = new Regex(@"^([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))$");
        /// <summary>
        /// Same text as IsOffsetFromUTC: '+' with 1400 or 0000 to 1359, or '-' with 1200 or 0001 to
        /// 1159, because the lookahead rejects '-0000'. '+0530' passes and '-1300' fails.
        /// </summary>
        public static readonly Regex OffsetFromUTC = new Regex(@"^([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))$");
        /// <summary>
        /// The same offset rule without anchors, so it finds a signed offset anywhere in a
        /// date-time string.
        /// </summary>
        public static readonly Regex OffsetFromUTCFromDateTime = new Regex(@"([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))");

        /// <summary>
        /// After the year, each step (month, day, hour, minute, second, dot fraction) may stop at
        /// padding, supply its part, or end with an offset. So '1234', '123412' and '1234+0100'
        /// pass, and text after the value is rejected.
        /// </summary>
        public static readonly Regex IsDateTime = new Regex(@"^[0-9]{4}((?=([\ \u0000]*$))|(0[1-9]|1[0-2])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))((?=([\ \u0000]*$))|(3[01]|[12][0-9]|0[1-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))((?=([\ \u0000]*$))|([01][0-9]|2[0-3])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))((?=([\ \u0000]*$))|([0-5][0-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))((?=([\ \u0000]*$))|([0-5][0-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))((?=([\ \u0000]*$))|\.[0-9]{0,6}|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))((?=([\ \u0000]*$))|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))");
        /// <summary>
        /// An offset after a shortened value is captured by the group of the step where it appears:
        /// '1234+0100' puts '+0100' in Month and leaves Offset empty.
        /// </summary>
        public static readonly Regex DateTime = new Regex(@"(?<Year>^[0-9]{4})(?<Month>(?=([\ \u0000]*$))|(0[1-9]|1[0-2])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))(?<Day>(?=([\ \u0000]*$))|(3[01]|[12][0-9]|0[1-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))(?<Hour>(?=([\ \u0000]*$))|([01][0-9]|2[0-3])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))(?<Minute>(?=([\ \u0000]*$))|([0-5][0-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))(?<Second>(?=([\ \u0000]*$))|([0-5][0-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))(?<Millisecond>(?=([\ \u0000]*$))|\.[0-9]{0,6}|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))(?<Offset>(?=([\ \u0000]*$))|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \u0000]*$))))");

        // UI
        public static readonly Regex IsUID = new Regex(@"^[0-9a-zA-Z\.](([0-9a-zA-Z\?\.])*)(?=([\ \u0000]*$))");
        /// <summary>
        /// Same text as IsUID: the first character is a digit, letter or '.', then digits, letters,
        /// '?' or '.', then only padding. '1.2.3 ' yields '1.2.3'.
        /// </summary>
        public static readonly Regex UID = new Regex(@"^[0-9a-zA-Z\.](([0-9a-zA-Z\?\.])*)(?=([\ \u0000]*$))");

        // IS
        public static readonly Regex IsInteger = new Regex(@"(?<=^[\ \u0000]*)[-+]?[0-9]*(?=([\ \u0000]*$))");
        /// <summary>
        /// Same text as IsInteger: an optional sign and zero or more digits inside padding. '
        /// -42\0' yields '-42', and an empty or all-padding string matches with an empty value.
        /// </summary>
        public static readonly Regex Integer = new Regex(@"(?<=^[\ \u0000]*)[-+]?[0-9]*(?=([\ \u0000]*$))");
    }
}
