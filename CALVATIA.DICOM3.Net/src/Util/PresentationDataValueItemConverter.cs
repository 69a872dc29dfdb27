using System;

namespace CALVATIA.DICOM3.Net.Util
{
	public static class PresentationDataValueItemConverter
	{
		public static byte[] GetBytes(PresentationDataValueItem presentationDataValueItem)
		{
			// The output is a four-byte big-endian length, then Length bytes copied from Data at
			// Index.
			var data = new byte[4 + presentationDataValueItem.Length];

			var length = 0x00u;
			// A nonzero ExplicitLength replaces Length in the header only. The copied bytes still
			// number Length.
			if (presentationDataValueItem.ExplicitLength > 0)
			{
				length = presentationDataValueItem.ExplicitLength;
			}
			else
			{
				length = presentationDataValueItem.Length;
			}

			var lengths = BitConverter.GetBytes(length);
			data[0] = lengths[3];
			data[1] = lengths[2];
			data[2] = lengths[1];
			data[3] = lengths[0];

			// With null Data the body stays zero-filled.
			if (presentationDataValueItem.Data != null)
			{
				Buffer.BlockCopy(presentationDataValueItem.Data, presentationDataValueItem.Index, data, 4, (int)presentationDataValueItem.Length);
			}

			return data;
		}
	}
}
