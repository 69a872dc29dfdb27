namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Association reject에 대한 원인(ACSE 관련 함수)
	/// </summary>
	public enum AssociateRejectServiceProviderACSERelatedFunctionReason : byte
	{
		/// <summary>
		/// No reason given
		/// </summary>
		NoReasonGiven = 0x01,
		/// <summary>
		/// Protocol version not supported
		/// </summary>
		ProtocolVersionNotSupported = 0x02
	}
}
