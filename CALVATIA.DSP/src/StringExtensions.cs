/*
 * Extension helpers for trimming a fractional-seconds tail, creating a missing directory and
 * double-quoting SQL names.
 */
using System.IO;
using System.Linq;

namespace CALVATIA.DSP
{
    public static class StringExtensions
    {
        public static string TrimMillisec(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // Cuts at the first dot, so "12:30:45.123" becomes "12:30:45".
            var i = value.IndexOf('.');
            if (i > -1)
                return value.Substring(0, i);

            return value;
        }

        public static void CreateDirectoryIfNotExists(this string self)
        {
            if (string.IsNullOrEmpty(self))
                return;

            var di = new DirectoryInfo(self);
            if (!di.Exists)
                di.Create();
        }

        public static string SqlEscape(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            // escape하지 않음
            if (value.Contains('"'))
                return value;

            // 이미 children과 parent로 나누어져 있는 상태
            var names = value.Split(new char[] { '.' }, System.StringSplitOptions.RemoveEmptyEntries);
            // A single part such as Name becomes "Name"; for T.Name only the part after the first
            // dot is quoted, giving T."Name", and any parts after a second dot are dropped.
            if (names.Length < 2)
                return $"\"{value}\"";

            return $"{names[0]}.\"{names[1]}\"";
        }
    }
}
