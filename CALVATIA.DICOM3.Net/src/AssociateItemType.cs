/*
 * Type codes that open each associate item and sub-item on the wire. AssociateItemReader compares
 * the first byte of an item against these values to choose which item class to build.
 */
namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// AssociateItem 유형을 나타냅니다.
	/// </summary>
	public enum AssociateItemType : byte
	{
		ApplicationContext = 0x10,						//ApplicationContextItem
		AssociateRQPresentationContext = 0x20,			//AssociateRQPresentationContextItem
		AssociateACPresentationContext = 0x21,			//AssociateACPresentationContextItem
		AbstractSyntax = 0x30,                          //AbstractSyntaxSubItem
		TransferSyntax = 0x40,							//TransferSyntaxSubItem
		UserInformation = 0x50,                         //UserInformationItem
		MaximumLength = 0x51,							//MaximumLengthSubItem
		ImplementationClassUID = 0x52,					//ImplementationClassUIDSubItem
		AsynchronousOperationsWindow = 0x53,			//AsynchronousOperationsWindowSubItem
		SCPSCURoleSelection = 0x54,						//SCPSCURoleSelectionSubItem
		ImplementationVersionName = 0x55,				//ImplementationVersionNameSubItem
		/// <summary>
		/// Any type byte without a matching case is read as an unknown item, not only 0x00.
		/// </summary>
		Unknown = 0x00                      //UnknownAssociateItem
	}
}
