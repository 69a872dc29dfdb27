namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Response PDU을 나타냅니다.
	/// </summary>
	public abstract class AssociateResponse : PDUEntity
	{
		/// <summary>
		/// Response 유형
		/// </summary>
		public abstract AssociateResponseType ResponseType { get; }
	}
}
