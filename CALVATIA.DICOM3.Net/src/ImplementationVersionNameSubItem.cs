using System;
using System.Text;

namespace CALVATIA.DICOM3.Net
{
    public class ImplementationVersionNameSubItem :AssociateItem
    {
        protected ImplementationVersionNameSubItem() { }
        public ImplementationVersionNameSubItem(byte[] data) : base(data) { }
        public ImplementationVersionNameSubItem(byte[] data, int index, ushort length) : base(data, index, length) { }
        public override AssociateItemType AssociateItemType => AssociateItemType.ImplementationVersionName;
        /// <summary>
        /// Decodes Length bytes from Index as ASCII, then strips NUL padding at both ends; spaces
        /// stay.
        /// </summary>
        public string ImplementationVersionName => Encoding.ASCII.GetString(Data, Index, Length).Trim('\0');
    }
}
