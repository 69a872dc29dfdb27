namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// C_FIND_STATUS 상태를 나타냅니다
	/// </summary>
	public enum C_FIND_STATUS : ushort
	{
		/// <summary>
		/// These are wire status codes that the C_STORE_STATUS values also use.
		/// </summary>
		Success = 0x0000,
		OutOfResources = 0xA702,
		DataSetDoesNotMatchSOPClass = 0xA900,
		CannotUnderstand = 0xC000
	}
}
