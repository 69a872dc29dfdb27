/*
 * Maps a transfer syntax UID to byte order and VR encoding; any UID other than the one matched
 * case, null included, yields Little or Explicit.
 */
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Util
{
	public static class TransferSyntaxUIDExtensions
	{
		public static Endian GetEndian(this string transferSyntaxUID)
		{
			switch (transferSyntaxUID)
			{
				case TransferSyntaxUID.EXPLICIT_VR_BIG_ENDIAN:
					return Endian.Big;
				default:
					return Endian.Little;
			}
		}

		public static VREncoding GetVREncoding(this string transferSyntaxUID)
		{
			switch (transferSyntaxUID)
			{
				case TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN:
					return VREncoding.Implicit;
				default:
					return VREncoding.Explicit;
			}
		}
	}
}
