using System.IO;
using System.Text;

namespace CALVATIA.DICOM3.Net.IO
{
	/// <summary>
	/// Binary writer base of PDUWriter: bytes go straight to the stream.
	/// </summary>
	public class StreamWriter : BinaryWriter
	{
		protected StreamWriter() { }
		public StreamWriter(Stream output, bool leaveOpen) : base(output, Encoding.UTF8, leaveOpen) { }
	}
}
