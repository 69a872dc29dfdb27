using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Reflection;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Net.Util;
using static ConnectorNetwork.Info;
using System.Net.Http;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using DateTime = System.DateTime;

namespace ConnectorNetwork
{
    public class Server : IDisposable
    {
        private bool _disposedValue;
        private object[] _empty = new object[] { };
        public Server() : base()
        {
        }

        public int Port { get; set; }

        public string AETitle { get; set; }

        private TcpListener TcpListener { get; set; }

        public bool Active { get; set; }

        public UID ImplementationClassUID { get; set; }
        public string ImplementationVersionName { get; set; }
        public string TempFolder { get; set; }
        public string SaveFolder { get; set; }
        public string SaveLocalFolder { get; set; }
        public bool IsAnonymous { get; set; }
        public bool AllowAnonymousUsers { get; set; }
        public User[] Users { get; set; }
        public string LogPath { get; set; }
        public bool write { get; set; }

        public string id { get; set; }
        public string key { get; set; }
        public string url { get; set; }
        public int providerNo { get; set; }
        private string SettingsPath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sdc-settings.json");
            }
        }

        public Action<Action<object[]>, object[]> SyncAction { get; set; }

        // 로그 기록 함수
        public void WriteLog(string log, bool required, bool bWrite)
        {
            try
            {
                // write 옵션이 true이면 일반 로그 파일에 기록
                if (bWrite == true)
                {
                    if (Directory.Exists(LogPath))
                    {
                        // One file per day, named by yyyyMMdd. Nothing is written when LogPath
                        // does not exist, and any I/O error falls back to the console.
                        File.AppendAllText(Path.Combine(LogPath, DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " : " + log + Environment.NewLine);
                    }
                }
                // 오류 로그는 write 옵션과 상관없이 항상 파일로 기록됨
                if(required == true)
                {
                    if (Directory.Exists(LogPath))
                    {
                        File.AppendAllText(Path.Combine(LogPath, "Error_DICOMServer_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " : " + log + Environment.NewLine);
                    }
                }
                
            }
            catch
            {
                Console.WriteLine(log);
            }
        }

        // DICOM 서버 시작 함수
        public void Start()
        {
            // Start does nothing while a listener exists, so a second call never binds the port
            // twice.
            if (Active == true || TcpListener != null)
            {
                return;
            }

            Active = true;
            TcpListener = new TcpListener(IPAddress.Any, Port);
            TcpListener.Server.ReceiveBufferSize = 16384;
            TcpListener.Server.SendBufferSize = 16384;
            // Up to 1024 pending connections wait in the backlog.
            TcpListener.Start(1024);

            Begin();
        }

        // 클라이언트 연결 대기 시작
        private void Begin()
        {
            if (Active == false || TcpListener == null)
            {
                return;
            }

            TcpListener.BeginAcceptSocket(Accept, Guid.NewGuid());
        }

        // 클라이언트 연결 수락
        private void Accept(IAsyncResult ar)
        {
            // After Stop, the pending accept still completes. Returning here skips EndAcceptSocket
            // on the stopped listener.
            if (Active == false || TcpListener == null)
            {
                return;
            }

            Socket acceptedSocket = TcpListener.EndAcceptSocket(ar);
            // The next accept is queued before this association is served, so other clients can
            // connect while Read blocks this callback thread.
            Begin();
            IPEndPoint ep = acceptedSocket.RemoteEndPoint as IPEndPoint;

            WriteLog("TCP connection accepted from " + ep.Address.ToString() + ":" + ep.Port.ToString(), false, this.write);

            // SCP 서비스 클래스 인스턴스 생성
            using (SCP scpService = new SCP(acceptedSocket, false))
            {
                try
                {
                    scpService.write = this.write;
                    scpService.ImplementationClassUID = ImplementationClassUID;
                    scpService.ImplementationVersionName = ImplementationVersionName;
                    scpService.TempFolder = TempFolder;
                    scpService.ReceiveAssociate += SCP_ReceiveAssociate;
                    scpService.FileSaved += SCP_FileSaved;

                    // Reads on this association time out after 180000 ms, which is 3 minutes.
                    acceptedSocket.ReceiveTimeout = 180000;

                    // Runs the whole association synchronously, and the handlers above fire during
                    // it. Any exception lands in the catch below, and the using still disposes the
                    // SCP.
                    scpService.Read();

                    scpService.ReceiveAssociate -= SCP_ReceiveAssociate;
                    scpService.FileSaved -= SCP_FileSaved;
                }
                catch (Exception ex)
                {
                    // 오류 메시지와 로그 기록
                    string msg = "An unknown network error has occured.";
                    WriteLog(msg, true, this.write);
                    WriteLog(ex.ToString(), true, this.write);
                }
            }
        }

        // 서버 중지
        public virtual void Stop()
        {
            Dispose(true);
        }

        // 클라이언트로부터 Associate 요청 수신 처리 핸들러
        private void SCP_ReceiveAssociate(object sender, ReceiveAssociateEventArgs e)
        {
            SCP scp = sender as SCP;

            // 익명 사용자 제한 및 CalledAETitle 확인
            if (!IsAnonymous && e.CalledAETitle != AETitle)
            {
                e.Status = A_ASSOCIATE_STATUS.Reject;
                e.Result = AssociateRejectResult.RejectedPermanent;
                e.Source = AssociateRejectSource.ServiceUser;
                e.Reason = (byte)AssociateRejectServiceUserReason.CalledAETitleNotRecognized;

                string log = "AssociateReject: " + AssociateRejectServiceUserReason.CalledAETitleNotRecognized.ToString() + "->" + e.CalledAETitle;
                WriteLog(log, true, this.write);
                return;
            }
            else
            {
                WriteLog("Called AE title: " + e.CalledAETitle, false, this.write);
            }
            WriteLog("Calling AE title: " + e.CallingAETitle, false, this.write);

            // 수신된 IP와 CalledAETitle을 기반으로 허용된 사용자 확인
            User user = null;
            if (Users != null && Users.Length > 0)
            {
                // The first match is by IP only. If an entry exists for the IP, it is narrowed to
                // IP plus calling AE title, so a known IP with another AE title ends up null.
                user = Users.FirstOrDefault(u => u.IPAddress == scp.RemoteIPAddress);
            }
            if (user != null)
            {
                user = Users.FirstOrDefault(u => u.IPAddress == scp.RemoteIPAddress && u.AETitle == e.CallingAETitle);
            }

            // 익명 사용자 허용 및 등록되지 않은 경우, 신규 사용자 등록 요청 처리
            if (AllowAnonymousUsers && user == null)
            {
                ConnectorNetwork ConPort = new ConnectorNetwork();
                var userInfo = new UsersInfo
                {
                    Provider = providerNo,
                    Port = 1000,
                    Name = e.CallingAETitle,
                    IPAddress = scp.RemoteIPAddress,
                    AETitle = e.CallingAETitle,
                };
                var Cert = getCertSettings();
                // .Result blocks this accept thread until the request finishes.
                string result = ConPort.UserAddPostRequest(url + "api/uploader/adduser", userInfo, id, key, Cert).Result;

                // Success is judged by "200" appearing anywhere in the response text.
                if (result.Contains("200"))
                {
                    int cnt = 0;
                    if (Users != null)
                    {
                        cnt = Users.Length;
                    }
                    // The new user is appended to a copy one slot longer and kept only in Users,
                    // so the next association from the same IP and AE title is found here.
                    User[] tmp = new User[cnt + 1];

                    User newUser = new User
                    {
                        AETitle = userInfo.AETitle,
                        IPAddress = userInfo.IPAddress,
                        Port = 1000
                    };

                    for (var i = 0; i < cnt; i++)
                    {
                        tmp[i] = Users[i];
                    }
                    tmp[cnt] = newUser;
                    Users = new User[cnt + 1];
                    Users = tmp;
                    WriteLog("User registration complete. " + result, true, this.write);
                }
                else
                {
                    e.Status = A_ASSOCIATE_STATUS.Reject;
                    e.Result = AssociateRejectResult.RejectedPermanent;
                    e.Source = AssociateRejectSource.ServiceUser;
                    e.Reason = (byte)AssociateRejectServiceUserReason.CallingAETitleNotRecognized;

                    WriteLog("AssociateReject: " + AssociateRejectServiceUserReason.CallingAETitleNotRecognized.ToString() + "->" + e.CallingAETitle, true, write);
                    WriteLog(result, true, this.write);
                    return;
                }
            }
            else if (user == null)
            {
                e.Status = A_ASSOCIATE_STATUS.Reject;
                e.Result = AssociateRejectResult.RejectedPermanent;
                e.Source = AssociateRejectSource.ServiceUser;
                e.Reason = (byte)AssociateRejectServiceUserReason.CallingAETitleNotRecognized;
                WriteLog("AssociateReject: " + AssociateRejectServiceUserReason.CallingAETitleNotRecognized.ToString() + "->" + e.CallingAETitle, true, write);
                return;
            }
            // Reached only by a known user or one just registered.
            e.Status = A_ASSOCIATE_STATUS.Acknowledge;
        }
        private Cert getCertSettings()
        {
            Cert cert = new Cert();
            if (File.Exists(SettingsPath))
            {
                cert = JsonConvert.DeserializeObject<Cert>(File.ReadAllText(SettingsPath));
            }
            // The path is always replaced by the "ce" folder beside the assembly, whatever the
            // settings file holds. Without a settings file, the other fields keep their defaults.
            cert.path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ce");

            return cert;
        }
        // 파일 저장 완료 이벤트 처리: 저장된 파일 이동 및 실패 처리
        private void SCP_FileSaved(object sender, FileSavedEventArgs e)
        {
            SCP scp = (sender as SCP);

            C_STORE_STATUS status = C_STORE_STATUS.Success;
            string file = e.FilePath;
            string aeTitle = scp.CallingAETitle.ToString();
            // On a failed copy or move, the temp file stays and the sender gets OutOfResources. A
            // failed delete still reports Success.
            if (FileMove(file, aeTitle) == false)
            {
                status = C_STORE_STATUS.OutOfResources;
            }
            else
            {
                try
                {
                    File.Delete(e.FilePath);
                }
                catch (System.Exception ex)
                {
                    WriteLog("FailedToSaveData: Failed to delete temp files.", true, this.write);
                    WriteLog(ex.ToString(), true, this.write);
                }
            }

            e.Status = status;
        }

        // 파일 이동 및 후속 처리: 지정된 폴더로 파일 복사 후 이동 및 로컬 폴더 저장 등
        private bool FileMove(string file, string aeTitle)
        {
            string filename = "";
            try
            {
                string temp = DateTime.Now.ToString("yyMMddHHmmssff");
                filename = Path.GetFileNameWithoutExtension(file);

                if (File.Exists(Path.Combine(SaveFolder, filename)) || File.Exists(Path.Combine(SaveFolder, filename + ".dcm")))
                {
                    temp = DateTime.Now.ToString("yyMMddHHmmssff");
                }
                // Copy does not overwrite, so an existing file with the same name throws and the
                // store fails.
                File.Copy(file, Path.Combine(SaveFolder, filename));
            }
            catch (Exception ex)
            {
                WriteLog("File Copy Error.", true, this.write);
                WriteLog(ex.Message, true, this.write);
                return false;
            }
            try
            {
                // .dcm 확장자 추가
                File.Move(Path.Combine(SaveFolder, filename), Path.Combine(SaveFolder, filename + ".dcm"));


                // 로컬 폴더 저장 처리
                if (!string.IsNullOrEmpty(SaveLocalFolder) && Directory.Exists(SaveLocalFolder))
                {
                    string studySeriesFolder = "";
                    ElementSet elements = new ElementSet();

                    // 파일 읽기를 통해 메타 데이터 확인
                    FileInfo fInfo = new FileInfo(file);
                    string sopInstanceUID = "default";
                    using (FileStream fs = fInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (ElementReader reader = new ElementReader(fs))
                    {
                        long size = fs.Length;

                        // 132 bytes is the 128-byte preamble plus the 4-byte "DICM" prefix. A
                        // shorter file is stored under "FilleReadError" with the name "default".
                        if (size < 132)
                        {
                            studySeriesFolder = "FilleReadError";
                        }
                        else
                        {
                            // 파일 시작 부분의 "DICM" 여부 확인
                            fs.Position = 128;
                            if (((fs.ReadByte() << 24) +
                                 (fs.ReadByte() << 16) +
                                 (fs.ReadByte() << 8) +
                                  fs.ReadByte()) != 0x4449434d)
                            {
                                // Without the prefix, elements are read from byte 0 instead of
                                // byte 132.
                                fs.Position = 0;
                            }

                            // 파일 내 Element 읽기
                            while (size > fs.Position)
                            {
                                elements.Add(reader.Read());
                            }

                            // StudyInstanceUID, SeriesInstanceUID, SOPInstanceUID 읽기
                            studySeriesFolder = DataReader.Read(elements[Tag.STUDY_INSTANCE_UID]).ToString();
                            studySeriesFolder += @"\" + DataReader.Read(elements[Tag.SERIES_INSTANCE_UID]).ToString();
                            sopInstanceUID = DataReader.Read(elements[Tag.SOP_INSTANCE_UID]).ToString();
                        }
                    }

                    // 저장 경로가 로컬 폴더 밖을 가리키면 저장하지 않음
                    if (!IsInsideFolder(SaveLocalFolder, SaveLocalFolder + @"\" + studySeriesFolder) ||
                        !IsInsideFolder(SaveLocalFolder, SaveLocalFolder + @"\" + studySeriesFolder + @"\" + sopInstanceUID + ".dcm"))
                    {
                        WriteLog("File Name Change Error.", true, this.write);
                        WriteLog("Invalid local path: " + studySeriesFolder + @"\" + sopInstanceUID, true, this.write);
                        return false;
                    }

                    // 저장 폴더가 없으면 생성
                    if (!Directory.Exists(SaveLocalFolder + @"\" + studySeriesFolder))
                    {
                        Directory.CreateDirectory(SaveLocalFolder + @"\" + studySeriesFolder);
                    }

                    // 파일 복사 (.dcm 확장자를 붙여 저장)
                    File.Copy(file, SaveLocalFolder + @"\" + studySeriesFolder + @"\" + sopInstanceUID + ".dcm", true);
                }

                return true;
            }
            catch (Exception ex)
            {
                WriteLog("File Name Change Error.", true, this.write);
                WriteLog(ex.Message, true, this.write);
                return false;
            }
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // A trailing separator is appended so a sibling with the same prefix does not pass.
            // For example, C:\dicom2\a does not start with C:\dicom\. The comparison ignores case.
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        // 리스너 정리
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                // The flag is set first, so later Stop or Dispose calls do nothing. Active goes
                // false before the listener stops, so the accept callback sees it.
                _disposedValue = true;
                Active = false;
                if (disposing && TcpListener != null)
                {
                    TcpListener listener = TcpListener;
                    // Cleared before Stop so the Begin and Accept guards see null.
                    TcpListener = null;
                    listener.Stop();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
