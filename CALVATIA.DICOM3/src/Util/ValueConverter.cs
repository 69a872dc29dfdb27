/*
 * Parses backslash-separated multi-valued text into doubles, or a single value into a nullable
 * double, returning an empty array or null rather than throwing.
 */
using System;
using System.Globalization;

namespace CALVATIA.DICOM3.Util
{
	public static class ValueConverter
	{
		private static double[] _empty = new double[0];

		public static double[] ParseArrayDouble(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return _empty;
			}
			// Empty entries are dropped, so "1.5\\\\2" yields {1.5, 2}, but one unparsable entry
			// discards all values and yields the shared empty array.
			var values = value.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
			if (values == null || values.Length < 1)
			{
				return _empty;
			}

			double[] doubles = new double[values.Length];
			for (int j = 0; j < values.Length; j++)
			{
				double d = 0;
				// Parsing uses the invariant culture, so 1.5 parses whatever the current culture.
				if (double.TryParse(values[j], NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				{
					doubles[j] = d;
				}
				else
				{
					return _empty;
				}
			}
			return doubles;
		}

		public static double? ParseDouble(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}

			double d = 0;
			if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
			{
				return null;
			}
			return d;
		}
	}
}
