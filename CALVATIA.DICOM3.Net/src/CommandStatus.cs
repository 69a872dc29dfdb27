namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// 상태을 나타냅니다.
	/// </summary>
	public enum CommandStatus : ushort
	{
		/// <summary>
		/// Pending marks an interim response, and more responses follow it.
		/// </summary>
		Success = 0x0000,
		Pending = 0xFF00
	}
}
