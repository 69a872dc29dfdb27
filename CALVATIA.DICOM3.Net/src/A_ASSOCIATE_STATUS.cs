namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// A_ASSOCIATE 상태를 나타냅니다.
	/// </summary>
	public enum A_ASSOCIATE_STATUS : ushort
	{
		/// <summary>
		/// These values match the PDU type codes for AC and RJ.
		/// </summary>
		Acknowledge = 0x0002,	//A_ASSOCIATE_AC
		Reject = 0x0003			//A_ASSOCIATE_RJ
	}
}
