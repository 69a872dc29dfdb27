namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Association Abort/Exit에 대한 결과를 나타낸다.
	/// </summary>
	public enum AbortReason : byte
	{
		/// <summary>
		/// The implicit values run from 0 to 6 in declaration order, so members must not be
		/// reordered or inserted.
		/// </summary>
		ReasonNotSpecified,
		UnrecognizedPDU,
		UnexpectedPDU,
		UnexpectedSessionServicePrimitive,
		UnrecognizedPDUParameter,
		UnexpectedPDUParameter,
		InvalidPDUParameterValue
	}
}
