/*
 * Runs the provider side of a DICOM association over an accepted socket. It negotiates the
 * association, answers C-ECHO, writes each C-STORE instance as a Part 10 file, and hands C-FIND
 * and C-MOVE to event handlers. For C-MOVE it opens its own outgoing association and pushes the
 * files. Per-association state is reset by each associate request and read at release: the Id, the
 * store counter and the ReceiveStorageResult flags. The expected order is associate request, then
 * any number of stores, then release; the release raises ReceiveStorage for the folder the stores
 * filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Runtime.CompilerServices;

using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Net.Util;
using CALVATIA.DICOM3.Util;

namespace CALVATIA.DSP.Net
{
	/// <summary>
	/// Every handler calls the base override first and then builds and sends its own response
	/// through the inherited SendMessage or SendAssociateResponse.
	/// </summary>
	public class SCP : MessageService
	{
		protected SCP() { }
		/// <summary>
		/// Config must be non-null here, because logging, folder paths and the acknowledge fields
		/// all read it.
		/// </summary>
		public SCP(Socket acceptSocket, bool leaveOpen, SCPConfig config)
			: base(acceptSocket, leaveOpen)
		{
			this.Config = config;
		}

		private string _name;

		/// <summary>
		/// Computed lazily from the runtime type, so a subclass logs under its own full name; the
		/// value is cached after the first read.
		/// </summary>
		protected string ClassName
		{
			get
			{
				if (this._name == null)
					this._name = this.GetType().FullName;
				return this._name;
			}
		}

		/// <summary>
		/// The three log helpers pass the association's Config.Id, the class name and the calling
		/// member's name, which the compiler fills in through CallerMemberName, to the configured
		/// logger.
		/// </summary>
		private void Info(string message, [CallerMemberName] string memberName = "")
		{
			this.Config.Logger.Info(this.Config.Id, this.ClassName, memberName, message);
		}

		private void Warning(string message, [CallerMemberName] string memberName = "")
		{
			this.Config.Logger.Warning(this.Config.Id, this.ClassName, memberName, message);
		}

		private void Error(string message, Exception ex, [CallerMemberName] string memberName = "")
		{
			this.Config.Logger.Error(this.Config.Id, this.ClassName, memberName, message, ex);
		}

		/// <summary>
		/// Handlers decide acceptance: leaving Status alone accepts, and setting it to Reject
		/// together with Result, Source and Reason sends that reject.
		/// </summary>
		public event EventHandler<ReceiveAssociateEventArgs> ReceiveAssociate;

		protected virtual void OnReceiveAssociate(ReceiveAssociateEventArgs e)
		{
			this.ReceiveAssociate?.Invoke(this, e);
		}

		protected override void OnReceiveAssociateRequest(ReceivePDUEntityEventArgs<AssociateRequest> e)
		{
			this.Info("Receive associate request.");
			base.OnReceiveAssociateRequest(e);
			// Clearing Id first means that until this request is accepted, C-STORE requests are
			// ignored and release raises nothing; the counter and flags restart for the new
			// association.
			this.Id = "";
			this.ReceiveStorageCount = 0;
			this.ReceiveStorageResult = CALVATIA.DSP.Net.ReceiveStorageResult.None;

			ReceiveAssociateEventArgs e2 = new ReceiveAssociateEventArgs(CalledAETitle.ToString(), CallingAETitle.ToString());
			this.OnReceiveAssociate(e2);
			// On reject the method returns before Id is assigned, so the association keeps an
			// empty Id.
			if (e2.Status == A_ASSOCIATE_STATUS.Reject)
			{
				AssociateReject res = new AssociateReject();
				res.Result = e2.Result;
				res.Source = e2.Source;
				res.Reason = e2.Reason;
				this.Info("Send associate reject.");
				base.SendAssociateResponse(res);
				return;
			}

			AssociateAcknowledge res2 = new AssociateAcknowledge();
			res2.ImplementationClassUID = this.Config.ImplementationClassUID;
			res2.ImplementationVersionName = this.Config.ImplementationVersionName;
			// Each proposed context gets exactly one answer with the same ID, so the acknowledge
			// lists contexts in the order they were proposed.
			foreach (AssociateRQPresentationContext item in e.Entity.AssociateRQPresentationContexts)
			{
				this.Info("Presentation: (" + item.PresentationContextID + ") " + item.AbstractSyntaxUID);
				// The first transfer syntax in the proposer's order that starts with the
				// 14-character prefix is chosen, and later matches are only logged. For example,
				// if a private UID is offered first and a prefixed one second, the second is
				// chosen. If none match, implicit VR little endian is used.
				UID choice = null;
				foreach (UID uid in item.TransferSyntaxUIDs)
				{
					if (choice == null && uid != null && !string.IsNullOrEmpty(uid.ToString()) && uid.ToString().Substring(0, 14) == "1.2.840.10008.")
						choice = uid;
					this.Info("TransferSyntax: (" + item.PresentationContextID + ") " + uid);
				}
				AssociateACPresentationContext res3 = new AssociateACPresentationContext();
				res3.PresentationContextID = item.PresentationContextID;
				// The abstract syntax is accepted only if it is at least 16 characters long and
				// starts with the same prefix. A rejected context still carries implicit VR little
				// endian as its transfer syntax.
				if (item.AbstractSyntaxUID.ToString().Length < 16 || item.AbstractSyntaxUID.ToString().Substring(0, 14) != "1.2.840.10008.")
				{
					res3.Result = PresentationContextResult.ProviderRejectionAbstractSyntaxNotSupported;
					res3.TransferSyntaxUID = new UID(TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
					this.Info("Presentation: Reject");
				}
				else
				{
					res3.Result = PresentationContextResult.Acceptance;
					if (choice != null)
						res3.TransferSyntaxUID = choice;
					else
						res3.TransferSyntaxUID = new UID(TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
					this.Info("Presentation: Acceptance");
				}
				res2.AssociateACPresentationContexts.Add(res3);

				// A role selection item is answered only for abstract syntaxes the requester sent
				// one for. Both role flags are set to whether that context was accepted.
				if ((from r in e.Entity.SCPSCURoleSelectionSubItems where r.SOPClassUID == item.AbstractSyntaxUID.ToString() select r).Any())
					res2.SCPSCURoleSelectionSubItems.Add(AssociateItemCreator.CreateSCPSCURoleSelectionSubItem((string)item.AbstractSyntaxUID, (res3.Result == PresentationContextResult.Acceptance), (res3.Result == PresentationContextResult.Acceptance)));
			}
			// A maximum length of zero from the requester is not echoed, so the acknowledge keeps
			// whatever default MaximumLength it was built with.
			if (e.Entity.MaximumLength != 0)
				res2.MaximumLength = e.Entity.MaximumLength;
			// The 32-hex-digit GUID from format "N" names the per-association folder under
			// TempFolder/Provider.Name. Assigning it is what enables storage.
			this.Id = Guid.NewGuid().ToString("N");
			this.Info("Send associate response.");
			base.SendAssociateResponse(res2);
		}

		/// <summary>
		/// The release response goes out before ReceiveStorage is raised, so handlers run after the
		/// peer has been answered.
		/// </summary>
		protected override void OnReceiveReleaseRequest(EventArgs e)
		{
			this.Info("Receive release request.");
			base.OnReceiveReleaseRequest(e);
			this.Info("Send release response.");
			base.SendReleaseResponse();

			if (!string.IsNullOrEmpty(this.Id))
			{
				// The Raised flag is set before the handlers run, so they see it in Result. This
				// path does not check Raised first, while RaiseReceiveStorage does.
				if (this.ReceiveStorageResult.HasFlag(ReceiveStorageResult.Received))
				{
					string dir = Path.Combine(this.Config.TempFolder, this.Config.Provider.Name, this.Id);
					ReceiveStorageEventArgs e2 = new ReceiveStorageEventArgs(dir);
					this.ReceiveStorageResult |= CALVATIA.DSP.Net.ReceiveStorageResult.Raised;
					e2.Result = this.ReceiveStorageResult;
					this.OnReceiveStorage(e2);
				}
			}
		}

		/// <summary>
		/// Raises ReceiveStorage outside the release path. Because it skips when Raised is already
		/// set, calling it after a release that raised the event does nothing. It does not check
		/// Id.
		/// </summary>
		public void RaiseReceiveStorage()
		{
			if (this.ReceiveStorageResult.HasFlag(ReceiveStorageResult.Received) && !this.ReceiveStorageResult.HasFlag(ReceiveStorageResult.Raised))
			{
				string dir = Path.Combine(this.Config.TempFolder, this.Config.Provider.Name, this.Id);
				ReceiveStorageEventArgs e2 = new ReceiveStorageEventArgs(dir);
				this.ReceiveStorageResult |= CALVATIA.DSP.Net.ReceiveStorageResult.Raised;
				e2.Result = this.ReceiveStorageResult;
				this.OnReceiveStorage(e2);
			}
		}

		protected override void OnReceiveAbort(ReceivePDUEntityEventArgs<Abort> e)
		{
			this.Info("Receive abort.");
			base.OnReceiveAbort(e);
		}

		protected override void OnReceiveCEchoRequest(ReceiveDataTransferEventArgs e)
		{
			this.Info("Receive echo request.");
			base.OnReceiveCEchoRequest(e);

			string sopClassUID = "";
			ushort messageID = 0;
			// Only the SOP class UID and message ID are kept. Data set type and priority are read
			// and discarded.
			foreach (Element wk in e.MessageCommandSet)
			{
				if (wk.Tag == Tag.AFFECTED_SOP_CLASS_UID)
					sopClassUID = DataReader.Read(wk).ToString();
				if (wk.Tag == Tag.MESSAGE_ID)
					messageID = (ushort)DataReader.Read(wk).ToDoubleArray()[0];
				if (wk.Tag == Tag.DATA_SET_TYPE)
					_ = DataReader.Read(wk).ToDoubleArray()[0];
				if (wk.Tag == Tag.PRIORITY)
					_ = (ushort)DataReader.Read(wk).ToDoubleArray()[0];
			}

			ElementSet res = new ElementSet();
			ElementCreator ec = new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(new UID(sopClassUID)));
			ec = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			// 0x0101 in CommandDataSetType means no dataset follows, and status 0 is success.
			res.Add(ec.Create(false, new ushort[] { (ushort)CommandField.C_ECHO_RSP }));
			ec = new ElementCreator(Tag.MESSAGE_ID_BEING_RESPONDED_TO, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { messageID }));
			ec = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { 0x0101 }));
			ec = new ElementCreator(Tag.STATUS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { 0 }));
			// The group length element is created last because GetGroupLength(0) measures the
			// elements already in the set. Adding it earlier would leave later elements uncounted.
			ec = new ElementCreator(0x0000, 0x0000, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(new uint[] { res.GetGroupLength(0) }));

			this.Info("Send echo response.");
			base.SendMessage(e.PresentationContextID, MessageType.CommandSet, res);
		}

		public SCPConfig Config { get; }
		/// <summary>
		/// Empty until an associate request is accepted. It is the folder name for stored files and
		/// the gate for C-STORE handling.
		/// </summary>
		private string Id { get; set; }

		/// <summary>
		/// The handler's Status on these args becomes the C-STORE response status. If no handler
		/// sets it, the value the args were constructed with is used.
		/// </summary>
		public event EventHandler<FileSavedEventArgs> FileSaved;
		protected virtual void OnFileSaved(FileSavedEventArgs e)
		{
			this.FileSaved?.Invoke(this, e);
		}

		/// <summary>
		/// Flags accumulate during one association: Received on the first handled store, Failed on
		/// any non-success store, and Raised once ReceiveStorage has fired.
		/// </summary>
		private ReceiveStorageResult ReceiveStorageResult { get; set; }

		public event EventHandler<ReceiveStorageEventArgs> ReceiveStorage;
		protected virtual void OnReceiveStorage(ReceiveStorageEventArgs e)
		{
			this.ReceiveStorage?.Invoke(this, e);
		}

		/// <summary>
		/// Instances whose SOP class UID is listed here are written to a shared NotSupported
		/// folder, named by instance UID, instead of the numbered per-association files. FileSaved
		/// is not raised for them.
		/// </summary>
		private static string[] NotSupportedUids = new string[]
			{
			};

		/// <summary>
		/// Counts C-STORE requests handled since the last associate request and supplies the stored
		/// file names. It is incremented even when a request later gets CannotUnderstand, so
		/// numbering can have gaps.
		/// </summary>
		private int ReceiveStorageCount
		{
			get;
			set;
		}

		/// <summary>
		/// Writes the received data set plus file meta information to a file, lets FileSaved
		/// handlers set the status, and always answers with one C-STORE response, except when no
		/// association has been accepted.
		/// </summary>
		protected override void OnReceiveCStoreRequest(ReceiveDataTransferEventArgs e)
		{
			this.Info("Receive storage request.");
			base.OnReceiveCStoreRequest(e);

			// With no accepted association the request is dropped: no counters change and no
			// response is sent.
			if (string.IsNullOrEmpty(this.Id))
				return;

			this.ReceiveStorageResult |= CALVATIA.DSP.Net.ReceiveStorageResult.Received;
			this.ReceiveStorageCount++;

			C_STORE_STATUS result = C_STORE_STATUS.Success;
			UID sopClassUID = null;
			UID sopInstanceUID = null;
			ushort messageID = 0;
			foreach (Element wk in e.MessageCommandSet)
			{
				if (wk.Tag == Tag.AFFECTED_SOP_CLASS_UID)
					sopClassUID = new UID(DataReader.Read(wk).ToString());
				if (wk.Tag == Tag.AFFECTED_SOP_INSTANCE_UID)
					sopInstanceUID = new UID(DataReader.Read(wk).ToString());
				if (wk.Tag == Tag.MESSAGE_ID)
					messageID = (ushort)DataReader.Read(wk).ToDoubleArray()[0];
				if (wk.Tag == Tag.DATA_SET_TYPE)
					_ = DataReader.Read(wk).ToDoubleArray()[0];
				if (wk.Tag == Tag.PRIORITY)
					_ = (ushort)DataReader.Read(wk).ToDoubleArray()[0];
			}
			// The transfer syntax recorded in the file meta is the one negotiated for the
			// request's presentation context, not one read from the data set.
			UID transferSyntaxUID = this.SelectedTransferSyntaxUID(e.PresentationContextID);
			// A missing or empty class, instance or negotiated syntax UID makes the status
			// CannotUnderstand. In that case nothing is written to disk.
			if (sopClassUID == null || sopInstanceUID == null || transferSyntaxUID == null)
				result = C_STORE_STATUS.CannotUnderstand;
			else if (string.IsNullOrEmpty(sopClassUID.ToString()) || string.IsNullOrEmpty(sopInstanceUID.ToString()) || string.IsNullOrEmpty(transferSyntaxUID.ToString()))
				result = C_STORE_STATUS.CannotUnderstand;

			ElementCreator ec;
			if (result == C_STORE_STATUS.Success)
			{
				// Missing calling implementation details and calling AE title are replaced with
				// empty values, so the meta elements are always written.
				UID ciUid = this.GetCallingImplementationClassUID();
				if (ciUid == null)
					ciUid = new UID();
				string ciName = this.GetCallingImplementationVersionName();
				if (ciName == null)
					ciName = "";
				ApplicationEntity aeTitle = this.CallingAETitle;
				if (aeTitle == null)
					aeTitle = new ApplicationEntity();

				// The group 0002 elements are added into the received data set itself, so
				// e.MessageDataSet now holds the meta information as well. They are encoded as
				// explicit VR little endian, separate from the data set's own syntax.
				ElementSet ds2 = e.MessageDataSet;
				ec = new ElementCreator(Tag.TRANSFER_SYNTAX_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
				ds2.Add(ec.Create(transferSyntaxUID));
				ec = new ElementCreator(Tag.MEDIA_STORAGE_SOP_CLASS_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
				ds2.Add(ec.Create(sopClassUID));
				ec = new ElementCreator(Tag.MEDIA_STORAGE_SOP_INSTANCE_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
				ds2.Add(ec.Create(sopInstanceUID));
				ec = new ElementCreator(Tag.IMPLEMENTATION_CLASS_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
				ds2.Add(ec.Create(ciUid));
				ec = new ElementCreator(Tag.IMPLEMENTATION_VERSION_NAME, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
				ds2.Add(ec.Create("", StringVR.SH, ciName));
				ec = new ElementCreator(Tag.FILE_META_INFORMATION_VERSION, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
				ds2.Add(ec.Create(false, new FileMetaInformationVersion().ToBinary()));
				ec = new ElementCreator(Tag.SOURCE_APPLICATION_ENTITY_TITLE, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
				ds2.Add(ec.Create(aeTitle));
				// The file meta group length is added after every other 0002 element so that it
				// covers all of them.
				ec = new ElementCreator(0x0002, 0x0000, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
				ds2.Add(ec.Create(ds2.GetGroupLength(0x0002)));

				// The per-association folder is created even when the instance is routed to
				// NotSupported.
				string path = Path.Combine(this.Config.TempFolder, this.Config.Provider.Name, this.Id);
				path.CreateDirectoryIfNotExists();
				if (NotSupportedUids.Contains(sopClassUID.ToString()))
				{
					path = Path.Combine(this.Config.TempFolder, this.Config.Provider.Name, "NotSupported");
					path.CreateDirectoryIfNotExists();
					path = Path.Combine(path, sopInstanceUID + ".dcm");
					using (FileStream fs = new FileStream(path, FileMode.Create))
					using (ElementWriter ew = new ElementWriter(fs, true))
					{
						ew.WriteMagicNumber();
						ew.Write(ds2);
						ew.Flush();
					}
					if (!File.Exists(path))
						result = C_STORE_STATUS.OutOfResources;
				}
				else
				{
					// Files are numbered by the store counter. For example, the third C-STORE in
					// an association becomes TempFolder/Provider.Name/Id/3.dcm, and a new
					// association starts again at 1.dcm.
					path = Path.Combine(path, this.ReceiveStorageCount + ".dcm");
					using (FileStream fs = new FileStream(path, FileMode.Create))
					using (ElementWriter ew = new ElementWriter(fs, true))
					{
						ew.WriteMagicNumber();
						ew.Write(ds2);
						ew.Flush();
					}
					if (!File.Exists(path))
						result = C_STORE_STATUS.OutOfResources;
					else
					{
						// The saved file is handed to the FileSaved handlers, whose status
						// becomes the C-STORE-RSP status.
						FileSavedEventArgs e3 = new FileSavedEventArgs(path);
						this.OnFileSaved(e3);
						result = e3.Status;
					}
				}
			}

			// OutOfResources, CannotUnderstand and any non-success handler status all set Failed,
			// which ReceiveStorage handlers see in Result.
			if (result != C_STORE_STATUS.Success)
				this.ReceiveStorageResult |= CALVATIA.DSP.Net.ReceiveStorageResult.Failed;

			ElementSet res = new ElementSet();
			// The request's own class and instance UID elements are copied into the response.
			// Enumerable.First throws InvalidOperationException if either is absent from the
			// request command set.
			res.Add(e.MessageCommandSet.First(el => el.Tag == Tag.AFFECTED_SOP_CLASS_UID));
			ec = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { (ushort)CommandField.C_STORE_RSP }));
			ec = new ElementCreator(Tag.MESSAGE_ID_BEING_RESPONDED_TO, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { messageID }));
			ec = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { 0x0101 }));
			ec = new ElementCreator(Tag.STATUS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { (ushort)result }));
			res.Add(e.MessageCommandSet.First(el => el.Tag == Tag.AFFECTED_SOP_INSTANCE_UID));
			ec = new ElementCreator(0x0000, 0x0000, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(new uint[] { res.GetGroupLength(0) }));

			this.Info("Send storage response.");
			base.SendMessage(e.PresentationContextID, MessageType.CommandSet, res);
		}

		public event EventHandler<ReceiveQueryEventArgs> ReceiveQuery;
		protected virtual void OnReceiveQuery(ReceiveQueryEventArgs e)
		{
			this.ReceiveQuery?.Invoke(this, e);
		}

		/// <summary>
		/// Handlers supply the status and the result identifiers. Each result goes out as a pending
		/// response with a data set, and one final response without a data set always follows.
		/// </summary>
		protected override void OnReceiveCFindRequest(ReceiveDataTransferEventArgs e)
		{
			this.Info("Receive find request.");
			base.OnReceiveCFindRequest(e);

			string transferSyntaxUID = this.SelectedTransferSyntaxUID(e.PresentationContextID).ToString();
			string sopClassUID = "";
			ushort messageID = 0;
			foreach (Element wk in e.MessageCommandSet)
			{
				if (wk.Tag == Tag.AFFECTED_SOP_CLASS_UID)
					sopClassUID = DataReader.Read(wk).ToString();
				if (wk.Tag == Tag.MESSAGE_ID)
					messageID = (ushort)DataReader.Read(wk).ToDoubleArray()[0];
				if (wk.Tag == Tag.DATA_SET_TYPE)
					_ = DataReader.Read(wk).ToDoubleArray()[0];
				if (wk.Tag == Tag.PRIORITY)
					_ = (ushort)DataReader.Read(wk).ToDoubleArray()[0];
			}

			// For this one SOP class UID the level is fixed at WORKLIST. For any other class, the
			// identifier must carry Query/Retrieve Level, which is read through the data set
			// indexer.
			CodeString level = new CodeString("WORKLIST");
			if (sopClassUID != "1.2.840.10008.5.1.4.31")
				level = new CodeString(DataReader.Read(e.MessageDataSet[Tag.QUERY_RETRIEVE_LEVEL]).ToString());

			ReceiveQueryEventArgs e2 = new ReceiveQueryEventArgs(level, e.MessageDataSet, transferSyntaxUID);
			this.OnReceiveQuery(e2);

			// Results are sent only on Success. For example, three results produce three pending
			// responses with status 0xFF00 and then a final response carrying the handler's
			// status.
			if (e2.Status == C_FIND_STATUS.Success)
			{
				foreach (ElementSet item in e2.Results)
				{
					ElementSet res2 = this.CreateFindCommandSet(sopClassUID, messageID, CommandDataSetType.Exists, 0xff00);
					this.Info("Send find data response.");
					base.SendMessage(e.PresentationContextID, res2, item);
				}
			}

			ElementSet res = this.CreateFindCommandSet(sopClassUID, messageID, CommandDataSetType.Null, (ushort)e2.Status);
			this.Info("Send find response.");
			base.SendMessage(e.PresentationContextID, MessageType.CommandSet, res);
		}

		/// <summary>
		/// Builds a C-FIND response command set, ending with the group length computed over the
		/// elements added before it.
		/// </summary>
		private ElementSet CreateFindCommandSet(string sopClassUID, ushort messageID, CommandDataSetType commandDataSetType, ushort status)
		{
			ElementSet res = new ElementSet();
			ElementCreator ec = new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(new UID(sopClassUID)));
			ec = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { (ushort)CommandField.C_FIND_RSP }));
			ec = new ElementCreator(Tag.MESSAGE_ID_BEING_RESPONDED_TO, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { messageID }));
			ec = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { (ushort)commandDataSetType }));
			ec = new ElementCreator(Tag.STATUS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { status }));
			ec = new ElementCreator(0x0000, 0x0000, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(new uint[] { res.GetGroupLength(0) }));
			return res;
		}

		public event EventHandler<ReceiveRetrieveEventArgs> ReceiveRetrieve;
		protected virtual void OnReceiveRetrieve(ReceiveRetrieveEventArgs e)
		{
			this.ReceiveRetrieve?.Invoke(this, e);
		}

		/// <summary>
		/// Retries recursively, sleeping 500 ms after each failure. With retry 5 there are five
		/// connect attempts; after the fifth failure the call with retry 0 throws.
		/// </summary>
		private void Connect(Socket socket, IPEndPoint ipend, int retry)
		{
			if (retry < 1)
				throw new Exception("Failed TCP connect.");

			try
			{
				socket.Connect(ipend);
			}
			catch (Exception)
			{
				System.Threading.Thread.Sleep(500);
				this.Connect(socket, ipend, retry - 1);
			}
		}

		/// <summary>
		/// Handlers resolve the request into files and a destination. This method then connects to
		/// that destination as an SCU, stores each file, and reports progress with one C-MOVE
		/// response per item.
		/// </summary>
		protected override void OnReceiveCMoveRequest(ReceiveDataTransferEventArgs e)
		{
			this.Info("Receive move request.");
			base.OnReceiveCMoveRequest(e);

			string transferSyntaxUID = this.SelectedTransferSyntaxUID(e.PresentationContextID).ToString();
			string sopClassUID = "";
			ushort messageID = 0;
			string moveDestination = "";
			foreach (Element wk in e.MessageCommandSet)
			{
				if (wk.Tag == Tag.AFFECTED_SOP_CLASS_UID)
					sopClassUID = DataReader.Read(wk).ToString();
				if (wk.Tag == Tag.MESSAGE_ID)
					messageID = (ushort)DataReader.Read(wk).ToDoubleArray()[0];
				if (wk.Tag == Tag.DATA_SET_TYPE)
					_ = DataReader.Read(wk).ToDoubleArray()[0];
				if (wk.Tag == Tag.PRIORITY)
					_ = (ushort)DataReader.Read(wk).ToDoubleArray()[0];
				if (wk.Tag == Tag.MOVE_DESTINATION)
					moveDestination = DataReader.Read(wk).ToString();
			}

			// The move destination AE title from the command set is passed to handlers. The
			// address, port and called AE used below come from the handler's MoveIPAddress,
			// MovePort and MoveAETitle.
			ReceiveRetrieveEventArgs e2 = new ReceiveRetrieveEventArgs(new CodeString(DataReader.Read(e.MessageDataSet[Tag.QUERY_RETRIEVE_LEVEL]).ToString()), e.MessageDataSet, transferSyntaxUID, new ApplicationEntity(moveDestination));
			this.OnReceiveRetrieve(e2);
			// A failed handler or no matching file ends the move at once with a final response:
			// the handler's failure status, or success with no sub-operations.
			if (e2.Status != C_FIND_STATUS.Success || e2.Items == null || !e2.Items.Any())
			{
				ElementSet res0 = this.CreateMoveCommandSet(sopClassUID, messageID, CommandDataSetType.Null, (ushort)e2.Status, 0, 0, 0, 0);
				this.Info("Send move response.");
				base.SendMessage(e.PresentationContextID, MessageType.CommandSet, res0);
				return;
			}

			// Send and receive buffers are fixed at 16384 bytes, and Nagle is disabled before
			// connecting.
			IPEndPoint ipend = new IPEndPoint(e2.MoveIPAddress, (int)e2.MovePort);
			using (Socket socket = new Socket(ipend.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
			{
				socket.SendBufferSize = 16384;
				socket.ReceiveBufferSize = 16384;
				socket.NoDelay = true;
				this.Connect(socket, ipend, 5);
				using (SCU s = new SCU(socket))
				{
					this.Info("SCU connected.");

					int completed = 0;
					int failed = 0;
					int warning = 0;
					int count = e2.Items.Count();

					ushort prefix = 0xff00;

					ushort scuMessageId = 0;

					// Groups the items' transfer syntaxes by SOP class so that each class gets one
					// presentation context listing every syntax its files use, without duplicates.
					Dictionary<UID, List<UID>> associateCases = new Dictionary<UID, List<UID>>();
					foreach (RetrieveItem item in e2.Items)
					{
						if (associateCases.ContainsKey(item.SOPClassUID))
						{
							if (!associateCases[item.SOPClassUID].Contains(item.TransferSyntaxUID))
								associateCases[item.SOPClassUID].Add(item.TransferSyntaxUID);
						}
						else
						{
							List<UID> transferSyntaxUIDs = new List<UID>();
							transferSyntaxUIDs.Add(item.TransferSyntaxUID);
							associateCases.Add(item.SOPClassUID, transferSyntaxUIDs);
						}
					}
					// Context IDs are the odd numbers 1, 3, 5 and so on. For example, two files of
					// one class in syntaxes A and B, plus one file of another class in implicit
					// VR, give context 1 with A, B and implicit VR, and context 3 with implicit VR
					// only.
					AssociateRequest ar = new AssociateRequest();
					byte presentationContextID = 0x01;
					UID implicitVr = new UID(TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
					foreach (KeyValuePair<UID, List<UID>> item in associateCases)
					{
						AssociateRQPresentationContext ctx = new AssociateRQPresentationContext();
						ctx.PresentationContextID = presentationContextID;
						presentationContextID += 2;
						ctx.AbstractSyntaxUID = item.Key;
						foreach (UID item2 in item.Value)
							ctx.TransferSyntaxUIDs.Add(item2);
						// Implicit VR little endian is added to each context if missing, so the
						// receiver always has a syntax it can accept and files can be converted to
						// it.
						if (ctx.TransferSyntaxUIDs.FirstOrDefault(ts => ts == implicitVr) == null)
							ctx.TransferSyntaxUIDs.Add(implicitVr);
						ar.AssociateRQPresentationContexts.Add(ctx);
					}
					ar.CalledAETitle = e2.MoveAETitle;
					ar.CallingAETitle = new ApplicationEntity(this.Config.Provider.AETitle);
					ar.ImplementationClassUID = this.Config.ImplementationClassUID;
					ar.ImplementationVersionName = this.Config.ImplementationVersionName;
					// A rejected association throws out of this handler, so no further C-MOVE
					// responses are sent from here.
					AssociateResponse result = s.SendAssociateRequest(ar);
					this.Info("SCU receive associate response: " + result.ResponseType.ToString());
					if (result.ResponseType == AssociateResponseType.Reject)
						throw new Exception("Reject");

					// Converted files go to a randomly named folder under TempFolder, which is
					// deleted after all items are sent.
					string dir = Path.GetRandomFileName();
					string tempFolder = Path.Combine(this.Config.TempFolder, dir);
					tempFolder.CreateDirectoryIfNotExists();

					foreach (RetrieveItem item in e2.Items)
					{
						// The accepted syntax for an item comes from the context negotiated for
						// its SOP class. A difference from the file's own syntax triggers a
						// conversion before sending.
						UID acceptedTransferSyntaxUID = s.SelectedTransferSyntaxUID(s.GetPresentationContextID(item.SOPClassUID));
						this.Info("SCU Choice:" + item.TransferSyntaxUID + " -> " + acceptedTransferSyntaxUID);
						if (item.TransferSyntaxUID != acceptedTransferSyntaxUID)
						{
							string tsFile = Path.GetRandomFileName();
							string tempFile = Path.Combine(tempFolder, tsFile);
							// The asynchronous conversion is run on the thread pool and waited for
							// synchronously, so this handler blocks until the converted file
							// exists or the conversion ends.
							System.Threading.Tasks.Task.Run(async () =>
							{
								await DICOMFile.ChangeTransferSyntax(item.File, tempFile, acceptedTransferSyntaxUID.ToString());
							}).Wait();
							// A conversion that leaves no output file counts as a failed
							// sub-operation and still produces a response. If it was the last
							// item, the outgoing association is released and the response has
							// status 0x0000.
							if (!new FileInfo(tempFile).Exists)
							{
								failed++;
								count--;
								if (count == 0)
								{
									prefix = 0x0000;
									s.SendReleaseRequest();
								}
								ElementSet res3 = this.CreateMoveCommandSet(sopClassUID, messageID, CommandDataSetType.Null, prefix, (ushort)count, (ushort)completed, (ushort)failed, (ushort)warning);
								this.Info("Faild ChangeTransferSyntax -> Send move response.");
								base.SendMessage(e.PresentationContextID, MessageType.CommandSet, res3);
								continue;
							}
							else
							{
								// The item is changed in place to point at the converted file,
								// which is then the one read and sent.
								item.File = tempFile;
							}
						}
						ElementSet ds = new ElementSet();
						using (FileStream fs = new FileStream(item.File, FileMode.Open, FileAccess.Read, FileShare.Read))
						using (ElementReader reader = new ElementReader(fs))
						{
							// Elements are read until the stream position reaches the file length,
							// so the whole file, including anything before the data set, goes into
							// ds.
							long length = fs.Length;
							while (length > fs.Position)
								ds.Add(reader.Read());

							// Outgoing message IDs run from 1 to 255 and then wrap back to 1.
							scuMessageId++;
							if (scuMessageId > 255)
								scuMessageId = 1;
							string storeStatus = DataReader.Read(s.SendStorageRequest(scuMessageId, ds)[Tag.STATUS]).ToString();
							this.Info("SCU receive storage response: " + storeStatus);
							// Only a status that reads as "0" counts as completed; any other
							// status counts as failed. The warning count is never incremented here
							// and is reported as 0. For example, with three items that all
							// succeed, the responses carry remaining and completed counts of 2 and
							// 1, then 1 and 2, then 0 and 3, and only the last has status 0x0000.
							if (storeStatus == "0")
								completed++;
							else
								failed++;
							count--;
							// When the last item finishes, the status switches from pending
							// (0xFF00) to success. The outgoing association is released before the
							// final response goes out; a last item that failed conversion does the
							// same on its own path.
							if (count == 0)
							{
								prefix = 0x0000;
								s.SendReleaseRequest();
							}
						}
						ElementSet res2 = this.CreateMoveCommandSet(sopClassUID, messageID, CommandDataSetType.Null, prefix, (ushort)count, (ushort)completed, (ushort)failed, (ushort)warning);
						this.Info("Send move response.");
						base.SendMessage(e.PresentationContextID, MessageType.CommandSet, res2);
					}

					// Failure to delete the temporary folder is written to the console and does
					// not affect the responses already sent.
					try
					{
						System.IO.Directory.Delete(tempFolder, true);
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Counts are passed as ushort, so they follow the C-MOVE sub-operation fields. As with the
		/// other builders, the group length element is appended last.
		/// </summary>
		private ElementSet CreateMoveCommandSet(string sopClassUID, ushort messageID, CommandDataSetType commandDataSetType, ushort status, ushort remaining, ushort completed, ushort failed, ushort warning)
		{
			ElementSet res = new ElementSet();
			ElementCreator ec = new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(new UID(sopClassUID)));
			ec = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			// The status argument carries either pending (0xFF00) or success (0x0000).
			res.Add(ec.Create(false, new ushort[] { (ushort)CommandField.C_MOVE_RSP }));
			ec = new ElementCreator(Tag.MESSAGE_ID_BEING_RESPONDED_TO, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { messageID }));
			ec = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { (ushort)commandDataSetType }));
			ec = new ElementCreator(Tag.STATUS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { status }));
			ec = new ElementCreator(Tag.NUMBER_OF_REMAINING_SUBOPERATIONS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { remaining }));
			ec = new ElementCreator(Tag.NUMBER_OF_COMPLETED_SUBOPERATIONS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { completed }));
			ec = new ElementCreator(Tag.NUMBER_OF_FAILED_SUBOPERATIONS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { failed }));
			ec = new ElementCreator(Tag.NUMBER_OF_WARNING_SUBOPERATIONS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(false, new ushort[] { warning }));
			ec = new ElementCreator(0x0000, 0x0000, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
			res.Add(ec.Create(new uint[] { res.GetGroupLength(0) }));
			return res;
		}
	}
}
