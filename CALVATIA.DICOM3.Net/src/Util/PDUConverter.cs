using System.Linq;

namespace CALVATIA.DICOM3.Net.Util
{
	/// <summary>
	/// Extension methods that convert association and abort entities to PDUs and back.
	/// </summary>
	public static class PDUConverter
	{
		public static A_ASSOCIATE_RQ_PDU ToPDU(this Entities.AssociateRequest request)
		{
			var appCtx = AssociateItemCreator.CreateApplicationContextNameItem((string)request.ApplicationContextName);
			var length = AssociateItemCreator.CreateMaximumLengthSubItem(request.MaximumLength);
			var uid = AssociateItemCreator.CreateImplementationClassUIDSubItem((string)request.ImplementationClassUID);
			var version = AssociateItemCreator.CreateImplementationVersionNameSubItem(request.ImplementationVersionName);
			var window = AssociateItemCreator.CreateAsynchronousOperationsWindowSubItem(request.MaximumNumberOperationsInvoked, request.MaximumNumberOperationsPerformed);
			// The request's user information carries the asynchronous operations window and no
			// role selection. The acknowledge below carries role selection and no window.
			var info = AssociateItemCreator.CreateUserInformationItem(length, uid, window, default, version);
			var presentationContexts = request.AssociateRQPresentationContexts.Select(_ => AssociateItemConverter.ToItem(_)).ToList();

			return PDUCreator.CreateA_ASSOCIATE_RQ_PDU(request.ProtocolVersion, request.CalledAETitle, request.CallingAETitle, appCtx, presentationContexts, info);
		}
		public static A_ASSOCIATE_AC_PDU ToPDU(this Entities.AssociateAcknowledge acknowledge, Entities.AssociateRequest request)
		{
			var appCtx = AssociateItemCreator.CreateApplicationContextNameItem((string)acknowledge.ApplicationContextName);
			var length = AssociateItemCreator.CreateMaximumLengthSubItem(acknowledge.MaximumLength);
			var uid = AssociateItemCreator.CreateImplementationClassUIDSubItem((string)acknowledge.ImplementationClassUID);
			var version = AssociateItemCreator.CreateImplementationVersionNameSubItem(acknowledge.ImplementationVersionName);
			var info = AssociateItemCreator.CreateUserInformationItem(length, uid, default, acknowledge.SCPSCURoleSelectionSubItems, version);
			var presentationContexts = acknowledge.AssociateACPresentationContexts.Select(_ => AssociateItemConverter.ToItem(_)).ToList();

			// The AC reuses the AE titles from the request it answers, so the reply echoes what
			// the peer sent.
			return PDUCreator.CreateA_ASSOCIATE_AC_PDU(acknowledge.ProtocolVersion, request.CalledAETitle, request.CallingAETitle, appCtx, presentationContexts, info);
		}

		public static A_ASSOCIATE_RJ_PDU ToPDU(this Entities.AssociateReject reject) => PDUCreator.CreateA_ASSOCIATE_RJ_PDU((byte)reject.Result, (byte)reject.Source, reject.Reason);

		public static A_ABORT_PDU ToPDU(this Entities.Abort abort) => PDUCreator.CreateA_ABORT_PDU((byte)abort.Source, (byte)abort.Reason);

		/// <summary>
		/// Optional user-information sub-items that are absent leave the entity's default values in
		/// place.
		/// </summary>
		public static Entities.AssociateRequest ToEntity(this A_ASSOCIATE_RQ_PDU pdu)
		{
			var request = new Entities.AssociateRequest();

			request.ProtocolVersion = pdu.ProtocolVersion;
			request.CalledAETitle = new ApplicationEntity(pdu.CalledAETitle);
			request.CallingAETitle = new ApplicationEntity(pdu.CallingAETitle);
			request.ApplicationContextName = new UID(pdu.ApplicationContextItem.ApplicationContextName);

			foreach (var presentationContext in pdu.AssociateRQPresentationContextItems)
			{
				var entity = new Entities.AssociateRQPresentationContext();
				entity.PresentationContextID = presentationContext.PresentationContextID;
				entity.AbstractSyntaxUID = new UID(presentationContext.AbstractSyntaxSubItem.AbstractSyntaxName);

				foreach (var transferSyntax in presentationContext.TransferSyntaxSubItems)
				{
					entity.TransferSyntaxUIDs.Add(new UID(transferSyntax.TransferSyntaxName));
				}

				request.AssociateRQPresentationContexts.Add(entity);
			}

			var info = pdu.UserInformationItem;
			if (info != null)
			{
				var uid = info.ImplementationClassUIDSubItem;
				if (uid != null)
				{
					request.ImplementationClassUID = new UID(uid.ImplementationClassUID);
				}

				var version = info.ImplementationVersionNameSubItem;
				if (version != null)
				{
					request.ImplementationVersionName = version.ImplementationVersionName;
				}

				var length = info.MaximumLengthSubItem;
				if (length != null)
				{
					request.MaximumLength = length.MaximumLength;
				}

				// Role selection sub-items are copied as PDU items, not converted to entities.
				foreach (var roleSelection in info.SCPSCURoleSelectionSubItems)
				{
					request.SCPSCURoleSelectionSubItems.Add(roleSelection);
				}
			}

			return request;
		}

		public static Entities.AssociateAcknowledge ToEntity(this A_ASSOCIATE_AC_PDU pdu)
		{
			var acknowledge = new Entities.AssociateAcknowledge();

			acknowledge.ProtocolVersion = pdu.ProtocolVersion;
			acknowledge.ApplicationContextName = new UID(pdu.ApplicationContextItem.ApplicationContextName);

			foreach (var presentationContext in pdu.AssociateACPresentationContextItems)
			{
				var entity = new Entities.AssociateACPresentationContext();
				entity.PresentationContextID = presentationContext.PresentationContextID;
				entity.TransferSyntaxUID = new UID(presentationContext.TransferSyntaxItem.TransferSyntaxName);
				
				acknowledge.AssociateACPresentationContexts.Add(entity);
			}

			var info = pdu.UserInformationItem;
			if (info != null)
			{
				var uid = info.ImplementationClassUIDSubItem;
				if (uid != null)
				{
					acknowledge.ImplementationClassUID = new UID(uid.ImplementationClassUID);
				}

				var version = info.ImplementationVersionNameSubItem;
				if (version != null)
				{
					acknowledge.ImplementationVersionName = version.ImplementationVersionName;
				}

				var length = info.MaximumLengthSubItem;
				if (length != null)
				{
					acknowledge.MaximumLength = length.MaximumLength;
				}
			}

			return acknowledge;
		}

		/// <summary>
		/// Result and Source are cast without range checks, so values outside the enums pass
		/// through unchanged.
		/// </summary>
		public static Entities.AssociateReject ToEntity(this A_ASSOCIATE_RJ_PDU pdu)
			=> new Entities.AssociateReject()
			{
				Result = (Entities.AssociateRejectResult)pdu.Result,
				Source = (Entities.AssociateRejectSource)pdu.Source,
				Reason = pdu.Reason
			};

		public static Entities.Abort ToEntity(this A_ABORT_PDU pdu)
		{
			var abort = new Entities.Abort();

			abort.Source = (Entities.AbortSource)pdu.Source;
			// For a service-user abort the reason field carries no meaning, so it is set to
			// ReasonNotSpecified whatever the PDU held.
			if (abort.Source == Entities.AbortSource.ServiceUser)
			{
				abort.Reason = Entities.AbortReason.ReasonNotSpecified;
			}
			else
			{
				abort.Reason = (Entities.AbortReason)pdu.Reason;
			}

			return abort;
		}
	}
}
