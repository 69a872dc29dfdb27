using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Net.Util;
using CALVATIA.DICOM3.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// Runs one DICOM association over a socket. It sends and receives association, release and
    /// abort PDUs, rebuilds P-DATA-TF fragments into a command set and an optional data set, and
    /// raises one event per DIMSE command field.
    /// </summary>
    public abstract class MessageService : IDisposable
    {
        /// <summary>
        /// The address string is cached after the first read, while the port is read from the
        /// socket each time. Both casts require an IP-based socket.
        /// </summary>
        public string RemoteIPAddress => _remoteIPAddress ?? (_remoteIPAddress = ((IPEndPoint)Socket.RemoteEndPoint).Address.ToString());
        public int RemotePort => ((IPEndPoint)Socket.RemoteEndPoint).Port;
        /// <summary>
        /// With this constructor Socket, NetworkStream and Service stay null, and the null checks
        /// in Dispose allow for that.
        /// </summary>
        protected MessageService()
        {
        }
        protected MessageService(Socket socket) : this(socket, false)
        {
        }

        /// <summary>
        /// When leaveOpen is true, Dispose still disposes the NetworkStream and Service but neither
        /// shuts down nor closes the socket. The NetworkStream is created without socket ownership,
        /// so disposing it alone leaves the socket open.
        /// </summary>
        protected MessageService(Socket socket, bool leaveOpen)
        {
            Socket = socket;
            LeaveOpen = leaveOpen;

            NetworkStream = new NetworkStream(socket);
            Service = new UpperLayerService(NetworkStream, true);
            // Handlers are wired before any Read so no incoming PDU goes unhandled. Dispose
            // removes the same set.
            Service.ReceiveAAssociateRequest += Service_ReceiveAAssociateRequest;
            Service.ReceiveAAssociateAcknowledge += Service_ReceiveAAssociateAcknowledge;
            Service.ReceiveAAssociateReject += Service_ReceiveAAssociateReject;
            Service.ReceiveAReleaseRequest += Service_ReceiveAReleaseRequest;
            Service.ReceiveAReleaseResponse += Service_ReceiveAReleaseResponse;
            Service.ReceiveAAbort += Service_ReceiveAAbort;
            Service.ReceivePDataTransfer += Service_ReceivePDataTransfer;

            // Starts as true so the first command fragment received opens a new CommandStream
            // instead of appending to an old one.
            LastCommandReceived = true;
        }

        private Socket Socket { get; }
        private NetworkStream NetworkStream { get; }
        private UpperLayerService Service { get; }
        private bool LastCommandReceived { get; set; }
        /// <summary>
        /// Command fragments accumulate here across PDUs until the fragment flagged last arrives.
        /// </summary>
        private Stream CommandStream { get; set; }
        private ElementSet CommandSet { get; set; }
        /// <summary>
        /// Null while no data set is expected. It is created only after a complete command
        /// announces a data set.
        /// </summary>
        private Stream DataStream { get; set; }
        private AssociateRequest AssociateRequest { get; set; }
        private AssociateResponse AssociateResponse { get; set; }
        // True on the side that sent the A-ASSOCIATE-RQ; PDUs are cut to the peer's maximum length.
        private bool IsRequestor { get; set; }

        public ApplicationEntity CalledAETitle => AssociateRequest?.CalledAETitle;
        public ApplicationEntity CallingAETitle => AssociateRequest?.CallingAETitle;

        public UID GetCallingImplementationClassUID()
        {
            // Only available after an association request has been sent or received.
            if (AssociateRequest == null) throw new NullReferenceException(nameof(AssociateRequest));
            return AssociateRequest.ImplementationClassUID;
        }
        public string GetCallingImplementationVersionName()
        {
            if (AssociateRequest == null) throw new NullReferenceException(nameof(AssociateRequest));
            return AssociateRequest.ImplementationVersionName;
        }

        /// <summary>
        /// Looks up the ID proposed in the request for the abstract syntax, not whether it was
        /// accepted. First throws InvalidOperationException when no proposed context matches.
        /// </summary>
        public byte GetPresentationContextID(UID abstractSyntaxUID)
        {
            if (AssociateRequest == null) throw new NullReferenceException(nameof(AssociateRequest));
            var uid = abstractSyntaxUID;
            // Printer, film session, film box and grayscale image box are negotiated under the
            // Basic Grayscale Print Management meta SOP class, so their messages use that context.
            if (uid == PRINTER_CLASS || uid == BASIC_FILM_SESSION_CLASS || uid == BASIC_FILM_BOX_CLASS || uid == BASIC_GRAYSCALE_IMAGE_BOX_CLASS)
            {
                uid = BASIC_GRAYSCALE_PRINT_META_CLASS;
            }
            return AssociateRequest.AssociateRQPresentationContexts.First(s => s.AbstractSyntaxUID == uid).PresentationContextID;
        }
        private static readonly UID PRINTER_CLASS = new UID(SOPClassUID.PRINTER_CLASS);
        private static readonly UID BASIC_FILM_SESSION_CLASS = new UID(SOPClassUID.BASIC_FILM_SESSION_CLASS);
        private static readonly UID BASIC_FILM_BOX_CLASS = new UID(SOPClassUID.BASIC_FILM_BOX_CLASS);
        private static readonly UID BASIC_GRAYSCALE_IMAGE_BOX_CLASS = new UID(SOPClassUID.BASIC_GRAYSCALE_IMAGE_BOX_CLASS);
        private static readonly UID BASIC_GRAYSCALE_PRINT_META_CLASS = new UID(MetaSOPClassUID.BASIC_GRAYSCALE_PRINT_META_CLASS);

        public PresentationContextResult GetPresentationContextResult(byte presentaionContextID) => GetAssociateACPresentationContext(presentaionContextID).Result;
        public UID SelectedTransferSyntaxUID(byte presentaionContextID) => GetAssociateACPresentationContext(presentaionContextID).TransferSyntaxUID;
        private AssociateACPresentationContext GetAssociateACPresentationContext(byte presentaionContextID)
        {
            // Throws when no response is stored or when the stored response is a reject.
            if (!(AssociateResponse is AssociateAcknowledge acknowledge)) throw new NullReferenceException(nameof(acknowledge));
            var presentationContext = acknowledge.AssociateACPresentationContexts.FirstOrDefault(p => p.PresentationContextID == presentaionContextID);
            if (presentationContext == null) throw new NullReferenceException(nameof(presentationContext));
            return presentationContext;
        }

        public void SendMessage(byte presentationContextID, IEnumerable<Element> commandSet, IEnumerable<Element> dataSet)
        {
            // Outgoing PDUs must fit the peer's maximum. On the accepting side that is the value
            // in the received request; on the requesting side it is the value from the received
            // A-ASSOCIATE-AC.
            var max = AssociateRequest.MaximumLength;
            if (IsRequestor && AssociateResponse != null)
            {
                max = (AssociateResponse as AssociateAcknowledge).MaximumLength;
            }
            // Combine places the whole command set and the start of the data set in the first
            // item, and the rest of the data follows in further items.
            foreach (var item in PresentationDataValueItemCreator.Combine(presentationContextID, commandSet, dataSet, max))
            {
                Service.Write(PDUCreator.CreateP_DATA_TF_PDU(item));
            }
        }

        /// <summary>
        /// Sends either a command set or a data set, never both; the other argument to Create stays
        /// null.
        /// </summary>
        public void SendMessage(byte presentationContextID, MessageType type, IEnumerable<Element> elementSet)
        {
            var max = AssociateRequest.MaximumLength;
            if (IsRequestor && AssociateResponse != null)
            {
                max = (AssociateResponse as AssociateAcknowledge).MaximumLength;
            }
            IEnumerable<Element> c = null;
            IEnumerable<Element> d = null;
            if (type == MessageType.CommandSet)
            {
                c = elementSet;
            }
            else
            {
                d = elementSet;
            }
            foreach (var item in PresentationDataValueItemCreator.Create(presentationContextID, c, d, max))
            {
                Service.Write(PDUCreator.CreateP_DATA_TF_PDU(item));
            }
        }

        public void Read()
        {
            Service.Read();
        }

        public event EventHandler<ReceivePDUEntityEventArgs<AssociateRequest>> ReceiveAssociateRequest;
        protected virtual void OnReceiveAssociateRequest(ReceivePDUEntityEventArgs<AssociateRequest> e)
        {
            ReceiveAssociateRequest?.Invoke(this, e);
        }
        /// <summary>
        /// State is reset before writing so the handlers that run during Read fill
        /// AssociateResponse. Returns null if that read delivered neither an A-ASSOCIATE-AC nor an
        /// A-ASSOCIATE-RJ.
        /// </summary>
        public AssociateResponse SendAssociateRequest(AssociateRequest request)
        {
            AssociateRequest = request;
            AssociateResponse = null;
            IsRequestor = true;
            var pdu = PDUConverter.ToPDU(request);
            Service.Write(pdu);
            Service.Read();
            return AssociateResponse;
        }

        private void Service_ReceiveAAssociateRequest(object sender, ReceivePDUEventArgs<A_ASSOCIATE_RQ_PDU> e)
        {
            // A new request replaces the stored association state and clears any earlier response.
            AssociateRequest = e.PDU.ToEntity();
            AssociateResponse = null;
            var args = new ReceivePDUEntityEventArgs<AssociateRequest>(AssociateRequest);
            OnReceiveAssociateRequest(args);
        }

        public event EventHandler<ReceivePDUEntityEventArgs<AssociateResponse>> ReceiveAssociateResponse;
        protected virtual void OnReceiveAssociateResponse(ReceivePDUEntityEventArgs<AssociateResponse> e)
        {
            ReceiveAssociateResponse?.Invoke(this, e);
        }
        /// <summary>
        /// The response is stored even when it is null and nothing is written. The AC PDU takes its
        /// AE titles from the stored request.
        /// </summary>
        public void SendAssociateResponse(AssociateResponse response)
        {
            AssociateResponse = response;
            if (response != null)
            {
                if (response.ResponseType == AssociateResponseType.Acknowledge)
                {
                    Service.Write((response as AssociateAcknowledge).ToPDU(AssociateRequest));
                }
                if (response.ResponseType == AssociateResponseType.Reject)
                {
                    Service.Write((response as AssociateReject).ToPDU());
                }
            }
        }
        private void Service_ReceiveAAssociateAcknowledge(object sender, ReceivePDUEventArgs<A_ASSOCIATE_AC_PDU> e)
        {
            AssociateResponse = e.PDU.ToEntity();
            OnReceiveAssociateResponse(new ReceivePDUEntityEventArgs<AssociateResponse>(AssociateResponse));
        }

        private void Service_ReceiveAAssociateReject(object sender, ReceivePDUEventArgs<A_ASSOCIATE_RJ_PDU> e)
        {
            AssociateResponse = e.PDU.ToEntity();
            OnReceiveAssociateResponse(new ReceivePDUEntityEventArgs<AssociateResponse>(AssociateResponse));
        }

        public event EventHandler<EventArgs> ReceiveReleaseRequest;
        protected virtual void OnReceiveReleaseRequest(EventArgs e)
        {
            ReceiveReleaseRequest?.Invoke(this, e);
        }
        private void Service_ReceiveAReleaseRequest(object sender, ReceivePDUEventArgs<A_RELEASE_RQ_PDU> e)
        {
            OnReceiveReleaseRequest(new EventArgs());
        }
        public void SendReleaseRequest()
        {
            // Followed by a read so the peer's reply is handled before this method returns.
            Service.Write(new A_RELEASE_RQ_PDU());
            Service.Read();
        }

        public event EventHandler<EventArgs> ReceiveReleaseResponse;
        protected virtual void OnReceiveReleaseResponse(EventArgs e)
        {
            ReceiveReleaseResponse?.Invoke(this, e);
        }
        public void SendReleaseResponse()
        {
            Service.Write(new A_RELEASE_RP_PDU());
        }
        private void Service_ReceiveAReleaseResponse(object sender, ReceivePDUEventArgs<A_RELEASE_RP_PDU> e)
        {
            OnReceiveReleaseResponse(new EventArgs());
        }

        public event EventHandler<ReceivePDUEntityEventArgs<Abort>> ReceiveAbort;
        protected virtual void OnReceiveAbort(ReceivePDUEntityEventArgs<Abort> e)
        {
            ReceiveAbort?.Invoke(this, e);
        }
        private void Service_ReceiveAAbort(object sender, ReceivePDUEventArgs<A_ABORT_PDU> e)
        {
            OnReceiveAbort(new ReceivePDUEntityEventArgs<Abort>(e.PDU.ToEntity()));
        }
        public void SendAbort(Abort abort)
        {
            Service.Write(PDUConverter.ToPDU(abort));
        }

        /// <summary>
        /// Each PDV item is either a command fragment or a data fragment. A message is dispatched
        /// once its command is complete and either no data set follows or the last data fragment
        /// has arrived. Service.NextRead is left true while more fragments are still expected.
        /// </summary>
        private void Service_ReceivePDataTransfer(object sender, ReceivePDUEventArgs<P_DATA_TF_PDU> e)
        {
            foreach (var item in e.PDU.PresentationDataValueItems)
            {
                // Cleared for every item; the steps below set it again from this item alone.
                Service.NextRead = false;
                if (item.HasCommand)
                {
                    // A command fragment starts or continues a new message, so the previous
                    // message's data is dropped.
                    CommandSet = null;
                    if (DataStream != null)
                    {
                        DataStream.Dispose();
                        DataStream = null;
                    }
                    // Appending continues while the previous command fragment was not the last;
                    // otherwise a fresh buffer is started.
                    if (LastCommandReceived && CommandStream != null)
                    {
                        CommandStream.Dispose();
                        CommandStream = null;
                    }
                    if (CommandStream == null)
                    {
                        CommandStream = new MemoryStream();
                    }
                    CommandStream.Write(item.Data, item.MessageFragmentIndex, item.MessageFragmentLength);
                    LastCommandReceived = item.IsLast;
                    if (LastCommandReceived)
                    {
                        // Command sets are always encoded in Implicit VR Little Endian, whatever
                        // transfer syntax the context negotiated.
                        CommandSet = ReadElementSet(CommandStream, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        // Command Data Set Type 0x0101 means no data set follows. Any other value
                        // keeps this side reading for data fragments.
                        Service.NextRead = 0x0101 != (ushort)DataReader.Read(CommandSet[Tag.DATA_SET_TYPE]).ToDoubleArray().First();
                        if (Service.NextRead)
                        {
                            DataStream = new MemoryStream();
                        }
                    }
                }
                else
                {
                    DataStream.Write(item.Data, item.MessageFragmentIndex, item.MessageFragmentLength);
                }
                // When no data set is awaited, reading continues only if this fragment was not
                // flagged last. For example, a non-final command fragment sets it true, while the
                // final data fragment leaves it false.
                if (Service.NextRead == false)
                {
                    Service.NextRead = !(item.IsLast);
                }
                // Reached after the last command fragment of a message without data, or after the
                // last data fragment.
                if (Service.NextRead == false)
                {
                    ElementSet dataSet = null;
                    if (DataStream != null)
                    {
                        // The data set is decoded with the transfer syntax accepted for this
                        // item's presentation context.
                        dataSet = ReadElementSet(DataStream, SelectedTransferSyntaxUID(item.PresentationContextID).ToString());
                    }
                    ReadDataTF(item.PresentationContextID, CommandSet, dataSet);
                }
            }
        }
        /// <summary>
        /// Rewinds the buffer just written and reads elements until its end. An empty stream gives
        /// an empty set.
        /// </summary>
        private ElementSet ReadElementSet(Stream stream, string transferSyntaxUID)
        {
            stream.Position = 0;
            using (var reader = new CALVATIA.DICOM3.IO.ElementReader(stream, transferSyntaxUID, true))
            {
                var length = stream.Length;
                var elementSet = new ElementSet();
                while (length > stream.Position)
                {
                    elementSet.Add(reader.Read());
                }
                return elementSet;
            }
        }
        private void ReadDataTF(byte presentationContextID, ElementSet commandSet, ElementSet dataSet)
        {
            // A command field of zero, the enum default, throws ArgumentOutOfRangeException. Any
            // other value not handled below throws ArgumentException.
            if (commandSet == null) throw new ArgumentNullException(nameof(commandSet));
            var field = (CommandField)DataReader.Read(commandSet[Tag.COMMAND_FIELD]).ToDoubleArray().First();
            if (field == default(CommandField)) throw new ArgumentOutOfRangeException("commandField");
            var ea = new ReceiveDataTransferEventArgs(presentationContextID, commandSet, dataSet);
            switch (field)
            {
                case CommandField.C_STORE_RQ:
                    OnReceiveCStoreRequest(ea);
                    break;
                case CommandField.C_STORE_RSP:
                    OnReceiveCStoreResponse(ea);
                    break;
                case CommandField.C_GET_RQ:
                    OnReceiveCGetRequest(ea);
                    break;
                case CommandField.C_GET_RSP:
                    OnReceiveCGetResponse(ea);
                    break;
                case CommandField.C_FIND_RQ:
                    OnReceiveCFindRequest(ea);
                    break;
                case CommandField.C_FIND_RSP:
                    OnReceiveCFindResponse(ea);
                    break;
                case CommandField.C_MOVE_RQ:
                    OnReceiveCMoveRequest(ea);
                    break;
                case CommandField.C_MOVE_RSP:
                    OnReceiveCMoveResponse(ea);
                    break;
                case CommandField.C_ECHO_RQ:
                    OnReceiveCEchoRequest(ea);
                    break;
                case CommandField.C_ECHO_RSP:
                    OnReceiveCEchoResponse(ea);
                    break;
                case CommandField.N_EVENT_REPORT_RQ:
                    OnReceiveNEventReportRequest(ea);
                    break;
                case CommandField.N_EVENT_REPORT_RSP:
                    OnReceiveNEventReportResponse(ea);
                    break;
                case CommandField.N_GET_RQ:
                    OnReceiveNGetRequest(ea);
                    break;
                case CommandField.N_GET_RSP:
                    OnReceiveNGetResponse(ea);
                    break;
                case CommandField.N_SET_RQ:
                    OnReceiveNSetRequest(ea);
                    break;
                case CommandField.N_SET_RSP:
                    OnReceiveNSetResponse(ea);
                    break;
                case CommandField.N_ACTION_RQ:
                    OnReceiveNActionRequest(ea);
                    break;
                case CommandField.N_ACTION_RSP:
                    OnReceiveNActionResponse(ea);
                    break;
                case CommandField.N_CREATE_RQ:
                    OnReceiveNCreateRequest(ea);
                    break;
                case CommandField.N_CREATE_RSP:
                    OnReceiveNCreateResponse(ea);
                    break;
                case CommandField.N_DELETE_RQ:
                    OnReceiveNDeleteRequest(ea);
                    break;
                case CommandField.N_DELETE_RSP:
                    OnReceiveNDeleteResponse(ea);
                    break;
                case CommandField.C_CANCEL_RQ:
                    OnReceiveCCancelRequest(ea);
                    break;
                default:
                    throw new ArgumentException("commandField");
            }
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCStoreRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCStoreResponse;
        protected virtual void OnReceiveCStoreRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCStoreRequest?.Invoke(this, e);
        }
        protected virtual void OnReceiveCStoreResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveCStoreResponse?.Invoke(this, e);
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCGetRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCGetResponse;
        protected virtual void OnReceiveCGetRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCGetRequest?.Invoke(this, e);
        }
        protected virtual void OnReceiveCGetResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveCGetResponse?.Invoke(this, e);
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCFindRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCFindResponse;
        protected virtual void OnReceiveCFindRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCFindRequest?.Invoke(this, e);
        }
        protected virtual void OnReceiveCFindResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveCFindResponse?.Invoke(this, e);
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCMoveRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCMoveResponse;
        protected virtual void OnReceiveCMoveRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCMoveRequest?.Invoke(this, e);
        }
        protected virtual void OnReceiveCMoveResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveCMoveResponse?.Invoke(this, e);
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCCancelRequest;
        protected virtual void OnReceiveCCancelRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCCancelRequest?.Invoke(this, e);
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCEchoRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCEchoResponse;
        protected virtual void OnReceiveCEchoRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCEchoRequest?.Invoke(this, e);
        }
        protected virtual void OnReceiveCEchoResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveCEchoResponse?.Invoke(this, e);
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNEventReportRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNEventReportResponse;
        protected virtual void OnReceiveNEventReportRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNEventReportRequest?.Invoke(this, e);
        }
        protected virtual void OnReceiveNEventReportResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNEventReportResponse?.Invoke(this, e);
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNGetRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNGetResponse;
        protected virtual void OnReceiveNGetRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNGetRequest?.Invoke(this, e);
        }
        protected virtual void OnReceiveNGetResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNGetResponse?.Invoke(this, e);
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNSetRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNSetResponse;
        protected virtual void OnReceiveNSetRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNSetRequest?.Invoke(this, e);
        }
        protected virtual void OnReceiveNSetResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNSetResponse?.Invoke(this, e);
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNActionRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNActionResponse;
        protected virtual void OnReceiveNActionRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNActionRequest?.Invoke(this, e);
        }
        protected virtual void OnReceiveNActionResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNActionResponse?.Invoke(this, e);
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNCreateRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNCreateResponse;
        protected virtual void OnReceiveNCreateRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNCreateRequest?.Invoke(this, e);
        }
        protected virtual void OnReceiveNCreateResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNCreateResponse?.Invoke(this, e);
        }

        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNDeleteRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNDeleteResponse;
        protected virtual void OnReceiveNDeleteRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNDeleteRequest?.Invoke(this, e);
        }
        protected virtual void OnReceiveNDeleteResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNDeleteResponse?.Invoke(this, e);
        }

        /// <summary>
        /// 이 인스턴스가 소유한 모든 포트를 닫습니다. (source: TcpClient::Close)
        /// </summary>
        public virtual void Close()
        {
            // Same as Dispose; calling either more than once has no further effect.
            Dispose(true);
        }

        private bool LeaveOpen { get; }

        #region IDisposable Support
        private bool _disposedValue = false; // 중복 호출을 검색하려면

        private string _remoteIPAddress;

        /// <summary>
        /// 비관리형 리소스를 해제할 수 있습니다. (source: TcpClient::Dispose)
        /// </summary>
        /// <param name="disposing">관리형 리소스를 삭제해야 하는 경우 true이고 그렇지 않은 경우 false입니다.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first do nothing.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Handlers are detached first so this instance no longer reacts to events from
                    // the service.
                    if (Service != null)
                    {
                        Service.ReceiveAAssociateRequest -= Service_ReceiveAAssociateRequest;
                        Service.ReceiveAAssociateAcknowledge -= Service_ReceiveAAssociateAcknowledge;
                        Service.ReceiveAAssociateReject -= Service_ReceiveAAssociateReject;
                        Service.ReceiveAReleaseRequest -= Service_ReceiveAReleaseRequest;
                        Service.ReceiveAReleaseResponse -= Service_ReceiveAReleaseResponse;
                        Service.ReceiveAAbort -= Service_ReceiveAAbort;
                        Service.ReceivePDataTransfer -= Service_ReceivePDataTransfer;
                    }

                    if (Service != null)
                    {
                        // The service is disposed before the NetworkStream it reads from.
                        Service.Dispose();
                    }
                    if (NetworkStream != null)
                    {
                        NetworkStream.Dispose();
                    }
                    if (Socket != null)
                    {
                        // With LeaveOpen the socket stays connected, and closing it is left to the
                        // caller.
                        if (LeaveOpen == false && Socket != null)
                        {
                            // Shutdown errors are ignored so that Close always runs.
                            try
                            {
                                if (Socket.Connected) Socket.Shutdown(SocketShutdown.Both);
                            }
                            catch { }
                            finally
                            {
                                Socket.Close();
                            }
                        }
                    }
                    if (CommandStream != null)
                    {
                        CommandStream.Dispose();
                    }
                    if (DataStream != null)
                    {
                        DataStream.Dispose();
                    }
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
