/*
 * Decodes the raw bytes of a DICOM element into typed values, and builds string, date, time and
 * number readers on top of that. Read picks a ValueSyntax from the tag number and VR. Numeric
 * syntaxes are read as fixed-size binary values with an endian-aware reader. String syntaxes are
 * decoded as text, trimmed of padding and, when multi-valued, split on backslashes. Null stands
 * for absent data, an unknown syntax or no values, and each helper passes that null on to its
 * caller.
 */
using CALVATIA.DICOM3.Syntax;
using CALVATIA.IO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CALVATIA.DICOM3.Util
{
    public static class DataReader
    {
        /// <summary>
        /// Used only by the one-argument Read overload, which ReadInt32 and ReadDouble call; the
        /// other overloads pass whatever sets the caller gives, which may be an empty array.
        /// </summary>
        private const string DefaultSpecificCharacterSet = "ISO 2022 IR 6";

        public static Data Read(Element element)
        {
            return Read(element, DefaultSpecificCharacterSet);
        }

        public static Data Read(Element element, params string[] specificCharacterSets)
        {
            if (element == null)
                return null;

            return Read(element.TagNumber, element.VR, element.Endian, element.Data, specificCharacterSets);
        }

        /// <summary>
        /// Returns null for null data, for a tag and VR with no syntax, or for zero decoded values;
        /// an NASyntax gives a Data whose values are null.
        /// </summary>
        public static Data Read(TagNumber tagNumber, VR vr, Endian endian, IBinaryData data, params string[] specificCharacterSets)
        {
            if (data == null)
                return null;

            ValueSyntax syntax = ValueSyntaxCreator.Create(tagNumber, vr);

            if (syntax == null)
                return null;

            if (syntax is NASyntax)
                return new Data(null, syntax);

            Type type = syntax.ValueType;

            // String syntaxes always collect strings, whatever ValueType the syntax reports.
            if(syntax.IsString)
                type = typeof(string);

            // The list is dynamic so that Add and AddRange bind at runtime to the chosen element
            // type; adding a value of another type would throw at runtime.
            dynamic list = Activator.CreateInstance(typeof(List<>).MakeGenericType(type));

            using (Stream stream = data.GetStream())
            {
                using (EndianReader reader = EndianReaderCreator.Create(stream, true, endian))
                {
                    if (syntax.IsNumeric)
                    {
                        // The integer division drops trailing partial values: with a MinLength of
                        // 2, ten bytes give five values and seven bytes give three.
                        for (int x = 0; x < data.Length / syntax.MinLength; x++)
                        {
                            // A numeric VR not listed here adds nothing, and nothing is read for
                            // it.
                            switch (vr)
                            {
                                case VR.AT:
                                    // C# evaluates arguments left to right, so the first 16-bit
                                    // word becomes the group and the second the element.
                                    list.Add(new TagNumber(reader.ReadUInt16(), reader.ReadUInt16()));
                                    break;

                                case VR.FL:
                                    list.Add(reader.ReadSingle());
                                    break;

                                case VR.FD:
                                    list.Add(reader.ReadDouble());
                                    break;

                                case VR.SL:
                                    list.Add(reader.ReadInt32());
                                    break;

                                case VR.SS:
                                    list.Add(reader.ReadInt16());
                                    break;

                                case VR.UL:
                                    list.Add(reader.ReadUInt32());
                                    break;

                                case VR.US:
                                    list.Add(reader.ReadUInt16());
                                    break;
                            }
                        }
                    }
                    else if (syntax.IsString)
                    {
                        Encoding encoding = TextEncoding.DefaultEncoding;

                        // Only VRs flagged by NeedTextEncoder use the specific character sets; all
                        // others decode with the default encoding.
                        if (vr.NeedTextEncoder())
                            encoding = TextEncoding.GetEncoding(specificCharacterSets);

                        // The whole value is read in one call, and the length is cast to int for
                        // ReadBytes.
                        string value = syntax.Trim(TextEncoding.GetString(encoding, reader.ReadBytes((int) data.Length)));

                        if (!string.IsNullOrEmpty(value))
                        {
                            // A single-valued VR keeps any backslashes as text. Otherwise each
                            // part is trimmed, and empty or whitespace-only parts are dropped, so
                            // "A\\\\B" gives two values.
                            if (syntax.ValueMultiplicity.Max == 1)
                                list.Add(value);
                            else
                                list.AddRange(value.Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(t => syntax.Trim(t)).Where(t => !string.IsNullOrWhiteSpace(t)));
                        }
                    }

                    stream.Position = stream.Seek(0, SeekOrigin.End);
                }
            }

            // Callers never get a Data with an empty array; NA is the only non-null result without
            // values.
            if (list.Count == 0)
                return null;

            return new Data(list.ToArray(), syntax);
        }

        /// <summary>
        /// Leading nulls are always removed, and every other trim depends on the syntax flags.
        /// Trailing nulls are trimmed both before and after trailing spaces, so "AB \0" and "AB\0 "
        /// both end as "AB" when both flags are set.
        /// </summary>
        private static string Trim(this ValueSyntax valueSyntax, string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            string result = value.TrimStart('\0');

            if (valueSyntax.HasLeadingSpaces)
                result = result.TrimStart(' ');

            if (valueSyntax.HasTrailingNull)
                result = result.TrimEnd('\0');

            if (valueSyntax.HasTrailingSpaces)
                result = result.TrimEnd(' ');

            if (valueSyntax.HasTrailingNull)
                result = result.TrimEnd('\0');

            return result;
        }

        /// <summary>
        /// Gives the joined text of all values, or null if any one value fails the pattern for UI,
        /// DA, TM, DT, IS or DS. Other VRs are not checked.
        /// </summary>
        public static string ReadString(Element element, params string[] specificCharacterSets)
        {
            Data data = Read(element, specificCharacterSets);

            if (data != null)
            {
                string result = data.ToString();
                string[] values = data.ToStringArray();

                // This is reached only with non-null data, which implies a non-null element.
                switch (element.VR)
                {
                    case VR.UI:
                        if (!values.All(ValuePattern.IsUID.IsMatch))
                            result = null;

                        break;

                    case VR.DA:
                        if (!values.All(ValuePattern.IsDate.IsMatch))
                            result = null;

                        break;

                    case VR.TM:
                        if (!values.All(ValuePattern.IsTime.IsMatch))
                            result = null;

                        break;

                    case VR.DT:
                        if (!values.All(ValuePattern.IsDateTime.IsMatch))
                            result = null;

                        break;

                    case VR.IS:
                        if (!values.All(ValuePattern.IsInteger.IsMatch))
                            result = null;

                        break;

                    case VR.DS:
                        if (!values.All(ValuePattern.IsDecimal.IsMatch))
                            result = null;

                        break;
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// Gives the values with no pattern check, or null if Read gives null.
        /// </summary>
        public static string[] ReadStringArray(Element element, params string[] specificCharacterSets)
        {
            Data data = Read(element, specificCharacterSets);

            if (data != null)
                return data.ToStringArray();

            return null;
        }

        /// <summary>
        /// Uses ReadString with no character sets, so invalid DA text is null before parsing; a
        /// value that fails Date.TryParse also gives null.
        /// </summary>
        public static string ReadDateString(Element element)
        {
            string value = ReadString(element);

            if (string.IsNullOrEmpty(value))
                return null;

            Date date;

            if (Date.TryParse(value, out date))
                return date.ToSlashDateString();

            return null;
        }

        /// <summary>
        /// Follows the same path as ReadDateString, with Time.TryParse and colon formatting.
        /// </summary>
        public static string ReadTimeString(Element element)
        {
            string value = ReadString(element);

            if (string.IsNullOrEmpty(value))
                return null;

            Time time;

            if (Time.TryParse(value, out time))
                return time.ToColonTimeString();

            return null;
        }

        public static int? ReadInt32(Element element)
        {
            Data data = Read(element);

            if (data != null)
            {
                string[] array = data.ToStringArray();

                if (array != null && array.Length > 0)
                {
                    double value;

                    // Only the first value is used. The number is parsed as a double and then
                    // cast, so "3.9" gives 3. The parse uses the invariant culture.
                    if (double.TryParse(array[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        return (int) value;
                }
            }

            return null;
        }

        /// <summary>
        /// Like ReadInt32, only the first value is parsed with the invariant culture, but it is
        /// kept as a double; parse failure gives null.
        /// </summary>
        public static double? ReadDouble(Element element)
        {
            Data data = Read(element);

            if (data != null)
            {
                string[] array = data.ToStringArray();

                if (array != null && array.Length > 0)
                {
                    double value;

                    if (double.TryParse(array[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        return value;
                }
            }

            return null;
        }
    }
}
