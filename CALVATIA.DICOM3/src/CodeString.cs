/*
 * Wraps one code string value, which is validated unless it is built with noCheck. The checking
 * constructors reject text over 16 characters or text that fails ValuePattern.IsCode, and keep
 * only the part matched by ValuePattern.Code. The noCheck constructor can store text exactly as
 * given. Parse goes through the checking constructor, and equality, hashing and ToString all use
 * the stored Value.
 */
using CALVATIA.DICOM3.Util;
using System;

namespace CALVATIA.DICOM3
{
    public class CodeString : IEquatable<CodeString>
    {
        public CodeString() : this("") { }
        public CodeString(string value)
        {
            // Null or empty input becomes "" here and in the noCheck constructor.
            if (!string.IsNullOrEmpty(value))
            {
                if (value.Length > 16)
                    throw new ArgumentOutOfRangeException("value.Length");
                else if (!ValuePattern.IsCode.IsMatch(value))
                    throw new ArgumentException("value");
                else
                    Value = ValuePattern.Code.Match(value).Value;
            }
            else
                Value = "";
            return;
        }
        /// <summary>
        /// With noCheck true, any non-empty text is stored unchanged, with no length limit or
        /// pattern test. DIRImage uses this form for file IDs, image types and character sets.
        /// </summary>
        public CodeString(string value,bool noCheck)
        {
            NoCheck = noCheck;

            if (!string.IsNullOrEmpty(value))
            {
                if (!NoCheck)
                {
                    if (value.Length > 16)
                        throw new ArgumentOutOfRangeException("value.Length");
                    else if (!ValuePattern.IsCode.IsMatch(value))
                        throw new ArgumentException("value");
                    else
                        Value = ValuePattern.Code.Match(value).Value;
                }
                else
                    Value = value;
            }
            else
                Value = "";
            return;
        }
        string Value { get; }
        /// <summary>
        /// Read only during construction; setting it later neither revalidates nor changes Value.
        /// </summary>
        public bool NoCheck { get; set; }

        public static explicit operator string(CodeString code)
        {
            return code.Value;
        }
        public override string ToString()
        {
            return Value;
        }
        public static CodeString Parse(string s)
        {
            return new CodeString(s);
        }
        public static bool TryParse(string s, out CodeString result)
        {
            result = null;
            if (string.IsNullOrEmpty(s))
                return false;
            if (s.Length > 16)
                return false;
            else if (!ValuePattern.IsCode.IsMatch(s))
                return false;
            else
            {
                // The matched part is passed on, and the constructor checks it again.
                result = new CodeString(ValuePattern.Code.Match(s).Value);
                return true;
            }
        }

        public static bool operator ==(CodeString c1, CodeString c2)
        {
            if (ReferenceEquals(c1, c2))
                return true;
            if (ReferenceEquals(c1, null))
                return false;
            if (ReferenceEquals(c2, null))
                return false;
            return c1.Equals(c2);
        }
        public static bool operator !=(CodeString c1, CodeString c2)
        {
            return !(c1 == c2);
        }
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
                return false;
            // ToString on another CodeString returns its Value, so two instances compare equal by
            // text whether or not they were built with NoCheck.
            return this.Value == obj.ToString();
        }
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
        public bool Equals(CodeString other)
        {
            if ((object)other == null)
                return false;
            return Value == (string)other;
        }
    }
}
