using CALVATIA.DICOM3.Net.Util;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Net
{
	public class UserInformationItem : AssociateItem
	{
		public UserInformationItem(byte[] data) : base(data) { }
		public UserInformationItem(byte[] data, int index, ushort length) : base(data, index, length) { }
		protected UserInformationItem() { }

		public override AssociateItemType AssociateItemType => AssociateItemType.UserInformation;

		/// <summary>
		/// Each property calls the reader again on every access, starting at Index, so cache
		/// results when they are used repeatedly.
		/// </summary>
		public MaximumLengthSubItem MaximumLengthSubItem => AssociateItemReader.Read<MaximumLengthSubItem>(Data, Index);
		public ImplementationClassUIDSubItem ImplementationClassUIDSubItem => AssociateItemReader.Read<ImplementationClassUIDSubItem>(Data, Index);
		public ImplementationVersionNameSubItem ImplementationVersionNameSubItem => AssociateItemReader.Read<ImplementationVersionNameSubItem>(Data, Index);
		public AsynchronousOperationsWindowSubItem AsynchronousOperationsWindowSubItem => AssociateItemReader.Read<AsynchronousOperationsWindowSubItem>(Data, Index);
		/// <summary>
		/// Only these two return sequences. The other properties return one sub-item each.
		/// </summary>
		public IEnumerable<SCPSCURoleSelectionSubItem> SCPSCURoleSelectionSubItems => AssociateItemReader.ReadItems<SCPSCURoleSelectionSubItem>(Data, Index);
		public IEnumerable<UnknownAssociateItem> UnknownAssociateSubItems => AssociateItemReader.ReadItems<UnknownAssociateItem>(Data, Index);
	}
}
