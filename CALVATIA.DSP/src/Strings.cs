/*
 * Helpers for string arrays: IsNullOrEmpty is true for a null or empty array or for any null or
 * empty element. So AnyNullOrEmpty("a", "") and AnyNullOrEmpty() both return true.
 */
using System.Linq;

namespace CALVATIA.DSP
{
    static class StringsExtensions
    {
        public static bool IsNullOrEmpty(this string[] sources)
        {
            if (sources == null || sources.Length == 0)
            {
                return true;
            }

            return sources.Any(string.IsNullOrEmpty);
        }
    }

    public static class strings
    {
        public static string[] Create(params string[] sources)
        {
            return sources;
        }

        public static bool AnyNullOrEmpty(params string[] sources)
        {
            return StringsExtensions.IsNullOrEmpty(sources);
        }
    }
}
