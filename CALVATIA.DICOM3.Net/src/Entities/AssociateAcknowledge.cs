using System.Collections.Generic;
using CALVATIA.DICOM3.Net.Util;

namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Association Acknowledge PDU을 나타냅니다
	/// </summary>
	public class AssociateAcknowledge : AssociateResponse
	{
		/// <summary>
		/// Both lists are created on first access, so the properties never return null.
		/// </summary>
		private List<AssociateACPresentationContext> _contexts;
		private List<SCPSCURoleSelectionSubItem> _roles;
		/// <summary>
		/// UL의 Association 프로토콜 버전 필드
		/// </summary>
		public ushort ProtocolVersion { get; set; } = 0x0001;
		/// <summary>
		/// UL의 송신 측에서 사용하는 Application Context Item의 최대 길이 필드
		/// </summary>
		public uint MaximumLength { get; set; } = 16384;
		/// <summary>
		/// Application Context Item의 Application context name 필드
		/// </summary>
		public UID ApplicationContextName { get; set; } = new UID(ApplicationContext.APPLICATION_CONTEXT_NAME);
		/// <summary>
		/// DICOM UL의 Presentation Context ID와 Transfer syntax sub-item의  Transfer syntax_name 필드 리스트
		/// </summary>
		public IList<AssociateACPresentationContext> AssociateACPresentationContexts => _contexts ?? (_contexts = new List<AssociateACPresentationContext>());
		/// <summary>
		/// UL의 송신 측에서 보낸 SCP/SCU Role Selection 필드
		/// </summary>
		public IList<SCPSCURoleSelectionSubItem> SCPSCURoleSelectionSubItems => _roles ?? (_roles = new List<SCPSCURoleSelectionSubItem>());
		/// <summary>
		/// Implementation Class UID Sub-Item의 Implementation class UID 필드
		/// </summary>
		public UID ImplementationClassUID { get; set; }
		/// <summary>
		/// Implementation Version Name Sub-Item의 Implementation version name 필드
		/// </summary>
		public string ImplementationVersionName { get; set; }
		/// <summary>
		/// PDU 유형 (DICOM 3.8 Chapter 9.3.2)
		/// </summary>
		public override PDUType PDUType => PDUType.A_ASSOCIATE_AC;
		/// <summary>
		/// Response 유형
		/// </summary>
		public override AssociateResponseType ResponseType => AssociateResponseType.Acknowledge;
	}
}
