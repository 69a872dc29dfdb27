namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// Association Abort/Exit에 대한 원인
	/// </summary>
	public enum AbortSource : byte
	{
		/// <summary>
		/// DICOM UL Service-user (source unspecified)
		/// </summary>
		ServiceUser = 0x00,
		/// <summary>
		/// DICOM UL Service-provider(ACSE related function)
		/// </summary>
		ServiceProvider = 0x02
	}
}
