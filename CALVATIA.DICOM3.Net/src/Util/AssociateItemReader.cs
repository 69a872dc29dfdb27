/*
 * Parses a run of joined associate items from a byte array, from an offset to the end of the
 * array. Each item is a type byte, a reserved byte, a big-endian 16-bit length and that many body
 * bytes. It becomes the class that matches its type, built from the array, the body offset and the
 * length. Parsing is lazy, so errors surface while enumerating.
 */
using CALVATIA.DICOM3.Net.Util;
using CALVATIA.IO;
using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Net.Util
{
	/// <summary>
	/// AssociateItem 리더
	/// </summary>
	public static class AssociateItemReader
	{
		/// <summary>
		/// AssociateItem 읽이
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="data"></param>
		/// <param name="index"></param>
		/// <returns></returns>
		public static T Read<T>(byte[] data, int index) where T : AssociateItem
		{
			// Stops at the first item of type T, so later items are never parsed, and returns null
			// when none matches.
			foreach (var item in InternalReadItems(data, index))
			{
				if (item != null && item is T)
					return item as T;
			}
			return null;
		}
		/// <summary>
		/// AssociateItem 열거
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="data"></param>
		/// <param name="index"></param>
		/// <returns></returns>
		public static IEnumerable<T> ReadItems<T>(byte[] data, int index) where T : AssociateItem
		{
			foreach (var item in InternalReadItems(data, index))
			{
				if (item != null && item is T)
					yield return item as T;
			}
		}
		private static IEnumerable<AssociateItem> InternalReadItems(byte[] data, int index)
		{
			int i = index;
			// Each call moves i past one whole item, so the loop ends exactly at the array end or
			// throws on a malformed tail.
			while (i < data.Length)
				yield return InternalRead(data, ref i);
		}
		private static AssociateItem InternalRead(byte[] data, ref int index)
		{
			//empty check
			if (data == null)
				throw new ArgumentNullException("data");
			//size check
			if (index < 0 || index >= data.Length - 4)
				throw new ArgumentOutOfRangeException("index");
			//item type
			AssociateItemType type = (AssociateItemType)data[index];
			//length
			ushort length = BigEndianBitConverter.ToUInt16(data, index + 2);
			index += 4;
			// A length that runs past the end of the array throws instead of reading outside it.
			if (length > data.Length - index)
				throw new ArgumentOutOfRangeException("data");
			//data
			AssociateItem item;
			int dataIndex = index;
			// The position moves past the body before the item is built, so the caller continues
			// at the next item.
			index += length;
			switch (type)
			{
				case AssociateItemType.ApplicationContext:
					item = new ApplicationContextItem(data, dataIndex, length);
					break;
				case AssociateItemType.AssociateRQPresentationContext:
					item = new AssociateRQPresentationContextItem(data, dataIndex, length);
					break;
				case AssociateItemType.AssociateACPresentationContext:
					item = new AssociateACPresentationContextItem(data, dataIndex, length);
					break;
				case AssociateItemType.AbstractSyntax:
					item = new AbstractSyntaxSubItem(data, dataIndex, length);
					break;
				case AssociateItemType.TransferSyntax:
					item = new TransferSyntaxSubItem(data, dataIndex, length);
					break;
				case AssociateItemType.UserInformation:
					item = new UserInformationItem(data, dataIndex, length);
					break;
				case AssociateItemType.MaximumLength:
					item = new MaximumLengthSubItem(data, dataIndex, length);
					break;
				case AssociateItemType.ImplementationClassUID:
					item = new ImplementationClassUIDSubItem(data, dataIndex, length);
					break;
				case AssociateItemType.AsynchronousOperationsWindow:
					item = new AsynchronousOperationsWindowSubItem(data, dataIndex, length);
					break;
				case AssociateItemType.SCPSCURoleSelection:
					item = new SCPSCURoleSelectionSubItem(data, dataIndex, length);
					break;
				case AssociateItemType.ImplementationVersionName:
					item = new ImplementationVersionNameSubItem(data, dataIndex, length);
					break;
				default:
					item = new UnknownAssociateItem(data, dataIndex, length);
					break;
			}
			return item;
		}
	}
}
