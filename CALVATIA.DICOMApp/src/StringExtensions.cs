/*
 * Lazily splits a string into consecutive pieces of at most count characters, yielding nothing for
 * null or empty input.
 */
using System;
using System.Collections.Generic;

namespace CALVATIA.DICOMApp
{
    static class StringExtensions
    {
        public static IEnumerable<string> SubstringAtCount(this string self, int count)
        {
            if (self == null || self.Length == 0) yield break;

            // For "abcdefg" with count 3, times is ceil(7/3) = 3; the third start, 6, falls short
            // of 6+3, so Substring(6) yields the last piece, "g".
            var times = (int)Math.Ceiling(((double)self.Length) / count);
            for (int i = 0; i < times; i++)
            {
                var start = count * i;
                if (self.Length <= start)
                    yield break;
                else if (self.Length < start + count)
                    yield return self.Substring(start);
                else
                    yield return self.Substring(start, count);
            }
        }
    }
}
