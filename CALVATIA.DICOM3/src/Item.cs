/*
 * Builds boundary elements with implicit VR, VR value 0 and the given endian: the public
 * constructor makes an ITEM element with the caller's length and data, the protected one an empty
 * SEQUENCE_DELIMITATION_ITEM marker.
 */
using System;
using CALVATIA.IO;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// 정의된 길이의 중첩 데이터 집합 경계를 나타냅니다.
    /// </summary>
    public class Item : Element
    {
        protected Item()
        {
        }

        protected Item(Endian endian) : base((uint)Tag.SEQUENCE_DELIMITATION_ITEM, endian, VREncoding.Implicit, 0, 0, new BinaryData(0))
        {
        }

        public Item(Endian endian, UInt32 length, IBinaryData data) :
            base((uint)Tag.ITEM, endian, VREncoding.Implicit, 0, length, data)
        {
        }
    }
}
