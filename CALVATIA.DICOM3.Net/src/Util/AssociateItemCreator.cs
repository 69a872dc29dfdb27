/*
 * Builds the body bytes of each associate item and sub-item and wraps them in the matching item
 * class. Only the body is produced here. The four-byte type and length header of a nested child is
 * added when AssociateItemConverter.GetBytes writes it into its parent, so children must be built
 * before the parent that holds them. Strings are encoded as ASCII, which turns characters outside
 * that range into question marks.
 */
using CALVATIA.DICOM3.Net.Util;
using CALVATIA.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALVATIA.DICOM3.Net.Util
{
	/// <summary>
	/// AssociateItem 생성기
	/// </summary>
	public static class AssociateItemCreator
	{
		/// <summary>
		/// ApplicationContextItem 생성
		/// </summary>
		/// <param name="applicationContextName"></param>
		/// <returns></returns>
		public static ApplicationContextItem CreateApplicationContextNameItem(string applicationContextName)
		{
			// The application context, abstract syntax, implementation class UID, version name and
			// transfer syntax builders all work the same way: the ASCII bytes of the string form
			// the whole body, with no padding or terminator.
			return new ApplicationContextItem(Encoding.ASCII.GetBytes(applicationContextName));
		}
		/// <summary>
		/// AbstractSyntaxSubItem 생성
		/// </summary>
		/// <param name="abstractSyntaxName"></param>
		/// <returns></returns>
		public static AbstractSyntaxSubItem CreateAbstractSyntaxSubItem(string abstractSyntaxName)
		{
			return new AbstractSyntaxSubItem(Encoding.ASCII.GetBytes(abstractSyntaxName));
		}
		/// <summary>
		/// AsynchronousOperationsWindowSubItem 생성
		/// </summary>
		/// <param name="maximumNumberOperationsInvoked"></param>
		/// <param name="maximumNumberOperationsPerformed"></param>
		/// <returns></returns>
		public static AsynchronousOperationsWindowSubItem CreateAsynchronousOperationsWindowSubItem(ushort maximumNumberOperationsInvoked, ushort maximumNumberOperationsPerformed)
		{
			// The body is two 16-bit counts, each written high byte first by swapping the
			// BitConverter output on a little-endian runtime. Invoked 1 and performed 3 give 00 01
			// 00 03.
			byte[] data = new byte[4];
			byte[] temp1 = BitConverter.GetBytes(maximumNumberOperationsInvoked);
			byte[] temp2 = BitConverter.GetBytes(maximumNumberOperationsPerformed);
			data[0] = temp1[1];
			data[1] = temp1[0];
			data[2] = temp2[1];
			data[3] = temp2[0];
			return new AsynchronousOperationsWindowSubItem(data);
		}
		/// <summary>
		/// ImplementationClassUIDSubItem 생성
		/// </summary>
		/// <param name="implementationClassUID"></param>
		/// <returns></returns>
		public static ImplementationClassUIDSubItem CreateImplementationClassUIDSubItem(string implementationClassUID)
		{
			return new ImplementationClassUIDSubItem(Encoding.ASCII.GetBytes(implementationClassUID));
		}
		/// <summary>
		/// ImplementationVersionNameSubItem 생성
		/// </summary>
		/// <param name="implementationVersionName"></param>
		/// <returns></returns>
		public static ImplementationVersionNameSubItem CreateImplementationVersionNameSubItem(string implementationVersionName)
		{
			return new ImplementationVersionNameSubItem(Encoding.ASCII.GetBytes(implementationVersionName));
		}
		/// <summary>
		/// MaximumLengthSubItem 생성
		/// </summary>
		/// <param name="maximumLength"></param>
		/// <returns></returns>
		public static MaximumLengthSubItem CreateMaximumLengthSubItem(uint maximumLength)
		{
			// The body is the maximum length as produced by BigEndianBitConverter, most
			// significant byte first.
			return new MaximumLengthSubItem(BigEndianBitConverter.GetBytes(maximumLength));
		}
		/// <summary>
		/// AssociateRQPresentationContextItem 생성
		/// </summary>
		/// <param name="presentationContextID"></param>
		/// <param name="abstractSyntaxSubItem"></param>
		/// <param name="transferSyntaxSubItems"></param>
		/// <returns></returns>
		public static AssociateRQPresentationContextItem CreateAssociateRQPresentationContextItem(byte presentationContextID, AbstractSyntaxSubItem abstractSyntaxSubItem, IEnumerable<TransferSyntaxSubItem> transferSyntaxSubItems)
		{
			// Context IDs must be odd and non-zero, so 1, 3 and so on up to 255 pass, while 0 or 2
			// throw ArgumentException.
			if (presentationContextID == 0x00 || presentationContextID % 2 != 0x01)
				throw new ArgumentException("presentationContextID");
			// The body is the context ID, three reserved zero bytes, the abstract syntax sub-item
			// with its header, and then each transfer syntax sub-item in the given order. An empty
			// sequence adds no transfer syntaxes.
			List<byte> data = new List<byte>();
			data.Add(presentationContextID);
			data.Add(0x00);
			data.Add(0x00);
			data.Add(0x00);
			data.AddRange(AssociateItemConverter.GetBytes(abstractSyntaxSubItem));
			foreach (TransferSyntaxSubItem item in transferSyntaxSubItems)
				data.AddRange(AssociateItemConverter.GetBytes(item));
			// With a 17-byte abstract syntax name and one 17-byte transfer syntax name, the body
			// is 4 + 21 + 21 = 46 bytes.
			return new AssociateRQPresentationContextItem(data.ToArray());
		}
		/// <summary>
		/// AssociateACPresnetationContextItem 생성
		/// </summary>
		/// <param name="presentationContextID"></param>
		/// <param name="presentationContextResult"></param>
		/// <param name="transferSyntaxSubItem"></param>
		/// <returns></returns>
		public static AssociateACPresentationContextItem CreateAssociateACPresentationContextItem(byte presentationContextID, byte presentationContextResult, TransferSyntaxSubItem transferSyntaxSubItem)
		{
			if (presentationContextID == 0x00 || presentationContextID % 2 != 0x01)
				throw new ArgumentException("presentationContextID");
			// The body is the context ID, a reserved zero, the result byte, a reserved zero, and
			// then the transfer syntax sub-item with its header.
			List<byte> data = new List<byte>();
			data.Add(presentationContextID);
			data.Add(0x00);
			data.Add(presentationContextResult);
			data.Add(0x00);
			// A null transfer syntax leaves the body at its four fixed bytes.
			if (transferSyntaxSubItem != null)
				data.AddRange(AssociateItemConverter.GetBytes(transferSyntaxSubItem));
			return new AssociateACPresentationContextItem(data.ToArray());
		}
		/// <summary>
		/// SCPSCURoleSelectionSubItem 생성
		/// </summary>
		/// <param name="sopClassUID"></param>
		/// <param name="scuRole"></param>
		/// <param name="scpRole"></param>
		/// <returns></returns>
		public static SCPSCURoleSelectionSubItem CreateSCPSCURoleSelectionSubItem(string sopClassUID, bool scuRole, bool scpRole)
		{
			// The body is a 16-bit big-endian UID length, the UID bytes, and one flag byte each
			// for the SCU and SCP roles. A 10-character UID gives 14 bytes.
			List<byte> data = new List<byte>();
			byte[] sopClassUIDBuffer = Encoding.ASCII.GetBytes(sopClassUID);
			data.AddRange(BigEndianBitConverter.GetBytes((ushort)sopClassUIDBuffer.Length));
			data.AddRange(sopClassUIDBuffer);
			data.Add(scuRole ? (byte)0x01 : (byte)0x00);
			data.Add(scpRole ? (byte)0x01 : (byte)0x00);
			return new SCPSCURoleSelectionSubItem(data.ToArray());
		}
		/// <summary>
		/// UserInformationItem 생성
		/// </summary>
		/// <param name="maximumLengthSubItem"></param>
		/// <param name="implementationClassUIDSubItem"></param>
		/// <param name="asynchronousOperationsWindowSubItem"></param>
		/// <param name="scpscuRoleSelectionSubItems"></param>
		/// <param name="implementationVersionNameSubItem"></param>
		/// <returns></returns>
		public static UserInformationItem CreateUserInformationItem(MaximumLengthSubItem maximumLengthSubItem, ImplementationClassUIDSubItem implementationClassUIDSubItem, AsynchronousOperationsWindowSubItem asynchronousOperationsWindowSubItem, IEnumerable<SCPSCURoleSelectionSubItem> scpscuRoleSelectionSubItems, ImplementationVersionNameSubItem implementationVersionNameSubItem)
		{
			// Sub-items are added in a fixed order: maximum length, implementation class UID,
			// asynchronous window, role selections, version name. Any null argument is left out,
			// so all nulls give an empty body.
			List<byte> data = new List<byte>();
			if (maximumLengthSubItem != null)
				data.AddRange(AssociateItemConverter.GetBytes(maximumLengthSubItem));
			if (implementationClassUIDSubItem != null)
				data.AddRange(AssociateItemConverter.GetBytes(implementationClassUIDSubItem));
			if (asynchronousOperationsWindowSubItem != null)
				data.AddRange(AssociateItemConverter.GetBytes(asynchronousOperationsWindowSubItem));
			if (scpscuRoleSelectionSubItems != null)
			{
				// Role selections keep the order of the sequence, and each one carries its own
				// header.
				foreach (SCPSCURoleSelectionSubItem item in scpscuRoleSelectionSubItems)
					data.AddRange(AssociateItemConverter.GetBytes(item));
			}
			if (implementationVersionNameSubItem != null)
				data.AddRange(AssociateItemConverter.GetBytes(implementationVersionNameSubItem));
			return new UserInformationItem(data.ToArray());
		}
		/// <summary>
		/// TransferSyntaxSubItem 생성
		/// </summary>
		/// <param name="transferSyntaxUID"></param>
		/// <returns></returns>
		public static TransferSyntaxSubItem CreateTransferSyntaxSubItem(string transferSyntaxUID)
		{
			return new TransferSyntaxSubItem(Encoding.ASCII.GetBytes(transferSyntaxUID));
		}
	}
}
