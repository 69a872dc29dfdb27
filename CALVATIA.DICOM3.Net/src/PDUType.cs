namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// PDU 유형을 나타냅니다.
	/// </summary>
	public enum PDUType : byte
	{
		/// <summary>
		/// These values are the first byte of each PDU on the wire.
		/// </summary>
		A_ASSOCIATE_RQ = 0x01,
		A_ASSOCIATE_AC = 0x02,
		A_ASSOCIATE_RJ = 0x03,
		P_DATA_TF = 0x04,
		A_RELEASE_RQ = 0x05,
		A_RELEASE_RP = 0x06,
		A_ABORT = 0x07
	}
}
