namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Presentation Context 형식
	/// </summary>
	public enum PresentationType : byte
	{
		/// <summary>
		/// These values equal the AssociateItemType codes for the RQ and AC presentation context
		/// items.
		/// </summary>
		AssociateRequest = 0x20,
		AssociateAcknowledge = 0x21
	}
}
