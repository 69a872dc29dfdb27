/*
 * Splits the PDV list of a P-DATA-TF body into items. Each item is a 4-byte big-endian length
 * followed by that many bytes, read lazily from an offset to the end of the array.
 */
using CALVATIA.IO;
using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Net.Util
{
	/// <summary>
	/// P_DATA_TF 아이템 헬퍼
	/// </summary>
	public static class DataTFItemReader
	{
		/// <summary>
		/// pdv 열거
		/// </summary>
		/// <param name="data"></param>
		/// <param name="index"></param>
		/// <returns></returns>
		public static IEnumerable<PresentationDataValueItem> ReadPresentationDataValueItems(byte[] data, int index)
		{
			int i = index;
			while (i < data.Length)
				yield return InternalRead(data, ref i);
		}
		private static PresentationDataValueItem InternalRead(byte[] data, ref int index)
		{
			//empty check
			if (data == null)
				throw new ArgumentNullException("data");
			//size check
			if (index < 0 || index >= data.Length - 4)
				throw new ArgumentOutOfRangeException("index");
			//length
			int length = BigEndianBitConverter.ToInt32(data, index);
			index += 4;
			// A negative length, which a first byte of 0x80 or above produces, throws, as does one
			// that runs past the end of the array.
			if (length < 0 || length > data.Length - index)
				throw new ArgumentOutOfRangeException("data");
			//data
			int dataIndex = index;
			index += length;
			return new PresentationDataValueItem(data, dataIndex, (uint)length);
		}
	}
}
