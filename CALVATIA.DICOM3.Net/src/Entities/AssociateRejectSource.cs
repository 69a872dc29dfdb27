namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Association reject에 대한 원인
	/// </summary>
	public enum AssociateRejectSource : byte
	{
		/// <summary>
		/// DICOM UL Service-user
		/// </summary>
		ServiceUser = 0x01,
		/// <summary>
		/// DICOM UL Service-provider (ACSE related function)
		/// </summary>
		ServiceProviderACSERelatedFunction = 0x02,
		/// <summary>
		/// DICOM UL Service-provider (Presentation related function)
		/// </summary>
		ServiceProviderPresentationRelatedFunction = 0x03
	}
}
