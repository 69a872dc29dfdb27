/*
 * Turns typed values into the byte payloads of DICOM data elements, each public creator wrapping
 * its result in a BinaryData. String VRs go through StringsToBinary, which checks value
 * multiplicity and lengths, picks a text encoding, joins values with backslashes and pads the
 * result to an even byte count. Numeric and word VRs go through NumericToBinary, which writes the
 * array with an endian-aware writer. Items and sequences are serialised member by member through
 * an ElementWriter, adding or dropping a closing delimitation item according to the length mode.
 * The class is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Syntax;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Util {
	public static class BinaryDataCreator {
		#region File | .\BinaryDataCreator.Decompose.cs

		/// <summary>
		/// A Max of zero or -1 sets no upper bound. A Max below -1 whose negation equals Min
		/// demands a whole multiple of Min, e.g. Min 3 and Max -3 accept 3 or 6 values but reject
		/// 7.
		/// </summary>
		private static bool ValidateValueMultiplicity(ValueMultiplicity vm, int valueCount) {
			if (valueCount < vm.Min)
				return false;
			if (vm.Max > 0 && valueCount > vm.Max)
				return false;
			if (vm.Max < -1 && vm.Min == -vm.Max && valueCount % -vm.Max != 0)
				return false;
			return true;
		}

		private static byte[] StringsToBinary(TagNumber tagNumber, VR vr, string specificCharacterSet, params string[] values) => StringsToBinary(tagNumber, vr, false, specificCharacterSet, false, values);

		private static byte[] StringsToBinary(TagNumber tagNumber, VR vr, string specificCharacterSet, bool noCheck, params string[] values) => StringsToBinary(tagNumber, vr, false, specificCharacterSet, noCheck, values);

		private static byte[] StringsToBinary(TagNumber tagNumber, VR vr, params string[] values) => StringsToBinary(tagNumber, vr, false, "", false, values);

		private static byte[] StringsToBinary(TagNumber tagNumber, VR vr, bool isRange, params string[] values) => StringsToBinary(tagNumber, vr, isRange, "", false, values);

		private static byte[] StringsToBinary(TagNumber tagNumber, VR vr, bool isRange, string specificCharacterSet, bool noCheck, params string[] values) {
			if (values == null || values.Length == 0)
				return null;
			// Array-typed value syntaxes skip the multiplicity check; otherwise each array entry
			// counts as one value.
			var valueSyntax = ValueSyntaxCreator.Create(tagNumber, vr);
			if (!valueSyntax.ValueType.IsArray && !ValidateValueMultiplicity(valueSyntax.ValueMultiplicity, values.Length))
				throw new ArgumentOutOfRangeException("values.Length");
			var charSets = new[] { specificCharacterSet };
			// A backslash-separated character set list is split and its empty entries are dropped
			// before the encoding is chosen; VRs that need no text encoder ignore it.
			if (specificCharacterSet != null && specificCharacterSet.Contains('\\'))
				charSets = specificCharacterSet.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
			var encoding = vr.NeedTextEncoder() ? TextEncoding.GetEncoding(charSets) : TextEncoding.DefaultEncoding;
			var list = new List<byte>();
			for (var i = 0; i < values.Length; i++) {
				// A null entry writes nothing; a backslash goes before each other entry after the
				// first.
				if (values[i] == null)
					continue;
				if (i > 0)
					list.Add((byte)'\\');
				// Leading NULs are always stripped. Leading spaces are stripped only when the
				// syntax does not keep them, and this happens before the length check, so stripped
				// spaces do not count.
				var value = values[i].TrimStart('\0');
				if (!valueSyntax.HasLeadingSpaces)
					value = value.TrimStart(' ');
				if (isRange) {
					// Range strings are held to fixed caps for DA, DT and TM instead of the syntax
					// MaxLength, and noCheck does not relax them.
					if ((vr == VR.DA && value.Length > 18) || (vr == VR.DT && value.Length > 54) || (vr == VR.TM && value.Length > 28))
						throw new ArgumentOutOfRangeException("value.Length");
				}
				else {
					// Length is counted in characters before encoding, and a MaxLength of -1 means
					// no limit.
					if (!noCheck && valueSyntax.MaxLength > -1 && value.Length > valueSyntax.MaxLength)
						throw new ArgumentOutOfRangeException("value.Length");
				}
				if (!valueSyntax.HasLineFeed) {
					// CR, LF and form feed are rejected unless the syntax allows line breaks.
					if (value.IndexOf('\r') > -1 || value.IndexOf('\n') > -1 || value.IndexOf('\f') > -1)
						throw new FormatException("value");
				}
				list.AddRange(TextEncoding.GetBytes(encoding, value));
			}
			// The encoded value must have an even length, e.g. "ABC" gives 3 bytes and gets one
			// pad byte to make 4; space-padded syntaxes pad with a space, the rest with NUL.
			if (list.Count % 2 != 0) {
				if (valueSyntax.HasTrailingSpaces)
					list.Add((byte)' ');
				else
					list.Add((byte)'\0');
			}
			return list.ToArray();
		}

		/// <summary>
		/// Flattens each tag into its group and element numbers, so two tags become four ushorts;
		/// NumericToBinary halves that count again for AT when checking multiplicity.
		/// </summary>
		private static IEnumerable<ushort> GetNumbers(TagNumber[] tagNumbers) {
			foreach (var tagNumber in tagNumbers) {
				yield return tagNumber.GroupNumber;
				yield return tagNumber.ElementNumber;
			}
		}
		#endregion

		public static byte[] NumericToBinary<T>(TagNumber tagNumber, VR vr, Endian endian, params T[] numbers) where T : struct {
			if (numbers == null || numbers.Length == 0)
				return null;
			var valueSyntax = ValueSyntaxCreator.Create(tagNumber, vr);
			// For AT two numbers make one value, so four ushorts count as two values.
			if (!valueSyntax.ValueType.IsArray && !ValidateValueMultiplicity(valueSyntax.ValueMultiplicity, vr == VR.AT ? numbers.Length / 2 : numbers.Length))
				throw new ArgumentOutOfRangeException("numbers.Length");
			// The buffer is sized exactly, e.g. four ushorts give 2 × 4 = 8 bytes, and the
			// MemoryStream writes straight into this array, so it is returned as is.
			var buffer = new byte[Marshal.SizeOf<T>() * numbers.Length];
			using (var ms = new MemoryStream(buffer)) {
				using (var writer = EndianWriterCreator.Create(ms, true, endian))
					writer.WriteArray(numbers);
			}
			return buffer;
		}

		/// <summary>
		/// Each entity is right-padded with spaces to 16 characters before the shared string path
		/// sees it.
		/// </summary>
		public static BinaryData AECreate(TagNumber tagNumber, params ApplicationEntity[] applicationEntities) => new BinaryData(StringsToBinary(tagNumber, VR.AE, applicationEntities.Select(a => ((string)a).PadRight(16, ' ')).ToArray()));

		public static BinaryData ASCreate(TagNumber tagNumber, params AgeString[] ageStrings) => new BinaryData(StringsToBinary(tagNumber, VR.AS, ageStrings.Select(a => (string)a).ToArray()));

		public static BinaryData ATCreate(TagNumber tagNumber, Endian endian, params TagNumber[] tagNumbers) => new BinaryData(NumericToBinary(tagNumber, VR.AT, endian, GetNumbers(tagNumbers).ToArray()));

        public static BinaryData CSCreate(TagNumber tagNumber, params CodeString[] codeStrings) => CSCreate(tagNumber, "", codeStrings);

		/// <summary>
		/// If any code string has NoCheck set, the length check is skipped for all values in the
		/// call.
		/// </summary>
		public static BinaryData CSCreate(TagNumber tagNumber, string specificCharacterSet, params CodeString[] codeStrings) => new BinaryData(StringsToBinary(tagNumber, VR.CS, specificCharacterSet, codeStrings.Any(a => a.NoCheck), codeStrings.Select(a => (string)a).ToArray()));

		public static BinaryData DACreate(TagNumber tagNumber, params Date[] dates) => new BinaryData(StringsToBinary(tagNumber, VR.DA, dates.Select(a => (string)a).ToArray()));

		/// <summary>
		/// The range overload sends its strings through the isRange path, so range length caps
		/// apply instead of MaxLength.
		/// </summary>
		public static BinaryData DACreate(TagNumber tagNumber, params DateRange[] dateRanges) => new BinaryData(StringsToBinary(tagNumber, VR.DA, true, dateRanges.Select(a => (string)a).ToArray()));

		public static BinaryData DSCreate(TagNumber tagNumber, params DecimalString[] decimalStrings) => new BinaryData(StringsToBinary(tagNumber, VR.DS, decimalStrings.Select(a => (string)a).ToArray()));

		public static BinaryData DTCreate(TagNumber tagNumber, params DateTime[] dateTimes) => new BinaryData(StringsToBinary(tagNumber, VR.DT, dateTimes.Select(a => (string)a).ToArray()));

		public static BinaryData DTCreate(TagNumber tagNumber, params DateTimeRange[] dateTimeRanges) => new BinaryData(StringsToBinary(tagNumber, VR.DT, true, dateTimeRanges.Select(a => (string)a).ToArray()));

		public static BinaryData FDCreate(TagNumber tagNumber, Endian endian, params double[] doubles) => new BinaryData(NumericToBinary(tagNumber, VR.FD, endian, doubles));

		public static BinaryData FLCreate(TagNumber tagNumber, Endian endian, params float[] floats) => new BinaryData(NumericToBinary(tagNumber, VR.FL, endian, floats));

		public static BinaryData ISCreate(TagNumber tagNumber, params IntegerString[] integerStrings) => new BinaryData(StringsToBinary(tagNumber, VR.IS, integerStrings.Select(a => (string)a).ToArray()));

		public static BinaryData SLCreate(TagNumber tagNumber, Endian endian, params int[] ints) => new BinaryData(NumericToBinary(tagNumber, VR.SL, endian, ints));

		public static BinaryData SSCreate(TagNumber tagNumber, Endian endian, params short[] shorts) => new BinaryData(NumericToBinary(tagNumber, VR.SS, endian, shorts));

		public static BinaryData TMCreate(TagNumber tagNumber, params Time[] times) => new BinaryData(StringsToBinary(tagNumber, VR.TM, times.Select(a => (string)a).ToArray()));

		public static BinaryData TMCreate(TagNumber tagNumber, params TimeRange[] timeRanges) => new BinaryData(StringsToBinary(tagNumber, VR.TM, true, timeRanges.Select(a => (string)a).ToArray()));

		public static BinaryData UICreate(TagNumber tagNumber, params UID[] uids) => new BinaryData(StringsToBinary(tagNumber, VR.UI, uids.Select(a => (string)a).ToArray()));

		public static BinaryData ULCreate(TagNumber tagNumber, Endian endian, params uint[] uints) => new BinaryData(NumericToBinary(tagNumber, VR.UL, endian, uints));

		public static BinaryData USCreate(TagNumber tagNumber, Endian endian, params ushort[] ushorts) => new BinaryData(NumericToBinary(tagNumber, VR.US, endian, ushorts));

		/// <summary>
		/// [Non Standard] Create Other Byte
		/// </summary>
		public static BinaryData OBCreate(byte[] bytes) {
			// An empty or null input gives the uint constructor with zero rather than a wrapped
			// empty array.
			if (bytes == null || bytes.Length == 0)
				return new BinaryData(0u);
			return new BinaryData(bytes);
		}

		/// <summary>
		/// [Non Standard] Create Unkwnown (alias of Other Byte)
		/// </summary>
		public static BinaryData UNCreate(byte[] bytes) => OBCreate(bytes);

		/// <summary>
		/// These take plain arrays, not params, so a null or empty array yields a null payload from
		/// NumericToBinary.
		/// </summary>
		public static BinaryData OWCreate(TagNumber tagNumber, Endian endian, ushort[] words) => new BinaryData(NumericToBinary(tagNumber, VR.OW, endian, words));

		public static BinaryData OFCreate(TagNumber tagNumber, Endian endian, float[] floats) => new BinaryData(NumericToBinary(tagNumber, VR.OF, endian, floats));

		public static BinaryData ODCreate(TagNumber tagNumber, Endian endian, double[] doubles) => new BinaryData(NumericToBinary(tagNumber, VR.OD, endian, doubles));

		public static BinaryData LOCreate(TagNumber tagNumber, string specificCharacterSet, params string[] longStrings) => new BinaryData(StringsToBinary(tagNumber, VR.LO, specificCharacterSet, longStrings));

		public static BinaryData SHCreate(TagNumber tagNumber, string specificCharacterSet, params string[] shortStrings) => new BinaryData(StringsToBinary(tagNumber, VR.SH, specificCharacterSet, shortStrings));

		public static BinaryData PNCreate(TagNumber tagNumber, string specificCharacterSet, params string[] patientNames) => new BinaryData(StringsToBinary(tagNumber, VR.PN, specificCharacterSet, patientNames));

		/// <summary>
		/// The single text is passed as a one-element value array, so a null text is skipped and
		/// produces an empty byte array rather than null.
		/// </summary>
		public static BinaryData LTCreate(TagNumber tagNumber, string specificCharacterSet, string longText) => new BinaryData(StringsToBinary(tagNumber, VR.LT, specificCharacterSet, longText));

		public static BinaryData RTCreate(TagNumber tagNumber, string specificCharacterSet, string longText) => new BinaryData(StringsToBinary(tagNumber, VR.RT, specificCharacterSet, longText));

		public static BinaryData STCreate(TagNumber tagNumber, string specificCharacterSet, string shortText) => new BinaryData(StringsToBinary(tagNumber, VR.ST, specificCharacterSet, shortText));

		public static BinaryData UTCreate(TagNumber tagNumber, string specificCharacterSet, string unlimitedText) => new BinaryData(StringsToBinary(tagNumber, VR.UT, specificCharacterSet, unlimitedText));

		/// <summary>
		/// Create Item Data
		/// </summary>
		public static BinaryData ItemCreate(Endian endian, bool undefinedLength, params Element[] elements) {
			// With no elements a defined-length item is given the uint constructor with zero,
			// while an undefined-length item recurses with just a delimitation item, which the
			// loop then writes as its only, already-closing element.
			if (elements == null || elements.Length == 0) {
				if (!undefinedLength)
					return new BinaryData(0u);
				return ItemCreate(endian, undefinedLength, new ItemDelimitationItem(endian));
			}
			using (var ms = new MemoryStream()) {
				using (var writer = new ElementWriter(ms)) {
					for (var i = 0; i < elements.Length; i++) {
						// Only the last element needs special handling: with defined length a
						// trailing item delimitation is dropped, e.g. [A, delim] writes only A;
						// with undefined length a missing one is appended, e.g. [A, B] writes A,
						// B, delim.
						if (i == elements.Length - 1) {
							if (!undefinedLength && elements[i].Tag == Tag.ITEM_DELIMITATION_ITEM)
								break;
							if (undefinedLength && elements[i].Tag != Tag.ITEM_DELIMITATION_ITEM) {
								writer.Write(elements[i]);
								// The appended delimitation uses the last element's endianness,
								// not the endian argument, which only matters for the empty case.
								writer.Write(new ItemDelimitationItem(elements[i].Endian));
								break;
							}
						}
						writer.Write(elements[i]);
					}
					// Flushing before ToArray makes sure the writer's output has reached the
					// stream, since ToArray is called while the writer is still open.
					writer.Flush();
					return new BinaryData(ms.ToArray());
				}
			}
		}

		/// <summary>
		/// Mirrors ItemCreate for sequences: empty input gives the uint constructor with zero or a
		/// lone sequence delimitation item, and the last item decides whether a sequence
		/// delimitation is dropped or appended.
		/// </summary>
		public static BinaryData SQCreate(Endian endian, bool undefinedLength, params Item[] items) {
			if (items == null || items.Length == 0) {
				if (!undefinedLength)
					return new BinaryData(0u);
				return SQCreate(endian, undefinedLength, new SequenceDelimitationItem(endian));
			}
			using (var ms = new MemoryStream()) {
				using (var writer = new ElementWriter(ms)) {
					for (var i = 0; i < items.Length; i++) {
						if (i == items.Length - 1) {
							if (!undefinedLength && items[i].Tag == Tag.SEQUENCE_DELIMITATION_ITEM)
								break;
							if (undefinedLength && items[i].Tag != Tag.SEQUENCE_DELIMITATION_ITEM) {
								writer.Write(items[i]);
								// As in ItemCreate, the appended delimitation takes the last
								// item's endianness.
								writer.Write(new SequenceDelimitationItem(items[i].Endian));
								break;
							}
						}
						writer.Write(items[i]);
					}
					// Flush comes before ToArray for the same reason as in ItemCreate.
					writer.Flush();
					return new BinaryData(ms.ToArray());
				}
			}
		}
	}
}
