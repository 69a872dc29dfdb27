namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// CommandSet의 우선 순위 필드를 나타냅니다.
	/// </summary>
	public enum Priority : ushort
	{
		/// <summary>
		/// These are wire codes, so the declaration order does not match their numeric order.
		/// </summary>
		LOW = 0x0002,
		MEDIUM = 0x0000,
		HIGH = 0x0001
	}
}
