/*
 * Acts as the requesting side of a DICOM association on the socket held by the base
 * MessageService, covering C-ECHO, C-STORE, C-FIND, C-MOVE and the N-GET, N-SET, N-CREATE,
 * N-ACTION and N-DELETE requests. Each Send method runs the same sequence. It clears the shared
 * MessageResponse and DataResponse, finds the presentation context for the SOP class and throws
 * unless that context was accepted, and builds a group 0000 command set that ends with its group
 * length. It then sends the command, plus the caller's data set where the request has one, and
 * calls base.Read. The matching OnReceive override stores the response command set, and for C-FIND
 * and N-CREATE also the data set, in those shared properties, and the Send method returns that
 * command set. A second request started before the first returns clears and overwrites the same
 * properties.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;

using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Util;
using System;

namespace CALVATIA.DSP.Net
{
    /// <summary>        
    /// DICOM 서비스 유저 역할
    /// </summary>   
    public class SCU : MessageService
    {
        #region Constructor

        /// <summary>
        /// 생성자
        /// </summary>
        protected SCU() { }

        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="connectSocket">클라이언트 소켓</param>
        public SCU(Socket connectSocket) : this(connectSocket, false) { }

        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="connectSocket"> 클라이언트 소켓</param>
        /// <param name="leaveOpen">해제시 소켓 유지 여부</param>
        public SCU(Socket connectSocket, bool leaveOpen) : base(connectSocket, leaveOpen) { }

        #endregion Constructor

        #region Override Method

        /// <summary>
        /// Associate에 대한 응답을 수신할 때 발생합니다.
        /// </summary>
        protected override void OnReceiveAssociateResponse(ReceivePDUEntityEventArgs<AssociateResponse> e)
        {
            // Adds nothing beyond the base handling, and nothing is stored in MessageResponse
            // here; only the DIMSE response overrides below fill it.
            base.OnReceiveAssociateResponse(e);
        }

        /// <summary>
        /// Release의 응답을 수신할 때 발생합니다.
        /// </summary>
        protected override void OnReceiveReleaseResponse(EventArgs e)
        {
            // Like the associate override, this only forwards to the base class and leaves
            // MessageResponse and DataResponse untouched.
            base.OnReceiveReleaseResponse(e);
        }

        #endregion Override Method    

        #region Echo SCU   

        /// <summary>
        /// Holds the command set of the most recent response. Only the OnReceive overrides below
        /// write it, and every Send method returns it. Each Send method sets it to null first, so a
        /// response left over from an earlier request is never returned as this one's.
        /// </summary>
        private ElementSet MessageResponse { get; set; }

        /// <summary>
        /// 응답 데이터 세트
        /// </summary>
        public ElementSet DataResponse { get; set; }

        /// <summary>
        /// ECHO 메시지 서비스를 전송합니다.
        /// </summary>
        public ElementSet SendEchoRequest(ushort messageID)
        {
            // Both properties are cleared before anything is sent, so if no C-ECHO response is
            // stored during Read the method returns this null. DataResponse stays null after an
            // echo, because OnReceiveCEchoResponse never sets it.
            MessageResponse = null;
            DataResponse = null;

            // The Verification SOP class must have been proposed and accepted during association
            // negotiation. Any presentation context result other than Acceptance throws a plain
            // Exception before any message is sent.
            var pcID = GetPresentationContextID(new UID(SOPClassUID.VERIFICATION_CLASS));
            if (GetPresentationContextResult(pcID) != PresentationContextResult.Acceptance)
                throw new Exception("PresentationContextResult");

            ElementSet eset = new ElementSet();

            // Command elements are encoded in implicit VR little endian, as the DICOM standard
            // requires for command sets, whatever transfer syntax was negotiated for the context.
            // Every ElementCreator in this class uses that syntax.
            ElementCreator creator = new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(new UID(SOPClassUID.VERIFICATION_CLASS)));

            creator = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { (ushort)CommandField.C_ECHO_RQ }));

            creator = new ElementCreator(Tag.MESSAGE_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { messageID }));

            creator = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // 0x0101 is the standard Command Data Set Type value meaning that no data set follows.
            // This matches the single command-only SendMessage below.
            eset.Add(creator.Create(false, new ushort[] { 0x0101 }));

            creator = new ElementCreator(Tag.GROUP_LENGTH, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // The group length has to be added last. GetGroupLength(0) is taken over the group
            // 0000 elements already in eset, so its value covers only the elements added before
            // this call, and a command element added afterwards would not be counted.
            eset.Add(creator.Create(new uint[] { eset.GetGroupLength((ushort)0) }));

            // Only the command set goes out, because a C-ECHO request carries no data set.
            SendMessage(pcID, MessageType.CommandSet, eset);

            // Read is called synchronously here. The value returned next is whatever
            // OnReceiveCEchoResponse stored during this read.
            base.Read();

            return MessageResponse;


        }

        /// <summary>
        /// C-ECHO SCU 서비스를 수신할 때 발생합니다.
        /// </summary>
        /// <param name="e">이벤트</param>
        protected override void OnReceiveCEchoResponse(ReceiveDataTransferEventArgs e)
        {
            // Only the command set, which carries the status, is kept, because a C-ECHO response
            // has no data set.
            base.OnReceiveCEchoResponse(e);
            // CommandSet을 셋팅한다
            MessageResponse = e.MessageCommandSet;


        }

        #endregion echo scu        

        #region C-STORE SCU

        /// <summary>
        /// C-STORE 메시지 서비스를 전송합니다.
        /// </summary>
        public ElementSet SendStorageRequest(ushort messageID, ElementSet elementSet)
        {
            // Cleared first so that a request whose response is never stored returns null rather
            // than the previous request's result.
            MessageResponse = null;
            DataResponse = null;

            // SOPInstanceUID Tag가 없을 경우 에러처리
            if (!elementSet.Contains(Tag.SOP_INSTANCE_UID))
                throw new NullReferenceException("SOP_INSTANCE_UID");

            // SOP_CLASS_UID가 없을 경우 에러 처리
            UID sopInstanceUID = new UID(DataReader.Read(elementSet[Tag.SOP_INSTANCE_UID]).ToString());
            // The SOP Instance UID is read before the class check, so an element set that lacks
            // both tags throws for SOP_INSTANCE_UID. Either missing tag surfaces as a
            // NullReferenceException whose message is the tag name, before any network traffic.
            if (!elementSet.Contains(Tag.SOP_CLASS_UID))
                throw new NullReferenceException("SOP_CLASS_UID");

            // Sop Class UID
            var sopClass = new UID(DataReader.Read(elementSet[Tag.SOP_CLASS_UID]).ToString());

            // Implicit VR little endian is assumed when the element set has no Transfer Syntax
            // UID, for example one built in memory without file meta elements.
            var transferSyntax = new UID(TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // Transfer Syntax UID is a group 0002 file meta element. It is consulted here but is
            // not sent, because the group >= 0x0008 filter below drops it.
            if (elementSet.Contains(Tag.TRANSFER_SYNTAX_UID))
                transferSyntax = new UID(DataReader.Read(elementSet[Tag.TRANSFER_SYNTAX_UID]).ToString());

            //SOP에 대한 PresentationContext ID 얻기
            var pcID = GetPresentationContextID(sopClass);
            // The context comes from the data set's own SOP Class UID, so a set whose class was
            // not accepted on this association throws here even if other storage classes were
            // accepted.
            if (GetPresentationContextResult(pcID) != PresentationContextResult.Acceptance)
                throw new Exception("PresentationContextResult");

            // 선택한 전송 구문
            var selectedTransferSyntaxUID = SelectedTransferSyntaxUID(pcID);
            // The data set must already be in the syntax the peer accepted for this context,
            // because nothing here converts it. For example, a file in explicit VR little endian
            // on a context negotiated as implicit VR little endian throws NotSupportedException
            // naming both UIDs.
            if (transferSyntax != selectedTransferSyntaxUID)
                throw new NotSupportedException("ChangeTransferSyntax: File->" + transferSyntax + " Choice->" + selectedTransferSyntaxUID);


            ElementSet eset = new ElementSet();

            ElementCreator creator = new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // The Affected SOP Class and Instance UIDs repeat the values read from the data set,
            // so the command and the data set describe the same instance.
            eset.Add(creator.Create(sopClass));

            creator = new ElementCreator(Tag.AFFECTED_SOP_INSTANCE_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopInstanceUID));
            
            creator = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { (ushort)CommandField.C_STORE_RQ }));

            creator = new ElementCreator(Tag.MESSAGE_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { messageID }));

            creator = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // 0x0202 is a value other than 0x0101, so it tells the peer that a data set follows
            // the command set.
            eset.Add(creator.Create(false, new ushort[] { 0x0202 }));

            creator = new ElementCreator(Tag.PRIORITY, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // Priority 0x0000 is MEDIUM in the DICOM priority encoding. C-FIND and C-MOVE send the
            // same value.
            eset.Add(creator.Create(false, new ushort[] { 0x0000 }));

            creator = new ElementCreator(Tag.GROUP_LENGTH, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(new uint[] { eset.GetGroupLength((ushort)0) }));
                         
            // Keeps only elements of group 0x0008 and above, dropping command (0000) and file meta
            // (0002) elements. For example, (0002,0010) has group 2 and is not sent, while
            // (0008,0018) has group 8 and is. Where is lazy, so the filter runs when SendMessage
            // enumerates it.
            var query = elementSet.Where(e => e.TagNumber.GroupNumber >= 0x0008);


            // This overload takes the command set and the data set in one call, whereas the other
            // requests send them with two separate calls.
            SendMessage(pcID, eset, query);

            // Returns the command set stored by OnReceiveCStoreResponse during this read, or null
            // if none was stored.
            base.Read();

            return MessageResponse;
        }

        /// <summary>
        /// C-STORE SCU 서비스에 대한 응답을 수신할 때 발생합니다.
        /// </summary>
        /// <param name="e">이벤트 객체</param>
        protected override void OnReceiveCStoreResponse(ReceiveDataTransferEventArgs e)
        {
            base.OnReceiveCStoreResponse(e);
            // CommandSet을 셋팅한다
            MessageResponse = e.MessageCommandSet;
        }

        #endregion C-STORE SCU        

        #region C-FIND SCU

        /// <summary>
        /// Find할 Standard 질의 루트
        /// </summary>
        private UID CreateFindSOPClassUID(QueryRoot queryRoot)
        {
            // The Study Root UID goes to StudyRootQuery; every other root falls through to the
            // Patient Root UID.
            if (queryRoot == QueryRoot.StudyRootQuery)
                return new UID("1.2.840.10008.5.1.4.1.2.2.1");
            return new UID("1.2.840.10008.5.1.4.1.2.1.1");
        }

        /// <summary>
        /// Find 서비스를 전송합니다.
        /// PATIENT/STUDY → 1.2.840.10008.5.1.4.1.2.2.1
        /// PATIENT/STUDY/SERIES/IMAGE → 1.2.840.10008.5.1.4.1.2.1.1
        /// </summary>
        /// <param name="queryRoot">선택된 질의 루트</param>
        /// <param name="elementSet">질의에 필요한 속성들이 포함된 명령세트</param>
        public ElementSet SendFindRequest(ushort messageID, QueryRoot queryRoot, ElementSet elementSet)
        {
            MessageResponse = null;
            DataResponse = null;

            // StudyRootQuery selects the Study Root C-FIND class and every other QueryRoot value
            // selects Patient Root. A QueryRoot member added later would therefore map to Patient
            // Root.
            var sopClassUID = CreateFindSOPClassUID(queryRoot);
            byte pcID = GetPresentationContextID(sopClassUID); 
            
            // The chosen query root's C-FIND class must have been accepted, otherwise the request
            // stops here with a plain Exception.
            if (GetPresentationContextResult(pcID) != PresentationContextResult.Acceptance)
                throw new Exception("PresentationContextResult");

            ElementSet eset = new ElementSet();

            ElementCreator creator;

            creator = new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopClassUID));

            creator = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { (ushort)CommandField.C_FIND_RQ }));

            creator = new ElementCreator(Tag.MESSAGE_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { messageID }));

            creator = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // 0x0202 tells the peer that the identifier data set sent after the command follows
            // it.
            eset.Add(creator.Create(false, new ushort[] { 0x0202 }));

            creator = new ElementCreator(Tag.PRIORITY, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { 0x0000 }));

            creator = new ElementCreator(Tag.GROUP_LENGTH, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(new uint[] { eset.GetGroupLength((ushort)0) }));

            // Only elements from group 0x0008 up form the query identifier, so any command or file
            // meta elements the caller left in elementSet are not sent.
            var query = elementSet.Where(e => e.TagNumber.GroupNumber >= 0x0008);

            // The command set is sent before the data set on the same presentation context,
            // because the identifier has to follow the command that describes it.
            SendMessage(pcID, MessageType.CommandSet, eset);

            // The identifier goes out as a separate DataSet message, using the lazily filtered
            // query.
            SendMessage(pcID, MessageType.DataSet, query);

            do
            {
                base.Read();
            }
            while (((ushort)DataReader.Read(MessageResponse[Tag.STATUS]).ToDoubleArray()[0]) == 0xFF00);

            // MessageResponse and DataResponse are replaced on every read, so after the loop they
            // hold only the final response. This class does not accumulate the identifiers from
            // earlier pending responses.
            return MessageResponse;
        }

        /// <summary>
        /// C-FIND SCU 서비스에 대한 응답을 수신할 때 발생합니다.
        /// </summary>
        /// <param name="e">이벤트 객체</param>
        protected override void OnReceiveCFindResponse(ReceiveDataTransferEventArgs e)
        {
            base.OnReceiveCFindResponse(e);
            // CommandSet과 DataSet을 셋팅한다
            MessageResponse = e.MessageCommandSet;
            // Each call replaces DataResponse with the current response's data set, so it reflects
            // only the last response handled.
            DataResponse = e.MessageDataSet;
        }

        #endregion Find SCU

        #region C-MOVE SCU

        /// <summary>
        /// Move 할 Standard 질의 루트
        /// </summary>
        private UID CreateMoveSOPClassUID(QueryRoot queryRoot)
        {
            // Same mapping as for C-FIND: StudyRootQuery takes the Study Root UID and every other
            // root the Patient Root UID.
            if (queryRoot == QueryRoot.StudyRootQuery)
                return new UID("1.2.840.10008.5.1.4.1.2.2.2");
            return new UID("1.2.840.10008.5.1.4.1.2.1.2");
        }

        /// <summary>
        /// move;cmove scu
        /// PATIENT/STUDY → 1.2.840.10008.5.1.4.1.2.2.2
        /// PATIENT/STUDY/SERIES/IMAGE → 1.2.840.10008.5.1.4.1.2.1.2        
        /// </summary>
        public ElementSet SendMoveRequest(ushort messageID, QueryRoot queryRoot, string moveAE, ElementSet elementSet)
        {
            MessageResponse = null;
            DataResponse = null;

            // Same choice as for C-FIND: StudyRootQuery takes the Study Root move class, and any
            // other value takes Patient Root.
            var sopClassUID = CreateMoveSOPClassUID(queryRoot);
            byte pcID = GetPresentationContextID(sopClassUID);

            if (GetPresentationContextResult(pcID) != PresentationContextResult.Acceptance)
                throw new Exception("PresentationContextResult");

            ElementSet eset = new ElementSet();

            ElementCreator creator;

            creator = new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopClassUID));

            creator = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { (ushort)CommandField.C_MOVE_RQ }));

            creator = new ElementCreator(Tag.MESSAGE_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { messageID }));

            creator = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { 0x0202 }));

            creator = new ElementCreator(Tag.PRIORITY, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { 0x0000 }));

            creator = new ElementCreator(Tag.MOVE_DESTINATION, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // Move Destination is the AE title to which the peer is to send the matched instances.
            // It is added before the group length, so it is counted in it.
            eset.Add(creator.Create(new ApplicationEntity[] { new ApplicationEntity(moveAE) }));

            creator = new ElementCreator(Tag.GROUP_LENGTH, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(new uint[] { eset.GetGroupLength((ushort)0) }));

            // As with C-FIND, only elements of group 0x0008 and up form the identifier that
            // selects what to move.
            var query = elementSet.Where(e => e.TagNumber.GroupNumber >= 0x0008);

            SendMessage(pcID, MessageType.CommandSet, eset);

            // The identifier follows the command set as a separate DataSet message on the same
            // context.
            SendMessage(pcID, MessageType.DataSet, query);

            // C-MOVE reports progress with status 0xFF00 while sub-operations remain, so the loop
            // keeps reading until a non-pending status arrives and returns that final command set.
            do
            {
                base.Read();
            }
            while (((ushort)DataReader.Read(MessageResponse[Tag.STATUS]).ToDoubleArray()[0]) == 0xFF00);

            return MessageResponse;
        }

        /// <summary>
        /// C-MOVE SCU 서비스에 대한 응답을 수신할 때 발생합니다.
        /// </summary>
        /// <param name="e">이벤트 객체</param>
        protected override void OnReceiveCMoveResponse(ReceiveDataTransferEventArgs e)
        {
            // Only the command set is kept, so DataResponse stays null after a move.
            base.OnReceiveCMoveResponse(e);
            // CommandSet을 셋팅한다
            MessageResponse = e.MessageCommandSet;
        }

        #endregion Move SCU

        #region N-GET SCU

        /// <summary>
        /// N-GET names one instance by Requested SOP Class and Requested SOP Instance UID and sends
        /// no data set. This is why the Data Set Type is 0x0101 and there is a single SendMessage.
        /// </summary>
        public ElementSet SendNGetRequest(UID sopClassUID, ushort messageID, UID sopInstanceUID)
        {
            MessageResponse = null;
            DataResponse = null;

            var pcID = GetPresentationContextID(sopClassUID);
            if (GetPresentationContextResult(pcID) != PresentationContextResult.Acceptance)
                throw new Exception("PresentationContextResult");

            ElementSet eset = new ElementSet();

            ElementCreator creator;

            creator = new ElementCreator(Tag.REQUESTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopClassUID));

            creator = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { (ushort)CommandField.N_GET_RQ }));

            creator = new ElementCreator(Tag.MESSAGE_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { messageID }));

            creator = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { 0x0101 }));

            creator = new ElementCreator(Tag.REQUESTED_SOP_INSTANCE_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopInstanceUID));

            creator = new ElementCreator(Tag.GROUP_LENGTH, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(new uint[] { eset.GetGroupLength((ushort)0) }));

            SendMessage(pcID, MessageType.CommandSet, eset);

            base.Read();

            return MessageResponse;
        }

        /// <summary>
        /// Only the command set is stored. The response's data set is not copied into DataResponse,
        /// which stays null after this request.
        /// </summary>
        protected override void OnReceiveNGetResponse(ReceiveDataTransferEventArgs e)
        {
            base.OnReceiveNGetResponse(e);

            MessageResponse = e.MessageCommandSet;
        }

        #endregion n-get scu

        #region N-SET SCU

        /// <summary>
        /// elementSet's elements of group 0x0008 and up are sent as the data set after the command.
        /// The instance to change is named by Requested SOP Instance UID, and the Data Set Type
        /// 0x0202 announces that data set.
        /// </summary>
        public ElementSet SendNSetRequest(UID sopClassUID, ushort messageID, UID sopInstanceUID, ElementSet elementSet)
        {
            MessageResponse = null;
            DataResponse = null;

            var pcID = GetPresentationContextID(sopClassUID);
            if (GetPresentationContextResult(pcID) != PresentationContextResult.Acceptance)
                throw new Exception("PresentationContextResult");

            ElementSet eset = new ElementSet();


            ElementCreator creator;

            creator = new ElementCreator(Tag.REQUESTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopClassUID));

            creator = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { (ushort)CommandField.N_SET_RQ }));

            creator = new ElementCreator(Tag.MESSAGE_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { messageID }));

            creator = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { 0x0202 }));

            creator = new ElementCreator(Tag.REQUESTED_SOP_INSTANCE_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopInstanceUID));

            creator = new ElementCreator(Tag.GROUP_LENGTH, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(new uint[] { eset.GetGroupLength((ushort)0) }));

            var query = elementSet.Where(e => e.TagNumber.GroupNumber >= 0x0008);

            SendMessage(pcID, MessageType.CommandSet, eset);
            SendMessage(pcID, MessageType.DataSet, query);

            base.Read();

            return MessageResponse;
        }

        /// <summary>
        /// Only the command set is kept. DataResponse remains the null set at the start of
        /// SendNSetRequest.
        /// </summary>
        protected override void OnReceiveNSetResponse(ReceiveDataTransferEventArgs e)
        {
            base.OnReceiveNSetResponse(e);
            MessageResponse = e.MessageCommandSet;
        }

        #endregion n-set SCU

        #region N-CREATE SCU

        /// <summary>
        /// N-CREATE 메시지 서비스를 전송합니다.
        /// </summary>
        public ElementSet SendNCreateRequest(UID sopClassUID, ushort messageID, UID sopInstanceUID, ElementSet elementSet)
        {
            MessageResponse = null;
            DataResponse = null;

            // The caller supplies the SOP class directly, so it must match a context accepted
            // during negotiation, otherwise the request throws.
            var pcID = GetPresentationContextID(sopClassUID);
            if (GetPresentationContextResult(pcID) != PresentationContextResult.Acceptance)
                throw new Exception("PresentationContextResult");

            ElementSet eset = new ElementSet();

            ElementCreator creator;

            creator = new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopClassUID));

            creator = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { (ushort)CommandField.N_CREATE_RQ }));

            creator = new ElementCreator(Tag.MESSAGE_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { messageID }));

            creator = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { 0x0202 }));

            creator = new ElementCreator(Tag.AFFECTED_SOP_INSTANCE_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // N-CREATE names the new instance with Affected SOP Instance UID rather than the
            // Requested tag used by N-GET, N-SET, N-ACTION and N-DELETE. An empty UID leaves it
            // out, so the peer assigns the instance UID and returns it in the response.
            if (sopInstanceUID.ToString() != "") eset.Add(creator.Create(sopInstanceUID));

            creator = new ElementCreator(Tag.GROUP_LENGTH, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(new uint[] { eset.GetGroupLength((ushort)0) }));

            // The attributes of the new instance come from elementSet, filtered to group 0x0008
            // and above, and are sent after the command.
            var query = elementSet.Where(e => e.TagNumber.GroupNumber >= 0x0008);

            SendMessage(pcID, MessageType.CommandSet, eset);

            SendMessage(pcID, MessageType.DataSet, query);

            base.Read();

            return MessageResponse;
        }

        /// <summary>
        /// N-CREATE SCU 서비스에 대한 응답을 수신할 때 발생합니다.
        /// </summary>
        /// <param name="e">이벤트 객체</param>
        protected override void OnReceiveNCreateResponse(ReceiveDataTransferEventArgs e)
        {
            base.OnReceiveNCreateResponse(e);
            // CommandSet과 DataSet을 셋팅한다
            MessageResponse = e.MessageCommandSet;
            // Unlike the N-SET handler, this one keeps both the command set and the data set, so
            // the response's data set is available through DataResponse after SendNCreateRequest
            // returns.
            DataResponse = e.MessageDataSet;
        }

        #endregion n-create SCU        

        #region N-ACTION SCU

        /// <summary>
        /// actionID is sent as Action Type ID, and elementSet's group 0x0008-and-up elements go as
        /// the action's data set after the command. The target instance is named by Requested SOP
        /// Class and Instance UIDs.
        /// </summary>
        public ElementSet SendNActionRequest(UID sopClassUID, ushort messageID, UID sopInstanceUID, ushort actionID, ElementSet elementSet)
        {
            MessageResponse = null;
            DataResponse = null;

            var pcID = GetPresentationContextID(sopClassUID);
            if (GetPresentationContextResult(pcID) != PresentationContextResult.Acceptance)
                throw new Exception("PresentationContextResult");

            ElementSet eset = new ElementSet();

            ElementCreator creator;

            creator = new ElementCreator(Tag.REQUESTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopClassUID));

            creator = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { (ushort)CommandField.N_ACTION_RQ }));

            creator = new ElementCreator(Tag.MESSAGE_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { messageID }));

            creator = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { 0x0202 }));

            creator = new ElementCreator(Tag.REQUESTED_SOP_INSTANCE_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopInstanceUID));

            creator = new ElementCreator(Tag.ACTION_TYPE_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { actionID }));

            creator = new ElementCreator(Tag.GROUP_LENGTH, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(new uint[] { eset.GetGroupLength((ushort)0) }));

            var query = elementSet.Where(e => e.TagNumber.GroupNumber >= 0x0008);

            SendMessage(pcID, MessageType.CommandSet, eset);

            SendMessage(pcID, MessageType.DataSet, query);

            base.Read();

            return MessageResponse;
        }

        /// <summary>
        /// Only the command set is stored, so DataResponse stays null after an N-ACTION.
        /// </summary>
        protected override void OnReceiveNActionResponse(ReceiveDataTransferEventArgs e)
        {
            base.OnReceiveNActionResponse(e);

            MessageResponse = e.MessageCommandSet;
        }

        #endregion n-action scu        

        #region N-DELETE SCU

        /// <summary>
        /// N-DELETE names the instance only through Requested SOP Class and Instance UIDs. With no
        /// data set, the type is 0x0101 and only the command set is sent.
        /// </summary>
        public ElementSet SendNDeleteRequest(UID sopClassUID, ushort messageID, UID sopInstanceUID)
        {
            MessageResponse = null;
            DataResponse = null;

            var pcID = GetPresentationContextID(sopClassUID);
            if (GetPresentationContextResult(pcID) != PresentationContextResult.Acceptance)
                throw new Exception("PresentationContextResult");
            
            ElementSet eset = new ElementSet();


            ElementCreator creator;

            creator = new ElementCreator(Tag.REQUESTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopClassUID));

            creator = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { (ushort)CommandField.N_DELETE_RQ }));

            creator = new ElementCreator(Tag.MESSAGE_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { messageID }));

            creator = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(false, new ushort[] { 0x0101 }));

            creator = new ElementCreator(Tag.REQUESTED_SOP_INSTANCE_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(sopInstanceUID));

            creator = new ElementCreator(Tag.GROUP_LENGTH, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            eset.Add(creator.Create(new uint[] { eset.GetGroupLength((ushort)0) }));

            SendMessage(pcID, MessageType.CommandSet, eset);

            base.Read();

            return MessageResponse;
        }

        /// <summary>
        /// Stores the command set of the N-DELETE response, which SendNDeleteRequest then returns.
        /// </summary>
        protected override void OnReceiveNDeleteResponse(ReceiveDataTransferEventArgs e)
        {
            base.OnReceiveNDeleteResponse(e);

            MessageResponse = e.MessageCommandSet;
        }

        #endregion n-delete scu         


        /// <summary>
        /// Writes the last stored response command set to a file named after name plus
        /// "-command.dcm" in a fixed directory. The data set goes to "-data.dcm" only when
        /// DataResponse is not null. FileMode.Create replaces an existing file of the same name,
        /// and FileStream throws if the directory does not exist.
        /// </summary>
        public void Dump(string name)
        {
            using (var fs = new FileStream(@"C:\sonicdicom\" + name + "-command.dcm",
                FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                using (var writer = new ElementWriter(fs))
                {
                    // The writer is disposed before the stream that wraps it, because the using
                    // blocks are nested in that order.
                    writer.Write(MessageResponse);
                }
            }

            if (DataResponse != null)
                using (var fs = new FileStream(@"C:\sonicdicom\" + name + "-data.dcm",
                FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    using (var writer = new ElementWriter(fs))
                    {
                        writer.Write(DataResponse);
                    }
                }
        }

    }
}
