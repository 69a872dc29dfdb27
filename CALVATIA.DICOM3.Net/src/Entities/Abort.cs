namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Abort PDU를 나타냅니다.
	/// </summary>
	public class Abort : PDUEntity
	{
		/// <summary>
		/// Abort Source 필드
		/// </summary>
		public AbortSource Source { get; set; }
		/// <summary>
		/// Abort Reason 필드
		/// </summary>
		public AbortReason Reason { get; set; }
		/// <summary>
		/// PDU 유형 (DICOM 3.8 Chapter 9.3.8)
		/// </summary>
		public override PDUType PDUType => PDUType.A_ABORT;
	}
}
