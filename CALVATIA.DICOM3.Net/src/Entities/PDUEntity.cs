namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// PDU를 나타냅니다.
	/// </summary>
	public abstract class PDUEntity
	{
		/// <summary>
		/// PDU 유형
		/// </summary>
		public abstract PDUType PDUType { get; }
	}
}
