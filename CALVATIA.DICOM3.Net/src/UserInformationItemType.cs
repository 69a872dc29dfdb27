namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// UserInformationItem 유형을 나타냅니다.
	/// </summary>
	public enum UserInformationItemType : byte
	{
		/// <summary>
		/// These values must stay equal to the matching AssociateItemType members.
		/// </summary>
		MaximumLength = 0x51,							//MaximumLengthSubItem
		ImplementationClassUID = 0x52,					//ImplementationClassUIDSubItem
		AsynchronousOperationsWindow = 0x53,			//AsynchronousOperationsWindowSubItem
		SCPSCURoleSelection = 0x54,						//SCPSCURoleSelectionSubItem
		ImplementationVersionName = 0x55,				//ImplementationVersionNameSubItem
		Unknown = 0x00                      //UnknownUserInformationItem
	}
}
