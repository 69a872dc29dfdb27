namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// 메시지 유형을 나타냅니다.
	/// </summary>
	public enum MessageType : byte
	{
		/// <summary>
		/// These values are the low bit of the PDV message control header.
		/// </summary>
		DataSet = 0x00,
		CommandSet = 0x01
	}
}
