using CALVATIA.IO;
using System;

namespace CALVATIA.DICOM3.Net
{
    public class MaximumLengthSubItem : AssociateItem
    {
        protected MaximumLengthSubItem() { }
        public MaximumLengthSubItem(byte[] data) : base(data) { }
        public MaximumLengthSubItem(byte[] data, int index, ushort length): base(data, index, length)
        {
            
        }
        public override AssociateItemType AssociateItemType => AssociateItemType.MaximumLength;

        /// <summary>
        /// Reads four bytes from Index as big-endian whatever Length is; 00 00 40 00 gives 16384.
        /// </summary>
        public uint MaximumLength => BigEndianBitConverter.ToUInt32(Data, Index);
    }
}
