/*
 * Runs a DICOM network listener for one provider. It accepts TCP connections, wraps each in an
 * SCP, and answers association, storage, query and retrieve events by calling an API handler made
 * for that connection. Start opens the listener and Begin and Accept keep one accept pending. Each
 * Accept serves its association on its own thread while the event handlers reach their handler
 * through the Handlers map. ToQuery turns query identifiers into database filters, and the
 * ToElementSet overloads turn the results back into DICOM elements. Worklist answers also mark the
 * items as sent, and Stop or Dispose clears Active and the listener so the accept loop ends.
 */
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Util;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using DateTime = System.DateTime;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace CALVATIA.DSP.Net
{
    /// <summary>
    /// Server
    /// </summary>
    public class Server : IDisposable
    {
        protected Server() { }
        /// <summary>
        /// Each Server serves one provider number on one port. Creator makes a new API handler for
        /// every accepted connection, and Handlers starts empty; Accept adds and removes its
        /// entries.
        /// </summary>
        public Server(int providerNo, int port, IDICOMApiHandlerCreator creator)
        {
            Port = port;
            ProviderNo = providerNo;
            Creator = creator;
            Handlers = new ConcurrentDictionary<SCP, IDICOMApiHandler>();
        }

        /// <summary>
        /// Null until Start and again after Dispose. Begin and Accept treat a null listener, like a
        /// false Active, as the signal to stop accepting.
        /// </summary>
        private TcpListener TcpListener
        {
            get;
            set;
        }
        /// <summary>
        /// Maps each live SCP association to the API handler created for its connection. The event
        /// handlers get only the SCP as sender, so this map is how they find the right handler. It
        /// is concurrent because several connections are served at once on different threads.
        /// </summary>
        private ConcurrentDictionary<SCP, IDICOMApiHandler> Handlers
        {
            get;
        }
        /// <summary>
        /// Returns the handler that Accept registered for this SCP, or null when the SCP is not in
        /// the map. The event handlers use the result directly, so events are expected only while
        /// Accept holds the entry.
        /// </summary>
        private IDICOMApiHandler GetApi(SCP scp)
        {
            IDICOMApiHandler api;
            Handlers.TryGetValue(scp, out api);
            return api;
        }

        public int Port
        {
            get;
        }

        /// <summary>
        /// Picks the provider configuration for every connection and limits the move-destination
        /// lookup to this provider's users.
        /// </summary>
        public int ProviderNo
        {
            get;
        }

        private string _name;
        /// <summary>
        /// Caches the runtime type's full name on first use, so a subclass logs under its own name.
        /// Every log helper passes it as the class field.
        /// </summary>
        protected string ClassName
        {
            get
            {
                if (_name == null)
                {
                    _name = GetType().FullName;
                }

                return _name;
            }
        }

        private IDICOMApiHandlerCreator Creator
        {
            get;
        }

        /// <summary>
        /// Opens the listener and starts the accept loop. A second call while running does nothing,
        /// because Active is already set or a listener already exists.
        /// </summary>
        public void Start()
        {
            if (Active == true || TcpListener != null)
            {
                return;
            }

            Active = true;
            // Listens on every local interface. The receive buffer is 32 KB (32768 bytes) and the
            // send buffer 16 KB (16384 bytes). Both timeouts are 1000 * 60 * 20 = 1,200,000 ms,
            // which is 20 minutes.
            TcpListener = new TcpListener(IPAddress.Any, Port);
            TcpListener.Server.ReceiveBufferSize = 1024 * 32;
            TcpListener.Server.SendBufferSize = 1024 * 16;
            TcpListener.Server.ReceiveTimeout = 1000 * 60 * 20;
            TcpListener.Server.SendTimeout = 1000 * 60 * 20;
            // The backlog of pending connections is UInt16.MaxValue, which is 65535.
            TcpListener.Start(UInt16.MaxValue);

            Begin();
        }
        /// <summary>
        /// Posts one asynchronous accept. Start calls it once and Accept calls it once per accepted
        /// socket, so at most one accept is pending at a time.
        /// </summary>
        private void Begin()
        {
            // After Stop this returns without posting, which ends the loop.
            if (Active == false || TcpListener == null)
            {
                return;
            }

            TcpListener.BeginAcceptSocket(Accept, Guid.NewGuid());
        }
        /// <summary>
        /// The log helpers tag each entry with the handler's Id and ClassName. Callers pass the
        /// member name explicitly, which replaces the CallerMemberName default.
        /// </summary>
        private void Info(IDICOMApiHandler api, string message, [CallerMemberName]string memberName = "")
        {
            api.DICOMServerLogger.Info(api.Id, ClassName, memberName, message);
        }
        private void Warning(IDICOMApiHandler api, string message, [CallerMemberName]string memberName = "")
        {
            api.DICOMServerLogger.Warning(api.Id, ClassName, memberName, message);
        }
        private void Error(IDICOMApiHandler api, string message, Exception ex, [CallerMemberName]string memberName = "")
        {
            api.DICOMServerLogger.Error(api.Id, ClassName, memberName, message, ex);
        }
        /// <summary>
        /// Completion callback for one accepted connection. It serves that connection to the end on
        /// the callback's thread, then unregisters it and disposes its SCP.
        /// </summary>
        private void Accept(IAsyncResult ar)
        {
            // The pending accept still completes after Stop. A false Active or a null listener
            // makes it return before EndAcceptSocket touches the stopped listener.
            if (Active == false || TcpListener == null)
            {
                return;
            }
            var socket = TcpListener.EndAcceptSocket(ar);
            // The next accept is posted before this connection is served, because the rest of this
            // method handles the whole association before it returns. Posting it later would hold
            // other clients off until this one finishes.
            Begin();
            // A new handler for each connection. It supplies the SCP configuration for ProviderNo
            // and receives every event raised for this association.
            var api = Creator.Create();
            var remote = socket.RemoteEndPoint as IPEndPoint;
            Info(api, "TCP connection accepted from " + remote.Address.ToString() + ":" + remote.Port.ToString(), "Accept");
            // The using block disposes the SCP on every exit: early return, exception or normal
            // end.
            using (var scp = new SCP(socket, false, api.GetSCPConfig(ProviderNo)))
            {
                try
                {
                    // Registration must come before Read, because every event handler finds its
                    // api through Handlers. The finally block removes the entry even after an
                    // early return.
                    if (Handlers.TryAdd(scp, api) == false)
                    {
                        return;
                    }
                    // A configuration without a provider is dropped before any handler is attached
                    // or any data read.
                    if (scp == null || scp.Config == null || scp.Config.Provider == null)
                    {
                        return;
                    }

                    // The five handlers are attached only around Read and detached afterwards in
                    // the same set.
                    scp.ReceiveAssociate += SCP_ReceiveAssociate;
                    scp.FileSaved += SCP_FileSaved;
                    scp.ReceiveQuery += SCP_ReceiveQuery;
                    scp.ReceiveRetrieve += SCP_ReceiveRetrieve;
                    scp.ReceiveStorage += SCP_ReceiveStorage;

                    scp.Read();

                    scp.ReceiveAssociate -= SCP_ReceiveAssociate;
                    scp.FileSaved -= SCP_FileSaved;
                    scp.ReceiveQuery -= SCP_ReceiveQuery;
                    scp.ReceiveRetrieve -= SCP_ReceiveRetrieve;
                    scp.ReceiveStorage -= SCP_ReceiveStorage;

                }
                catch (Exception ex)
                {
                    // Any failure is logged under this connection's handler. The exception skipped
                    // the detach lines, so the event subscriptions are still attached when
                    // RaiseReceiveStorage is called.
                    Error(api, "An unknown network error has occured.", ex, "Accept");
                    scp.RaiseReceiveStorage();
                }
                finally
                {
                    // Always unregisters the association, including after an early return or an
                    // exception.
                    Handlers.TryRemove(scp, out api);
                }
            }
        }
        /// <summary>
        /// Decides whether to acknowledge or reject an A-ASSOCIATE request and writes the decision
        /// into the event args. The checks run in order: the called AE title, then the calling AE
        /// title, then automatic registration of unknown callers. The first check that fails sets
        /// Status to Reject with a result, source and reason and returns. Status becomes
        /// Acknowledge only when all of them pass.
        /// </summary>
        private void SCP_ReceiveAssociate(object sender, ReceiveAssociateEventArgs e)
        {
            var scp = sender as SCP;
            var api = GetApi(scp);

            // An anonymous provider accepts any called AE title. Otherwise the called title must
            // equal the provider's AETitle, or the request is rejected as an unrecognised called
            // title.
            if (scp.Config.Provider.IsAnonymous == false && e.CalledAETitle != scp.Config.Provider.AETitle)
            {
                e.Status = A_ASSOCIATE_STATUS.Reject;
                e.Result = AssociateRejectResult.RejectedPermanent;
                e.Source = AssociateRejectSource.ServiceUser;
                e.Reason = (byte)AssociateRejectServiceUserReason.CalledAETitleNotRecognized;

                var wmessage_called_ae_title = "AssociateReject: " + AssociateRejectServiceUserReason.CalledAETitleNotRecognized.ToString() + "->" + e.CalledAETitle;
                Warning(api, wmessage_called_ae_title, "SCP_ReceiveAssociate");
                return;
            }

            Info(api, "Called AE title: " + e.CalledAETitle, "SCP_ReceiveAssociate");
            Info(api, "Calling AE title: " + e.CallingAETitle, "SCP_ReceiveAssociate");

            // Gets the provider's registered users and takes the first whose AETitle equals the
            // calling title. A null or empty list leaves usr null.
            var users = api.FindUsersFromProvider(scp.Config.Provider.No);
            User usr = null;
            if (users != null && users.Length > 0)
            {
                usr = users.FirstOrDefault(u => u.AETitle == e.CallingAETitle);
            }

            // An unknown caller is rejected here only when the provider does not allow anonymous
            // users. Otherwise it is registered below.
            if (scp.Config.Provider.AllowAnonymousUsers == false && usr == null)
            {
                e.Status = A_ASSOCIATE_STATUS.Reject;
                e.Result = AssociateRejectResult.RejectedPermanent;
                e.Source = AssociateRejectSource.ServiceUser;
                e.Reason = (byte)AssociateRejectServiceUserReason.CallingAETitleNotRecognized;

                var wmessage_calling_ae_title = "AssociateReject: " + AssociateRejectServiceUserReason.CallingAETitleNotRecognized.ToString() + "->" + e.CallingAETitle;
                Warning(api, wmessage_calling_ae_title, "SCP_ReceiveAssociate");
                return;
            }

            // Registers an unknown caller automatically. For example, calling title MOD1 becomes
            // user 0 of this provider, with MOD1 as both AE title and name, the remote IP address
            // and port 1000.
            if (usr == null)
            {
                usr = new User(0, scp.Config.Provider.No);
                usr.AETitle = e.CallingAETitle;
                usr.IPAddress = scp.RemoteIPAddress;
                usr.Port = 1000;
                usr.Name = e.CallingAETitle;

                // The result of AddUser decides the outcome. -1 rejects with a local-limit reason,
                // logged as the device maximum. 0 rejects with no reason given. Any other value
                // continues to Acknowledge.
                var result = api.AddUser(usr);
                if (result == -1)
                {
                    e.Status = A_ASSOCIATE_STATUS.Reject;
                    e.Result = AssociateRejectResult.RejectedPermanent;
                    e.Source = AssociateRejectSource.ServiceProviderPresentationRelatedFunction;
                    e.Reason = (byte)AssociateRejectServiceProviderPresentationRelatedFunctionReason.LocalLimitExceeded;

                    var wmessage_pre = "AssociateReject: " + AssociateRejectServiceProviderPresentationRelatedFunctionReason.LocalLimitExceeded.ToString() + "->MaxNumberOfDicomDevice";
                    Warning(api, wmessage_pre, "SCP_ReceiveAssociate");
                    return;
                }
                else if (result == 0)
                {
                    e.Status = A_ASSOCIATE_STATUS.Reject;
                    e.Result = AssociateRejectResult.RejectedPermanent;
                    e.Source = AssociateRejectSource.ServiceProviderACSERelatedFunction;
                    e.Reason = (byte)AssociateRejectServiceProviderACSERelatedFunctionReason.NoReasonGiven;

                    var wmessage_act = "AssociateReject: " + AssociateRejectServiceProviderACSERelatedFunctionReason.NoReasonGiven.ToString() + "->Could not add new user.";
                    Warning(api, wmessage_act, "SCP_ReceiveAssociate");
                    return;
                }
            }
            e.Status = A_ASSOCIATE_STATUS.Acknowledge;
        }
        /// <summary>
        /// Runs when a storage transfer has finished writing files into e.SavedFolder. It does
        /// nothing when the folder name is empty, the folder is missing, or the result is None or
        /// includes Failed. A folder with exactly one file is converted and imported directly; any
        /// other file count goes to a folder import.
        /// </summary>
        private void SCP_ReceiveStorage(object sender, ReceiveStorageEventArgs e)
        {
            if (String.IsNullOrEmpty(e.SavedFolder))
            {
                return;
            }

            if (e.Result == ReceiveStorageResult.None)
            {
                return;
            }
            // HasFlag also skips a combined result that includes Failed.
            if (e.Result.HasFlag(ReceiveStorageResult.Failed))
            {
                return;
            }

            var di = new System.IO.DirectoryInfo(e.SavedFolder);
            if (di.Exists == false)
            {
                return;
            }

            var scp = sender as SCP;
            var api = GetApi(scp);

            // Zero files also take the folder-import branch, because only a count of exactly one
            // is handled separately.
            var files = di.GetFiles();
            if (files.Length == 1)
            {
                var filepath = files[0].FullName;
                // ToJpegLossLess takes the trimmed called AE title and returns the path to import.
                // A returned path that differs from the original means a converted copy was
                // written.
                filepath = api.ToJpegLossLess(filepath, scp.CalledAETitle.ToString().Trim());
                api.Import(filepath, DBMethod.Storage, null, scp.Config.Provider.Institution, true);
                
                try
                {
                    // The original is deleted only when a converted copy was imported in its
                    // place. A failed delete is written to the console and goes to no logger.
                    if (filepath != files[0].FullName)
                    {
                        files[0].Delete();    
                    }
                }
                catch (Exception exce)
                {
                    Console.WriteLine(exce.ToString());
                }
            }
            else
            {
                // The folder import gets a source tag made of the called and calling AE titles
                // joined by a colon, such as SERVER:MOD1.
                api.FolderImport(e.SavedFolder, DBMethod.Storage, scp.Config.Provider.Institution, true, scp.CalledAETitle + ":" + scp.CallingAETitle);
            }
        }
        /// <summary>
        /// Imports each received file as soon as it is saved and sets the C-STORE response status
        /// from the import result. Failures are logged first, then the status is mapped, then the
        /// temporary file is removed if the import fully succeeded.
        /// </summary>
        private void SCP_FileSaved(object sender, FileSavedEventArgs e)
        {
            var scp = sender as SCP;
            var status = C_STORE_STATUS.Success;

            var api = GetApi(scp);
            // The import gets the file path, the calling AE title and the provider's institution.
            // Its Status drives both the logging and the reply.
            var result = api.Import(e.FilePath, scp.CallingAETitle.ToString(), DBMethod.Storage, null, scp.Config.Provider.Institution);
           
            if (result.Status != ImportStatus.Success)
            {
                var message = "FailedToSaveData: " + api.GetImportStatusMessage(result.Status);
                if (result.Exception != null)
                {
                    // A backup error carries several exceptions. Each is logged as a separate
                    // error entry with the same message.
                    if (result.Exception is BackupErrorException)
                    {
                        foreach (var innerEx in (result.Exception as BackupErrorException).Exceptions)
                        {
                            Error(api, message, innerEx, "SCP_FileSaved");
                        }
                    }
                    else
                    {
                        Error(api, message, result.Exception, "SCP_FileSaved");
                    }
                }
                else
                {
                    Warning(api, message, "SCP_FileSaved");
                }
            }

            // Success and CouldNotSaveFileBackup reply Success. CouldNotRead and any status not
            // listed reply CannotUnderstand. SourceNotFound, a failed main-file or database save,
            // and LimitOver reply OutOfResources. The initial Success assigned above is always
            // replaced here.
            switch (result.Status)
            {
                case ImportStatus.Success:
                case ImportStatus.CouldNotSaveFileBackup:
                    status = C_STORE_STATUS.Success;
                    break;
                case ImportStatus.CouldNotRead:
                    status = C_STORE_STATUS.CannotUnderstand;
                    break;
                case ImportStatus.SourceNotFound:
                case ImportStatus.CouldNotSaveFileMain:
                case ImportStatus.CouldNotSaveDB:
                case ImportStatus.LimitOver:
                    status = C_STORE_STATUS.OutOfResources;
                    break;
                default:
                    status = C_STORE_STATUS.CannotUnderstand;
                    break;
            }

            // The received file is deleted only on full success. With CouldNotSaveFileBackup the
            // sender is told Success while the file stays on disk. A failed delete is logged and
            // does not change the status.
            if (result.Status == ImportStatus.Success)
            {
                try
                {
                    System.IO.File.Delete(e.FilePath);
                }
                catch (Exception ex)
                {
                    var log = "FailedToSaveData: Failed to delete temp files.";
                    Error(api, log, ex, "SCP_FileSaved");
                }
            }

            e.Status = status;
        }
        /// <summary>
        /// Prepares a C-MOVE. It finds the matching instances with the same query builder as C-FIND
        /// and resolves the destination's address and port from the registered user with the move
        /// AE title. It then hands over a list of files that is evaluated later. Any exception
        /// while preparing logs an error and replies OutOfResources.
        /// </summary>
        private void SCP_ReceiveRetrieve(object sender, ReceiveRetrieveEventArgs e)
        {
            var scp = sender as SCP;
            var status = C_FIND_STATUS.Success;

            var api = GetApi(scp);

            try
            {
                Info(api, "MoveAETitle:" + e.MoveAETitle, "SCP_ReceiveRetrieve");
                string[] QuerySpecificCharacterSet;
                // The filter is built for e.QueryLevel exactly as received; the Patient-to-Study
                // change made for C-FIND is not applied here.
                var query = ToQuery(api, e.QueryLevel, e.ElementSet, api.GetDefaultSpecificCharacterSets(), scp.Config.Provider.Institution, out QuerySpecificCharacterSet);
                var instances = api.SearchInstances(0, -1, query, null).Items;

                // The destination is the first user of this provider registered with the move AE
                // title. Its stored IP string must parse and its port is cast to ushort. If no
                // user matches, the indexing throws and the request ends with OutOfResources.
                var move = api.FindUsersFromAETitle(ProviderNo, e.MoveAETitle)[0];
                e.MoveIPAddress = IPAddress.Parse(move.IPAddress);
                e.MovePort = (ushort)move.Port;

                // Select is deferred. Each GetFile call runs, blocking on its task through Result,
                // only when the items are enumerated, not while this method runs.
                e.Items = instances.Select(i =>
                {
                    return new RetrieveItem(System.Threading.Tasks.Task.Run(async () =>
                    {
                        return await api.GetFile(i);
                    }).Result, i.SOPClassUID, i.TransferSyntaxUID);
                });
            }
            catch (Exception ex)
            {
                var message = "FailedToMoveData: An error occurred while preparing the data.";
                Error(api, message, ex, "SCP_ReceiveRetrieve");
                status = C_FIND_STATUS.OutOfResources;
            }

            e.Status = status;
        }
        /// <summary>
        /// Answers a C-FIND. It builds a filter with ToQuery, runs the search for the query level,
        /// and turns every hit into an ElementSet. With no institution record or no filter the
        /// reply is an empty list with Success. An unknown level gives an empty list with
        /// CannotUnderstand, and an exception gives OutOfResources and leaves Results unset.
        /// </summary>
        private void SCP_ReceiveQuery(object sender, ReceiveQueryEventArgs e)
        {
            var scp = sender as SCP;
            var status = C_FIND_STATUS.Success;

            var api = GetApi(scp);
            try
            {
                List<ElementSet> results = new List<ElementSet>();
                // The institution record gives the name written into worklist answers. Without it
                // nothing is searched.
                var instution = api.FindInstitution(scp.Config.Provider.Institution);
                if (instution != null)
                {
                    // A PATIENT request is filtered as STUDY, so the institution filter and the
                    // allowed fields come from the study level, and patients are then derived from
                    // matching studies. The switch below still dispatches on the original level.
                    var level = e.QueryLevel;
                    if (level == QueryRetrieveLevel.Patient)
                    {
                        level = QueryRetrieveLevel.Study;
                    }
            
                    string[] QuerySpecificCharacterSet;
                    // QuerySpecificCharacterSet receives the character sets named in the request.
                    // Only the worklist branch reads it.
                    var query = ToQuery(api, level, e.ElementSet, api.GetDefaultSpecificCharacterSets(), scp.Config.Provider.Institution, out QuerySpecificCharacterSet);
                    if (query != null)
                    {
                        // Dispatch is on the level's string form: PATIENT, STUDY, SERIES, IMAGE or
                        // WORKLIST. Any other string falls to CannotUnderstand.
                        switch (e.QueryLevel.ToString())
                        {
                            case "PATIENT":
                                var patients = api.SearchPatientsFromStudies(query);
                                for (int i=0; i < patients.Length; i++)
                                {
                                    var instance = patients[i];
                                    results.Add(ToElementSet(instance, e.TransferSyntaxUID));
                                }
                                break;
                            case "STUDY":
                                // A filter that renders as an empty string has no conditions. The
                                // studies are then read through AllStudies instead of a search.
                                if (query.ToString() == "")
                                {
                                    var allStudies = api.AllStudies(0, -1).Items;
                                    for (int i = 0; i < allStudies.Length; i++)
                                    {
                                        var instance = allStudies[i];
                                        results.Add(ToElementSet(instance, e.TransferSyntaxUID));
                                    }
                                }
                                else
                                {
                                    var studies = api.SearchStudies(0, -1, query).Items;
                                    for (int i = 0; i < studies.Length; i++)
                                    {
                                        var instance = studies[i];
                                        results.Add(ToElementSet(instance, e.TransferSyntaxUID));
                                    }
                                }
                                break;
                            case "SERIES":
                                var series = api.SearchSeries(0, -1, query).Items;
                                for (int i = 0; i < series.Length; i++)
                                {
                                    var instance = series[i];
                                    results.Add(ToElementSet(instance, e.TransferSyntaxUID));
                                }
                                break;
                            case "IMAGE":
                                var instances = api.SearchInstances(0, -1, query).Items;
                                for (int i = 0; i < instances.Length; i++)
                                {
                                    var instance = instances[i];
                                    results.Add(ToElementSet(instance, e.TransferSyntaxUID));
                                }
                                break;
                            case "WORKLIST":

						        // Base worklist filter: not deleted, Disabled equal to 0, and
						        // neither SendAt nor ReceivedAt set. An item is therefore offered
						        // only until it has been sent or received.
						        var mwmBase_disabled = new FieldQuery("Disabled", SqlOperator.Equal, 0, System.Data.DbType.Int32);
						        var mwmBase_isNullSendAt = new IsNullQuery("SendAt");
						        var mwmBase_isNullReceivedAt = new IsNullQuery("ReceivedAt");
						        var mwmBase = new AndQuery(new IsNullQuery("DeletedAt"), mwmBase_disabled, mwmBase_isNullSendAt, mwmBase_isNullReceivedAt);

                                List<ModalityWork> worklist = new List<ModalityWork>();

                                // When the request's conditions render to something, they are
                                // ANDed with the base filter; otherwise the base filter is used
                                // alone.
                                if (query.ToString() == "")
                                {
                                    query = mwmBase;
                                }
                                else
                                {
                                    query = new AndQuery(query, mwmBase);
                                }

                                // An mwm folder under the log folder turns on writing of the
                                // rendered database query. Each query gets its own file named with
                                // a millisecond timestamp, and appends go through the shared lock.
                                var mwm_folder = api.GetLogFolder();
                                mwm_folder = System.IO.Path.Combine(mwm_folder, "mwm");
                                var mwm_di = new System.IO.DirectoryInfo(mwm_folder);
                                if (mwm_di.Exists == true)
                                {
                                    var msg1 = "[MWM-DB-QUERY]" + Environment.NewLine + query.ToStringWithExplicitValue();
                                    System.Diagnostics.Debug.WriteLine(msg1);
                                    mwm_folder = System.IO.Path.Combine(mwm_folder, "mwm-db-query-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".log");
                                    lock (_logFileLock)
                                    {
                                        System.IO.File.AppendAllText(mwm_folder, msg1);
                                    }
                                }

                                // When the request names exactly one character set, written ISO_IR
                                // 100 or ISO IR 100, and the configured default is exactly ISO
                                // 2022 IR 100, the default passed on becomes ISO_IR 100.
                                // ToElementSet writes that default for items that have no
                                // character set of their own. Any other combination keeps the
                                // configured default.
                                var originDefaultSpecificCharacterSet = api.GetDefaultSpecificCharacterSets();
                                if (QuerySpecificCharacterSet != null && QuerySpecificCharacterSet.Length == 1)
                                {
                                    if (QuerySpecificCharacterSet[0] == "ISO_IR 100" || QuerySpecificCharacterSet[0] == "ISO IR 100")
                                    {
                                        if (originDefaultSpecificCharacterSet != null && originDefaultSpecificCharacterSet.Length == 1)
                                        {
                                            if (originDefaultSpecificCharacterSet[0] == "ISO 2022 IR 100")
                                            {
                                                originDefaultSpecificCharacterSet = new[] { "ISO_IR 100" };
                                            }
                                        }
                                    }
                                }
                                // Only items with no AE title, or with the calling AE title, are
                                // returned. Other items that match the filter are skipped.
                                var worklists = api.SearchModalityWorks(0, -1, query).Items;
                                for (int i = 0; i < worklists.Length; i++)
                                {
                                    var instance = worklists[i];
                                    if (String.IsNullOrEmpty(instance.AETitle) == true ||
                                        scp.CallingAETitle.ToString() == instance.AETitle)
                                    {
                                        worklist.Add(instance);
                                        results.Add(ToElementSet(instance, scp.CallingAETitle, e.TransferSyntaxUID, instution.Name, originDefaultSpecificCharacterSet));
                                    }
                                }

                                // Unless GetMWMNotProgress is true, every returned item gets the
                                // current UTC time in SendAt and the caller's AE title, so the
                                // SendAt filter above leaves it out of later queries. For example,
                                // two items returned to MOD1 both get SendAt set and AETitle MOD1,
                                // and a repeated query returns neither.
                                if (api.GetMWMNotProgress() == false && worklist.Count > 0)
                                {
                                    var now = DateTime.UtcNow;
                                    foreach (var item in worklist)
                                    {
                                        item.SendAt = now;
                                        item.AETitle = scp.CallingAETitle.ToString();
                                        api.UpdateModalityWork(item);
                                    }
                                }

                                break;
                            default:
                                status = C_FIND_STATUS.CannotUnderstand;
                                break;
                        }
                    }
                }
                e.Results = results;
            }
            catch (Exception ex)
            {
                var message = "FailedToFindData: An error occurred while preparing the data.";
                Error(api, message, ex, "SCP_ReceiveQuery");
                status = C_FIND_STATUS.OutOfResources;
            }

            e.Status = status;
        }

        /// <summary>
        /// Builds the IMAGE-level C-FIND answer for one instance: SOP Instance UID, the level and
        /// the instance number. As in every builder here, a missing value is sent as a zero-length
        /// element. The builder first sets that attribute's VR on the creator, then calls Create(),
        /// so the attribute is present but empty rather than left out.
        /// </summary>
        private ElementSet ToElementSet(Instance instance, string transferSyntaxUID)
        {
            var result = new ElementSet();
            var ec = new ElementCreator(Tag.SOP_INSTANCE_UID, transferSyntaxUID);
            result.Add(ec.Create(new UID(instance.SOPInstanceUID)));
            ec = new ElementCreator(Tag.QUERY_RETRIEVE_LEVEL, transferSyntaxUID);
            result.Add(ec.Create(QueryRetrieveLevel.Image));
            ec = new ElementCreator(Tag.INSTANCE_NUMBER, transferSyntaxUID);
            if (instance.InstanceNumber != null)
            {
                result.Add(ec.Create(new IntegerString(instance.InstanceNumber.Value)));
            }
            else
            {
                ec.VR = VR.IS;
                result.Add(ec.Create());
            }
            return result;
        }
        /// <summary>
        /// Builds the SERIES-level answer. The count of related instances is always written. Text
        /// fields use the series' own character set, and each field with no value is sent empty.
        /// </summary>
        private ElementSet ToElementSet(Series series, string transferSyntaxUID)
        {
            var result = new ElementSet();
            var ec = new ElementCreator(Tag.SERIES_INSTANCE_UID, transferSyntaxUID);
            result.Add(ec.Create(new UID(series.SeriesInstanceUID)));
            ec = new ElementCreator(Tag.QUERY_RETRIEVE_LEVEL, transferSyntaxUID);
            result.Add(ec.Create(QueryRetrieveLevel.Series));
            ec = new ElementCreator(Tag.NUMBER_OF_SERIES_RELATED_INSTANCES, transferSyntaxUID);
            result.Add(ec.Create(new IntegerString(series.NumberOfSeriesRelatedInstances)));
            ec = new ElementCreator(Tag.SERIES_NUMBER, transferSyntaxUID);
            if (series.SeriesNumber != null)
            {
                result.Add(ec.Create(new IntegerString(series.SeriesNumber.Value)));
            }
            else
            {
                ec.VR = VR.IS;
                result.Add(ec.Create());
            }

            if (!string.IsNullOrEmpty(series.SpecificCharacterSet))
            {
                // A stored value with backslash separators becomes a multi-valued element. Two
                // names separated by a backslash give two CodeString values, and empty segments
                // are dropped.
                var splits = series.SpecificCharacterSet.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (splits != null && splits.Length > 0)
                {
                    ec = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, transferSyntaxUID);
                    result.Add(ec.Create(splits.Select(s => new CodeString(s)).ToArray()));
                }
            }

            ec = new ElementCreator(Tag.SERIES_DESCRIPTION, transferSyntaxUID);
            if (!String.IsNullOrEmpty(series.SeriesDescription))
            {
                // Text values are encoded with the record's own character set, and carriage
                // returns and line feeds are replaced with spaces so the value stays on one line.
                result.Add(ec.Create(series.SpecificCharacterSet, StringVR.LO, series.SeriesDescription.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.LO;
                result.Add(ec.Create());
            }
    
            ec = new ElementCreator(Tag.MODALITY, transferSyntaxUID);
            if (!String.IsNullOrEmpty(series.Modality))
            {
                result.Add(ec.Create(new CodeString(series.Modality)));
            }
            else
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.SERIES_DATE, transferSyntaxUID);
            // Exactly ten characters are required, matching the yyyy/MM/dd form. Removing the
            // slashes gives the eight-digit DICOM date, and any other length is sent empty.
            if (!String.IsNullOrEmpty(series.SeriesDate) && series.SeriesDate.Length == 10)
            {
                result.Add(ec.Create(new Date(series.SeriesDate.Replace("/", ""))));
            }
            else
            {
                ec.VR = VR.DA;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.SERIES_TIME, transferSyntaxUID);
            // Any time string longer than one character is accepted. Removing the colons turns
            // hh:mm:ss into hhmmss.
            if (!String.IsNullOrEmpty(series.SeriesTime) && series.SeriesTime.Length > 1)
            {
                result.Add(ec.Create(new Time(series.SeriesTime.Replace(":", ""))));
            }
            else
            {
                ec.VR = VR.TM;
                result.Add(ec.Create());
            }
           
            ec = new ElementCreator(Tag.BODY_PART_EXAMINED, transferSyntaxUID);
            if (!String.IsNullOrEmpty(series.BodyPartExamined))
            {
                result.Add(ec.Create(new CodeString(series.BodyPartExamined.Replace('\r', ' ').Replace('\n', ' '), true)));
            }
            else
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            return result;
        }
        private ElementSet ToElementSet2(Study study, string transferSyntaxUID)
        {
            var result = new ElementSet();
            var ec = new ElementCreator(Tag.STUDY_INSTANCE_UID, transferSyntaxUID);
            result.Add(ec.Create(new UID(study.StudyInstanceUID)));
            ec = new ElementCreator(Tag.PATIENT_ID, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.PatientID))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, StringVR.LO, study.PatientID));
            }
            else
            {
                ec.VR = VR.LO;
                result.Add(ec.Create());
            }
            if (!string.IsNullOrEmpty(study.SpecificCharacterSet))
            {
                var splits = study.SpecificCharacterSet.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (splits != null && splits.Length > 0)
                {
                    ec = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, transferSyntaxUID);
                    result.Add(ec.Create(splits.Select(s => new CodeString(s)).ToArray()));
                }
            }
            ec = new ElementCreator(Tag.PATIENT_NAME, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.PatientName))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, StringVR.PN, study.PatientName));
            }
            else
            {
                ec.VR = VR.PN;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_SEX, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.PatientSex))
            {
                result.Add(ec.Create(new CodeString(study.PatientSex)));
            }
            else
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_BIRTH_DATE, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.PatientBirthDate) && study.PatientBirthDate.Length == 10)
            {
                result.Add(ec.Create(new Date(study.PatientBirthDate.Replace("/", ""))));
            }
            else
            {
                ec.VR = VR.DA;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_DESCRIPTION, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.StudyDescription))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, StringVR.LO, study.StudyDescription.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.LO;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_ID, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.StudyID))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, StringVR.SH, study.StudyID.Replace('\r', ' ').Replace('\n', ' ')));

            }
            else
            {
                ec.VR = VR.SH;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.ACCESSION_NUMBER, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.AccessionNumber))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, StringVR.SH, study.AccessionNumber.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.SH;
                result.Add(ec.Create());
            }
            return result;
        }
        /// <summary>
        /// Builds the STUDY-level answer. It holds the related series and instance counts, patient
        /// data, modalities, date and time, descriptive fields, institution name and patient
        /// comments. Missing values are sent as empty elements.
        /// </summary>
        private ElementSet ToElementSet(Study study, string transferSyntaxUID)
        {
            var result = new ElementSet();
            var ec = new ElementCreator(Tag.STUDY_INSTANCE_UID, transferSyntaxUID);
            result.Add(ec.Create(new UID(study.StudyInstanceUID)));
            ec = new ElementCreator(Tag.QUERY_RETRIEVE_LEVEL, transferSyntaxUID);
            result.Add(ec.Create(QueryRetrieveLevel.Study));
            ec = new ElementCreator(Tag.NUMBER_OF_STUDY_RELATED_SERIES, transferSyntaxUID);
            result.Add(ec.Create(new IntegerString(study.NumberOfStudyRelatedSeries)));
            ec = new ElementCreator(Tag.NUMBER_OF_STUDY_RELATED_INSTANCES, transferSyntaxUID);
            result.Add(ec.Create(new IntegerString(study.NumberOfStudyRelatedInstances)));
            ec = new ElementCreator(Tag.PATIENT_ID, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.PatientID))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, StringVR.LO, study.PatientID));
            }
            else
            {
                ec.VR = VR.LO;
                result.Add(ec.Create());
            }
            if (!string.IsNullOrEmpty(study.SpecificCharacterSet))
            {
                var splits = study.SpecificCharacterSet.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (splits != null && splits.Length > 0)
                {
                    ec = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, transferSyntaxUID);
                    result.Add(ec.Create(splits.Select(s => new CodeString(s)).ToArray()));
                }
            }
            ec = new ElementCreator(Tag.PATIENT_NAME, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.PatientName))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, StringVR.PN, study.PatientName));
            }
            else
            {
                ec.VR = VR.PN;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_SEX, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.PatientSex))
            {
                result.Add(ec.Create(new CodeString(study.PatientSex)));
            }
            else
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_BIRTH_DATE, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.PatientBirthDate) && study.PatientBirthDate.Length == 10)
            {
                result.Add(ec.Create(new Date(study.PatientBirthDate.Replace("/", ""))));
            }
            else
            {
                ec.VR = VR.DA;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.MODALITIES_IN_STUDY, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.ModalitiesInStudy))
            {
                // ModalitiesInStudy is stored separated by spaces, and each word becomes one
                // value, so "CT MR" gives two CodeString values. A string of only spaces gives no
                // words and is sent empty.
                var values = study.ModalitiesInStudy.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (values != null && values.Length > 0)
                {
                    result.Add(ec.Create(values.Select(v => new CodeString(v)).ToArray()));
                }
                else
                {
                    ec.VR = VR.CS;
                    result.Add(ec.Create());
                }
            }
            else
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_DATE, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.StudyDate) && study.StudyDate.Length == 10)
            {
                result.Add(ec.Create(new Date(study.StudyDate.Replace("/", ""))));
            }
            else
            {
                ec.VR = VR.DA;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_TIME, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.StudyTime) && study.StudyTime.Length > 1)
            {
                result.Add(ec.Create(new Time(study.StudyTime.Replace(":", ""))));
            }
            else
            {
                ec.VR = VR.TM;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_DESCRIPTION, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.StudyDescription))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, StringVR.LO, study.StudyDescription.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.LO;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_ID, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.StudyID))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, StringVR.SH, study.StudyID.Replace('\r', ' ').Replace('\n', ' ')));

            }
            else
            {
                ec.VR = VR.SH;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.ACCESSION_NUMBER, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.AccessionNumber))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, StringVR.SH, study.AccessionNumber.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.SH;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.INSTITUTION_NAME, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.InstitutionName))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, StringVR.LO, study.InstitutionName.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.LO;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_COMMENTS, transferSyntaxUID);
            if (!String.IsNullOrEmpty(study.PatientComments))
            {
                result.Add(ec.Create(study.SpecificCharacterSet, TextVR.LT, study.PatientComments));
            }
            else
            {
                ec.VR = VR.LT;
                result.Add(ec.Create());
            }
            return result;
        }
        /// <summary>
        /// Builds the PATIENT-level answer from a patient record derived from studies, including
        /// its counts of related studies, series and instances.
        /// </summary>
        private ElementSet ToElementSet(Patient patient, string transferSyntaxUID)
        {
            var result = new ElementSet();
            var ec = new ElementCreator(Tag.QUERY_RETRIEVE_LEVEL, transferSyntaxUID);
            result.Add(ec.Create(QueryRetrieveLevel.Patient));
            ec = new ElementCreator(Tag.NUMBER_OF_PATIENT_RELATED_STUDIES, transferSyntaxUID);
            result.Add(ec.Create(new IntegerString(patient.NumberOfPatientRelatedStudies)));
            ec = new ElementCreator(Tag.NUMBER_OF_PATIENT_RELATED_SERIES, transferSyntaxUID);
            result.Add(ec.Create(new IntegerString(patient.NumberOfPatientRelatedSeries)));
            ec = new ElementCreator(Tag.NUMBER_OF_PATIENT_RELATED_INSTANCES, transferSyntaxUID);
            result.Add(ec.Create(new IntegerString(patient.NumberOfPatientRelatedInstances)));
            ec = new ElementCreator(Tag.PATIENT_ID, transferSyntaxUID);
            if (!String.IsNullOrEmpty(patient.PatientID))
            {
                result.Add(ec.Create(patient.SpecificCharacterSet, StringVR.LO, patient.PatientID));
            }
            else
            {
                ec.VR = VR.LO;
                result.Add(ec.Create());
            }
            if (!string.IsNullOrEmpty(patient.SpecificCharacterSet))
            {
                var splits = patient.SpecificCharacterSet.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (splits != null && splits.Length > 0)
                {
                    ec = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, transferSyntaxUID);
                    result.Add(ec.Create(splits.Select(s => new CodeString(s)).ToArray()));
                }
            }
            ec = new ElementCreator(Tag.PATIENT_NAME, transferSyntaxUID);
            if (!String.IsNullOrEmpty(patient.PatientName))
            {
                result.Add(ec.Create(patient.SpecificCharacterSet, StringVR.PN, patient.PatientName));
            }
            else
            {
                ec.VR = VR.PN;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_BIRTH_DATE, transferSyntaxUID);
            if (!String.IsNullOrEmpty(patient.PatientBirthDate) && patient.PatientBirthDate.Length == 10)
            {
                result.Add(ec.Create(new Date(patient.PatientBirthDate.Replace("/", ""))));
            }
            else
            {
                ec.VR = VR.DA;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_SEX, transferSyntaxUID);
            if (!String.IsNullOrEmpty(patient.PatientSex))
            {
                result.Add(ec.Create(new CodeString(patient.PatientSex)));
            }
            else
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_COMMENTS, transferSyntaxUID);
            if (!String.IsNullOrEmpty(patient.PatientComments))
            {
                result.Add(ec.Create(patient.SpecificCharacterSet, TextVR.LT, patient.PatientComments));
            }
            else
            {
                ec.VR = VR.LT;
                result.Add(ec.Create());
            }
            return result;
        }
        /// <summary>
        /// Builds one worklist answer item. The character set element comes from the item's own
        /// value, otherwise the given defaults, otherwise ISO_IR 6. The institution name comes from
        /// the parameter, not the item. When the calling AE title contains the marker checked
        /// below, scheduled-procedure attributes and sequences are added.
        /// </summary>
        private ElementSet ToElementSet(ModalityWork work, ApplicationEntity ae, string transferSyntaxUID, string institution, string[] defaultSpecificCharacterSets)
        {
            var result = new ElementSet();
            var ec = new ElementCreator(Tag.STUDY_INSTANCE_UID, transferSyntaxUID);
            result.Add(ec.Create(new UID(work.StudyInstanceUID)));
            ec = new ElementCreator(Tag.QUERY_RETRIEVE_LEVEL, transferSyntaxUID);
            result.Add(ec.Create(QueryRetrieveLevel.WorkList));
            ec = new ElementCreator(Tag.PATIENT_ID, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.PatientID))
            {
                result.Add(ec.Create(work.SpecificCharacterSet, StringVR.LO, work.PatientID));
            }
            else
            {
                ec.VR = VR.LO;
                result.Add(ec.Create());
            }
            if (!string.IsNullOrEmpty(work.SpecificCharacterSet))
            {
                var splits = work.SpecificCharacterSet.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (splits != null && splits.Length > 0)
                {
                    ec = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, transferSyntaxUID);
                    result.Add(ec.Create(splits.Select(s => new CodeString(s)).ToArray()));
                }
            }
            else if (defaultSpecificCharacterSets != null && defaultSpecificCharacterSets.Length > 0)
            {
                // Reached only when the item has no character set of its own. These defaults may
                // have been adjusted for ISO_IR 100 requests in SCP_ReceiveQuery.
                ec = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, transferSyntaxUID);
                result.Add(ec.Create(defaultSpecificCharacterSets.Select(s => new CodeString(s)).ToArray()));
            }
            else
            {
                ec = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, transferSyntaxUID);
                result.Add(ec.Create(new CodeString("ISO_IR 6")));
            }
            ec = new ElementCreator(Tag.PATIENT_NAME, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.PatientName))
            {
                result.Add(ec.Create(work.SpecificCharacterSet, StringVR.PN, work.PatientName));
            }
            else
            {
                ec.VR = VR.PN;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_SEX, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.PatientSex))
            {
                result.Add(ec.Create(new CodeString(work.PatientSex)));
            }
            else
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_BIRTH_DATE, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.PatientBirthDate) && work.PatientBirthDate.Length == 10)
            {
                result.Add(ec.Create(new Date(work.PatientBirthDate.Replace("/", ""))));
            }
            else
            {
                ec.VR = VR.DA;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.MODALITY, transferSyntaxUID);
            if (!string.IsNullOrEmpty(work.Modality))
            {
                result.Add(ec.Create(new CodeString(work.Modality)));
            }
            else
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_DATE, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.StudyDate) && work.StudyDate.Length == 10)
            {
                result.Add(ec.Create(new Date(work.StudyDate.Replace("/", ""))));
            }
            else
            {
                ec.VR = VR.DA;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_TIME, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.StudyTime) && work.StudyTime.Length > 1)
            {
                result.Add(ec.Create(new Time(work.StudyTime.Replace(":", ""))));
            }
            else
            {
                ec.VR = VR.TM;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_DESCRIPTION, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.StudyDescription))
            {
                result.Add(ec.Create(work.SpecificCharacterSet, StringVR.LO, work.StudyDescription.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.LO;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_ID, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.StudyID))
            {
                result.Add(ec.Create(work.SpecificCharacterSet, StringVR.SH, work.StudyID.Replace('\r', ' ').Replace('\n', ' ')));

            }
            else
            {
                ec.VR = VR.SH;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.ACCESSION_NUMBER, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.AccessionNumber))
            {
                result.Add(ec.Create(work.SpecificCharacterSet, StringVR.SH, work.AccessionNumber.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.SH;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.INSTITUTION_NAME, transferSyntaxUID);
            if (!String.IsNullOrEmpty(institution))
            {
                // The institution name is encoded with the item's character set and has its line
                // breaks flattened to spaces.
                result.Add(ec.Create(work.SpecificCharacterSet, StringVR.LO, institution.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.LO;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_COMMENTS, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.PatientComments))
            {
                result.Add(ec.Create(work.SpecificCharacterSet, TextVR.LT, work.PatientComments));
            }
            else
            {
                ec.VR = VR.LT;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PERFORMING_PHYSICIAN_NAME, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.PerformingPhysicianName))
            {
                result.Add(ec.Create(work.SpecificCharacterSet, StringVR.PN, work.PerformingPhysicianName));
            }
            else
            {
                ec.VR = VR.PN;
                result.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.REFERRING_PHYSICIAN_NAME, transferSyntaxUID);
            if (!String.IsNullOrEmpty(work.ReferringPhysicianName))
            {
                result.Add(ec.Create(work.SpecificCharacterSet, StringVR.PN, work.ReferringPhysicianName));
            }
            else
            {
                ec.VR = VR.PN;
                result.Add(ec.Create());
            }

            // Extra attributes are added only for callers whose AE title contains this marker.
            // Each sequence is built as an ITEM element holding its child elements, then wrapped
            // in the sequence tag.
            if (ae.ToString().Contains("CXDI"))
            {
                // CXDI 장비 커스터마이징
                var list = new List<Element>();
                // Scheduled Station AE Title (0x40,0x0001)
                ec = new ElementCreator(Tag.SCHEDULED_STATION_AE_TITLE, transferSyntaxUID);
                list.Add(ec.Create(ae));

                // Scheduled Procedure Step Start Date (0x40,0x0002)
                ec = new ElementCreator(Tag.SCHEDULED_PROCEDURE_STEP_START_DATE, transferSyntaxUID);
                // Without a usable ten-character study date the start date falls back to today's
                // local date as yyyyMMdd. Without a study time, the start time is midnight.
                if (!String.IsNullOrEmpty(work.StudyDate) && work.StudyDate.Length == 10)
                {
                    list.Add(ec.Create(new Date(work.StudyDate.Replace("/", ""))));
                }
                else
                {
                    list.Add(ec.Create(new Date(DateTime.Now.ToString("yyyyMMdd"))));
                }

                // Scheduled Procedure Step Start Time (0x40,0x0003)
                ec = new ElementCreator(Tag.SCHEDULED_PROCEDURE_STEP_START_TIME, transferSyntaxUID);
                if (!String.IsNullOrEmpty(work.StudyTime) && work.StudyTime.Length > 1)
                {
                    list.Add(ec.Create(new Time(work.StudyTime.Replace(":", ""))));
                }
                else
                {
                    list.Add(ec.Create(new Time(0,0,0)));
                }

                // Modality (0x8,0x60)
                ec = new ElementCreator(Tag.MODALITY, transferSyntaxUID);
                if (!string.IsNullOrEmpty(work.Modality))
                {
                    list.Add(ec.Create(new CodeString(work.Modality)));
                }
                else
                {
                    ec.VR = VR.CS;
                    list.Add(ec.Create());
                }
                // Scheduled Performing Physician’s Name (0x40,0x0006)
                ec = new ElementCreator(Tag.SCHEDULED_PERFORMING_PHYSICIAN_NAME, transferSyntaxUID);
                ec.VR = VR.PN;
                list.Add(ec.Create());

                // Scheduled Procedure Step Description (0x40,0x0007)
                ec = new ElementCreator(Tag.SCHEDULED_PROCEDURE_STEP_DESCRIPTION, transferSyntaxUID);
                list.Add(ec.Create("ISO_IR 6", StringVR.LO, "1"));

                // Scheduled Station Name (0x40,0x0010)
                ec = new ElementCreator(Tag.SCHEDULED_STATION_NAME, transferSyntaxUID);
                ec.VR = VR.SH;
                list.Add(ec.Create());

                // Scheduled Procedure Step Location (0x40,0x0011)
                ec = new ElementCreator(Tag.SCHEDULED_PROCEDURE_STEP_LOCATION, transferSyntaxUID);
                ec.VR = VR.SH;
                list.Add(ec.Create());

                // Scheduled Protocol Code Sequence (0x40, 0x0008)
                // Code Value (0x0008,0x0100)
                // Coding Scheme Designator (0x0008,0x0102)
                var sqElements1 = new Element[2];
                ec = new ElementCreator(Tag.CODE_VALUE, transferSyntaxUID);
                sqElements1[0] = ec.Create();
                ec = new ElementCreator(Tag.CODING_SCHEME_DESIGNATOR, transferSyntaxUID);
                ec.VR = VR.SH;
                sqElements1[1] = ec.Create();
                ec = new ElementCreator(Tag.ITEM, transferSyntaxUID);
                var sqItem1 = ec.Create(false, sqElements1);
                ec = new ElementCreator(Tag.SCHEDULED_ACTION_ITEM_CODE_SEQUENCE, transferSyntaxUID);
                list.Add(ec.Create(false, sqItem1));

                // Scheduled Procedure Step ID (0x40,0x0009)
                ec = new ElementCreator(Tag.SCHEDULED_PROCEDURE_STEP_ID, transferSyntaxUID);
                // The step ID here and the requested procedure ID below are both the item's
                // creation time as yyMMddHHmmssfff. That is 15 characters, within the 16-character
                // SH limit.
                list.Add(ec.Create("ISO_IR 6", StringVR.SH, work.CreatedAt.ToString("yyMMddHHmmssfff")));

                // Scheduled Procedure Step Sequence (0x40, 0x0100)
                ec = new ElementCreator(Tag.ITEM, transferSyntaxUID);
                var sqItem = ec.Create(false, list.ToArray());
                ec = new ElementCreator(Tag.SCHEDULED_PROCEDURE_STEP_SEQUENCE, transferSyntaxUID);
                // The scheduled step sequence holds exactly one item with all the elements
                // collected in list.
                result.Add(ec.Create(false, sqItem));

                // Requested Procedure ID (0x40,0x1001)
                ec = new ElementCreator(Tag.REQUESTED_PROCEDURE_ID, transferSyntaxUID);
                result.Add(ec.Create("ISO_IR 6", StringVR.SH, work.CreatedAt.ToString("yyMMddHHmmssfff")));

                // Requested Procedure Description (0x32,0x1060)
                ec = new ElementCreator(Tag.REQUESTED_PROCEDURE_DESCRIPTION, transferSyntaxUID);
                ec.VR = VR.LO;
                result.Add(ec.Create());

                // Requested Procedure Code Sequence (0x32,0x1064)
                // Code Value (0x0008,0x0100)
                // Coding Scheme Designator (0x0008,0x0102)
                var sqElements2 = new Element[2];
                ec = new ElementCreator(Tag.CODE_VALUE, transferSyntaxUID);
                sqElements2[0] = ec.Create();
                ec = new ElementCreator(Tag.CODING_SCHEME_DESIGNATOR, transferSyntaxUID);
                sqElements2[1] = ec.Create("ISO_IR 6", StringVR.SH, "1");
                ec = new ElementCreator(Tag.ITEM, transferSyntaxUID);
                var sqItem2 = ec.Create(false, sqElements2);
                ec = new ElementCreator(Tag.REQUESTED_PROCEDURE_CODE_SEQUENCE, transferSyntaxUID);
                // The requested procedure code sequence also holds exactly one item, with an empty
                // code value and a coding scheme designator.
                result.Add(ec.Create(false, sqItem2));

                // Requesting Physician (0x32, 0x1032)
                ec = new ElementCreator(Tag.REQUESTING_PHYSICIAN, transferSyntaxUID);
                ec.VR = VR.PN;
                result.Add(ec.Create());

                // Patient's Weight (0x10, 0x1030)
                ec = new ElementCreator(Tag.PATIENT_WEIGHT, transferSyntaxUID);
                ec.VR = VR.DS;
                result.Add(ec.Create());

                // Pregnancy Status (0x10, 0x21C0)
                ec = new ElementCreator(Tag.PREGNANCY_STATUS, transferSyntaxUID);
                result.Add(ec.Create(false, new ushort[] { 0 }));

                // Referenced Study Sequence (0x08, 0x1110)
                ec = new ElementCreator(Tag.REFERENCED_STUDY_SEQUENCE, transferSyntaxUID);
                // The referenced study sequence is sent as an empty SQ element.
                ec.VR = VR.SQ;
                result.Add(ec.Create());
            }

            return result;
        }

        /// <summary>
        /// Turns a C-FIND or C-MOVE identifier into a database filter for one level. It first gets
        /// the institution filter for that level, and a null filter makes the method return null.
        /// It then picks the character sets for decoding and maps each element that has data to a
        /// field condition allowed at that level. Multi-valued entries become an OR of per-value
        /// conditions. All conditions are ANDed together and with the institution filter.
        /// </summary>
        private QueryBase ToQuery(IDICOMApiHandler api, CodeString level, ElementSet elementSet, string[] defaultSpecificCharacterSets, int institution, out string[] specificCharacterSets)
        {
            if (elementSet == null)
            {
                throw new ArgumentNullException("elementSet");
            }

            List<QueryBase> queryBaseList = new List<QueryBase>();
            // Set before the early return below, so the out parameter is null when the institution
            // filter is missing or the request names no character set.
            specificCharacterSets = null;

            var instQuery = api.CreateFilterFromInstitutionOnly(institution, level.ToString());
            if (instQuery == null)
            {
                return null;
            }

            // Decoding uses the caller's defaults, or ISO 2022 IR 6 if none are given. A character
            // set named in the request replaces them, unless it is only ISO 2022 IR 6.
            var useDefaultSpecificCharacterSets = defaultSpecificCharacterSets;
            if (useDefaultSpecificCharacterSets == null || useDefaultSpecificCharacterSets.Length == 0)
            {
                useDefaultSpecificCharacterSets = new[] { "ISO 2022 IR 6" };
            }

            if (elementSet.Contains(Tag.SPECIFIC_CHARACTER_SET))
            {
                var scsData = DataReader.Read(elementSet[Tag.SPECIFIC_CHARACTER_SET]);
                if (scsData != null)
                {
                    var requestedCharacterSets = scsData.ToStringArray();
                    // The out value is the request's list as sent, even when it was only ISO 2022
                    // IR 6 and did not change decoding.
                    specificCharacterSets = requestedCharacterSets;
                    if (requestedCharacterSets != null && requestedCharacterSets.Length > 0)
                    {
                        if (!(requestedCharacterSets.Length == 1 && requestedCharacterSets[0] == "ISO 2022 IR 6"))
                        {
                            useDefaultSpecificCharacterSets = requestedCharacterSets;
                        }
                    }
                }
            }

            bool isInStudyDate = false;
            // Collects one line per element (tag name and number, VR, length and decoded value)
            // for the debug file written below.
            var builder = new StringBuilder();
            builder.AppendLine("TagName(TagNumber):VR:Length:Value");
            foreach (var element in elementSet)
            {
                var content = element.Tag.ToString() + element.TagNumber.ToString() + ":" + element.VR.ToString() + ":" + element.Length;
                if (element.Data != null && element.Data.Length > 0)
                {
                    // Values are decoded with the chosen character sets. An element that yields no
                    // value adds only its description line and no condition.
                    var defValue = DataReader.Read(element, useDefaultSpecificCharacterSets);
                    if (defValue != null)
                    {
                        var sval = defValue.ToString();
                        content += ":" + sval;

                        string[] splits = null;
                        // A backslash marks a multi-valued match and empty segments are removed. A
                        // value without one is handled as a single value.
                        if (sval.Contains("\\"))
                        {
                            splits = sval.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        }

                        string fieldName = null;
                        // Tags not listed here add no condition. The study-level modality list and
                        // the series modality both map to the single field name Modality.
                        switch (element.Tag)
                        {
                            case Tag.STUDY_INSTANCE_UID:
                                fieldName = "StudyInstanceUID";
                                break;
                            case Tag.SERIES_INSTANCE_UID:
                                fieldName = "SeriesInstanceUID";
                                break;
                            case Tag.SOP_INSTANCE_UID:
                                fieldName = "SOPInstanceUID";
                                break;
                            case Tag.PATIENT_ID:
                                fieldName = "PatientID";
                                break;
                            case Tag.PATIENT_NAME:
                                fieldName = "PatientName";
                                break;
                            case Tag.PATIENT_BIRTH_DATE:
                                fieldName = "PatientBirthDate";
                                break;
                            case Tag.PATIENT_COMMENTS:
                                fieldName = "PatientComments";
                                break;
                            case Tag.PATIENT_SEX:
                                fieldName = "PatientSex";
                                break;
                            case Tag.PATIENT_AGE:
                                fieldName = "PatientAge";
                                break;
                            case Tag.STUDY_ID:
                                fieldName = "StudyID";
                                break;
                            case Tag.ACCESSION_NUMBER:
                                fieldName = "AccessionNumber";
                                break;
                            case Tag.INSTITUTION_NAME:
                                fieldName = "InstitutionName";
                                break;
                            case Tag.STUDY_DESCRIPTION:
                                fieldName = "StudyDescription";
                                break;
                            case Tag.MODALITIES_IN_STUDY:
                                fieldName = "Modality";
                                break;
                            case Tag.MODALITY:
                                fieldName = "Modality";
                                break;
                            case Tag.SERIES_NUMBER:
                                fieldName = "SeriesNumber";
                                break;
                            case Tag.SERIES_DESCRIPTION:
                                fieldName = "SeriesDescription";
                                break;
                            case Tag.BODY_PART_EXAMINED:
                                fieldName = "BodyPartExamined";
                                break;
                            case Tag.INSTANCE_NUMBER:
                                fieldName = "InstanceNumber";
                                break;
                            case Tag.STUDY_DATE:
                                fieldName = "StudyDate";
                                break;
                            case Tag.STUDY_TIME:
                                fieldName = "StudyTime";
                                break;
                            case Tag.SERIES_DATE:
                                fieldName = "SeriesDate";
                                break;
                            case Tag.SERIES_TIME:
                                fieldName = "SeriesTime";
                                break;
                            default:
                                break;
                        }

                        if (fieldName != null)
                        {
                            // Fields not allowed at the level are ignored; for example,
                            // SeriesNumber in a STUDY request adds nothing.
                            if (CanAddQueryField(fieldName, level.ToString()))
                            {
                                if (fieldName == "Modality" && level.ToString() == "STUDY") // 스터디 모달리티
                                {
                                    if (splits == null)
                                    {
                                        // A single modality value is treated as a list of one.
                                        splits = new[] { sval };
                                    }

                                    var modalityQueries = new List<QueryBase>();
                                    modalityQueries.AddIfNotNull(CreateModalities(api.AllModalities(true), splits));
                                    if (modalityQueries.Count == 0)
                                    {
                                        // continue also skips the debug line for this element.
                                        continue;
                                    }
                                    else if (modalityQueries.Count == 1)
                                    {
                                        queryBaseList.Add(modalityQueries[0]);
                                    }
                                    else
                                    {
                                        queryBaseList.Add(new OrQuery(modalityQueries.ToArray()));
                                    }
                                }
                                else if (splits != null)
                                {
                                    // Each value gets its own condition, numbered 1, 2, and so on
                                    // by position. Values that produce no condition, such as dates
                                    // that fail to parse, are left out. For example, PatientID A\B
                                    // gives PatientID = A OR PatientID = B.
                                    var querys = new List<QueryBase>();
                                    for (int i = 0; i < splits.Length; i++)
                                    {
                                        querys.AddIfNotNull(GetQuery(splits[i], fieldName, i + 1));
                                    }

                                    if (querys.Count == 0)
                                    {
                                        continue;
                                    }

                                    if (fieldName == "StudyDate" && level.ToString() == "WORKLIST") // 날짜쿼리가 있을때만 Worklist 검색.
                                    {
                                        isInStudyDate = true;
                                    }

                                    if (querys.Count == 1)
                                    {
                                        queryBaseList.Add(querys[0]);
                                    }
                                    else
                                    {
                                        queryBaseList.Add(new OrQuery(querys.ToArray()));
                                    }
                                }
                                else
                                {
                                    // A single value is passed with number 0. isInStudyDate is set
                                    // only if the date actually produced a condition.
                                    var query = GetQuery(sval, fieldName, 0);
                                    if (query != null && fieldName == "StudyDate" && level.ToString() == "WORKLIST")
                                    {
                                        isInStudyDate = true;
                                    }
                                    queryBaseList.AddIfNotNull(query);
                                }
                            }
                        }
                    }
                }

                builder.AppendLine(content);
            }

            // A worklist request without a usable StudyDate condition is limited to today's local
            // date in yyyy/MM/dd form. The invariant culture keeps the slashes literal rather than
            // using the culture's date separator.
            if (isInStudyDate == false && level.ToString() == "WORKLIST")
            {
                queryBaseList.Add(new FieldQuery("StudyDate", SqlOperator.Equal, DateTime.Now.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture), DbType.String));
            }

            // A receive-dicom-query folder under the log folder turns on writing of the received
            // identifier. Each request gets its own timestamped file, appended under the shared
            // lock.
            var debugFolder = api.GetLogFolder();
            debugFolder = System.IO.Path.Combine(debugFolder, "receive-dicom-query");
            var di = new System.IO.DirectoryInfo(debugFolder);
            if (di.Exists == true)
            {
                var msg1 = "[RECEIVE-DICOM-QUERY]" + Environment.NewLine + "LEVEL-" + level.ToString() + Environment.NewLine + builder.ToString();
                System.Diagnostics.Debug.WriteLine(msg1);
                debugFolder = System.IO.Path.Combine(debugFolder, "receive-dicom-query-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".log");
                lock (_logFileLock)
                {
                    System.IO.File.AppendAllText(debugFolder, msg1);
                }
            }

            // When the institution filter renders empty, only the field conditions are returned.
            // If there are no field conditions either, the result is an AND with no members.
            if (instQuery.ToString() == "")
            {
                return new AndQuery(queryBaseList.ToArray());
            }

            return new AndQuery(instQuery, new AndQuery(queryBaseList.ToArray()));
        }
        /// <summary>
        /// Unknown levels allow no fields, so every element of such a request is ignored.
        /// </summary>
        private static bool CanAddQueryField(string fieldName, string level)
        {
            switch (level)
            {
                case "PATIENT":
                    return PatientQueryFields.Contains(fieldName);
                case "STUDY":
                    return StudyQueryFields.Contains(fieldName);
                case "SERIES":
                    return SeriesQueryFields.Contains(fieldName);
                case "IMAGE":
                    return ImageQueryFields.Contains(fieldName);
                case "WORKLIST":
                    return WorklistQueryFields.Contains(fieldName);
                default:
                    return false;
            }
        }
        /// <summary>
        /// Field names accepted as match keys at each level. They must match the names produced by
        /// the tag switch in ToQuery to have any effect.
        /// </summary>
        static readonly string[] PatientQueryFields =
        {
            "PatientID", "PatientName", "PatientBirthDate", "PatientComments", "PatientSex"
        };
        static readonly string[] StudyQueryFields =
        {
            "StudyInstanceUID", "PatientID", "PatientName", "PatientBirthDate", "PatientComments", "PatientSex", "PatientAge", "StudyID", "AccessionNumber", "InstitutionName", "StudyDescription", "Modality", "StudyDate", "StudyTime"
        };
        static readonly string[] SeriesQueryFields =
        {
            "StudyInstanceUID", "SeriesInstanceUID", "PatientID", "Modality", "SeriesNumber", "SeriesDescription", "BodyPartExamined", "SeriesDate", "SeriesTime"
        };
        static readonly string[] ImageQueryFields =
        {
            "StudyInstanceUID", "SeriesInstanceUID", "SOPInstanceUID", "PatientID", "PatientName", "PatientBirthDate", "PatientComments", "PatientSex", "PatientAge", "StudyID", "AccessionNumber", "InstitutionName", "StudyDescription", "Modality", "SeriesNumber", "SeriesDescription", "BodyPartExamined", "InstanceNumber", "StudyDate", "StudyTime", "SeriesDate", "SeriesTime"
        };

        static readonly string[] WorklistQueryFields =
        {
            "StudyInstanceUID", "PatientID", "PatientName", "PatientBirthDate", "PatientComments", "PatientSex", "PatientAge", "StudyID", "AccessionNumber", "InstitutionName", "StudyDescription", "Modality", "StudyDate", "ReferringPhysicianName", "PerformingPhysicianName"
        };

        /// <summary>
        /// Builds one condition from several requested modality values. index is passed by
        /// reference to CreateModality, so numbering continues across values. Returns null when no
        /// value produces a condition, the single condition when there is one, and an OR otherwise.
        /// </summary>
        private static QueryBase CreateModalities(string[] data, string[] value, int index = 0)
        {
            var builder = new List<QueryBase>();
            foreach (var val in value)
            {
                builder.AddIfNotNull(CreateModality(data, val, ref index));
            }

            if (builder.Count == 0)
            {
                return null;
            }

            if (builder.Count == 1)
            {
                return builder[0];
            }

            return new OrQuery(builder.ToArray());
        }
        /// <summary>
        /// Finds every known modality string that contains the value as given, upper-cased or
        /// lower-cased, and makes an equality condition on ModalitiesInStudy for each, with a
        /// rising index. With known CT, CR, MR and value c, this gives conditions for CT and CR
        /// with indexes 1 and 2. With no match the value itself is used, so XA gives one condition
        /// on XA. An empty value gives null.
        /// </summary>
        private static QueryBase[] CreateModality(string[] data, string value, ref int index)
        {
            if (!String.IsNullOrEmpty(value))
            {
                var array = new List<QueryBase>();
                foreach (var d in data)
                {
                    if (String.IsNullOrEmpty(d))
                    {
                        continue;
                    }
                    if (d.Contains(value) || d.Contains(value.ToUpper()) || d.Contains(value.ToLower()))
                    {
                        index += 1;
                        array.Add(new FieldQuery("ModalitiesInStudy", SqlOperator.Equal, d, DbType.String, index));
                    }
                }
                if (array.Count == 0)
                {
                    index += 1;
                    return new[] { new FieldQuery("ModalitiesInStudy", SqlOperator.Equal, value, DbType.String, index) };
                }
                return array.ToArray();
            }
            return null;
        }
        /// <summary>
        /// Builds the condition for one value of one field. Date and time fields accept DICOM
        /// ranges, and a range end that fails to parse drops the whole condition (null). Other
        /// fields use LIKE when the value has * or ?, and equality otherwise.
        /// </summary>
        private QueryBase GetQuery(string value, string name, int number)
        {
            switch (name)
            {
                case "PatientBirthDate":
                case "StudyDate":
                case "SeriesDate":
                    // -X gives Field <= X, X- gives Field >= X, and X-Y gives Between X and Y,
                    // each end converted to slash form. A value with more than two dash-separated
                    // parts returns null.
                    if (value.Contains("-"))
                    {
                        if (value.IndexOf("-") == 0)
                        {
                            var first = "";
                            first = ToSlashDateString(value.Substring(1));
                            if (String.IsNullOrEmpty(first))
                            {
                                return null;
                            }
                            return new FieldQuery(name, SqlOperator.LessThanOrEqual, first, DbType.String, number);
                        }
                        else if (value.IndexOf("-") == value.Length - 1)
                        {
                            var last = "";
                            last = ToSlashDateString(value.Substring(0, value.Length - 1));
                            if (String.IsNullOrEmpty(last))
                            {
                                return null;
                            }
                            return new FieldQuery(name, SqlOperator.GreaterThanOrEqual, last, DbType.String, number);
                        }

                        var splits = value.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                        if (splits.Length != 2)
                        {
                            return null;
                        }
                        var start = ToSlashDateString(splits[0]);
                        var end = ToSlashDateString(splits[1]);
                        if (String.IsNullOrEmpty(start) || String.IsNullOrEmpty(end))
                        {
                            return null;
                        }
                        return new BetweenQuery(name, start, end);
                    }
                    else
                    {
                        var single = ToSlashDateString(value);
                        if (String.IsNullOrEmpty(single))
                        {
                            return null;
                        }
                        return new FieldQuery(name, SqlOperator.Equal, single, DbType.String, number);
                    }
                case "StudyTime":
                case "SeriesTime":
                    // Same range rules as dates, with each end converted to the colon time form.
                    if (value.Contains("-"))
                    {
                        if (value.IndexOf("-") == 0)
                        {
                            var first = "";
                            first = ToColonTimeString(value.Substring(1));
                            if (String.IsNullOrEmpty(first))
                            {
                                return null;
                            }
                            return new FieldQuery(name, SqlOperator.LessThanOrEqual, first, DbType.String, number);
                        }
                        else if (value.IndexOf("-") == value.Length - 1)
                        {
                            var last = "";
                            last = ToColonTimeString(value.Substring(0, value.Length - 1));
                            if (String.IsNullOrEmpty(last))
                            {
                                return null;
                            }
                            return new FieldQuery(name, SqlOperator.GreaterThanOrEqual, last, DbType.String, number);
                        }

                        var splits = value.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                        if (splits.Length != 2)
                        {
                            return null;
                        }

                        var start = ToColonTimeString(splits[0]);
                        var end = ToColonTimeString(splits[1]);
                        if (String.IsNullOrEmpty(start) || String.IsNullOrEmpty(end))
                        {
                            return null;
                        }
                        return new BetweenQuery(name, start, end);
                    }
                    else
                    {
                        var single = ToColonTimeString(value);
                        if (String.IsNullOrEmpty(single))
                        {
                            return null;
                        }
                        return new FieldQuery(name, SqlOperator.Equal, single, DbType.String, number);
                    }
                default:
                    break;
            }

            // Wildcards become SQL LIKE patterns: * becomes % and ? becomes _, so AB* becomes LIKE
            // AB%. Date and time fields never reach this point, because their branches return
            // above.
            if (value.Contains("*") || value.Contains("?"))
            {
                var temp = value.Replace("*", "%").Replace("?", "_");
                return new FieldQuery(name, SqlOperator.Like, temp, DbType.String, number);
            }
            return new FieldQuery(name, SqlOperator.Equal, value, DbType.String, number);
        }

        /// <summary>
        /// Parses a DICOM date and returns it in slash form. Empty input or a parse failure gives
        /// null, which GetQuery treats as no condition.
        /// </summary>
        private string ToSlashDateString(string date)
        {
            if (String.IsNullOrEmpty(date))
            {
                return null;
            }
            Date d;
            if (Date.TryParse(date, out d))
            {
                return d.ToSlashDateString();
            }
            return null;
        }

        /// <summary>
        /// Parses a DICOM time and returns it in colon form. Empty input or a parse failure gives
        /// null, which GetQuery treats as no condition.
        /// </summary>
        private string ToColonTimeString(string time)
        {
            if (String.IsNullOrEmpty(time))
            {
                return null;
            }
            Time t;
            if (Time.TryParse(time, out t))
            {
                return t.ToColonTimeString();
            }
            return null;
        }

        /// <summary>
        /// Stops listening by disposing. The accept callback that completes afterwards returns
        /// without serving.
        /// </summary>
        public virtual void Stop()
        {
            Dispose(true);
        }

        /// <summary>
        /// Start sets it true and Dispose sets it false. Begin and Accept stop the accept loop when
        /// it is false.
        /// </summary>
        public bool Active
        {
            get;
            set;
        }

        /// <summary>
        /// Static, so appends to the debug files are serialized across all Server instances.
        /// </summary>
        private static readonly object _logFileLock = new object();

        private bool _disposedValue = false;

        /// <summary>
        /// Runs once; later calls do nothing. Active is cleared and the property is set to null
        /// before the listener is stopped. The accept callback that completes when the listener
        /// stops then finds the server inactive and returns. Connections already being served are
        /// not touched here; each one ends in its own Accept call.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
                Active = false;

                if (disposing)
                {
                    if (TcpListener != null)
                    {
                        var listener = TcpListener;
                        TcpListener = null;
                        listener.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Same effect as Stop.
            Dispose(true);
        }
    }
}
