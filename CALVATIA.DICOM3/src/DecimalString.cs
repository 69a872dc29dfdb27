using CALVATIA.DICOM3.Util;
using System;
using System.Globalization;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// Immutable DICOM decimal string value; equality and hashing compare the stored text exactly,
    /// so "1.0" and "1.00" are different values.
    /// </summary>
    public class DecimalString : IEquatable<DecimalString>
    {
        /// <summary>
        /// DICOM 데이터 형식을 최대 16자의 10진수 숫자 문자열 표현으로 나타내는 클래스입니다.
        /// </summary>
        public DecimalString() : this("")
        {
        }

        /// <summary>
        /// DICOM 데이터 형식을 최대 16자의 10진수 숫자 문자열 표현으로 나타냅니다.
        /// </summary>
        /// <param name="value">10진수 숫자 문자열 표현</param>
        /// <exception cref="System.ArgumentOutOfRangeException">value.Length는 16자를 초과할 수 없습니다.</exception>
        /// <exception cref="System.ArgumentException">value 를 10진수 숫자 문자열 표현으로 변환할 수 없습니다.</exception>
        public DecimalString(string value)
        {
            // Null and empty both yield an empty value rather than an error, unlike TryParse which
            // rejects them.
            if (!String.IsNullOrEmpty(value))
            {
                // The 16-character limit is checked on the raw input, before any part is extracted
                // by the pattern match.
                if (value.Length > 16)
                {
                    throw new ArgumentOutOfRangeException("value.Length");
                }

                if (!ValuePattern.IsDecimal.IsMatch(value))
                {
                    throw new ArgumentException("value");
                }

                // Only the part matched by ValuePattern.Decimal is kept, so the stored text can be
                // shorter than the input.
                Value = ValuePattern.Decimal.Match(value).Value;
            }
            else
            {
                Value = "";
            }
        }

        private string Value
        {
            get;
        }

        public static explicit operator string(DecimalString d)
        {
            return d.Value;
        }

        public override string ToString()
        {
            return Value;
        }

        /// <summary>
        /// 10진수 숫자 문자열 표현을 DICOM 데이터 형식으로 변환합니다.
        /// </summary>
        /// <param name="s">10진수 숫자 문자열 표현</param>
        public static DecimalString Parse(string s)
        {
            return new DecimalString(s);
        }

        /// <summary>
        /// System.Decimal 값을 DICOM 데이터 형식으로 변환합니다.
        /// </summary>
        /// <param name="d">변환할 값</param>
        public static DecimalString Parse(decimal d)
        {
            // Uses invariant culture formatting, and a decimal whose text exceeds 16
            // characters throws here.
            return new DecimalString(d.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// 10진수 숫자 문자열 표현을 DICOM 데이터 형식으로 변환합니다.
        /// </summary>
        /// <param name="s">10진수 숫자 문자열 표현</param>
        /// <param name="result">DICOM 데이터 형식를 담을 참조형</param>
        /// <returns>변환에 성공하였을 경우 true, 실패 하었을 경우 false가 반환됩니다.</returns>
        public static bool TryParse(string s, out DecimalString result)
        {
            result = null;

            if (String.IsNullOrEmpty(s))
            {
                return false;
            }

            if (s.Length > 16)
            {
                return false;
            }

            if (!ValuePattern.IsDecimal.IsMatch(s))
            {
                return false;
            }

            // The constructor re-runs the same checks on the extracted text.
            result = new DecimalString(ValuePattern.Decimal.Match(s).Value);

            return true;
        }

        public static bool operator ==(DecimalString c1, DecimalString c2)
        {
            if ((Object)c1 == c2)
            {
                return true;
            }

            if ((Object)c1 == null || (Object)c2 == null)
            {
                return false;
            }

            return c1.Equals(c2);
        }

        public static bool operator !=(DecimalString c1, DecimalString c2)
        {
            return !(c1 == c2);
        }

        public override bool Equals(Object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // Compares against the other object's ToString, which for this type returns the stored
            // value.
            return Value == obj.ToString();
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public bool Equals(DecimalString other)
        {
            if (other == null)
            {
                return false;
            }

            return Value == (string)other;
        }
    }
}
