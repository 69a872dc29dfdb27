using CALVATIA.DICOM3.Util;
using System;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// Immutable DICOM integer string value; equality compares stored text, so "+5" and "5" are
    /// different values.
    /// </summary>
    public class IntegerString : IEquatable<IntegerString>
    {
        /// <summary>
        /// DICOM 데이터 형식을 정수값(int) -2147483648, 2147483647 범위를 갖는 정수 숫자 문자열 12자 표현으로 나타내는 클래스입니다. 표현은 아라비아 숫자(0-9), 더하기 "+" 및 빼기 "-" 기호로 출력됩니다.
        /// </summary>
        public IntegerString() : this("")
        {
        }

        /// <summary>
        /// DICOM 데이터 형식을 정수값(int) -2147483648, 2147483647 범위를 갖는 정수 숫자 문자열 12자 표현으로 나타냅니다. 표현은 아라비아 숫자(0-9), 더하기 "+" 및 빼기 "-" 기호로 출력됩니다.
        /// </summary>
        /// <param name="value">정수 숫자 문자열 표현</param>
        /// <exception cref="System.ArgumentOutOfRangeException">value.Length는 12자를 초과할 수 없습니다.</exception>
        /// <exception cref="System.ArgumentException">value 를 정수 숫자 문자열 표현으로 변환할 수 없습니다.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">value 는 -2147483648 ~ 2147483647 범위만 허용합니다.</exception>
        public IntegerString(int value) : this(value.ToString())
        {
        }

        /// <summary>
        /// DICOM 데이터 형식을 정수값(int) -2147483648, 2147483647 범위를 갖는 정수 숫자 문자열 12자 표현으로 나타냅니다. 표현은 아라비아 숫자(0-9), 더하기 "+" 및 빼기 "-" 기호로 출력됩니다.
        /// </summary>
        /// <param name="value">정수 숫자 문자열 표현</param>
        /// <exception cref="System.ArgumentOutOfRangeException">value.Length는 12자를 초과할 수 없습니다.</exception>
        /// <exception cref="System.ArgumentException">value 를 정수 숫자 문자열 표현으로 변환할 수 없습니다.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">value 는 -2147483648 ~ 2147483647 범위만 허용합니다.</exception>
        public IntegerString(string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                // Twelve characters fit a sign plus the ten digits of any Int32 value, with room
                // for one extra character such as padding.
                if (value.Length > 12)
                {
                    throw new ArgumentOutOfRangeException("value.Length");
                }

                if (!ValuePattern.IsInteger.IsMatch(value))
                {
                    throw new ArgumentException("value");
                }

                // Value is assigned before the range check, but the constructor throws on
                // overflow, so no instance escapes with an out-of-range value.
                Value = ValuePattern.Integer.Match(value).Value;

                // Parsed as Int64 so that a matched twelve-character string beyond the Int32 range
                // is detected rather than overflowing, e.g. "2147483648" parses and is then
                // rejected.
                long firstValue = Int64.Parse(Value);

                if (firstValue > Int32.MaxValue || firstValue < Int32.MinValue)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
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

        public static explicit operator string(IntegerString integer)
        {
            return integer.Value;
        }

        public override string ToString()
        {
            return Value;
        }

        /// <summary>
        /// DICOM 데이터 형식을 정수값(int) -2147483648, 2147483647 범위를 갖는 정수 숫자 문자열 12자 표현으로 나타냅니다. 표현은 아라비아 숫자(0-9), 더하기 "+" 및 빼기 "-" 기호로 출력됩니다.
        /// </summary>
        /// <param name="s">정수 숫자 문자열 표현</param>
        /// <exception cref="System.ArgumentOutOfRangeException">value.Length는 12자를 초과할 수 없습니다.</exception>
        /// <exception cref="System.ArgumentException">value 를 정수 숫자 문자열 표현으로 변환할 수 없습니다.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">value 는 -2147483648 ~ 2147483647 범위만 허용합니다.</exception>
        public static IntegerString Parse(string s)
        {
            return new IntegerString(s);
        }

        /// <summary>
        /// DICOM 데이터 형식을 정수값(int) -2147483648, 2147483647 범위를 갖는 정수 숫자 문자열 12자 표현으로 나타냅니다. 표현은 아라비아 숫자(0-9), 더하기 "+" 및 빼기 "-" 기호로 출력됩니다.
        /// </summary>
        /// <param name="s">정수 숫자 문자열 표현</param>
        /// <param name="result">DICOM 데이터 형식를 담을 참조형</param>
        /// <returns></returns>
        public static bool TryParse(string s, out IntegerString result)
        {
            result = null;

            if (String.IsNullOrEmpty(s))
            {
                return false;
            }

            if (s.Length > 12)
            {
                return false;
            }

            if (!ValuePattern.IsInteger.IsMatch(s))
            {
                return false;
            }

            // The constructor throws on an out-of-range value, so the range is checked
            // before an instance is created.
            string matched = ValuePattern.Integer.Match(s).Value;

            Int64 firstValue = 0;

            if (!Int64.TryParse(matched, out firstValue) || firstValue > Int32.MaxValue || firstValue < Int32.MinValue)
            {
                result = null;

                return false;
            }

            result = new IntegerString(matched);

            return true;
        }

        public static bool operator ==(IntegerString c1, IntegerString c2)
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

        public static bool operator !=(IntegerString c1, IntegerString c2)
        {
            return !(c1 == c2);
        }

        public override bool Equals(Object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            return Value == obj.ToString();
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public bool Equals(IntegerString other)
        {
            if (other == null)
            {
                return false;
            }

            return Value == (string)other;
        }
    }
}
