using CALVATIA.DICOM3.IO;
using System;
using System.Collections.Generic;
using System.IO;

namespace CALVATIA.DICOM3.Net.Util
{
	/// <summary>
	/// Builds presentation data value items. Each byte array begins with the presentation context
	/// ID and a message control header: bit 0 is set for a command, and bit 1 is set for the last
	/// fragment.
	/// </summary>
	public static class PresentationDataValueItemCreator
	{
		/// <summary>
		/// The command set always goes into a single item; only the data set is split by
		/// maximumLength.
		/// </summary>
		public static IEnumerable<PresentationDataValueItem> Create(byte presentationContextID, IEnumerable<Element> commandElementSet, IEnumerable<Element> dataElementSet, uint maximumLength)
		{
			// Using int.MaxValue rather than uint.MaxValue keeps the (int) casts below positive.
			if (maximumLength == 0) maximumLength = int.MaxValue; // 0: no limit (PS3.8)
			if (commandElementSet != null)
			{
				using (var memory = new MemoryStream())
				using (var writer = new ElementWriter(memory))
				{
					writer.BaseStream.WriteByte(presentationContextID);
					// 0x03 marks the last and only command fragment.
					writer.BaseStream.WriteByte(0x03);
					writer.Write(commandElementSet);

					writer.Flush();

					yield return new PresentationDataValueItem(memory.ToArray());
				}
			}

			if (dataElementSet != null)
			{
				using (var memory = new MemoryStream())
				using (var writer = new ElementWriter(memory))
				{
					writer.BaseStream.WriteByte(presentationContextID);
					writer.BaseStream.WriteByte(0x02);
					writer.Write(dataElementSet);

					writer.Flush();

					// This is the room for each fragment after 12 bytes of headers. For example,
					// maximumLength 16384 gives 16372.
					var maximum = (int)maximumLength - 12;

					// memory.Length also counts the two header bytes, so a single item is at most
					// maximum bytes in total.
					if (memory.Length <= maximum)
					{
						yield return new PresentationDataValueItem(memory.ToArray());
					}
					else
					{
						// Skips the two header bytes already written, because each fragment gets
						// its own.
						memory.Position = 2;
						var numRead = 2;

						var bytesWrite = 0;
						var isLast = false;

						while (!isLast)
						{
							// For example, 40000 data bytes with maximum 16372 split into 16372,
							// 16372 and 7256.
							bytesWrite = Math.Min(maximum, (int)memory.Length - numRead);
							isLast = (numRead + bytesWrite) == (int)memory.Length;

							var b = new byte[bytesWrite + 2];
							b[0] = presentationContextID;
							// 0x02 marks the last data fragment; 0x00 marks a data fragment with
							// more to follow.
							b[1] = isLast ? (byte)0x02 : (byte)0x00;

							memory.Read(b, 2, bytesWrite);

							yield return new PresentationDataValueItem(b);

							numRead += bytesWrite;
						}
					}
				}
			}
		}

		/// <summary>
		/// Packs the command set and the first data fragment into one item, followed by further
		/// data fragments. With no data set only the command set is sent; with neither set nothing
		/// is yielded.
		/// </summary>
		public static IEnumerable<PresentationDataValueItem> Combine(byte presentationContextID, IEnumerable<Element> commandElementSet, IEnumerable<Element> dataElementSet, uint maximumLength)
		{
			if (maximumLength == 0) maximumLength = int.MaxValue; // 0: no limit (PS3.8)
			if (dataElementSet != null)
			{
				if (commandElementSet != null)
				{
					using (var memory = new MemoryStream())
					using (var writer = new ElementWriter(memory))
					{
						writer.BaseStream.WriteByte(presentationContextID);
						writer.BaseStream.WriteByte(0x03);
						writer.Write(commandElementSet);

						// This is the length of the command part, including its two header bytes.
						var commandSetLength = memory.Position;

						using (var cacheMemory = new MemoryStream())
						using (var cacheWriter = new ElementWriter(cacheMemory))
						{
							cacheWriter.Write(dataElementSet);
							cacheMemory.Position = 0;

							// Space left for data in the first item after the command part, a
							// 4-byte item length, 2 header bytes and 10 bytes of PDU and item
							// headers. For example, maximumLength 16384 with a 100-byte command
							// part leaves 16268.
							var maximum = (int)maximumLength - (int)commandSetLength - 4 - 2 - 6 - 4;

							if (maximum >= cacheMemory.Length)
							{
								// The 4-byte big-endian length covers the data plus its two header
								// bytes.
								var valueLength = cacheMemory.Length + 2;
								memory.Write(CALVATIA.IO.BigEndianBitConverter.GetBytes((uint)valueLength), 0, 4);

								memory.WriteByte(presentationContextID);
								memory.WriteByte(0x02);
								cacheMemory.CopyTo(memory);

								// ExplicitLength records the command part's length, header
								// included, within an array that also holds the appended data
								// item.
								yield return new PresentationDataValueItem(memory.ToArray()) { ExplicitLength = (uint)commandSetLength };
							}
							else
							{
								var valueLength = maximum + 2;
								memory.Write(CALVATIA.IO.BigEndianBitConverter.GetBytes((uint)valueLength), 0, 4);

								var b = new byte[maximum + 2];
								b[0] = presentationContextID;
								// 0x00 means this data fragment is not the last.
								b[1] = 0x00;

								// numRead starts the loop's count from what this first fragment
								// consumed.
								var numRead = cacheMemory.Read(b, 2, maximum);

								memory.Write(b, 0, b.Length);

								yield return new PresentationDataValueItem(memory.ToArray()) { ExplicitLength = (uint)commandSetLength };

								var bytesWrite = 0;
								var isLast = false;
								// Later fragments no longer share space with the command, so each
								// gets maximumLength minus 12, as in Create.
								maximum = (int)maximumLength - 12;

								while (!isLast)
								{
									bytesWrite = Math.Min(maximum, (int)cacheMemory.Length - numRead);
									isLast = (numRead + bytesWrite) == (int)cacheMemory.Length;

									b = new byte[bytesWrite + 2];
									b[0] = presentationContextID;
									b[1] = isLast ? (byte)0x02 : (byte)0x00;

									cacheMemory.Read(b, 2, bytesWrite);

									yield return new PresentationDataValueItem(b);
									numRead += bytesWrite;
								}
							}
						}
					}
				}
			}
			else if (commandElementSet != null)
			{
				using (var memory = new MemoryStream())
				using (var writer = new ElementWriter(memory))
				{
					writer.BaseStream.WriteByte(presentationContextID);
					writer.BaseStream.WriteByte(0x03);
					writer.Write(commandElementSet);

					writer.Flush();

					yield return new PresentationDataValueItem(memory.ToArray());
				}
			}
		}
	}
}
