namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Association reject에 대한 결과
	/// </summary>
	public enum AssociateRejectResult : byte
    {
        /// <summary>
        /// Rejected Permanent
        /// </summary>
		RejectedPermanent = 0x01,
        /// <summary>
        /// Rejected Transient
        /// </summary>
		RejectedTransient = 0x02
	}
}
