using System;
using System.Text;

namespace CALVATIA.DICOM3.Net
{
    public class ImplementationClassUIDSubItem : AssociateItem
    {
        protected ImplementationClassUIDSubItem() { }
        public ImplementationClassUIDSubItem(byte[] data) : base(data) { }
        public ImplementationClassUIDSubItem(byte[] data, int index, ushort length) : base(data, index, length) { }
        public override AssociateItemType AssociateItemType => AssociateItemType.ImplementationClassUID;
        /// <summary>
        /// NUL padding at either end is dropped before returning; spaces and other characters are
        /// kept.
        /// </summary>
        public string ImplementationClassUID => Encoding.ASCII.GetString(Data, Index, Length).Trim('\0');
    }
}
