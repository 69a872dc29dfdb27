/*
 * Builds DICOM elements from a group and element number plus a transfer syntax UID, which fixes
 * the byte order and VR encoding of the result. The parameterless Create uses VR, Length and Data
 * set beforehand, and it picks the item and delimiter classes for group 0xFFFE. The typed Create
 * overloads fix the VR by overload, encode their values through BinaryDataCreator and take the
 * length from the encoded bytes. Tag, TagNumber and TagNumberUInt32 are views over GroupNumber and
 * ElementNumber. Set the tag and transfer syntax before calling Create, because several Create
 * methods write defaults back into this object.
 */
using System;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Util
{
	public class ElementCreator
	{
		/// <summary>
		/// Leaves TransferSyntaxUID null; most Create methods replace it with implicit VR little
		/// endian, but the SQ overloads throw instead.
		/// </summary>
		public ElementCreator()
		{
		}

		public ElementCreator(ushort groupNumber, ushort elementNumber, string transferSyntaxUID)
		{
			GroupNumber = groupNumber;
			ElementNumber = elementNumber;
			TransferSyntaxUID = transferSyntaxUID;
		}
		public ElementCreator(Tag tag, string transferSyntaxUID)
		{
			Tag = tag;
			TransferSyntaxUID = transferSyntaxUID;
		}
		/// <summary>
		/// The int is reinterpreted bit for bit, so 0x00100010 becomes group 0x0010 and element
		/// 0x0010.
		/// </summary>
		public ElementCreator(int tag, string transferSyntaxUID) : this((Tag)(uint)tag, transferSyntaxUID) { }
		public ElementCreator(string transferSyntaxUID)
		{
			TransferSyntaxUID = transferSyntaxUID;
		}

		public string TransferSyntaxUID { get; set; }
		public VR VR { get; set; }

		public ushort GroupNumber { get; set; }
		public ushort ElementNumber { get; set; }

		public uint Length { get; set; }
		public IBinaryData Data { get; set; }

		/// <summary>
		/// uint.MaxValue is the undefined-length marker, which the SQ overloads store when asked
		/// for undefined length.
		/// </summary>
		public bool UndefinedLength { get { return this.Length == uint.MaxValue; } }

		/// <summary>
		/// Recomputed on each read, so changing TransferSyntaxUID changes the encoding of elements
		/// created afterwards.
		/// </summary>
		public Endian Endian { get { return TransferSyntaxUID.GetEndian(); } }
		public VREncoding VREncoding { get { return TransferSyntaxUID.GetVREncoding(); } }

		/// <summary>
		/// The group is the high 16 bits and the element is the low 16 bits: group 0x0008 with
		/// element 0x0018 gives 0x00080018, and the setter splits it back.
		/// </summary>
		public uint TagNumberUInt32 { get { return ((uint)GroupNumber << 16) + ElementNumber; } set { GroupNumber = (ushort)((value >> 16) & 0xFFFF); ElementNumber = (ushort)(value & 0xFFFF); } }
		public TagNumber TagNumber { get { return (TagNumber)TagNumberUInt32; } set { TagNumberUInt32 = (uint)value; } }

		public Tag Tag
		{
			get
			{
				// Any element number 0 reads as GROUP_LENGTH, whatever the group, so setting a tag
				// with element 0 and reading it back gives GROUP_LENGTH.
				if (this.ElementNumber == 0)
				{
					return CALVATIA.DICOM3.Tag.GROUP_LENGTH;
				}

				uint hexCode = GroupNumber;
				hexCode <<= 16;
				hexCode += ElementNumber;

				// Combinations that are not defined members of the Tag enum read as UNKNOWN,
				// although GroupNumber and ElementNumber keep their raw values.
				if (Enum.IsDefined(typeof(Tag), hexCode))
				{
					return (Tag)hexCode;
				}
				else
				{
					//GroupNumber = oddじゃない、ElementNumber=0じゃなきゃありえない
					return CALVATIA.DICOM3.Tag.UNKNOWN;
				}
			}
			set
			{
				this.ElementNumber = (ushort)((uint)value & 0xFFFF);
				this.GroupNumber = (ushort)(((uint)value >> 16) & 0xFFFF);
			}
		}

		/// <summary>
		/// Length is not derived from Data here, so the caller must set it to match. The defaults
		/// chosen below are stored on this object and stay in place for later calls.
		/// </summary>
		public Element Create()
		{
			if (string.IsNullOrEmpty(TransferSyntaxUID))
			{
				TransferSyntaxUID = CALVATIA.DICOM3.TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN;
			}

			if (this.VR.IsVR() == false)
			{
				// The VR is looked up from the tag number only when the VR set on this object
				// fails IsVR.
				VR = this.TagNumberUInt32.GetVR();
			}

            if (Data == null)
            {
                Data = new BinaryData(0);
            }

			// Only E000, E00D and E0DD in group 0xFFFE get special classes; other 0xFFFE elements
			// fall through to a plain Element. Delimiters take only the byte order, so Length and
			// Data are ignored for them.
			if (GroupNumber == 0xFFFE)
			{
				if (ElementNumber == 0xe000)
				{
					return new Item(Endian, Length, Data);
				}
				if (ElementNumber == 0xe00d)
				{
					return new ItemDelimitationItem(Endian);
				}
				if (ElementNumber == 0xe0dd)
				{
					return new SequenceDelimitationItem(Endian);
				}
			}
			return new Element(GroupNumber, ElementNumber, Endian, VREncoding, VR, Length, Data);
		}

		/// <summary>
		/// Shared by the typed overloads. It uses the VR passed in and leaves the VR property
		/// unchanged, and the length is 0 when the encoded data is null.
		/// </summary>
		private Element Create(VR vr, BinaryData binaryData)
		{
			if (string.IsNullOrEmpty(TransferSyntaxUID))
			{
				TransferSyntaxUID = CALVATIA.DICOM3.TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN;
			}

			uint length = 0;
			if (binaryData != null)
			{
				length = binaryData.Length;
			}
			return new Element(this.GroupNumber, this.ElementNumber, Endian, this.VREncoding, vr, length, binaryData);
		}

		/// <summary>VR=AE</summary>
		public Element Create(params ApplicationEntity[] applicationEntities)
		{
			return Create(VR.AE, BinaryDataCreator.AECreate(TagNumber, applicationEntities));
		}

		/// <summary>VR=AS</summary>
		public Element Create(params AgeString[] ageStrings)
		{
			return Create(VR.AS, BinaryDataCreator.ASCreate(TagNumber, ageStrings));
		}

		/// <summary>VR=AT</summary>
		public Element Create(params TagNumber[] tagNumbers)
		{
			// Binary VRs such as AT pass Endian so the multi-byte values follow the transfer
			// syntax byte order; the text VRs do not need it.
			return Create(VR.AT, BinaryDataCreator.ATCreate(TagNumber, Endian, tagNumbers));
		}

		/// <summary>VR=CS</summary>
		public Element Create(params CodeString[] codeStrings)
		{
			return Create(VR.CS, BinaryDataCreator.CSCreate(TagNumber, codeStrings));
		}
		/// <summary>VR=CS</summary>
		public Element Create(string specificCharacterSet, params CodeString[] codeStrings)
		{
			return Create(VR.CS, BinaryDataCreator.CSCreate(TagNumber, specificCharacterSet, codeStrings));
		}

		/// <summary>VR=DA</summary>
		public Element Create(params Date[] dates)
		{
			return Create(VR.DA, BinaryDataCreator.DACreate(TagNumber, dates));
		}
		/// <summary>VR=DA</summary>
		public Element Create(params DateRange[] dateRanges)
		{
			return Create(VR.DA, BinaryDataCreator.DACreate(TagNumber, dateRanges));
		}

		/// <summary>VR=DS</summary>
		public Element Create(params DecimalString[] decimalStrings)
		{
			return Create(VR.DS, BinaryDataCreator.DSCreate(TagNumber, decimalStrings));
		}

		/// <summary>VR=DT</summary>
		public Element Create(params DateTime[] dateTimes)
		{
			return Create(VR.DT, BinaryDataCreator.DTCreate(TagNumber, dateTimes));
		}
		/// <summary>VR=DT</summary>
		public Element Create(params DateTimeRange[] dateTimeRanges)
		{
			return Create(VR.DT, BinaryDataCreator.DTCreate(TagNumber, dateTimeRanges));
		}

		/// <summary>VR=FD or VR=OD</summary>
		public Element Create(bool isOD, params double[] doubles)
		{
			// The flag picks between the two VRs that share a value type; false gives the non-O
			// form.
			if (isOD)
			{
				return Create(VR.OD, BinaryDataCreator.ODCreate(TagNumber, Endian, doubles));
			}
			else
			{
				return Create(VR.FD, BinaryDataCreator.FDCreate(TagNumber, Endian, doubles));
			}
		}

		/// <summary>VR=FL or VR=OF</summary>
		public Element Create(bool isOF, params float[] floats)
		{
			if (isOF)
			{
				return Create(VR.OF, BinaryDataCreator.OFCreate(TagNumber, Endian, floats));
			}
			else
			{
				return Create(VR.FL, BinaryDataCreator.FLCreate(TagNumber, Endian, floats));
			}
		}

		/// <summary>VR=IS</summary>
		public Element Create(params IntegerString[] integerStrings)
		{
			return Create(VR.IS, BinaryDataCreator.ISCreate(TagNumber, integerStrings));
		}

		/// <summary>VR=SL</summary>
		public Element Create(params int[] ints)
		{
			return Create(VR.SL, BinaryDataCreator.SLCreate(TagNumber, Endian, ints));
		}

		/// <summary>VR=SS</summary>
		public Element Create(params short[] shorts)
		{
			return Create(VR.SS, BinaryDataCreator.SSCreate(TagNumber, Endian, shorts));
		}

		/// <summary>VR=TM</summary>
		public Element Create(params Time[] times)
		{
			return Create(VR.TM, BinaryDataCreator.TMCreate(TagNumber, times));
		}
		/// <summary>VR=TM</summary>
		public Element Create(params TimeRange[] timeRanges)
		{
			return Create(VR.TM, BinaryDataCreator.TMCreate(TagNumber, timeRanges));
		}

		/// <summary>VR=UI</summary>
		public Element Create(params UID[] uids)
		{
			return Create(VR.UI, BinaryDataCreator.UICreate(TagNumber, uids));
		}

		/// <summary>VR=UL</summary>
		public Element Create(params uint[] uints)
		{
			return Create(VR.UL, BinaryDataCreator.ULCreate(TagNumber, Endian, uints));
		}

		/// <summary>VR=OW or VR=US</summary>
		public Element Create(bool isOW, params ushort[] ushorts)
		{
			if (isOW)
			{
				return Create(VR.OW, BinaryDataCreator.OWCreate(TagNumber, Endian, ushorts));
			}
			else
			{
				return Create(VR.US, BinaryDataCreator.USCreate(TagNumber, Endian, ushorts));
			}
		}


		/// <summary>VR=UN or VR=OB</summary>
		public Element Create(bool isUN, params byte[] bytes)
		{
			// Byte payloads are encoded without the tag number, unlike the other overloads.
			if (isUN)
			{
				return Create(VR.UN, BinaryDataCreator.UNCreate(bytes));
			}
			else
			{
				return Create(VR.OB, BinaryDataCreator.OBCreate(bytes));
			}
		}

		/// <summary>VR=LO, VR=SH or VR=PN</summary>
		public Element Create(string specificCharacterSet, StringVR stringVR, params string[] strings)
		{
			// Any StringVR other than SH or PN is encoded as LO.
			if (stringVR == StringVR.SH)
			{
				return Create(VR.SH, BinaryDataCreator.SHCreate(TagNumber, specificCharacterSet, strings));
			}
			else if (stringVR == StringVR.PN)
			{
				return Create(VR.PN, BinaryDataCreator.PNCreate(TagNumber, specificCharacterSet, strings));
			}
			else
			{
				return Create(VR.LO, BinaryDataCreator.LOCreate(TagNumber, specificCharacterSet, strings));
			}
		}

		/// <summary>VR=LT, VR=RT, VR=ST or VR=UT</summary>
		public Element Create(string specificCharacterSet, TextVR textVR, string text)
		{
			// Any TextVR other than ST, LT or RT is encoded as UT.
			if (textVR == TextVR.ST)
			{
				return Create(VR.ST, BinaryDataCreator.STCreate(TagNumber, specificCharacterSet, text));
			}
			else if (textVR == TextVR.LT)
			{
				return Create(VR.LT, BinaryDataCreator.LTCreate(TagNumber, specificCharacterSet, text));
			}
			else if (textVR == TextVR.RT)
			{
				return Create(VR.RT, BinaryDataCreator.RTCreate(TagNumber, specificCharacterSet, text));
			}
			else
			{
				return Create(VR.UT, BinaryDataCreator.UTCreate(TagNumber, specificCharacterSet, text));
			}
		}

		/// <summary>VR=SQ</summary>
		public Item Create(bool undefinedLength, params Element[] elements)
		{
			// Unlike the other Create methods, the SQ overloads throw on a missing transfer syntax
			// instead of defaulting it.
			if (string.IsNullOrEmpty(TransferSyntaxUID))
			{
				throw new NullReferenceException("TransferSyntaxUID");
			}

			var binaryData = BinaryDataCreator.ItemCreate(Endian, undefinedLength, elements);

			var length = default(uint);
			if (binaryData != null)
			{
				length = binaryData.Length;
			}
			// Undefined length overrides the computed byte count with uint.MaxValue; the same flag
			// also goes to ItemCreate so the encoded bytes match.
			if (undefinedLength)
			{
				length = uint.MaxValue;
			}
			// An Item carries no group or element number from this object; only the byte order is
			// used.
			return new Item(Endian, length, binaryData);
		}
		/// <summary>VR=SQ</summary>
		public Element Create(bool undefinedLength, params Item[] items)
		{
			if (string.IsNullOrEmpty(TransferSyntaxUID))
			{
				throw new NullReferenceException("TransferSyntaxUID");
			}

			var binaryData = BinaryDataCreator.SQCreate(Endian, undefinedLength, items);

			var length = default(uint);
			if (binaryData != null)
			{
				length = binaryData.Length;
			}
			if (undefinedLength)
			{
				length = uint.MaxValue;
			}
			return new Element(this.GroupNumber, this.ElementNumber, Endian, this.VREncoding, VR.SQ, length, binaryData);
		}
	}
}
