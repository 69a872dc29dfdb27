using System.Collections.Generic;
using CALVATIA.DICOM3.Net.Util;

namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// DICOM UL의 Abstract syntax sub-item에 대한 Proposed Presentation context를 나타냅니다
	/// </summary>
	public class AssociateRQPresentationContext : PresentationContext
	{
		/// <summary>
		/// The list is created on first access and never returns null; the proposal order is kept
		/// when items are built.
		/// </summary>
		private List<UID> _transferSyntaxUIDs;
		/// <summary>
		/// Abstract syntax sub-item의 Abstract syntax name 필드
		/// </summary>
		public UID AbstractSyntaxUID { get; set; }
		/// <summary>
		/// Transfer syntax sub-item의 Transfer syntax name 필드 리스트
		/// </summary>
		public IList<UID> TransferSyntaxUIDs => _transferSyntaxUIDs ?? (_transferSyntaxUIDs = new List<UID>());
		/// <summary>
		/// Presentation 유형
		/// </summary>
		public override PresentationType PresentationType => PresentationType.AssociateRequest;
	}
}
