namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// DICOM UL의 Transfer syntax sub-item에 대한 Acceptor Presentation context를 나타냅니다
	/// </summary>
	public class AssociateACPresentationContext : PresentationContext
	{
		/// <summary>
		/// Transfer syntax sub-item의 Transfer syntax name 필드
		/// </summary>
		public UID TransferSyntaxUID { get; set; }
		/// <summary>
		/// DICOM UL의 Acceptor Presentation context에 대한 결과를 나타내는 Result 필드
		/// </summary>
		public PresentationContextResult Result { get; set; }
		/// <summary>
		/// Presentation 유형
		/// </summary>
		public override PresentationType PresentationType => PresentationType.AssociateAcknowledge;
	}
}
