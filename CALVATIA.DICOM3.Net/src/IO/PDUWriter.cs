using CALVATIA.IO;
using System;
using System.IO;

namespace CALVATIA.DICOM3.Net.IO
{
	public class PDUWriter : StreamWriter
	{
		public PDUWriter(Stream output) : this(output, false) { }
		public PDUWriter(Stream output, bool leaveOpen) : base(output, leaveOpen) { }

		protected PDUWriter() { }

		public void Write(PDU pdu)
		{
			// The six-byte header is the type, one zero byte, then a four-byte big-endian length.
			var part = new byte[6];
			part[0] = (byte)pdu.PDUType;

			var length = BitConverter.GetBytes(pdu.Length);
			// The bytes are reversed, e.g. GetBytes(4) gives 04 00 00 00 and is written as 00 00
			// 00 04.
			part[2] = length[3];
			part[3] = length[2];
			part[4] = length[1];
			part[5] = length[0];

			Write(part);
			Write(pdu.Data);
			Flush();
		}
	}
}
