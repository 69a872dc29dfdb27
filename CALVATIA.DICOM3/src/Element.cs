using System;
using CALVATIA.IO;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// VR형식에서 미리 정의된 값을 공유하지 않는 변수 길이의 데이터 요소입니다.
    /// </summary>
    public class Element
    {
        /// <summary>
        /// Produces an instance whose properties all hold default values, for derived types.
        /// </summary>
        protected Element()
        {
        }

        /// <summary>
        /// 요소를 초기화합니다.
        /// </summary>
        /// <param name="tagNumber">요소의 태그 번호 값입니다.</param>
        /// <param name="endian">바이트 배열 순서 형식입니다.</param>
        /// <param name="vrEncoding">VR 형식입니다.</param>
        /// <param name="vr">VR 값입니다.</param>
        /// <param name="length">요소의 길이입니다.</param>
        /// <param name="data">요소의 내용입니다.</param>
        public Element(UInt32 tagNumber, Endian endian, VREncoding vrEncoding, VR vr, UInt32 length, IBinaryData data) : this((TagNumber)tagNumber, endian, vrEncoding, vr, length, data)
        {
        }

        /// <summary>
        /// 요소를 초기화합니다.
        /// </summary>
        /// <param name="groupNumber">요소의 태그 번호 값으로 그룹 번호입니다.</param>
        /// <param name="elementNumber">요소의 태그 번호 값으로 요소 번호입니다.</param>
        /// <param name="endian">바이트 배열 순서 형식입니다.</param>
        /// <param name="vrEncoding">VR 형식입니다.</param>
        /// <param name="vr">VR 값입니다.</param>
        /// <param name="length">요소의 길이입니다.</param>
        /// <param name="data">요소의 내용입니다.</param>
        public Element(UInt16 groupNumber, UInt16 elementNumber, Endian endian, VREncoding vrEncoding, VR vr, UInt32 length, IBinaryData data) :
            this(new TagNumber(groupNumber, elementNumber), endian, vrEncoding, vr, length, data)
        {
        }

        /// <summary>
        /// 요소를 초기화합니다.
        /// </summary>
        /// <param name="tagNumber">요소의 태그 번호 값입니다.</param>
        /// <param name="endian">바이트 배열 순서 형식입니다.</param>
        /// <param name="vrEncoding">VR 형식입니다.</param>
        /// <param name="vr">VR 값입니다.</param>
        /// <param name="length">요소의 길이입니다.</param>
        /// <param name="data">요소의 내용입니다.</param>
        public Element(TagNumber tagNumber, Endian endian, VREncoding vrEncoding, VR vr, UInt32 length, IBinaryData data)
        {
            TagNumber = tagNumber;
            Endian = endian;
            VREncoding = vrEncoding;
            VR = vr;
            Length = length;
            Data = data;
        }

        /// <summary>
        /// DICOM 파일에 사용되는 전송 구문 UID를 반환합니다.
        /// </summary>
        /// <returns>전송 구문 UID입니다.</returns>
        public string GetTransferSyntaxUID()
        {
            if (VREncoding == VREncoding.Implicit)
            {
                // Implicit VR is reported as little endian regardless of the Endian property.
                return TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN;
            }
            else
            {
                if (Endian == Endian.Little)
                {
                    return TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN;
                }
                else
                {
                    return TransferSyntaxUID.EXPLICIT_VR_BIG_ENDIAN;
                }
            }
        }

        /// <summary>
        /// 바이트 배열 순서 형식을 나타냅니다.
        /// </summary>
        public Endian Endian
        {
            get;
        }

        public bool HasItems
        {
            get
            {
                // SQ elements and undefined-length elements count as having items; otherwise only
                // an Item tag (FFFE,E000) does.
                if (VR != VR.SQ && !UndefinedLength)
                {
                    return TagNumber.GroupNumber == 0xFFFE && TagNumber.ElementNumber == 0xE000;
                }

                return true;
            }
        }

        /// <summary>
        /// VR 형식을 나타냅니다.
        /// </summary>
        public VREncoding VREncoding
        {
            get;
        }

        /// <summary>
        /// VR 값을 나타냅니다.
        /// </summary>
        public VR VR
        {
            get;
        }

        /// <summary>
        /// 태그(Attribute Tag) 번호를 나타냅니다.
        /// </summary>
        public TagNumber TagNumber
        {
            get;
        }

        public UInt32 TagNumberUInt32
        {
            get
            {
                return (UInt32)TagNumber;
            }
        }

        /// <summary>
        /// 속성 길이를 나타냅니다.
        /// </summary>
        public UInt32 Length
        {
            get;
        }

        /// <summary>
        /// 속성 값을 나타냅니다.
        /// </summary>
        public IBinaryData Data
        {
            get;
        }

        /// <summary>
        /// 태그(Attribute Tag)의 명칭을 나타냅니다. 명칭을 찾을수 없는 경우 Tag.UNKNOWN 이 반환됩니다.
        /// </summary>
        public Tag Tag
        {
            get
            {
                // Element number 0 is always the group length element, for any group.
                if (TagNumber.ElementNumber == 0)
                {
                    return Tag.GROUP_LENGTH;
                }
                else if (Enum.IsDefined(typeof(Tag), (UInt32)TagNumber))
                {
                    return (Tag)TagNumber;
                }
                else
                {
                    return Tag.UNKNOWN;
                }
            }
        }

        /// <summary>
        /// 요소의 길이가 정해지지 않았는지 나타냅니다.
        /// </summary>
        public bool UndefinedLength
        {
            get
            {
                // 0xFFFFFFFF is the length value that marks undefined length.
                return Length == UInt32.MaxValue;
            }
        }

        /// <summary>
        /// 텍스트 표현을 나타냅니다.
        /// </summary>
        /// <returns>요소의 문자열표현입니다.</returns>
        public override String ToString()
        {
            return String.Format("{0} : {1} : {2}", TagNumber.ToString(), Tag.ToString().Replace('_', ' '), VR);
        }
    }
}
