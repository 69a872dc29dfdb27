/*
 * Wraps an array of element values together with its value syntax, and renders it as doubles,
 * invariant-culture strings or one backslash-joined string. Every conversion returns an empty
 * result when either the array or the syntax is null.
 */
using System;
using System.Linq;

namespace CALVATIA.DICOM3
{
    public class Data
    {
        public Data() : this(null, null)
        {
        }

        public Data(Array value, Syntax.ValueSyntax valueSyntax)
        {
            InternalValue = value;
            ValueSyntax = valueSyntax;
        }

        private Array InternalValue { get; }
        public Syntax.ValueSyntax ValueSyntax { get; }

        private static readonly Type _type = typeof(double);

        public double[] ToDoubleArray()
        {
            if (InternalValue == null || ValueSyntax == null)
                return new double[] { };

            var result = new double[InternalValue.Length];

            for (int i = 0; i < result.Length; i++)
            {
                // Attribute-tag values are stored as TagNumber and go through its explicit uint
                // conversion; any other value goes through Convert.ChangeType, which throws if it
                // cannot become a double.
                if (ValueSyntax.IsAttributeTag)
                    result[i] = (uint)(TagNumber)InternalValue.GetValue(i);
                else
                    result[i] = (double)Convert.ChangeType(InternalValue.GetValue(i), _type);
            }

            return result;
        }

        public string[] ToStringArray()
        {
            if (InternalValue == null || ValueSyntax == null)
                return new string[] { };

            var result = new string[InternalValue.Length];

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Convert.ToString(InternalValue.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
            }

            return result;
        }

        public override string ToString()
        {
            if (InternalValue == null || ValueSyntax == null)
                return "";

            // Numeric values are joined as invariant-culture doubles, so the values 1 and 2.5 give
            // "1\2.5" whatever the current culture is.
            if (ValueSyntax.IsNumeric)
                return string.Join("\\", ToDoubleArray().Select(d => d.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            else
            {
                if (ToStringArray().Length == 0)
                    return "";
                else
                    return string.Join("\\", ToStringArray());
            }
        }
    }
}
