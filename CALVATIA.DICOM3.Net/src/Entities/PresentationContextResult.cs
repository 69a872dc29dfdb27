namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Presentation context 상태
	/// </summary>
	public enum PresentationContextResult : byte
	{
		/// <summary>
		/// Acceptance
		/// </summary>
		Acceptance = 0x00,
		/// <summary>
		/// User-rejection
		/// </summary>
		UserRejection = 0x01,
		/// <summary>
		/// No reason (provider rejection)
		/// </summary>
		ProviderRejectionNoReason = 0x02,
		/// <summary>
		/// Abstract syntax not supported (provider rejection)
		/// </summary>
		ProviderRejectionAbstractSyntaxNotSupported = 0x03,
		/// <summary>
		/// Transfer syntaxes not supported (provider rejection)
		/// </summary>
		ProviderRejectionTransferSyntaxesNotSupported = 0x04
	}
}
