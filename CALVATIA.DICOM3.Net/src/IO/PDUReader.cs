using CALVATIA.IO;
using System.IO;

namespace CALVATIA.DICOM3.Net.IO
{
	public class PDUReader : StreamReader
	{
		public PDUReader(Stream input) : this(input, false) { }
		public PDUReader(Stream input, bool leaveOpen) : base(input, leaveOpen) { }

		protected PDUReader() { }

		public PDU Read()
		{
			var type = 0x00;

			// Zero type bytes are skipped. A -1 before any other byte makes Read return null.
			while (type == 0x00)
			{
				type = ReadByte();

				if (type == 0x00)
				{
					continue;
				}
				else if (type == -1)
				{
					return null;
				}
				else
				{
					break;
				}
			}


			// Five bytes follow the type: one is skipped, then a big-endian 32-bit length at
			// offset 1.
			var length = BigEndianBitConverter.ToUInt32(ReadBytes(5), 1);
			// Lengths above int.MaxValue cannot be used as an array size, so they are rejected.
			if (length > int.MaxValue)
			{
				throw new InvalidDataException(nameof(length));
			}
			// The body is always consumed, even for release PDUs that drop it, so the next Read
			// starts at the next PDU.
			var data = ReadData((int)length);

			switch ((PDUType)(byte)type)
			{
				case PDUType.A_ASSOCIATE_RQ:
					return new A_ASSOCIATE_RQ_PDU(data);
				case PDUType.A_ASSOCIATE_AC:
					return new A_ASSOCIATE_AC_PDU(data);
				case PDUType.A_ASSOCIATE_RJ:
					return new A_ASSOCIATE_RJ_PDU(data);
				case PDUType.A_RELEASE_RQ:
					return new A_RELEASE_RQ_PDU();
				case PDUType.A_RELEASE_RP:
					return new A_RELEASE_RP_PDU();
				case PDUType.A_ABORT:
					return new A_ABORT_PDU(data);
				case PDUType.P_DATA_TF:
					return new P_DATA_TF_PDU(data);
				default:
					throw new System.InvalidOperationException(nameof(PDUType));
			}
		}

		private byte[] ReadData(int length)
		{
			const int chunkSize = 0x10000;

			// Bodies over 0x10000 bytes are gathered in chunks. A short chunk stops the loop, so
			// the result can be shorter than length.
			if (length <= chunkSize)
			{
				return ReadBytes(length);
			}

			using (var memory = new MemoryStream())
			{
				while (memory.Length < length)
				{
					var requested = (int)System.Math.Min(chunkSize, length - memory.Length);
					var chunk = ReadBytes(requested);
					memory.Write(chunk, 0, chunk.Length);

					if (chunk.Length < requested)
					{
						break;
					}
				}

				return memory.ToArray();
			}
		}
	}
}
