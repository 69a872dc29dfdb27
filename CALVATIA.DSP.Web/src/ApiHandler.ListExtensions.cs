/*
 * Null- and emptiness-aware helpers for lists and arrays, used by the visibility checks to test
 * target arrays.
 */
using System.Collections.Generic;

namespace CALVATIA.DSP.Web
{
    internal static class ListExtensions
    {
        public static void AddIfNotNull<T>(this IList<T> list, T value)
        {
            if (value != null)
            {
                list.Add(value);
            }
        }

        public static void AddIfNotNull<T>(this IList<T> list, IEnumerable<T> values)
        {
            if (values != null)
            {
                foreach (T val in values)
                {
                    AddIfNotNull(list, val);
                }
            }
        }

        /// <summary>
        /// Treats a null array as empty, so callers need no separate null check.
        /// </summary>
        public static bool IsNullOrEmptyArray<T>(this T[] array)
        {
            return array == null || array.Length == 0;
        }
    }
}
