/*
 * Converts URL text to DateTime and Guid values through XmlConvert. ToDateTime accepts only the
 * listed formats and then converts the parsed DateTimeOffset to local time.
 */
using System;

namespace CALVATIA.IO.Web
{
    public static class StringExtensions
    {
        public static DateTime ToDateTime(this string value)
        {
            // Null is rejected explicitly with NullReferenceException, carrying the parameter
            // name, before XmlConvert is called.
            if (value == null) throw new NullReferenceException(nameof(value));
            return System.Xml.XmlConvert.ToDateTimeOffset(value, DateTimeFormats).LocalDateTime;
        }
        public static Guid ToGuid(this string value)
        {
            if (value == null) throw new NullReferenceException(nameof(value));
            return System.Xml.XmlConvert.ToGuid(value);
        }

        /// <summary>
        /// The formats cover compact, dashed, T-separated and slashed dates, each optionally with
        /// time, fractional seconds and a trailing Z.
        /// </summary>
        private static readonly string[] DateTimeFormats =
            new[]
            {
                "yyyyMMdd",
                "yyyyMMddHHmmss",
                "yyyyMMddHHmmssZ",
                "yyyyMMddHHmmss.FFF",
                "yyyyMMddHHmmss.FFFZ",
                "yyyy-MM-dd",
                "yyyy-MM-dd HH:mm:ss",
                "yyyy-MM-dd HH:mm:ssZ",
                "yyyy-MM-dd HH:mm:ss.FFF",
                "yyyy-MM-dd HH:mm:ss.FFFZ",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTHH:mm:ssZ",
                "yyyy-MM-ddTHH:mm:ss.FFF",
                "yyyy-MM-ddTHH:mm:ss.FFFZ",
                "yyyy/MM/dd",
                "yyyy/MM/dd HH:mm:ss",
                "yyyy/MM/dd HH:mm:ssZ",
                "yyyy/MM/dd HH:mm:ss.FFF",
                "yyyy/MM/dd HH:mm:ss.FFFZ"
            };
    }
}
