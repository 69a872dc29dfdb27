using System;

namespace CALVATIA.DICOM3.Net
{
	public class PresentationDataValueItem
	{
		public PresentationDataValueItem(byte[] data) : this(data, 0, (uint)data.Length) { }
		/// <summary>
		/// Index is the presentation context ID byte. Length counts that byte, the control header
		/// byte and the fragment.
		/// </summary>
		public PresentationDataValueItem(byte[] data, int index, uint length)
		{
			Data = data;

			Index = index;
			Length = length;
		}

		protected PresentationDataValueItem() { }

		public byte PresentationContextID => Data[Index];

		public uint ExplicitLength { get; set; }

		public uint Length { get; }

		public int Index { get; }

		public byte[] Data { get; }

		public byte MessageControlHeader => Data[Index + 1];

		/// <summary>
		/// Bit 0 of the header marks a command fragment, and bit 1 marks the last fragment.
		/// </summary>
		public bool HasCommand => (MessageControlHeader & 0x01) == 0x01;
		public bool IsLast => (MessageControlHeader & 0x02) == 0x02;

		public int MessageFragmentIndex => Index + 2;
		/// <summary>
		/// Excludes the two header bytes, e.g. Length 10 gives 8.
		/// </summary>
		public int MessageFragmentLength => (int)Length - 2;
	}
}
