/*
 * Turns a parenthesised element string such as "(01)...(10)..." into a flat payload that starts
 * with the fnc1 character. Each identifier's data is checked against its pattern where one exists,
 * written without parentheses, and followed by fnc1 unless the lookup says none is needed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace CALVATIA.GS1DataMatrix
{
	internal static partial class Gs1Encoder
	{
		private static readonly Lazy<IReadOnlyDictionary<string, string>> RegularExpressionLookup;
		private static readonly Lazy<IReadOnlyDictionary<string, bool>> Fnc1RequiredLookup;
		private static readonly ApplicationIdentifier[] ApplicationIdentifiers;

		public static string Encode(string content, char fnc1)
		{
			content = RemoveSpaces(content);

			var builder = new StringBuilder();
			builder.Append(fnc1);

			// Data runs up to the next parenthesis, and text outside any "(digits)data" pair is
			// skipped.
			foreach (Match match in Regex.Matches(content, @"\((?<ai>[0-9]+)\)(?<data>[^()]+)"))
			{
				var ai = match.Groups["ai"].Value;
				var data = match.Groups["data"].Value;

				if (RegularExpressionLookup.Value.TryGetValue(ai, out var regex))
				{
					if (!Regex.IsMatch(ai + data, regex))
						throw new ArgumentException($"Application identifier '{ai}{data}' does not match '{regex}'", nameof(content));
				}

				// Identifiers missing from the lookup get a separator.
				if (!Fnc1RequiredLookup.Value.TryGetValue(ai, out var fnc1Required))
					fnc1Required = true;

				builder.Append(ai);
				builder.Append(data);

				if (fnc1Required)
					builder.Append(fnc1);
			}

			// Drops the trailing separator; with no pairs the leading fnc1 is trimmed too, giving
			// an empty string.
			return builder.ToString().TrimEnd(fnc1);
		}

		private static string RemoveSpaces(string content)
		{
			// Allow spaces, otherwise expressions can't be run across lines.
			return content.Replace(" ", string.Empty);
		}
	}
}
