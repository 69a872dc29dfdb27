using CALVATIA.IO;
using System.Text;

namespace CALVATIA.DICOM3.Net
{
	public class SCPSCURoleSelectionSubItem : AssociateItem
	{
		public SCPSCURoleSelectionSubItem(byte[] data) : base(data) { }
		public SCPSCURoleSelectionSubItem(byte[] data, int index, ushort length) : base(data, index, length) { }
		protected SCPSCURoleSelectionSubItem() { }

		public override AssociateItemType AssociateItemType => AssociateItemType.SCPSCURoleSelection;

		/// <summary>
		/// Layout from Index: a two-byte big-endian UID length, the UID, one SCU byte, then one SCP
		/// byte.
		/// </summary>
		public ushort UIDLength => BigEndianBitConverter.ToUInt16(Data, Index);
		/// <summary>
		/// NUL padding is trimmed.
		/// </summary>
		public string SOPClassUID => Encoding.ASCII.GetString(Data, Index + 2, UIDLength).Trim('\0');
		/// <summary>
		/// Any nonzero byte sets the role.
		/// </summary>
		public bool SCURole => Data[Index + UIDLength + 2] == 0 ? false : true;
		public bool SCPRole => Data[Index + UIDLength + 3] == 0 ? false : true;
	}
}
