namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// CommandSet의 DataSetType 필드를 나타냅니다.
	/// </summary>
	public enum CommandDataSetType : ushort
	{
		/// <summary>
		/// Any value other than Null is taken to mean a data set follows.
		/// </summary>
		Null = 0x0101,
		Exists = 0x0202
	}
}
