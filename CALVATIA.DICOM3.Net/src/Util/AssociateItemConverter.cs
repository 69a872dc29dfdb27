/*
 * Converts presentation contexts between their entity form and their associate item form, and
 * serializes any item to bytes. The ToItem overloads turn UIDs into strings and hand them to
 * AssociateItemCreator. The ToEntity overloads wrap the parsed sub-item names back into UID
 * values, so the two directions mirror each other.
 */
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Net.Util;
using System;
using System.Linq;
using System.Text;

namespace CALVATIA.DICOM3.Net.Util
{
	/// <summary>
	/// AssociateItem의 Helper
	/// </summary>
	public static class AssociateItemConverter
	{
		/// <summary>
		/// AssociateItem에서 바이트 배열 변환
		/// </summary>
		/// <param name="associateItem"></param>
		/// <returns></returns>
		public static byte[] GetBytes(AssociateItem associateItem)
		{
			// The output is a four-byte header followed by Length body bytes, and the reserved
			// byte 1 stays zero.
			byte[] buffer = new byte[4 + associateItem.Length];
			buffer[0] = (byte)associateItem.AssociateItemType;
			byte[] lengthBuffer = BitConverter.GetBytes(associateItem.Length);
			// The two low BitConverter bytes are stored in swapped order, which puts the high byte
			// first on a little-endian runtime: Length 0x0104 becomes 0x01, 0x04.
			buffer[2] = lengthBuffer[1];
			buffer[3] = lengthBuffer[0];
			// Without Data, the body is left as Length zero bytes rather than being dropped.
			if (associateItem.Data != null)
				Buffer.BlockCopy(associateItem.Data, associateItem.Index, buffer, 4, associateItem.Length);
			return buffer;
		}
		/// <summary>
		/// AssociateRQPresentationContext -> AssociateRQPresentationContextItem
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static AssociateRQPresentationContextItem ToItem(AssociateRQPresentationContext context)
		{
			AbstractSyntaxSubItem abstractSyntaxSubItem = AssociateItemCreator.CreateAbstractSyntaxSubItem((string)context.AbstractSyntaxUID);
			// One transfer syntax sub-item is built per UID, in list order, and the creator then
			// throws for an even or zero context ID.
			TransferSyntaxSubItem[] transferSyntaxSubItems = new TransferSyntaxSubItem[context.TransferSyntaxUIDs.Count];
			for (int i = 0; i < context.TransferSyntaxUIDs.Count; i++)
				transferSyntaxSubItems[i] = AssociateItemCreator.CreateTransferSyntaxSubItem((string)context.TransferSyntaxUIDs[i]);
			return AssociateItemCreator.CreateAssociateRQPresentationContextItem(context.PresentationContextID, abstractSyntaxSubItem, transferSyntaxSubItems);
		}
		/// <summary>
		/// AssociateACPresentationContext -> AssociateACPresentationContextItem
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static AssociateACPresentationContextItem ToItem(AssociateACPresentationContext context)
		{
			TransferSyntaxSubItem transferSyntaxSubItem = AssociateItemCreator.CreateTransferSyntaxSubItem((string)context.TransferSyntaxUID);
			return AssociateItemCreator.CreateAssociateACPresentationContextItem(context.PresentationContextID, (byte)context.Result, transferSyntaxSubItem);
		}
		/// <summary>
		/// AssociateRQPresentationContextItem -> AssociateRQPresentationContext
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static AssociateRQPresentationContext ToEntity(AssociateRQPresentationContextItem context)
		{
			AssociateRQPresentationContext temp = new AssociateRQPresentationContext();
			temp.PresentationContextID = context.PresentationContextID;
			temp.AbstractSyntaxUID = new UID(context.AbstractSyntaxSubItem.AbstractSyntaxName);
			foreach (var item in context.TransferSyntaxSubItems)
				temp.TransferSyntaxUIDs.Add(new UID(item.TransferSyntaxName));
			return temp;
		}
		/// <summary>
		/// AssociateACPresentationContextItem -> AssociateACPresentationContext
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static AssociateACPresentationContext ToEntity(AssociateACPresentationContextItem context)
		{
			AssociateACPresentationContext temp = new AssociateACPresentationContext();
			temp.PresentationContextID = context.PresentationContextID;
			// The raw result byte is cast without checking, so values outside
			// PresentationContextResult pass through unchanged.
			temp.Result = (PresentationContextResult)context.Result;
			temp.TransferSyntaxUID = new UID(context.TransferSyntaxItem.TransferSyntaxName);
			return temp;
		}
	}
}
