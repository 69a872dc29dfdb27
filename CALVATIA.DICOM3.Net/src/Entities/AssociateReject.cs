namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Association Reject PDU을 나타냅니다.
	/// </summary>
	public class AssociateReject : AssociateResponse
	{
		/// <summary>
		/// ULthe의 Association 수행에 대한 결과를 나타내는 Result 필드
		/// </summary>
		public AssociateRejectResult Result { get; set; }
		/// <summary>
		/// ULthe 거절을 발생시키는 원인에 대한 Source 필드
		/// </summary>
		public AssociateRejectSource Source { get; set; }
		/// <summary>
		/// ULthe 거절을 발생시키는 원인에 대한 Reason/Diag 필드
		/// </summary>
		public byte Reason { get; set; }
		/// <summary>
		/// PDU 유형 (DICOM 3.8 Chapter 9.3.1)
		/// </summary>
		public override PDUType PDUType => PDUType.A_ASSOCIATE_RJ;
		/// <summary>
		/// Response 유형
		/// </summary>
		public override AssociateResponseType ResponseType => AssociateResponseType.Reject;
	}
}
