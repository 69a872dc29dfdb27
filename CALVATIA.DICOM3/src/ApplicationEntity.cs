/*
 * Wraps a single application entity title that is checked when it is built and compared by its
 * stored text. The constructor rejects text over 16 characters, text that fails
 * ValuePattern.IsApplicationEntity, and any backslash. It then stores the part of the input
 * matched by ValuePattern.ApplicationEntity. Parse, the explicit conversion from string and
 * TryParse all create instances through this constructor. Equality, hashing, ToString and the
 * string conversion all read that one stored Value.
 */
using CALVATIA.DICOM3.Util;
using System;

namespace CALVATIA.DICOM3
{
    public class ApplicationEntity : IEquatable<ApplicationEntity>
    {
        public ApplicationEntity() : this("") { }
        public ApplicationEntity(string value)
        {
            // Null and empty input both give an empty Value rather than an error.
            if (!string.IsNullOrEmpty(value))
            {
                if (value.Length > 16)
                    throw new ArgumentOutOfRangeException("value.Length");
                else if (!ValuePattern.IsApplicationEntity.IsMatch(value))
                    throw new FormatException("value");
                else
                {
                    // A backslash separates multiple values in DICOM text, so it is refused here
                    // even when the pattern check passes.
                    if (value.IndexOf('\\') > -1)
                        throw new FormatException("value");
                    // Only the matched part is stored, which may be shorter than the input.
                    Value = ValuePattern.ApplicationEntity.Match(value).Value;
                }
            }
            else
                Value = "";
            
        }
        /// <summary>
        /// Private, so callers reach it through ToString or the explicit string conversion.
        /// </summary>
        string Value { get; }

        public static explicit operator ApplicationEntity(string applicationEntity)
        {
            return new ApplicationEntity(applicationEntity);
        }
        public static explicit operator string(ApplicationEntity applicationEntity)
        {
            return applicationEntity.Value;
        }

        public override string ToString()
        {
            return Value;
        }
        public static ApplicationEntity Parse(string s)
        {
            return new ApplicationEntity(s);
        }
        public static bool TryParse(string s, out ApplicationEntity result)
        {
            result = null;
            // Unlike the constructor, empty input returns false here instead of producing an empty
            // title.
            if (string.IsNullOrEmpty(s))
                return false;
            if (s.Length > 16)
                return false;
            else if (!ValuePattern.IsApplicationEntity.IsMatch(s))
                return false;
            else
            {
                if (s.IndexOf('\\') > -1)
                    return false;
                result = new ApplicationEntity(s);
                return true;
            }
        }

        public static bool operator ==(ApplicationEntity c1, ApplicationEntity c2)
        {
            if (ReferenceEquals(c1, c2))
                return true;
            if (ReferenceEquals(c1, null))
                return false;
            if (ReferenceEquals(c2, null))
                return false;
            return c1.Equals(c2);
        }
        public static bool operator !=(ApplicationEntity c1, ApplicationEntity c2)
        {
            return !(c1 == c2);
        }
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
                return false;
            // For another ApplicationEntity, ToString returns its Value, so this compares the two
            // stored strings.
            return this.Value == obj.ToString();
        }
        public override int GetHashCode()
        {
            // Value is set to either "" or a match result in the constructor, so it is never null
            // here.
            return Value.GetHashCode();
        }
        public bool Equals(ApplicationEntity other)
        {
            if ((object)other == null)
                return false;
            return Value == (string)other;
        }
    }
}
