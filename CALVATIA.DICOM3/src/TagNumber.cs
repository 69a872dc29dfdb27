using System;
using System.Globalization;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// 태그(Attribute Tag) 번호의 표현입니다.
    /// </summary>
    public struct TagNumber
    {
        /// <summary>
        /// 태그(Attribute Tag)의 명칭으로 초기화합니다.
        /// </summary>
        /// <param name="tagName">태그(Attribute Tag) 명칭입니다.</param>
        /// <exception cref="System.ArgumentException">해당 명칭이 CALVATIA.DICOM3.Tag 열거에 정의된 것이 아닙니다.</exception>
        public TagNumber(string tagName) : this((Tag)Enum.Parse(typeof(Tag), tagName))
        {
        }

        /// <summary>
        /// 태그(Attribute Tag)의 정의된 번호로 초기화합니다.
        /// </summary>
        /// <param name="tag">태그(Attribute Tag) 번호입니다.</param>
        public TagNumber(Tag tag) : this((UInt32)tag)
        {
        }

        /// <summary>
        /// 태그(Attribute Tag)의 그룹 번호와 요소 번호로 초기화합니다.
        /// </summary>
        /// <param name="groupNumber">태그(Attribute Tag)의 그룹 번호입니다.</param>
        /// <param name="elementNumber">태그(Attribute Tag)의 요소 번호입니다.</param>
        public TagNumber(UInt16 groupNumber, UInt16 elementNumber)
        {
            // Group goes in the high 16 bits and element in the low 16, e.g. group 0x0008 and
            // element 0x0020 give 0x00080020.
            UInt32 uint32 = groupNumber;

            uint32 = uint32 << 16;

            uint32 += elementNumber;

            Value = uint32;
        }

        /// <summary>
        /// 태그(Attribute Tag)의 번호로 초기화합니다.
        /// </summary>
        /// <param name="value">태그(Attribute Tag) 번호입니다.</param>
        public TagNumber(UInt32 value)
        {
            Value = value;
        }

        /// <summary>
        /// 태그(Attribute Tag) 번호의 값입니다.
        /// </summary>
        private UInt32 Value
        {
            get;
        }

        /// <summary>
        /// 명시적으로 부호 없는 정수(UInt32)형에서 CALVATIA.DICOM3.TagNumber형으로 변환합니다.
        /// </summary>
        /// <param name="tagNumber">값이 할당될 부호 없는 정수(UInt32)형식의 변수</param>
        public static explicit operator TagNumber(UInt32 tagNumber)
        {
            return new TagNumber(tagNumber);
        }

        /// <summary>
        /// 명시적으로 CALVATIA.DICOM3.Tag 에서 CALVATIA.DICOM3.TagNumber 형으로 변환합니다.
        /// </summary>
        /// <param name="tagNumber">값이 할당될 부호 없는 정수(UInt32)형식의 변수</param>
        public static explicit operator TagNumber(Tag tagNumber)
        {
            return new TagNumber(tagNumber);
        }

        /// <summary>
        /// 명시적으로 태그 번호에서 부호 없는 정수(UInt32)형으로 변환합니다.
        /// </summary>
        /// <param name="tagNumber">부호 없는 정수(UInt32)형으로 변환할 태그 번호</param>
        public static explicit operator UInt32(TagNumber tagNumber)
        {
            return tagNumber.Value;
        }

        /// <summary>
        /// 명시적으로 태그 번호에서 CALVATIA.DICOM3.Tag 형으로 변환합니다.
        /// </summary>
        /// <param name="tagNumber">CALVATIA.DICOM3.Tag 형으로 변환할 태그 번호</param>
        /// <exception cref="System.InvalidCastException">CALVATIA.DICOM3.Tag 열거에 태그 번호가 없습니다.</exception>
        public static explicit operator Tag(TagNumber tagNumber)
        {
            // The enum cast itself never fails; an undefined number simply yields an unnamed Tag
            // value.
            return (Tag)tagNumber.Value;
        }

        /// <summary>
        /// 그룹 번호를 가져옵니다.
        /// </summary>
        public UInt16 GroupNumber
        {
            get
            {
                return (UInt16)((Value >> 16) & 0xFFFF);
            }
        }

        /// <summary>
        /// 요소 번호를 가져옵니다.
        /// </summary>
        public UInt16 ElementNumber
        {
            get
            {
                return (UInt16)(Value & 0xFFFF);
            }
        }

        /// <summary>
        ///  태그(Attribute Tag) 번호의 형식을 16진수 4자리의 그룹 번호와 요소 번호의 쉼표 구분, 괄호 "(GGGG,EEEE)"으로 나타냅니다.
        /// </summary>
        /// <returns>태그(Attribute Tag) 번호의 문자열 표현을 나타냅니다.</returns>
        public override string ToString()
        {
            // Example: 0x00100010 formats as "(0010,0010)".
            return String.Format("({0},{1})", GroupNumber.ToString("X4"), ElementNumber.ToString("X4"));
        }

        /// <summary>
        /// 텍스트 형식 "(GGGG,EEEE)"로 구성된 태그(Attribute Tag) 번호를 변환합니다.
        /// </summary>
        /// <param name="s">변환할 텍스트 형식 "(GGGG,EEEE)"로 구성된 태그(Attribute Tag) 번호를 포함하는 문자열</param>
        /// <returns>System.String을 파싱한 CALVATIA.DICOM3.TagNumber 태그(Attribute Tag) 번호</returns>
        /// <exception cref="System.FormatException">s가 텍스트 형식 "(GGGG,EEEE)"로 구성된 태그(Attribute Tag) 번호를 포함하지 않습니다.</exception>
        public static TagNumber Parse(string s)
        {
            // Unlike TryParse, the length is not checked; a string shorter than 11 characters
            // throws IndexOutOfRangeException and a null string throws NullReferenceException.
            if (s[0] != '(' || s[10] != ')')
            {
                throw new FormatException("s");
            }

            // Characters 1-4 are the group and 6-9 the element; the comma at index 5 is not
            // checked.
            return new TagNumber(UInt16.Parse(s.Substring(1, 4), NumberStyles.HexNumber), UInt16.Parse(s.Substring(6, 4), NumberStyles.HexNumber));
        }

        /// <summary>
        /// 텍스트 형식 "(GGGG,EEEE)"로 구성된 태그(Attribute Tag) 번호를 변환합니다.
        /// </summary>
        /// <param name="s">변환할 텍스트 형식 "(GGGG,EEEE)"로 구성된 태그(Attribute Tag) 번호를 포함하는 문자열</param>
        /// <param name="result">해당 변수가 할당될 텍스트 형식 "(GGGG,EEEE)"로 구성된 태그(Attribute Tag) 번호</param>
        /// <returns>변환된 성공여부를 true 또는 false로 반환합니다.</returns>
        public static bool TryParse(string s, out TagNumber result)
        {
            // On failure the result is the default tag number, 0, i.e. (0000,0000).
            result = new TagNumber();

            if (String.IsNullOrEmpty(s))
            {
                return false;
            }

            // Exactly "(GGGG,EEEE)" is 11 characters.
            if (s.Length != 11)
            {
                return false;
            }

            if (s[0] != '(' || s[10] != ')')
            {
                return false;
            }

            UInt16 groupNumber;

            // HexNumber accepts surrounding whitespace, so a field like " 0FF" also parses.
            if (!UInt16.TryParse(s.Substring(1, 4), NumberStyles.HexNumber, null, out groupNumber))
            {
                return false;
            }

            UInt16 elementNumber;

            if (!UInt16.TryParse(s.Substring(6, 4), NumberStyles.HexNumber, null, out elementNumber))
            {
                return false;
            }

            result = new TagNumber(groupNumber, elementNumber);

            return true;
        }
    }
}
