using System;
using System.IO;

namespace CALVATIA.DICOM3.Net.IO
{
	/// <summary>
	/// Binary reader base of PDUReader: reads bytes straight from the stream, no read-ahead.
	/// </summary>
	public class StreamReader : IDisposable
	{
		protected StreamReader() { }
		public StreamReader(Stream input, bool leaveOpen)
		{
			BaseStream = input;
			LeaveOpen = leaveOpen;
		}

		public Stream BaseStream { get; }
		private bool LeaveOpen { get; }

		/// <summary>
		/// The next byte, or -1 at the end of the stream.
		/// </summary>
		public int ReadByte() => BaseStream.ReadByte();

		/// <summary>
		/// Reads count bytes; fewer only when the stream ends first.
		/// </summary>
		public byte[] ReadBytes(int count)
		{
			var buffer = new byte[count];
			var read = 0;
			while (read < count)
			{
				var n = BaseStream.Read(buffer, read, count - read);
				if (n <= 0) break;
				read += n;
			}
			if (read < count) Array.Resize(ref buffer, read);
			return buffer;
		}

		public void Dispose()
		{
			if (!LeaveOpen) BaseStream?.Close();
		}
	}
}
