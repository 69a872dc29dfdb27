using CALVATIA.IO;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// 불특정 길이의 중첩 데이터 집합의 끝을 나타냅니다.
    /// </summary>
    public class ItemDelimitationItem : Element
    {
        protected ItemDelimitationItem()
        {
        }

        /// <summary>
        /// Tag (FFFE,E00D) with zero length and empty data.
        /// </summary>
        public ItemDelimitationItem(Endian endian) : 
            base((uint)Tag.ITEM_DELIMITATION_ITEM, endian, VREncoding.Implicit, 0, 0, new BinaryData(0))
        {
        }
    }
}
