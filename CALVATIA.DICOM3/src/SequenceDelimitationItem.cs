using CALVATIA.IO;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// 불특정 길이의 시퀀스의 끝을 나타냅니다.
    /// </summary>
    public class SequenceDelimitationItem : Item
    {
        protected SequenceDelimitationItem()
        {
        }

        /// <summary>
        /// Inherits the (FFFE,E0DD) marker from the protected Item constructor.
        /// </summary>
        public SequenceDelimitationItem(Endian endian) : base(endian)
        {
        }
    }
}
