namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Presentation Context를 나타냅니다
	/// </summary>
	public abstract class PresentationContext
	{
		/// <summary>
		/// Presentation context ID 필드
		/// </summary>
		public byte PresentationContextID { get; set; }
		/// <summary>
		/// Presentation 유형
		/// </summary>
		public abstract PresentationType PresentationType { get; }
	}
}
