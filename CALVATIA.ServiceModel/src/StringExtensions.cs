/*
 * Quotes identifiers and escapes values for the SQL text the query classes build.
 */
using System;
using System.Linq;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;

namespace CALVATIA.ServiceModel
{
    internal static class StringExtensions
    {
        public static string SqlEscape(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Text with a double quote is taken as already quoted and returned unchanged.
            if (value.Contains('"')) { return value; }

            var split = value.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            // "Name" becomes "\"Name\""; "t.Name" becomes t."Name", with the prefix left bare.
            if (split.Length < 2) return $"\"{value}\"";
            return split[0] + ".\"" + split[1] + "\"";
        }

        public static string SqlLiteral(this object value)
        {
            var text = Convert.ToString(value);
            // Single quotes are doubled, so it's becomes it''s inside a quoted literal.
            return text == null ? "" : text.Replace("'", "''");
        }
    }
}
