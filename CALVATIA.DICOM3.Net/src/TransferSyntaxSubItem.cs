using System.Text;

namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// Transfer syntax sub-item of a presentation context; its value is the UID as ASCII text.
	/// </summary>
	public class TransferSyntaxSubItem : AssociateItem
	{
		public TransferSyntaxSubItem(byte[] data) : base(data) { }
		public TransferSyntaxSubItem(byte[] data, int index, ushort length) : base(data, index, length) { }
		protected TransferSyntaxSubItem() { }

		public override AssociateItemType AssociateItemType => AssociateItemType.TransferSyntax;

		/// <summary>
		/// NUL characters are trimmed from both ends, since UIDs may be padded to an even length
		/// with a NUL.
		/// </summary>
		public string TransferSyntaxName => Encoding.ASCII.GetString(Data, Index, Length).Trim('\0');
	}
}
