namespace CALVATIA.DICOM3.Net
{
	public class UnknownAssociateItem : AssociateItem
	{
		public UnknownAssociateItem(byte[] data) : base(data) { }
		public UnknownAssociateItem(byte[] data, int index, ushort length) : base(data, index, length) { }
		protected UnknownAssociateItem() { }

		/// <summary>
		/// Bytes are kept as given, and the type is always Unknown.
		/// </summary>
		public override AssociateItemType AssociateItemType => AssociateItemType.Unknown;
	}
}
