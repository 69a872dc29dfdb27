namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Association reject에 대한 원인(Presentation 관련 함수)
	/// </summary>
	public enum AssociateRejectServiceProviderPresentationRelatedFunctionReason : byte
    {
        /// <summary>
        /// Temporary congestion
        /// </summary>
		TemporaryCongestion = 0x01,
        /// <summary>
        /// Local limit exceeded (only for Receiver AE)
        /// </summary>
        LocalLimitExceeded = 0x02
	}
}
