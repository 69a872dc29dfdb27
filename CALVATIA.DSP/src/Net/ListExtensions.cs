/*
 * Extension helpers that add only non-null values to a list, taking either a single item or a
 * sequence that may itself be null.
 */
using System.Collections.Generic;

namespace CALVATIA.DSP.Net
{
	internal static class ListExtensions
	{
		public static void AddIfNotNull<T>(this IList<T> list, T value) { if (value != null) list.Add(value); }
		public static void AddIfNotNull<T>(this IList<T> list, IEnumerable<T> values) { if (values != null) foreach (var value in values) list.AddIfNotNull(value); }
	}
}
