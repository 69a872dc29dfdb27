/*
 * Acts as a DICOM receiver on one accepted socket: it answers association, release and abort,
 * replies to C-ECHO, and stores each C-STORE dataset as a Part 10 file under TempFolder. An
 * association request first raises ReceiveAssociate so a handler can reject it. Otherwise each
 * presentation context is accepted or rejected by its abstract syntax UID. A stored file is
 * announced through FileSaved, and the Status the handler leaves becomes the C-STORE response
 * status. Each step logs through WriteLog, and the write property turns on the messages not marked
 * as required.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Net.Util;
using CALVATIA.DICOM3.Util;
using DateTime = System.DateTime;

namespace ConnectorNetwork
{
    // SCP: Service Class Provider, DICOM 수신 담당 클래스
    public class SCP : MessageService
    {
        protected SCP() : base() { }

        public SCP(Socket acceptSocket, bool leaveOpen) : base(acceptSocket, leaveOpen) { }

        /// <summary>
        /// Copied, with ImplementationVersionName, into every association acknowledgement this
        /// class sends.
        /// </summary>
        public UID ImplementationClassUID { get; set; }
        public string ImplementationVersionName { get; set; }
        /// <summary>
        /// Created on demand by the C-STORE handler, which writes received files into it. Each
        /// file's full path must resolve under this folder.
        /// </summary>
        public string TempFolder { get; set; }
        /// <summary>
        /// Passed as bWrite by every handler. When it is true, messages logged with required false
        /// are written as well.
        /// </summary>
        public bool write { get; set; }


        // 로그 기록 함수
        public void WriteLog(string log, bool required, bool bWrite)
        {
            // A message is written when either flag is true. It is appended to Logs/<yyyyMMdd>.log
            // under the application base directory, prefixed with a yyyy/MM/dd HH:mm:ss stamp. Any
            // exception during the write sends the message to the console instead.
            try
            {
                // required 또는 write 옵션이 true이면 실행 폴더의 Logs에 기록
                if( required || bWrite )
                {
                    string appPath = System.AppDomain.CurrentDomain.BaseDirectory;
                    // The Logs folder is never created here, so file logging stays off until that
                    // folder exists.
                    if (Directory.Exists(Path.Combine(appPath, "Logs")))
                    {
                        File.AppendAllText(Path.Combine(appPath, "Logs", DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " : " + log + Environment.NewLine);
                    }
                }
            }
            catch
            {
                Console.WriteLine(log);
            }
        }

        // ------------------------------
        // Associate 관련 이벤트 및 메서드
        // ------------------------------
        public event EventHandler<ReceiveAssociateEventArgs> ReceiveAssociate;
        protected virtual void OnReceiveAssociate(ReceiveAssociateEventArgs e)
        {
            // Handlers run synchronously, and the caller reads the args' Status, Result, Source
            // and Reason after this returns.
            if (ReceiveAssociate != null)
            {
                ReceiveAssociate(this, e);
            }
        }

        // Associate 요청 수신 시 처리
        protected override void OnReceiveAssociateRequest(ReceivePDUEntityEventArgs<AssociateRequest> e)
        {
            WriteLog("Receive associate request.", false, this.write);
            base.OnReceiveAssociateRequest(e);

            // The handler sees the called and calling AE titles as text and decides acceptance
            // through args.Status.
            ReceiveAssociateEventArgs args = new ReceiveAssociateEventArgs(CalledAETitle.ToString(), CallingAETitle.ToString());
            OnReceiveAssociate(args);

            // Only a Reject status stops here. The reject PDU carries the Result, Source and
            // Reason the handler set, and no presentation context is examined.
            if (args.Status == A_ASSOCIATE_STATUS.Reject)
            {
                AssociateReject ar = new AssociateReject();
                ar.Result = args.Result;
                ar.Source = args.Source;
                ar.Reason = args.Reason;

                WriteLog("Send associate reject.", true, this.write);
                base.SendAssociateResponse(ar);
                return;
            }

            // Associate 수락 처리
            AssociateAcknowledge aa = new AssociateAcknowledge
            {
                ImplementationClassUID = ImplementationClassUID,
                ImplementationVersionName = ImplementationVersionName
            };

            // Presentation Context 처리: 허용된 Abstract Syntax 와 Transfer Syntax를 포함하여 응답 생성
            foreach (AssociateRQPresentationContext request in e.Entity.AssociateRQPresentationContexts)
            {
                // Each requested context is answered with one context of the same ID, in request
                // order.
                WriteLog("Presentation: (" + request.PresentationContextID.ToString() + ") " + request.AbstractSyntaxUID?.ToString(), false, this.write);
                // The first transfer syntax offered is the one accepted. The loop continues only
                // to log the rest, so offers of A then B accept A.
                UID transferSyntaxUID = null;
                foreach (UID tr in request.TransferSyntaxUIDs)
                {
                    if (transferSyntaxUID == null)
                    {
                        transferSyntaxUID = tr;
                    }
                    WriteLog("TransferSyntax: (" + request.PresentationContextID.ToString() + ") " + tr.ToString(), false, this.write);
                }

                AssociateACPresentationContext acc = new AssociateACPresentationContext
                {
                    PresentationContextID = request.PresentationContextID
                };

                // Abstract Syntax UID 검증: DICOM 표준 UID이고 미지원 목록에 없으면 수락, 그 외는 거절
                if (request.AbstractSyntaxUID.ToString().Length < 16 ||
                    request.AbstractSyntaxUID.ToString().Substring(0, 14) != "1.2.840.10008." ||
                    NotSupportedUids.Contains(request.AbstractSyntaxUID.ToString()))
                {
                    acc.Result = PresentationContextResult.ProviderRejectionAbstractSyntaxNotSupported;
                    acc.TransferSyntaxUID = new UID(TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                    WriteLog("Presentation: Reject", true, this.write);
                }
                else
                {
                    acc.Result = PresentationContextResult.Acceptance;
                    // A context that offered no transfer syntaxes leaves transferSyntaxUID null
                    // here.
                    acc.TransferSyntaxUID = transferSyntaxUID;
                    WriteLog("Presentation: Acceptance", false, this.write);
                }
                aa.AssociateACPresentationContexts.Add(acc);

                // SCP/SCU Role Selection 처리: 요청에 포함된 SOP Class에 대해 응답
                if (e.Entity.SCPSCURoleSelectionSubItems.Any(r => r.SOPClassUID == request.AbstractSyntaxUID.ToString()))
                {
                    // A role selection reply is added only for SOP classes the requester named in
                    // its own role items. Both role flags are true for an accepted context and
                    // false for a rejected one.
                    aa.SCPSCURoleSelectionSubItems.Add(AssociateItemCreator.CreateSCPSCURoleSelectionSubItem(request.AbstractSyntaxUID.ToString(), acc.Result == PresentationContextResult.Acceptance, acc.Result == PresentationContextResult.Acceptance));
                }
            }

            // 최대 PDU 길이 설정
            if (e.Entity.MaximumLength != 0)
            {
                // A zero maximum length in the request leaves whatever value aa already holds.
                aa.MaximumLength = e.Entity.MaximumLength;
            }

            WriteLog("Send associate response.", false, this.write);
            base.SendAssociateResponse(aa);
        }

        // Release 요청 수신 시 처리
        protected override void OnReceiveReleaseRequest(EventArgs e)
        {
            WriteLog("Receive release request.", false, this.write);
            base.OnReceiveReleaseRequest(e);

            WriteLog("Send release response.", false, this.write);
            // Every release request is answered once the base handler has run.
            base.SendReleaseResponse();
        }

        // Abort 수신 시 처리
        protected override void OnReceiveAbort(ReceivePDUEntityEventArgs<Abort> e)
        {
            WriteLog("Receive abort.", true, this.write);
            // Abort is logged as required, so it reaches the log file even with write off. Nothing
            // is sent back.
            base.OnReceiveAbort(e);
        }

        // C-ECHO 요청 처리 (서버 상태 확인용 에코 요청)
        protected override void OnReceiveCEchoRequest(ReceiveDataTransferEventArgs e)
        {
            WriteLog("Receive echo request.", true, this.write);
            base.OnReceiveCEchoRequest(e);

            // An echo without an affected SOP class UID is answered with an empty UID, and one
            // without a message ID is answered with ID 0.
            string affectedClassUID = "";
            ushort messageID = 0;
            // 메시지 커맨드 처리
            foreach (Element element in e.MessageCommandSet)
            {
                if (element.Tag == Tag.AFFECTED_SOP_CLASS_UID)
                {
                    affectedClassUID = DataReader.Read(element).ToString();
                }
                if (element.Tag == Tag.MESSAGE_ID)
                {
                    messageID = (ushort)(DataReader.Read(element).ToDoubleArray()[0]);
                }
                if (element.Tag == Tag.DATA_SET_TYPE)
                {
                    double datasettype = DataReader.Read(element).ToDoubleArray()[0];
                }
                if (element.Tag == Tag.PRIORITY)
                {
                    ushort status = (ushort)(DataReader.Read(element).ToDoubleArray()[0]);
                }
            }

            // echo 응답 생성
            ElementSet set = new ElementSet();

            // The response command set is encoded in Implicit VR Little Endian, as DICOM command
            // sets always are.
            ElementCreator creator = new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            set.Add(creator.Create(new UID[] { new UID(affectedClassUID) }));
            creator = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // 0x8030 is the C-ECHO-RSP command field.
            set.Add(creator.Create(false, new ushort[] { 0x8030 }));
            creator = new ElementCreator(Tag.MESSAGE_ID_BEING_RESPONDED_TO, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            set.Add(creator.Create(false, new ushort[] { messageID }));
            creator = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // 0x0101 marks that no dataset follows the command.
            set.Add(creator.Create(false, new ushort[] { 0x0101 }));
            creator = new ElementCreator(Tag.STATUS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // Status 0 reports success; an echo is never refused here.
            set.Add(creator.Create(false, new ushort[] { 0 }));
            creator = new ElementCreator(0x0000, 0x0000, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // The group length (0000,0000) is added last because its value covers the elements
            // already in group 0000. An element added after it would not be counted.
            set.Add(creator.Create(new uint[] { set.GetGroupLength(0x0000) }));

            WriteLog("Send echo response.", true, this.write);
            // The reply goes out on the presentation context the request arrived on.
            base.SendMessage(e.PresentationContextID, MessageType.CommandSet, set);
        }

        // ------------------------------
        // 파일 저장 관련 이벤트 및 메서드
        // ------------------------------
        public event EventHandler<FileSavedEventArgs> FileSaved;
        protected virtual void OnFileSaved(FileSavedEventArgs e)
        {
            // Handlers run synchronously, and the store handler reads args.Status as soon as this
            // returns.
            if (FileSaved != null)
            {
                FileSaved(this, e);
            }
        }

        // DICOM 저장 요청(C-STORE) 수신 처리
        protected override void OnReceiveCStoreRequest(ReceiveDataTransferEventArgs e)
        {
            WriteLog("Receive storage request.", false, this.write);
            base.OnReceiveCStoreRequest(e);
            // Status starts as Success and is only lowered by the checks below or replaced by the
            // FileSaved handler's answer.
            C_STORE_STATUS status = C_STORE_STATUS.Success;
            UID affectedClassUID = null;
            UID requestInstanceUID = null;
            ushort messageID = 0;

            // Only the affected SOP class UID, affected SOP instance UID and message ID are kept
            // from the command set. A missing message ID is answered as 0.
            foreach (Element element in e.MessageCommandSet)
            {
                if (element.Tag == Tag.AFFECTED_SOP_CLASS_UID)
                {
                    affectedClassUID = new UID(DataReader.Read(element).ToString());
                }
                if (element.Tag == Tag.AFFECTED_SOP_INSTANCE_UID)
                {
                    requestInstanceUID = new UID(DataReader.Read(element).ToString());
                }
                if (element.Tag == Tag.MESSAGE_ID)
                {
                    messageID = (ushort)(DataReader.Read(element).ToDoubleArray()[0]);
                }
                if (element.Tag == Tag.DATA_SET_TYPE)
                {
                    double datasettype = DataReader.Read(element).ToDoubleArray()[0];
                }
                if (element.Tag == Tag.PRIORITY)
                {
                    ushort st = (ushort)(DataReader.Read(element).ToDoubleArray()[0]);
                }
            }

            // 현재 선택된 Transfer Syntax UID 획득
            UID responseTransferSyntaxUID = base.SelectedTransferSyntaxUID(e.PresentationContextID);

            // 에러 조건: 필요한 UID가 비어 있으면 저장 실패 처리
            if (affectedClassUID == null || requestInstanceUID == null || responseTransferSyntaxUID == null)
            {
                // A request missing either UID, or a context with no selected transfer syntax, is
                // answered CannotUnderstand without saving anything.
                status = C_STORE_STATUS.CannotUnderstand;
            }
            else if (string.IsNullOrEmpty(affectedClassUID.ToString()) || string.IsNullOrEmpty(requestInstanceUID.ToString()) || string.IsNullOrEmpty(responseTransferSyntaxUID.ToString()))
            {
                status = C_STORE_STATUS.CannotUnderstand;
            }

            ElementCreator creator = null;

            if (status == C_STORE_STATUS.Success)
            {
                // Caller details missing from the association are replaced by an empty UID, an
                // empty version name and an empty AE title, so every meta element can still be
                // built.
                UID implementationClassUID = base.GetCallingImplementationClassUID();
                if (implementationClassUID == null)
                {
                    implementationClassUID = new UID();
                }
                string implementationVersionName = base.GetCallingImplementationVersionName();
                if (implementationVersionName == null)
                {
                    implementationVersionName = "";
                }
                ApplicationEntity sourceAE = base.CallingAETitle;
                if (sourceAE == null)
                {
                    sourceAE = new ApplicationEntity();
                }

                // The file meta elements are added to the received dataset itself, because
                // metaInformation and e.MessageDataSet refer to the same set.
                ElementSet metaInformation = e.MessageDataSet;
                // Meta elements use Explicit VR Little Endian, the encoding DICOM requires for
                // group 0002 in a Part 10 file, whatever syntax the dataset uses.
                creator = new ElementCreator(Tag.TRANSFER_SYNTAX_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
                // The recorded transfer syntax is the one negotiated for this presentation
                // context, which is how the dataset bytes arrived.
                metaInformation.Add(creator.Create(new UID[] { responseTransferSyntaxUID }));

                creator = new ElementCreator(Tag.MEDIA_STORAGE_SOP_CLASS_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
                metaInformation.Add(creator.Create(new UID[] { affectedClassUID }));

                creator = new ElementCreator(Tag.MEDIA_STORAGE_SOP_INSTANCE_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
                metaInformation.Add(creator.Create(new UID[] { requestInstanceUID }));

                creator = new ElementCreator(Tag.IMPLEMENTATION_CLASS_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
                metaInformation.Add(creator.Create(new UID[] { implementationClassUID }));

                creator = new ElementCreator(Tag.IMPLEMENTATION_VERSION_NAME, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
                metaInformation.Add(creator.Create("", StringVR.SH, new string[] { implementationVersionName }));

                creator = new ElementCreator(Tag.FILE_META_INFORMATION_VERSION, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
                metaInformation.Add(creator.Create(false, new FileMetaInformationVersion().ToBinary()));

                creator = new ElementCreator(Tag.SOURCE_APPLICATION_ENTITY_TITLE, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
                metaInformation.Add(creator.Create(new ApplicationEntity[] { sourceAE }));

                creator = new ElementCreator(0x0002, 0x0000, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
                // The group 0002 length is added after every other meta element so that its value
                // includes them all.
                metaInformation.Add(creator.Create(new uint[] { metaInformation.GetGroupLength(0x0002) }));

                // 파일 저장 경로 설정
                string path = this.TempFolder;
                // CreateDirectory leaves an existing folder alone. If the folder still does not
                // exist afterwards, the store is answered OutOfResources.
                Directory.CreateDirectory(path);
                if (!Directory.Exists(path))
                {
                    status = C_STORE_STATUS.OutOfResources;
                }
                else
                {
                    // The stamp pattern yyyyMMddssmm holds the date, then seconds, then minutes,
                    // and has no hour field. At 14:05:30 the stamp ends in 3005. It is followed by
                    // an underscore, the instance UID and .dcm.
                    string temp = DateTime.Now.ToString("yyyyMMddssmm") + "_";
                    path = System.IO.Path.Combine(path, temp + requestInstanceUID + ".dcm");

                    // An instance UID containing separators or .. segments could resolve outside
                    // TempFolder. Such a request is answered CannotUnderstand, and nothing is
                    // written.
                    if (!IsInsideFolder(this.TempFolder, path))
                    {
                        WriteLog("Invalid instance UID: " + requestInstanceUID, true, this.write);
                        status = C_STORE_STATUS.CannotUnderstand;
                    }
                    else
                    {
                        // 파일 스트림을 이용해 메타 정보가 포함된 데이터셋 저장
                        using (FileStream fs = new FileStream(path, FileMode.Create))
                        using (ElementWriter writer = new ElementWriter(fs, true))
                        {
                            // The writer's magic number comes first, then the whole set, including
                            // the group 0002 elements added above.
                            writer.WriteMagicNumber();
                            writer.Write(metaInformation);
                            writer.Flush();
                        }

                        // The file is closed before FileSaved runs, so handlers can open or move
                        // it. With no handler, the status stays CannotUnderstand, the args'
                        // default.
                        FileSavedEventArgs args = new FileSavedEventArgs(path);
                        OnFileSaved(args);
                        status = args.Status;
                    }
                }
            }

            // 응답 생성: 수신된 명령들 중 필요한 Element 구성
            ElementSet set = new ElementSet();
            // The affected SOP class UID element is copied unchanged from the request. First
            // throws if the request lacked it, and then no response is sent.
            set.Add(e.MessageCommandSet.First(el => el.Tag == Tag.AFFECTED_SOP_CLASS_UID));

            creator = new ElementCreator(Tag.COMMAND_FIELD, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // 0x8001 is the C-STORE-RSP command field.
            set.Add(creator.Create(false, new ushort[] { 0x8001 }));

            creator = new ElementCreator(Tag.MESSAGE_ID_BEING_RESPONDED_TO, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            set.Add(creator.Create(false, new ushort[] { messageID }));

            creator = new ElementCreator(Tag.DATA_SET_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            set.Add(creator.Create(false, new ushort[] { 0x0101 }));

            creator = new ElementCreator(Tag.STATUS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // The enum value is sent as the 16-bit DICOM status code.
            set.Add(creator.Create(false, new ushort[] { (ushort)status }));

            // The same First rule applies to the affected SOP instance UID.
            set.Add(e.MessageCommandSet.First(el => el.Tag == Tag.AFFECTED_SOP_INSTANCE_UID));
            creator = new ElementCreator(0x0000, 0x0000, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
            // The group length goes last so that it covers every command element added before it.
            set.Add(creator.Create(new uint[] { set.GetGroupLength(0x0000) }));

            WriteLog("Send storage response. (Status : " + status.ToString() + " )", false, this.write);
            base.SendMessage(e.PresentationContextID, MessageType.CommandSet, set);
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // The separator is appended after trimming so that a sibling folder sharing the prefix
            // does not pass. GetFullPath resolves .. segments in both paths before the
            // case-insensitive prefix comparison.
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        // 지원하지 않는 SOP Class UID 목록
        private static string[] NotSupportedUids = new string[] { };
    }
}
