namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Association reject에 대한 원인(Service-User)
	/// </summary>
	public enum AssociateRejectServiceUserReason : byte
    {
        /// <summary>
        /// No reason given
        /// </summary>
		NoReasonGiven = 0x01,
        /// <summary>
        /// Application context name not supported
        /// </summary>
		ApplicationContextNameNotSupported = 0x02,
        /// <summary>
        /// Calling AE title not recognized
        /// </summary>
		CallingAETitleNotRecognized = 0x03,
        /// <summary>
        /// Called AE title not recognized
        /// </summary>
		CalledAETitleNotRecognized = 0x07
	}
}
