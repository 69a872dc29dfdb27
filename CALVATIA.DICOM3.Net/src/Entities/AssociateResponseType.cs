namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Response 종류
	/// </summary>
	public enum AssociateResponseType : byte
	{
		/// <summary>
		/// Acknowledge
		/// </summary>
		Acknowledge = 0x02,
		/// <summary>
		/// Reject
		/// </summary>
		Reject = 0x03
	}
}
