using System;
using System.Text.RegularExpressions;
using CALVATIA.DICOM3.Util;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// Time of day kept as its separate text parts; unspecified trailing parts are empty strings.
    /// </summary>
    public class Time : IEquatable<Time>
    {
        /// <summary>
        /// DICOM 데이터 형식을 시분초[.FFFFFF](미결정 시간) 12문자 구조로 나타냅니다.
        /// </summary>
        public Time() : this("")
        {

        }

        /// <summary>
		/// DICOM 데이터 형식을 시분초[.FFFFFF](미결정 시간) 12문자 구조로 나타냅니다.
		/// </summary>
		/// <exception cref="System.ArgumentOutOfRangeException">value.Length는 16문자를 초과할 수 없습니다.</exception>
        /// <exception cref="System.FormatException">value 는 올바른 시간 값이 아닙니다.</exception>
        public Time(string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                // Spaces and NUL padding are trimmed and colons removed so "12:30:15" is matched
                // as "123015".
                string replace = value.Trim(new char[] { ' ', '\0' }).Replace(":", ""); ;

                // The length check uses the untrimmed input, so padding counts toward the 16
                // characters.
                if (value.Length > 16)
                {
                    throw new ArgumentOutOfRangeException("value.Length");
                }

                if (!ValuePattern.IsTime.IsMatch(replace))
                {
                    throw new FormatException("value");
                }

                Match match = ValuePattern.Time.Match(replace);

                // Millisecond keeps its leading dot, e.g. ".25"; ToString concatenates the parts
                // back without separators.
                Hour = match.Groups["Hour"].Value;
                Minute = match.Groups["Minute"].Value;
                Second = match.Groups["Second"].Value;
                Millisecond = match.Groups["Millisecond"].Value;

                // A bare dot with no digits is treated as no fraction.
                if (Millisecond == ".")
                {
                    Millisecond = "";
                }
            }
            else
            {
                Hour = "";
                Minute = "";
                Second = "";
                Millisecond = "";
            }
        }

        /// <summary>
		/// DICOM 데이터 형식을 시분초[.FFFFFF](미결정 시간) 12문자 구조로 나타냅니다.
		/// </summary>
		/// <param name="hours">시간</param>
		/// <param name="minutes">분</param>
		/// <param name="seconds">초</param>
        public Time(int hours, int minutes, int seconds) : this(hours, minutes, seconds, 0)
        {

        }

        /// <summary>
		/// DICOM 데이터 형식을 시분초[.FFFFFF](미결정 시간) 12문자 구조로 나타냅니다.
		/// </summary>
		/// <param name="hours">시간</param>
		/// <param name="minutes">분</param>
		/// <param name="seconds">초</param>
		/// <param name="milliseconds">밀리초</param>
        public Time(int hours, int minutes, int seconds, int milliseconds) : this(new TimeSpan(0, hours, minutes, seconds, milliseconds))
        {

        }

        /// <summary>
		/// DICOM 데이터 형식을 시분초[.FFFFFF](미결정 시간) 12문자 구조로 나타냅니다.
		/// </summary>
		/// <param name="value">System.DateTime 구조체의 TimeOfDay 속성으로 반환될 시간</param>
        public Time(System.DateTime value) : this(value.TimeOfDay)
        {

        }

        /// <summary>
		/// DICOM 데이터 형식을 시분초[.FFFFFF](미결정 시간) 12문자 구조로 나타냅니다.
		/// </summary>
		/// <param name="value">시간을 나타내는 System.TimeSpan 구조체</param>
		/// <exception cref="System.FormatException">value 는 올바른 시간 값이 아닙니다.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException">value.Length는 16문자를 초과할 수 없습니다.</exception>
		public Time(TimeSpan value) : this(value.ToString(@"hhmmss\.FFFFFF"))
        {

        }

        /// <summary>
		/// 2 자리의 숫자[00-24]로 구성된 시간의 시를 나타냅니다.
        /// 시를 표시하지 않는 경우 String.Empty가 반환됩니다.
		/// </summary>
		public string Hour
        {
            get;
        }

        /// <summary>
		/// 2 자리의 숫자[00-59]로 구성된 시간의 분을 나타냅니다.
		/// 분을 표시하지 않는 경우는 String.Empty가 반환됩니다.
		/// </summary>
        public string Minute
        {
            get;
        }

        /// <summary>
		/// 2 자리의 숫자[00-59]로 구성된 시간의 초를 나타냅니다.
		/// 초를 표시하지 않는 경우는 String.Empty가 반환됩니다.
		/// </summary>
        public string Second
        {
            get;
        }

        /// <summary>
		/// .{1-6}[00-999999]로 구성된 시간의 밀리초를 나타냅니다.
		/// 초 단위까지의 정보로 충분한 경우는 String.Empty가 반환됩니다.
		/// </summary>
        public string Millisecond
        {
            get;
        }

        public VR VR
        {
            get
            {
                return VR.TM;
            }
        }

        public static explicit operator string (Time time)
        {
            return time.ToString();
        }

        public override string ToString()
        {
            return Hour + Minute + Second + Millisecond;
        }

        public static Time parse(string s)
        {
            return new Time(s);
        }

        /// <summary>
		/// 지정된 문자열의 값을 이에 상응하는 CALVATIA.DICOM3.Time 개체 표현으로 변환합니다.
		/// 문자열에는 하나의 값이 있어야 하며, 구성은 다음 값을 사용합니다.
		/// {시간 1,2[00-24]}[분 2[00-59]][초 2[00-59]][.{1-6}[00-999999]]
		/// </summary>
		/// <param name="s">변환할 문자열 표현입니다.</param>
		/// <param name="result">변환에 성공 하였을 경우 CALVATIA.DICOM3.Time으로 변환된 개체를 담을 변수.</param>
		/// <returns>변환에 성공하였을 경우 true, 실패 하었을 경우 false가 반환됩니다.</returns>
        public static bool TryParse(string s, out Time result)
        {
            result = null;

            if (String.IsNullOrEmpty(s))
            {
                return false;
            }

            string replace = s.Trim(new char[] { ' ', '\0' }).Replace(":", ""); ;

            if (replace.Length > 16)
            {
                return false;
            }

            // Checks ValuePattern.IsTime here, the same validity pattern the constructor checks.
            if (!ValuePattern.IsTime.IsMatch(replace))
            {
                return false;
            }

            result = new Time(replace);

            return true;
        }

        public static bool operator ==(Time c1, Time c2)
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

        public static bool operator !=(Time c1, Time c2)
        {
            return !(c1 == c2);
        }

        public override bool Equals(Object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            return ToString() == obj.ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public bool Equals(Time other)
        {
            if (other == null)
            {
                return false;
            }

            return ToString() == (string)other;
        }

        /// <summary>
        /// Returns only as many parts as are present, stopping at the first empty one; Millisecond
        /// already carries its dot.
        /// </summary>
        public string ToColonTimeString()
        {
            if (String.IsNullOrEmpty(Hour))
            {
                return "";
            }
            
            if (String.IsNullOrEmpty(Minute))
            {
                return Hour;
            }

            if (String.IsNullOrEmpty(Second))
            {
                return Hour + ":" + Minute;
            }

            if (String.IsNullOrEmpty(Millisecond))
            {
                return Hour + ":" + Minute + ":" + Second;
            }

            return Hour + ":" + Minute + ":" + Second + Millisecond;
        }
    }
}
