/*
 * Adds UTC relabeling for DateTime values, plus a signed hour-and-minute offset parsed from text
 * that can be applied to a DateTime. TimeOffset.Parse turns text such as "+09:00" into Sign, Hour
 * and Minute. AddOffset then adds those as hours and minutes, negated when Sign is Sign.Minus.
 */
using System;

namespace CALVATIA.DSP
{
    public static class DateTimeExtensions
    {
        public static DateTime ToKindUtc(this DateTime datetime)
        {
            // Only Kind changes and the ticks are kept, so a Local 09:00 becomes 09:00 UTC rather
            // than being converted.
            if (datetime.Kind == DateTimeKind.Utc)
            {
                return datetime;
            }

            return new DateTime(datetime.Ticks, DateTimeKind.Utc);
        }

        public static DateTime? ToKindUtc(this DateTime? datetime)
        {
            if (!datetime.HasValue)
            {
                return null;
            }

            if (datetime.Value.Kind == DateTimeKind.Utc)
            {
                return datetime;
            }

            return new DateTime(datetime.Value.Ticks, DateTimeKind.Utc);
        }

        public static DateTime AddOffset(this DateTime self, TimeOffset offset)
        {
            var hour = offset.Hour;
            // For "-05:30" both parts are negated, giving AddHours(-5) then AddMinutes(-30). A
            // zero part needs no sign.
            if (hour != 0 && offset.Sign == Sign.Minus)
            {
                hour *= -1;
            }

            var minute = offset.Minute;
            if (minute != 0 && offset.Sign == Sign.Minus)
            {
                minute *= -1;
            }

            var date = self.AddHours(hour);
            date = date.AddMinutes(minute);

            return date;
        }
    }

    public class TimeOffset
    {
        public Sign Sign { get; set; }

        public int Hour { get; set; }

        public int Minute { get; set; }

        public static TimeOffset Parse(string value)
        {
            var result = new TimeOffset();


            if (string.IsNullOrEmpty(value) || value.Length < 1)
            {
                throw new ArgumentException("value. " + value);
            }

            var source = value;

            // Sign is set only for a leading '-'. A '+' or no sign leaves it at its default.
            if (source[0] == '-')
            {
                result.Sign = Sign.Minus;
            }

            if (source[0] == '-' || source[0] == '+')
            {
                source = source.Substring(1);
            }

            // RemoveEmptyEntries lets "09::00" split into two parts. "9" or a bare "-" yields
            // fewer than two parts and throws.
            var times = source.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

            if (times.Length != 2)
            {
                throw new ArgumentException("value. " + value);
            }

            int hour, minute;

            // The values are not range-checked, so "25:99" parses to Hour 25 and Minute 99.
            if (int.TryParse(times[0], out hour) && int.TryParse(times[1], out minute))
            {
                result.Hour = hour;
                result.Minute = minute;

                return result;
            }

            throw new ArgumentException("value. " + value);
        }
    }
}
