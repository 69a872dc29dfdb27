/*
 * Assembles PDU objects from associate items or raw fields built beforehand. The associate request
 * and acknowledge builders lay out the same body: version, reserved bytes, two AE titles, more
 * reserved bytes, and then the serialized items. Those items must first be made with
 * AssociateItemCreator. Reject and abort bodies are fixed four-byte arrays, and release PDUs
 * receive no body.
 */
using CALVATIA.DICOM3.Net.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALVATIA.DICOM3.Net.Util
{
	/// <summary>
	/// PDUCreator
	/// </summary>
	public static class PDUCreator
	{
		/// <summary>
		/// A_ASSOCIATE_RQ_PDU 생성
		/// </summary>
		/// <param name="protocolVersion"></param>
		/// <param name="calledAE"></param>
		/// <param name="callingAE"></param>
		/// <param name="applicationContextItem"></param>
		/// <param name="associateRQPresentationContextItems"></param>
		/// <param name="userInformationItem"></param>
		/// <returns></returns>
		public static A_ASSOCIATE_RQ_PDU CreateA_ASSOCIATE_RQ_PDU(ushort protocolVersion, ApplicationEntity calledAE, ApplicationEntity callingAE, ApplicationContextItem applicationContextItem, IEnumerable<AssociateRQPresentationContextItem> associateRQPresentationContextItems, UserInformationItem userInformationItem)
		{
			//protocolVersion
			if (protocolVersion != 0x0001)
				throw new ArgumentException("protocolVersion");
			//data
			List<byte> data = new List<byte>();
			//protocolVersion
			data.AddRange(CALVATIA.IO.BigEndianBitConverter.GetBytes(protocolVersion));
			//reserved1
			data.AddRange(new byte[2]);
			//calledAE
			data.AddRange(Encoding.ASCII.GetBytes(calledAE.ToString().PadRight(16, (char)0x20)));
			//callingAE
			data.AddRange(Encoding.ASCII.GetBytes(callingAE.ToString().PadRight(16, (char)0x20)));
			//reserved2
			data.AddRange(new byte[32]);
			//applicationContextItem
			data.AddRange(AssociateItemConverter.GetBytes(applicationContextItem));
			//associateRQPresentationContextItems
			foreach (var item in associateRQPresentationContextItems)
				data.AddRange(AssociateItemConverter.GetBytes(item));
			//userInformationItem
			if (userInformationItem != null)
				data.AddRange(AssociateItemConverter.GetBytes(userInformationItem));
			// The request body is the 68-byte fixed part followed by the application context, each
			// presentation context and the optional user information, in that order; only protocol
			// version 1 gets this far.
			return new A_ASSOCIATE_RQ_PDU(data.ToArray());
		}
		/// <summary>
		/// A_ASSOCIATE_AC_PDU 생성
		/// </summary>
		/// <param name="protocolVersion"></param>
		/// <param name="calledAE"></param>
		/// <param name="callingAE"></param>
		/// <param name="applicationContextItem"></param>
		/// <param name="associateACPresentationContextItems"></param>
		/// <param name="userInformationItem"></param>
		/// <returns></returns>
		public static A_ASSOCIATE_AC_PDU CreateA_ASSOCIATE_AC_PDU(ushort protocolVersion, ApplicationEntity calledAE, ApplicationEntity callingAE, ApplicationContextItem applicationContextItem, IEnumerable<AssociateACPresentationContextItem> associateACPresentationContextItems, UserInformationItem userInformationItem)
		{
			// The fixed part is 68 bytes: 2 for the version, 2 reserved, 16 for the called AE, 16
			// for the calling AE and 32 reserved. Each AE string is padded with spaces to 16
			// characters. Unlike the request builder, this one does not check the protocol
			// version.
			List<byte> data = new List<byte>();
			//protocolVersion
			data.AddRange(CALVATIA.IO.BigEndianBitConverter.GetBytes(protocolVersion));
			//reserved1
			data.AddRange(new byte[2]);
			//calledAE
			data.AddRange(Encoding.ASCII.GetBytes(calledAE.ToString().PadRight(16, (char)0x20)));
			//callingAE
			data.AddRange(Encoding.ASCII.GetBytes(callingAE.ToString().PadRight(16, (char)0x20)));
			//reserved2
			data.AddRange(new byte[32]);
			//applicationContextItem
			data.AddRange(AssociateItemConverter.GetBytes(applicationContextItem));
			//associateACPresentationContextItems
			foreach (var item in associateACPresentationContextItems)
				data.AddRange(AssociateItemConverter.GetBytes(item));
			//userInformationItem
			if (userInformationItem != null)
				data.AddRange(AssociateItemConverter.GetBytes(userInformationItem));
			// A null user information item leaves the body ending after the last presentation
			// context.
			return new A_ASSOCIATE_AC_PDU(data.ToArray());
		}
		/// <summary>
		/// A_ASSOCIATE_RJ_PDU 생성
		/// </summary>
		/// <param name="associateRejectResult"></param>
		/// <param name="associateRejectSource"></param>
		/// <param name="associateRejectReason"></param>
		/// <returns></returns>
		public static A_ASSOCIATE_RJ_PDU CreateA_ASSOCIATE_RJ_PDU(byte associateRejectResult, byte associateRejectSource, byte associateRejectReason)
		{
			// The body is one reserved zero byte followed by the result, source and reason bytes,
			// taken as given without range checks.
			return new A_ASSOCIATE_RJ_PDU(new byte[] { 0x00, associateRejectResult, associateRejectSource, associateRejectReason });
		}
		/// <summary>
		/// A_RELEASE_RQ_PDU 생성
		/// </summary>
		/// <returns></returns>
		public static A_RELEASE_RQ_PDU CreateA_RELEASE_RQ_PDU()
		{
			// Release request and reply come from parameterless constructors, so no body bytes are
			// passed from here.
			return new A_RELEASE_RQ_PDU();
		}
		/// <summary>
		/// A_RELEASE_RP_PDU 생성
		/// </summary>
		/// <returns></returns>
		public static A_RELEASE_RP_PDU CreateA_RELEASE_RP_PDU()
		{
			return new A_RELEASE_RP_PDU();
		}
		/// <summary>
		/// P_DATA_TF_PDU 생성
		/// </summary>
		/// <param name="presentationDataValueItem"></param>
		/// <returns></returns>
		public static P_DATA_TF_PDU CreateP_DATA_TF_PDU(PresentationDataValueItem presentationDataValueItem)
		{
			// The body holds exactly one PDV item, serialized by
			// PresentationDataValueItemConverter.
			return new P_DATA_TF_PDU(PresentationDataValueItemConverter.GetBytes(presentationDataValueItem));
		}
		/// <summary>
		/// A_ABORT_RQ_PDU 생성
		/// </summary>
		/// <param name="abortSource"></param>
		/// <param name="abortReason"></param>
		public static A_ABORT_PDU CreateA_ABORT_PDU(byte abortSource, byte abortReason)
		{
			// The body is two reserved zero bytes followed by source and reason, the same
			// four-byte size as the reject body but with one more reserved byte.
			return new A_ABORT_PDU(new byte[] { 0x00, 0x00, abortSource, abortReason });
		}
	}
}
