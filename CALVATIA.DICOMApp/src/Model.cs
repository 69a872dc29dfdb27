/*
 * Stores and indexes DICOM files in a main folder, backup folders and database tables of
 * instances, series, studies and patients, and serves viewer, report, configuration, account,
 * export and C-STORE sending requests on top of them. An import runs CreateInstance,
 * CopyMainFolder, AddInstance and CopyBackupFolders in that order. An edit rewrites every file of
 * the study through EditFile, re-imports the files under new UIDs and then deletes the old study.
 * Long jobs (view, export, storage) are keyed by ids from GetTempId in the shared Resources
 * dictionaries, where background tasks update status objects that callers poll or cancel. Each
 * database method opens its own connection and disposes it before returning.
 */
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Util;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Net;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using CALVATIA.Diagnostics;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DateTime = System.DateTime;

namespace CALVATIA.DICOMApp
{
    public partial class Model : IApiHandler, IDBHandler, IImporter, IDICOMApiHandler
    {
        #region Fields

        /// <summary>
        /// Backing cache for ClassName. It is filled on first read from the runtime type's full
        /// name, so a derived class reports its own name in log entries.
        /// </summary>
        private string _name;

        #endregion
        
        #region Constructors

        /// <summary>
        /// Gives this model a fresh GUID string as its Id. Every log helper passes that Id, and
        /// GetSCPConfig copies it into the server config, so entries written by one model can be
        /// grouped.
        /// </summary>
        public Model()
        {
            this.Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Reuses an id supplied by the caller, for example to tie this model's log entries to an
        /// existing request. The id is stored exactly as given, null included.
        /// </summary>
        public Model(string id)
        {
            this.Id = id;
        }

        #endregion

        #region Properties

        public string Id { get; }

        /// <summary>
        /// The loggers are read from the static DICOMAppEventSource on every access and are not
        /// cached here, so whatever DICOMAppEventSource holds at call time receives the entry.
        /// </summary>
        public IDICOMServerLogger DICOMServerLogger => DICOMAppEventSource.DICOMServerLogger;

        public IWebServerLogger WebServerLogger => DICOMAppEventSource.WebServerLogger;

        /// <summary>
        /// The web contract serving the current call (set by the contract before it calls in).
        /// </summary>
        public ISignedApiContract WebHandler { get; set; }

        private IServiceLogger ServiceLogger => DICOMAppEventSource.ServiceLogger;

        /// <summary>
        /// Filled lazily without a lock. Two threads racing on the first read both compute and
        /// store the same full name, so the outcome is the same either way.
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

        #endregion

        #region Methods - Helpers

        /// <summary>
        /// CallerMemberName makes the compiler fill memberName with the calling method's name, so
        /// callers pass only the message. Each entry carries this model's Id and ClassName.
        /// </summary>
        private void Info(string message, [CallerMemberName]string memberName = "")
        {
            ServiceLogger.Info(this.Id, this.ClassName, memberName, message);
        }

        private void Warning(string message, [CallerMemberName]string memberName = "")
        {
            ServiceLogger.Warning(this.Id, this.ClassName, memberName, message);
        }

        private void Error(string message, Exception ex, [CallerMemberName]string memberName = "")
        {
            ServiceLogger.Error(this.Id, this.ClassName, memberName, message, ex);
        }

        /// <summary>
        /// Settings are fetched from SettingsManager on every call rather than kept in a field, so
        /// a changed main or temp folder is used from the next call on.
        /// </summary>
        public string GetMainFolder()
        {
            return SettingsManager.Instance.GetSettings().MainFolder;
        }

        public string GetTempFolder()
        {
            return SettingsManager.Instance.GetSettings().TempFolder;
        }

        /// <summary>
        /// The configured default Specific Character Set terms. EditFile, GetMetaData and
        /// CreateInstance substitute "ISO 2022 IR 6" when this gives no terms, and each of them
        /// replaces it with the file's own terms where the file declares non-default ones.
        /// </summary>
        public string[] GetDefaultSpecificCharacterSets()
        {
            return SettingsManager.Instance.GetSettings().DefaultSpecificCharacterSets;
        }

        /// <summary>
        /// Builds the network listener configuration for one provider number. Network temp files go
        /// to a "Network" subfolder of the temp folder. FindProvider seeds a default provider when
        /// the table is empty, and config.Provider is whatever FindProvider returns for that
        /// number.
        /// </summary>
        public SCPConfig GetSCPConfig(int provider)
        {
            SCPConfig config = new SCPConfig();
            config.TempFolder = Path.Combine(GetTempFolder(), "Network");
            // Fixed implementation class UID and version name announced by this server.
            // DICOMDIRExportFileCopy writes the same pair into exported DICOMDIR files.
            config.ImplementationClassUID = new UID("1.2.392.200224.1.2000");
            config.ImplementationVersionName = "2.0";
            config.Provider = this.FindProvider(provider);
            config.Logger = DICOMServerLogger;
            config.Id = this.Id;
            return config;
        }

        public object GetErrorMessages()
        {
            // The entries are read through dynamic because their Timestamp is only resolved at run
            // time. Sorting uses the timestamp's ToString text in descending order, so the order
            // follows that text. An entry without a Timestamp member throws when it is bound at
            // run time.
            return LogManager.Instance.GetErrorMessages().OrderByDescending(e => ((dynamic)e).Timestamp.ToString()).ToArray();
        }

        #endregion

        #region Methods - Viewer

        /// <summary>
        /// Reserves a fresh view id and registers its ViewStatus in Resources.ViewStatuses before
        /// returning; GetImage finds nothing for an id that is not registered. The method calls
        /// itself again when a temp subfolder already has that name or when another thread
        /// registered the same id between GetTempId's check and TryAdd.
        /// </summary>
        public ViewStatus View(string account)
        {
            string id = GetTempId();
            if (Directory.Exists(Path.Combine(GetTempFolder(), id)))
            {
                return this.View(account);
            }
            else
            {
                ViewStatus status = new ViewStatus(id);
                status.Timestamp = DateTime.Now;
                status.Account = account;
                // TryAdd fails only if the key was added after GetTempId checked it, so retrying
                // with a new id is enough here.
                if (Resources.ViewStatuses.TryAdd(id, status))
                {
                    return status;
                }
                else
                {
                    return this.View(account);
                }
            }
        }

        /// <summary>
        /// Registers a view under an id chosen by the caller, then decodes images for the given
        /// series on a background task and returns at once. A known id returns straight away
        /// without starting a new decode. The only sign of progress is the growing status.Images
        /// dictionary.
        /// </summary>
        public void RefreshView(string account, string id, string[] uids)
        {
            if (Resources.ViewStatuses.ContainsKey(id))
            {
                return;
            }
            ViewStatus status = new ViewStatus(id);
            status.Timestamp = DateTime.Now;
            status.Account = account;
            if (Resources.ViewStatuses.TryAdd(id, status))
            {
                // Series are processed in parallel; the instances within one series are processed
                // one after another. GetImage contains no await, so each call runs to completion
                // on the loop thread, and its returned task is dropped. Exceptions thrown inside
                // this fire-and-forget task are not seen by the caller.
                Task.Run(() =>
                {
                    Parallel.ForEach(uids, series =>
                    {
                        foreach (var item in this.FindInstancesFromSeries(series))
                        {
                            // Images already cached for this view, for example by an earlier
                            // GetImage request, are not decoded again.
                            if (status.Images.ContainsKey(item.SOPInstanceUID))
                            {
                                continue;
                            }
                            this.GetImage(account, id, item.SOPInstanceUID);
                        }
                    });
                });
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Returns null for an unknown id. No account check is made, unlike UpdateViewStatus.
        /// </summary>
        public ViewStatus FindViewStatus(string id)
        {
            ViewStatus status = null;
            Resources.ViewStatuses.TryGetValue(id, out status);
            return status;
        }

        /// <summary>
        /// Refreshes the view's Timestamp only when the account owns the view. A foreign account
        /// gets the status back untouched, so callers must compare Account themselves to detect
        /// that case. An unknown id returns null.
        /// </summary>
        public ViewStatus UpdateViewStatus(string account, string id)
        {
            var status = this.FindViewStatus(id);
            if (status == null)
            {
                return null;
            }
            if (status.Account != account)
            {
                return status;
            }
            status.Timestamp = DateTime.Now;
            return status;
        }

        /// <summary>
        /// Uses the first hyphen-separated group of a lowercased GUID, for example "3f2a9c1e" from
        /// "3f2a9c1e-...". The method calls itself again while any of the three status dictionaries
        /// or a temp subfolder already uses that name. The id is not reserved here: the caller must
        /// add it before another caller can see it as taken.
        /// </summary>
        private string GetTempId()
        {
            string[] guids = Guid.NewGuid().ToString().ToLower().Split('-');
            if (Resources.StorageStatuses.ContainsKey(guids[0]) || Resources.ExportStatuses.ContainsKey(guids[0]) || Resources.ViewStatuses.ContainsKey(guids[0]) || Directory.Exists(Path.Combine(this.GetTempFolder(), guids[0])))
            {
                return this.GetTempId();
            }
            return guids[0];
        }

        #endregion

        #region Methods - Main

        /// <summary>
        /// Tells whether joining the names under folder stays inside folder after normalisation.
        /// For example, root "C:\Main" with "1.2", "3.4" and "5.dcm" gives "C:\Main\1.2\3.4\5.dcm",
        /// which is inside (true). A name of ".." resolves above the root (false). A rooted name
        /// such as "D:\x" makes Path.Combine discard the earlier parts (false).
        /// </summary>
        private static bool IsInsideFolder(string folder, params string[] names)
        {
            // An empty or null folder is resolved against the current working directory.
            string root = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
            string path = root;
            foreach (var name in names)
            {
                // Null names are skipped, so a missing UID only shortens the joined path and the
                // check still runs on what is left.
                if (name != null)
                {
                    path = Path.Combine(path, name);
                }
            }
            path = Path.GetFullPath(path);
            // The trailing separator keeps a sibling folder from matching: without it,
            // "C:\Main2\x" would start with "C:\Main". It also means that passing no names gives
            // the bare root without a separator, which returns false.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            // Compared without regard to case, matching the case-insensitive paths of Windows file
            // systems.
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Refuses to copy unless the instance's study, series and SOP UIDs form a path inside the
        /// main folder. Otherwise FileModel copies the source to main\study\series\sop. frames is a
        /// new empty array that is handed to FileModel and returned to the caller; Import passes it
        /// on to CopyBackupFolders.
        /// </summary>
        public bool CopyMainFolder(string sourceFile, Instance instance, out string[] frames)
        {
            frames = new string[0];
            FileModel model = new FileModel();
            model.MainFolder = SettingsManager.Instance.GetSettings().MainFolder;
            if (!IsInsideFolder(model.MainFolder, instance.StudyInstanceUID, instance.SeriesInstanceUID, instance.SOPInstanceUID + ".dcm"))
            {
                return false;
            }
            return model.CopyMainFolder(sourceFile, instance.StudyInstanceUID, instance.SeriesInstanceUID, instance.SOPInstanceUID, frames, "CopyMainFolder");
        }


        #endregion

        #region Methods - Backup

        /// <summary>
        /// Applies the same UID path check, made against the main folder rather than the backup
        /// folders, before FileModel copies the file into each configured backup folder. The frames
        /// passed in come from CopyMainFolder.
        /// </summary>
        public bool CopyBackupFolders(string sourceFile, Instance instance, string[] frames)
        {
            FileModel model = new FileModel();
            Settings settings = SettingsManager.Instance.GetSettings();
            model.MainFolder = settings.MainFolder;
            model.BackupFolders = settings.BackupFolders;
            if (!IsInsideFolder(model.MainFolder, instance.StudyInstanceUID, instance.SeriesInstanceUID, instance.SOPInstanceUID + ".dcm"))
            {
                return false;
            }
            return model.CopyBackupFolders(sourceFile, instance.StudyInstanceUID, instance.SeriesInstanceUID, instance.SOPInstanceUID, frames, "CopyBackupFolders");
        }

        #endregion

        #region Methods - Server

        /// <summary>
        /// Hashes the default password literal with SHA-512 and formats it with BitConverter as
        /// uppercase hex pairs joined by hyphens. This matches the format SeedAccount, AddAccount
        /// and UpdateAccount store. The method does not seed, so an empty password table or a
        /// missing Admin row gives false.
        /// </summary>
        public bool AdminPasswordIsDefault()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PasswordModel model = new PasswordModel(connection, null))
            {
                Password password = model.Find("Admin");
                if (password != null)
                {
                    using (SHA512 sha = SHA512.Create())
                    {
                        return password.Value == BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("password")));
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Collects disk figures for the main folder and every backup folder, database counts and
        /// license data. Null or empty backup settings give an empty array rather than null, so
        /// consumers can always iterate BackupFolderStatuses.
        /// </summary>
        public ServerStatus GetServerStatus()
        {
            ServerStatus status = new ServerStatus();
            Settings settings = SettingsManager.Instance.GetSettings();
            FolderStatus main = this.GetFolderStatus(settings.MainFolder);
            status.MainFolderStatus = main;
            string[] backups = settings.BackupFolders;
            if (backups != null && backups.Length > 0)
            {
                List<FolderStatus> folders = new List<FolderStatus>(backups.Length);
                foreach (var path in backups)
                {
                    folders.Add(this.GetFolderStatus(path));
                }
                status.BackupFolderStatuses = folders.ToArray();
            }
            else
            {
                status.BackupFolderStatuses = new FolderStatus[0];
            }
            status.DatabaseStatus = this.GetDatabaseStatus(settings);
            status.ServerId = License.Instance.ServerId;
            status.LicenseStatus = License.Instance.GetLicenseStatus();
            return status;
        }

        /// <summary>
        /// Capacity and Used stay at -1 for network paths and for drives that are not ready. For
        /// other paths the drive is taken from the first character, for example "D" from
        /// "D:\Archive". Used is TotalSize minus TotalFreeSpace: 2,000 GB total with 500 GB free
        /// gives 1,500 GB.
        /// </summary>
        private FolderStatus GetFolderStatus(string path)
        {
            FolderStatus folder = new FolderStatus(path);
            folder.Exists = Directory.Exists(path);
            folder.Capacity = -1;
            folder.Used = -1;
            if (!CALVATIA.IO.Path.IsNetworkDrive(path))
            {
                DriveInfo drive = new DriveInfo(path.Substring(0, 1));
                if (drive.IsReady)
                {
                    folder.Capacity = drive.TotalSize;
                    folder.Used = (drive.TotalSize - drive.TotalFreeSpace);
                }
            }
            return folder;
        }

        /// <summary>
        /// Counts studies and accounts on one connection. NeedMaintenance is true only when the
        /// study table has rows and the patient table has none; AddInstance is the path in this
        /// class that writes patient rows.
        /// </summary>
        private DatabaseStatus GetDatabaseStatus(Settings settings)
        {
            DatabaseStatus status = new DatabaseStatus(settings.Database);
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null))
            {
                status.NumberOfStudies = model.Count();
                using (AccountModel accountModel = new AccountModel(connection, null))
                {
                    status.NumberOfAccounts = accountModel.Count();
                }
                if (status.NumberOfStudies > 0)
                {
                    using (PatientModel patientModel = new PatientModel(connection, null))
                    {
                        status.NeedMaintenance = (patientModel.Count() == 0);
                    }
                }
            }
            return status;
        }
        
        /// <summary>
        /// Writes three default configs (date format, unit, language) when the config table is
        /// empty. Every config method except DeleteConfig calls this first, so deleting every
        /// config and then reading brings the defaults back. A failed seed throws and ends the
        /// calling method.
        /// </summary>
        private void SeedConfig()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ConfigModel model = new ConfigModel(connection))
            {
                if (model.Count() == 0)
                {
                    // DbTransactionExecute runs the body as one unit. A false from any Add ends
                    // the body with false, which this method then turns into an exception.
                    bool result = model.DbTransactionExecute(null, () =>
                    {
                        Config config = new Config("DateFormat");
                        config.Value = "YYYY/MM/DD";
                        config.Edited = DateTime.Now;
                        if (false == model.Add(config))
                        {
                            return false;
                        }

                        config = new Config("Unit");
                        config.Value = "mm";
                        config.Edited = DateTime.Now;
                        if (false == model.Add(config))
                        {
                            return false;
                        }

                        config = new Config("Language");
                        config.Value = "English";
                        config.Edited = DateTime.Now;
                        if (false == model.Add(config))
                        {
                            return false;
                        }
                        
                        return true;
                    }, memberName: "SeedConfig");

                    if (result == false)
                    {
                        throw new Exception("SeedConfig");
                    }
                }
            }
        }

        /// <summary>
        /// When no provider exists, it deletes every user and adds one default provider on port 104
        /// that allows anonymous users. Users point at providers through their "Provider" column,
        /// as FindUsersFromProvider shows, so users left from earlier providers are cleared before
        /// the first provider is created.
        /// </summary>
        private void SeedProvider()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ProviderModel model = new ProviderModel(connection, null))
            {
                if (model.Count() == 0)
                {
                    using (UserModel userModel = new UserModel(connection, null))
                    {
                        bool result = model.DbTransactionExecute(null, () =>
                        {
                            // Giving the user model the transaction's command is the pattern this
                            // class uses whenever one DbTransactionExecute call touches several
                            // tables.
                            userModel.DbCommand = model.DbCommand;
                            userModel.DeleteAll();

                            Provider provider = new Provider();
                            provider.AETitle = "Provider1";
                            provider.AllowAnonymousUsers = true;
                            provider.IsAnonymous = true;
                            provider.Name = "Provider0001";
                            provider.Port = 104;
                            return model.Add(provider);
                        }, memberName: "SeedProvider");

                        if (result == false)
                        {
                            throw new Exception("SeedProvider");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs from FindAccount, AllAccounts, SearchAccounts and FindPassword whenever the account
        /// table is empty. It creates Admin with authority 1, account "0", 20 empty setting rows
        /// for each of them, and a fresh Admin password row. The count of 20 matches the fixed row
        /// count that AddAccount writes and UpdateAccount rewrites.
        /// </summary>
        private void SeedAccount()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AccountModel model = new AccountModel(connection, null))
            {
                if (model.Count() == 0)
                {
                    using (SettingModel settingModel = new SettingModel(connection, null))
                    using (PasswordModel passwordModel = new PasswordModel(connection, null))
                    {
                        bool result = model.DbTransactionExecute(null, () =>
                        {
                            Account account = new Account("Admin");
                            account.Authority = 1;
                            account.Name = "Administrator";
                            // Inside this body a failed insert throws with the method's name as
                            // the message instead of returning false. Only the final password
                            // insert reports failure through the returned bool.
                            if (false == model.Add(account))
                            {
                                throw new Exception("SeedAccount");
                            }

                            // The setting table is emptied first because FindSettings joins every
                            // row of an account; leftover "Admin" rows would otherwise lengthen
                            // Admin's joined settings text.
                            settingModel.DbCommand = model.DbCommand;
                            settingModel.DeleteAll();

                            for (int i = 0; i < 20; i++)
                            {
                                Setting setting = new Setting("Admin");
                                if (settingModel.AddAutoKeyEntity(setting) < 1)
                                {
                                    throw new Exception("SeedAccount");
                                }
                            }

                            // Account "0" holds the default settings (Service.Settings, ResetSettings).
                            if (false == model.Add(new Account("0")))
                            {
                                throw new Exception("SeedAccount");
                            }
                            for (int i = 0; i < 20; i++)
                            {
                                if (settingModel.AddAutoKeyEntity(new Setting("0")) < 1)
                                {
                                    throw new Exception("SeedAccount");
                                }
                            }

                            // The password table is emptied so the table holds only the seeded
                            // Admin row afterwards; passwords without an account are removed along
                            // with the rest.
                            passwordModel.DbCommand = model.DbCommand;
                            passwordModel.DeleteAll();

                            Password password = new Password("Admin");
                            using (SHA512 sha = SHA512.Create())
                            {
                                // Uses the same hash format that AdminPasswordIsDefault compares
                                // against, so right after seeding that method returns true.
                                password.Value = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("password")));
                            }
                            return passwordModel.Add(password);

                        }, memberName: "SeedAccount");

                        if (result == false)
                        {
                            throw new Exception("SeedAccount");
                        }
                    }
                }
            }
        }

        #endregion

        #region Methods - Report

        #region TemplateItem

        /// <summary>
        /// Template, folder, document and report data live in the report database, which is reached
        /// through GetReportDbConnection rather than the DICOM database connection.
        /// </summary>
        public TemplateItem FindTemplateItem(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateItemModel model = new TemplateItemModel(connection, null))
            {
                return model.Find(no);
            }
        }

        /// <summary>
        /// Paging and filtering are passed straight to the model; offset and limit mean whatever
        /// TemplateItemModel.Search defines.
        /// </summary>
        public SearchedItems<TemplateItem> SearchTemplateItems(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateItemModel model = new TemplateItemModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        /// <summary>
        /// A positive number returns every child of that folder, whatever its account. Zero or less
        /// returns only this account's items whose Parent equals that number; for example, 0 gives
        /// the account's top-level items.
        /// </summary>
        public TemplateItem[] FindTemplateItemsFromParent(string account, int no, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateItemModel model = new TemplateItemModel(connection, null))
            {
                if (no > 0)
                {
                    return model.FindAll("Parent", no, orderBys).ToArray();
                }
                else
                {
                    FieldQuery accountQuery = new FieldQuery("Account", SqlOperator.Equal, account, System.Data.DbType.String);
                    FieldQuery parentQuery = new FieldQuery("Parent", SqlOperator.Equal, no, System.Data.DbType.Int32);
                    AndQuery andQuery = new AndQuery(accountQuery, parentQuery);
                    return model.FindAll(andQuery, orderBys).ToArray();
                }
            }
        }

        /// <summary>
        /// Inserts the item and returns its new key, or 0 when any step fails. When Parent is
        /// positive, the parent folder is reloaded under the same command and its ItemCount is set
        /// to a fresh count of items with that Parent. A missing parent folder fails the whole
        /// call.
        /// </summary>
        public int AddTemplateItem(TemplateItem templateItem)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateItemModel model = new TemplateItemModel(connection, null))
            using (TemplateFolderModel folderModel = new TemplateFolderModel(connection, null))
            {
                int newKey = 0;
                bool result = model.DbTransactionExecute(null, () =>
                {
                    newKey = model.AddAutoKeyEntity(templateItem);
                    if (newKey < 1)
                    {
                        return false;
                    }
                    if (templateItem.Parent > 0)
                    {
                        folderModel.DbCommand = model.DbCommand;
                        var folder = folderModel.Find(templateItem.Parent);
                        if (folder == null)
                        {
                            return false;
                        }
                        // Recounting after the insert includes the new item: a folder holding 4
                        // items gets ItemCount 5. Recounting, unlike adding one, also replaces any
                        // count that no longer matches the rows.
                        folder.ItemCount = model.Count("Parent", templateItem.Parent);
                        return folderModel.Update(folder);
                    }
                    return true;
                }, memberName: "AddTemplateItem");
                return result ? newKey : 0;
            }
        }

        /// <summary>
        /// Writes the item as given. A moved Parent does not refresh the old or new folder's
        /// ItemCount; only AddTemplateItem recounts.
        /// </summary>
        public bool UpdateTemplateItem(TemplateItem templateItem)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateItemModel model = new TemplateItemModel(connection, null))
            {
                return model.Update(templateItem);
            }
        }

        /// <summary>
        /// Removes only the item row; the parent folder's ItemCount is refreshed the next time an
        /// item is added under it.
        /// </summary>
        public bool DeleteTemplateItem(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateItemModel model = new TemplateItemModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        #endregion

        #region TemplateFolder

        public TemplateFolder FindTemplateFolder(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateFolderModel model = new TemplateFolderModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public SearchedItems<TemplateFolder> SearchTemplateFolders(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateFolderModel model = new TemplateFolderModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        /// <summary>
        /// Same rule as FindTemplateItemsFromParent: positive numbers list a folder's children
        /// across accounts, zero or less lists this account's folders at that Parent value.
        /// </summary>
        public TemplateFolder[] FindTemplateFoldersFromParent(string account, int no, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateFolderModel model = new TemplateFolderModel(connection, null))
            {
                if (no > 0)
                {
                    return model.FindAll("Parent", no, orderBys).ToArray();
                }
                else
                {
                    FieldQuery accountQuery = new FieldQuery("Account", SqlOperator.Equal, account, System.Data.DbType.String);
                    FieldQuery parentQuery = new FieldQuery("Parent", SqlOperator.Equal, no, System.Data.DbType.Int32);
                    AndQuery andQuery = new AndQuery(accountQuery, parentQuery);
                    return model.FindAll(andQuery, orderBys).ToArray();
                }
            }
        }

        /// <summary>
        /// Same pattern as AddTemplateItem, but the parent is a row of the same folder table. The
        /// parent's FolderCount is recounted from folders with that Parent, inside one transaction.
        /// Returns the new key or 0.
        /// </summary>
        public int AddTemplateFolder(TemplateFolder templateFolder)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateFolderModel model = new TemplateFolderModel(connection, null))
            {
                int newKey = 0;
                bool result = model.DbTransactionExecute(null, () =>
                {
                    newKey = model.AddAutoKeyEntity(templateFolder);
                    if (newKey < 1)
                    {
                        return false;
                    }
                    if (templateFolder.Parent > 0)
                    {
                        var item = model.Find(templateFolder.Parent);
                        if (item == null)
                        {
                            return false;
                        }
                        item.FolderCount = model.Count("Parent", templateFolder.Parent);
                        return model.Update(item);
                    }
                    return true;
                }, memberName: "AddTemplateFolder");
                return result ? newKey : 0;
            }
        }

        public bool UpdateTemplateFolder(TemplateFolder templateFolder)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateFolderModel model = new TemplateFolderModel(connection, null))
            {
                return model.Update(templateFolder);
            }
        }

        /// <summary>
        /// Deletes only this folder row; child items, child folders and the parent's FolderCount
        /// are not touched by this method.
        /// </summary>
        public bool DeleteTemplateFolder(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (TemplateFolderModel model = new TemplateFolderModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        #endregion

        #region Document

        public Document FindDocument(Guid id)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (DocumentModel model = new DocumentModel(connection, null))
            {
                return model.Find(id);
            }
        }

        public SearchedItems<Document> SearchDocuments(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (DocumentModel model = new DocumentModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        /// <summary>
        /// Documents point at a report through their "Report" column, which holds the report
        /// number.
        /// </summary>
        public Document[] FindDocumentsFromReport(int no, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (DocumentModel model = new DocumentModel(connection, null))
            {
                return model.FindAll("Report", no, orderBys).ToArray();
            }
        }

        /// <summary>
        /// Assigns a new Guid and UpdatedAt before the transaction, so the caller's object is
        /// changed even when the call fails. It inserts the document, copies the key images under
        /// the same command and recounts the report's DocumentCount. Returns Guid.Empty on failure.
        /// Marked async but contains no await, so it runs synchronously and returns a completed
        /// task.
        /// </summary>
        public async Task<Guid> AddDocument(Document document, KeyImage[] keyImages)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (DocumentModel model = new DocumentModel(connection, null))
            using (ReportModel reportModel = new ReportModel(connection, null))
            using (KeyImageModel keyImageModel = new KeyImageModel(connection, null))
            {
                document.Id = Guid.NewGuid();
                document.UpdatedAt = DateTime.Now;
                bool result = model.DbTransactionExecute(null, () =>
                {
                    if (false == model.Add(document))
                    {
                        return false;
                    }
                    keyImageModel.DbCommand = model.DbCommand;
                    if (false == CopyKeyImages(keyImageModel, document.Id, keyImages))
                    {
                        return false;
                    }
                    reportModel.DbCommand = model.DbCommand;
                    var item = reportModel.Find(document.Report);
                    if (item == null)
                    {
                        return false;
                    }
                    // The count runs after the insert, so a report that had 2 documents gets
                    // DocumentCount 3.
                    item.DocumentCount = model.Count("Report", document.Report);
                    return reportModel.Update(item);
                }, memberName: "AddDocument");
                return result ? document.Id : Guid.Empty;
            }
        }

        /// <summary>
        /// UpdatedAt is set before the transaction. Matching of key images is by No. A null
        /// keyImages array removes nothing, and images in the array are not added by this method.
        /// </summary>
        public bool UpdateDocument(Document document, KeyImage[] keyImages)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (DocumentModel model = new DocumentModel(connection, null))
            using (KeyImageModel keyImageModel = new KeyImageModel(connection, null))
            {
                document.UpdatedAt = DateTime.Now;
                return model.DbTransactionExecute(null, () =>
                {
                    if (false == model.Update(document))
                    {
                        return false;
                    }
                    // The key images given are the ones the document keeps; its others are removed.
                    keyImageModel.DbCommand = model.DbCommand;
                    foreach (var keyImage in keyImageModel.FindAll("Document", document.Id).ToArray())
                    {
                        // The conditions are checked left to right, so DeleteKeyImage runs only
                        // for an existing image that is missing from a non-null array. One failed
                        // delete fails the whole update.
                        if (keyImages != null && !keyImages.Any(k => k.No == keyImage.No) && false == DeleteKeyImage(keyImageModel, keyImage))
                        {
                            return false;
                        }
                    }
                    return true;
                }, memberName: "UpdateDocument");
            }
        }

        /// <summary>
        /// The document is loaded first because its Report number is needed after the row is gone.
        /// An unknown id returns false. The parent report's DocumentCount is recounted inside the
        /// same transaction.
        /// </summary>
        public bool DeleteDocument(Guid id)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (DocumentModel documentModel = new DocumentModel(connection, null))
            using (ReportModel reportModel = new ReportModel(connection, null))
            {
                return documentModel.DbTransactionExecute(null, () =>
                {
                    var document = documentModel.Find(id);
                    if (document == null)
                    {
                        return false;
                    }
                    if (false == documentModel.Delete(id))
                    {
                        return false;
                    }
                    reportModel.DbCommand = documentModel.DbCommand;
                    var item = reportModel.Find(document.Report);
                    if (item == null)
                    {
                        return false;
                    }
                    item.DocumentCount = documentModel.Count("Report", document.Report);
                    return reportModel.Update(item);
                }, memberName: "DeleteDocument");
            }
        }

        #endregion

        #region Report

        /// <summary>
        /// Reports point at a study through StudyInstanceUID, so a study that was edited, and so
        /// got a new UID, is no longer matched under its old UID.
        /// </summary>
        public Report[] FindReportsFromStudy(string uid, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (ReportModel model = new ReportModel(connection, null))
            {
                return model.FindAll("StudyInstanceUID", uid, orderBys).ToArray();
            }
        }

        public Report FindReport(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (ReportModel model = new ReportModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public SearchedItems<Report> AllReports(int offset, int limit, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (ReportModel model = new ReportModel(connection, null))
            {
                return model.All(offset, limit, orderBys);
            }
        }

        public SearchedItems<Report> SearchReports(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (ReportModel model = new ReportModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        /// <summary>
        /// Returns the key produced by AddAutoKeyEntity; elsewhere in this class a value below 1 is
        /// treated as a failed insert.
        /// </summary>
        public int AddReport(Report report)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (ReportModel model = new ReportModel(connection, null))
            {
                return model.AddAutoKeyEntity(report);
            }
        }

        public bool UpdateReport(Report report)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (ReportModel model = new ReportModel(connection, null))
            {
                return model.Update(report);
            }
        }

        /// <summary>
        /// Deletes the report row only; its documents and their key images are not touched by this
        /// method.
        /// </summary>
        public bool DeleteReport(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (ReportModel model = new ReportModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        #endregion

        #endregion

        #region Methods - Import

        /// <summary>
        /// Rebuilds database rows from every .dcm file found under the main folder, reporting each
        /// file through progress(total, count, exception). Files are indexed where they lie and are
        /// not copied. A null exception means the file was skipped or imported.
        /// </summary>
        public void Reimport(Action<int, int, Exception> progress)
        {
            // Both paths are lowercased so the "Deleted" prefix test ignores case. GetFiles
            // returns paths that begin with the lowercased root passed to it, so the comparison
            // lines up.
            string mainFolderPath = SettingsManager.Instance.GetSettings().MainFolder.ToLower();
            string deleteFolderPath = Path.Combine(mainFolderPath, "Deleted").ToLower();
            HashSet<string> uids = new HashSet<string>();
            // All file names are listed before the first callback so that total is known from the
            // start.
            string[] files = Directory.GetFiles(mainFolderPath, "*.dcm", SearchOption.AllDirectories);
            int total = files.Length;
            int count = 0;
            foreach (var item in files)
            {
                count++;
                // Files under the Deleted folder still advance count and are reported without an
                // exception.
                if (item.ToLower().StartsWith(deleteFolderPath))
                {
                    progress(total, count, null);
                    continue;
                }
                // The file is opened outside the try, so a file that cannot be opened ends the
                // whole run with that exception instead of being reported through progress.
                using (FileStream fs = new FileStream(item, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    try
                    {
                        var instance = CreateInstance(fs);
                        // A file whose UIDs would form a path outside the main folder is reported
                        // as InvalidDataException and not indexed.
                        if (!IsInsideFolder(mainFolderPath, instance.StudyInstanceUID, instance.SeriesInstanceUID, instance.SOPInstanceUID + ".dcm"))
                        {
                            throw new InvalidDataException("Invalid UID.");
                        }
                        if (!uids.Contains(instance.StudyInstanceUID))
                        {
                            uids.Add(instance.StudyInstanceUID);
                        }
                        // A limit of 0 means no limit. With a limit of 100, the 101st distinct
                        // study throws LimitOverException. Because the set keeps 101 entries from
                        // then on, every later file, even one of an already counted study, is
                        // reported with that exception.
                        uint limit = License.Instance.GetLicenseStatus().LimitNumberOfStudies;
                        if (limit > 0 && limit < uids.Count)
                        {
                            throw new LimitOverException(limit);
                        }
                        // "Uploader" is passed as an ignored property, so an instance already in
                        // the database keeps its recorded uploader when updated, while a new one
                        // is stored with "Reimport".
                        instance.Uploader = "Reimport";
                        instance.Method = (int)DBMethod.Rebuild;
                        AddInstance(instance, null, "Uploader");
                        progress(total, count, null);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Read, UID and license failures are passed to progress with their
                        // exception, and the loop goes on with the next file.
                        progress(total, count, ex);
                        continue;
                    }
                }
            }
        }

        #endregion

        #region Methods - Study

        /// <summary>
        /// FindStudy and AllStudies build StudyModel with SignedAccountId, while the PatientID,
        /// AccessionNumber and Search queries below build it without one.
        /// </summary>
        public Study FindStudy(string uid)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null, this.SignedAccountId))
            {
                return model.Find(uid);
            }
        }

        public Study[] FindStudiesFromPatientID(string id, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null))
            {
                return model.FindAll("PatientID", id, orderBys).ToArray();
            }
        }

        public Study[] FindStudiesFromAccessionNumber(string number, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null))
            {
                return model.FindAll("AccessionNumber", number, orderBys).ToArray();
            }
        }

        public SearchedItems<Study> AllStudies(int offset, int limit, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null, this.SignedAccountId))
            {
                return model.All(offset, limit, orderBys);
            }
        }

        public SearchedItems<Study> SearchStudies(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        /// <summary>
        /// The favorite flag is written through SetFavorite before the row update and is not undone
        /// when Update fails.
        /// </summary>
        public bool UpdateStudyStatus(Study study, bool? isFavorite = null)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null))
            {
                if (isFavorite.HasValue)
                {
                    this.SetFavorite(study.StudyInstanceUID, isFavorite.Value);
                }
                return model.Update(study);
            }
        }

        /// <summary>
        /// Edits a study by rewriting every file with the new patient and study fields, new study
        /// and series UIDs and a new SOP instance UID per file. Each file is re-imported, and the
        /// original study is deleted afterwards. Returns the study under its new UID, or null when
        /// a file cannot be rewritten or imported. After an early null, instances already
        /// re-imported stay under the new UIDs next to the original study.
        /// </summary>
        public Study UpdateStudy(string account, Study study)
        {
            Instance[] instances = this.FindInstancesFromStudy(study.StudyInstanceUID);
            Dictionary<string, UID> uidMap = new Dictionary<string, UID>();
            UID newStudyUID = new UID();
            UID newSeriesUID = new UID();
            DBMethod method = DBMethod.None;
            foreach (var instance in instances)
            {
                // The import method comes from the first instance's Method with the Edit bit
                // added, and is then used for every file of the study.
                if (method == DBMethod.None)
                {
                    method = (DBMethod)instance.Method | DBMethod.Edit;
                }
                // One dictionary maps old study and series UIDs to new ones. Every instance shares
                // the study UID, so the study gets one new UID, and each distinct series gets its
                // own: a study with 3 series ends with 4 entries.
                if (!uidMap.ContainsKey(instance.StudyInstanceUID))
                {
                    uidMap.Add(instance.StudyInstanceUID, this.CreateNewUID(UIDName.Study));
                }
                newStudyUID = uidMap[instance.StudyInstanceUID];
                if (!uidMap.ContainsKey(instance.SeriesInstanceUID))
                {
                    uidMap.Add(instance.SeriesInstanceUID, this.CreateNewUID(UIDName.Series));
                }
                newSeriesUID = uidMap[instance.SeriesInstanceUID];

                // The edited patient and study fields are copied onto each instance because
                // EditFile writes the file from the Instance object, not from the Study.
                instance.PatientID = study.PatientID;
                instance.PatientName = study.PatientName;
                instance.PatientBirthDate = study.PatientBirthDate;
                instance.PatientComments = study.PatientComments;
                instance.PatientSex = study.PatientSex;

                instance.StudyID = study.StudyID;
                instance.StudyDescription = study.StudyDescription;
                instance.AccessionNumber = study.AccessionNumber;
                instance.InstitutionName = study.InstitutionName;
                
                instance.Method = instance.Method | (int)DBMethod.Edit;
                string file = this.EditFile(account, newStudyUID, newSeriesUID, instance);
                if (string.IsNullOrEmpty(file))
                {
                    return null;
                }
                // The Edit bit makes Import skip the license study limit; otherwise the new study
                // UID would count as an extra study while the old one still exists.
                ImportResult result = this.Import(file, method, account, null);
                if (result.Status != ImportStatus.Success)
                {
                    string message = "FailedToEditStudy: " + GetImportStatusMessage(result.Status);
                    if (result.Exception != null)
                    {
                        WebServerLogger.Error(this.Id, this.ClassName, "UpdateStudy", message, result.Exception);
                    }
                    else
                    {
                        WebServerLogger.Warning(this.Id, this.ClassName, "UpdateStudy", message);
                    }
                    // Import copies the main file and writes the database before backing up, so
                    // CouldNotSaveFileBackup means the instance itself was saved. Only that status
                    // lets the loop continue.
                    if (result.Status != ImportStatus.CouldNotSaveFileBackup)
                    {
                        return null;
                    }
                }
                // The rewritten file is a temporary copy; Import has already copied it into the
                // main folder.
                System.IO.File.Delete(file);
            }
            // The old study is removed only after every instance was re-imported. Each
            // DeleteInstance also removes its files and updates the derived rows.
            this.DeleteStudy(account, study.StudyInstanceUID);
            return this.FindStudy(newStudyUID.ToString());
        }

        /// <summary>
        /// Deletes instance by instance so each DeleteInstance call cascades to the series, study
        /// and patient rows. Each call's result is ignored.
        /// </summary>
        public void DeleteStudy(string account, string uid)
        {
            var instances = FindInstancesFromStudy(uid);
            foreach (var instance in instances)
            {
                this.DeleteInstance(account, instance.SOPInstanceUID);
            }
        }

        #endregion

        #region Methods - Patient

        public SearchedItems<Patient> AllPatients(int offset, int limit, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PatientModel model = new PatientModel(connection, null))
            {
                return model.All(offset, limit, orderBys);
            }
        }

        public SearchedItems<Patient> SearchPatients(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PatientModel model = new PatientModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        public Patient FindPatient(string id)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PatientModel model = new PatientModel(connection, null))
            {
                return model.Find(id);
            }
        }

        /// <summary>
        /// Recomputes the derived counts and UpdatedAt from the instance, study and series tables,
        /// overwriting those values on the caller's object. Only the patient row is written; the
        /// DICOM files keep their patient data. Returns the reloaded row, or null when the update
        /// fails.
        /// </summary>
        public Patient UpdatePatient(string account, Patient patient)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel studyModel = new StudyModel(connection, null))
            using (SeriesModel seriesModel = new SeriesModel(connection, null))
            using (InstanceModel instanceModel = new InstanceModel(connection, null))
            using (PatientModel model = new PatientModel(connection, null))
            {
                // UpdatedAt becomes the newest UpdatedAt among the patient's instances.
                patient.UpdatedAt = instanceModel.Max<string, DateTime>("PatientID", patient.PatientID, "UpdatedAt");
                patient.NumberOfPatientRelatedStudies = studyModel.Count("PatientID", patient.PatientID);
                patient.NumberOfPatientRelatedSeries = seriesModel.Count("PatientID", patient.PatientID);
                patient.NumberOfPatientRelatedInstances = instanceModel.Count("PatientID", patient.PatientID);
                if (false == model.Update(patient))
                {
                    return null;
                }
                return model.Find(patient.PatientID);
            }
        }

        /// <summary>
        /// Deletes every instance carrying this PatientID; the patient row disappears when the last
        /// instance's DeleteInstance finds no instances left.
        /// </summary>
        public void DeletePatient(string account, string id)
        {
            var instances = FindInstancesFromPatient(id);
            foreach (var instance in instances)
            {
                this.DeleteInstance(account, instance.SOPInstanceUID);
            }
        }

        #endregion

        #region Methods - Series

        public Series FindSeries(string uid)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SeriesModel model = new SeriesModel(connection, null))
            {
                return model.Find(uid);
            }
        }

        /// <summary>
        /// Describes a coronal reformat of a series as a virtual series; the work is done on the
        /// returned object only, and no database row is written. Only monochrome series whose first
        /// instance has a width qualify; otherwise null. Marked async with no await, so it
        /// completes synchronously.
        /// </summary>
        public async Task<Series> FindCoronalSeries(string account, string id, string uid)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SeriesModel model = new SeriesModel(connection, null))
            {
                Series series = model.Find(uid);
                if (series == null)
                {
                    return null;
                }
                // The "c." prefix marks the virtual series. FindCoronalInstancesFromSeries uses
                // the same prefix for the series and instance UIDs it produces, so the two results
                // line up.
                series.SeriesInstanceUID = "c." + series.SeriesInstanceUID;
                var firstInstance = this.FindInstancesFromSeries(uid).FirstOrDefault();
                if (firstInstance == null || !firstInstance.Width.HasValue)
                {
                    return null;
                }
                if (firstInstance.PhotometricInterpretation != "MONOCHROME1" && firstInstance.PhotometricInterpretation != "MONOCHROME2")
                {
                    return null;
                }
                // One coronal slice per row of the axial image: a 512-row series gives 512
                // instances.
                series.NumberOfSeriesRelatedInstances = firstInstance.Height.Value;
                series.SeriesDescription = "MPR Coronal " + series.SeriesDescription;
                series.SeriesNumber = null;
                return series;
            }
        }

        /// <summary>
        /// Sagittal counterpart of FindCoronalSeries with the "s." prefix. The slice count is the
        /// first instance's Width, one slice per column: 512 columns give 512 instances.
        /// </summary>
        public async Task<Series> FindSagittalSeries(string account, string id, string uid)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SeriesModel model = new SeriesModel(connection, null))
            {
                Series series = model.Find(uid);
                if (series == null)
                {
                    return null;
                }
                series.SeriesInstanceUID = "s." + series.SeriesInstanceUID;
                var firstInstance = this.FindInstancesFromSeries(uid).FirstOrDefault();
                if (firstInstance == null || !firstInstance.Width.HasValue)
                {
                    return null;
                }
                if (firstInstance.PhotometricInterpretation != "MONOCHROME1" && firstInstance.PhotometricInterpretation != "MONOCHROME2")
                {
                    return null;
                }
                series.NumberOfSeriesRelatedInstances = firstInstance.Width.Value;
                series.SeriesDescription = "MPR Sagittal " + series.SeriesDescription;
                series.SeriesNumber = null;
                return series;
            }
        }

        public Series[] FindSeriesFromStudy(string uid, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SeriesModel model = new SeriesModel(connection, null))
            {
                return model.FindAll("StudyInstanceUID", uid, orderBys).ToArray();
            }
        }

        public SearchedItems<Series> SearchSeries(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SeriesModel model = new SeriesModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        /// <summary>
        /// Same flow as UpdateStudy. Every instance of the series' study is rewritten under new
        /// study and series UIDs, but only instances of the edited series get the new series
        /// fields. The whole old study is deleted at the end, and the study is returned under its
        /// new UID or null.
        /// </summary>
        public Study UpdateSeries(string account, Series series)
        {
            Instance[] instances = FindInstancesFromStudy(series.StudyInstanceUID);
            Dictionary<string, UID> uidMap = new Dictionary<string, UID>();
            UID newStudyUID = new UID();
            UID newSeriesUID = new UID();
            DBMethod method = DBMethod.None;
            foreach (var instance in instances)
            {
                if (method == DBMethod.None)
                {
                    method = (DBMethod)instance.Method | DBMethod.Edit;
                }
                if (!uidMap.ContainsKey(instance.StudyInstanceUID))
                {
                    uidMap.Add(instance.StudyInstanceUID, this.CreateNewUID(UIDName.Study));
                }
                newStudyUID = uidMap[instance.StudyInstanceUID];
                if (!uidMap.ContainsKey(instance.SeriesInstanceUID))
                {
                    uidMap.Add(instance.SeriesInstanceUID, this.CreateNewUID(UIDName.Series));
                }
                newSeriesUID = uidMap[instance.SeriesInstanceUID];
                
                if (series.SeriesInstanceUID == instance.SeriesInstanceUID)
                {
                    instance.BodyPartExamined = series.BodyPartExamined;
                    instance.SeriesNumber = series.SeriesNumber;
                    instance.Modality = series.Modality;
                    instance.SeriesDescription = series.SeriesDescription;
                }
                string file = this.EditFile(account, newStudyUID, newSeriesUID, instance);
                if (string.IsNullOrEmpty(file))
                {
                    return null;
                }
                ImportResult result = this.Import(file, method, account, null);
                if (result.Status != ImportStatus.Success)
                {
                    string message = "FailedToEditSeries: " + GetImportStatusMessage(result.Status);
                    if (result.Exception != null)
                    {
                        WebServerLogger.Error(this.Id, this.ClassName, "UpdateSeries", message, result.Exception);
                    }
                    else
                    {
                        WebServerLogger.Warning(this.Id, this.ClassName, "UpdateSeries", message);
                    }
                    if (result.Status != ImportStatus.CouldNotSaveFileBackup)
                    {
                        return null;
                    }
                }
                System.IO.File.Delete(file);
            }
            this.DeleteStudy(account, series.StudyInstanceUID);
            return this.FindStudy(newStudyUID.ToString());
        }

        /// <summary>
        /// Deletes instance by instance so the series, study and patient rows are recounted or
        /// removed through DeleteInstance.
        /// </summary>
        public void DeleteSeries(string account, string uid)
        {
            var instances = FindInstancesFromSeries(uid);
            foreach (var instance in instances)
            {
                this.DeleteInstance(account, instance.SOPInstanceUID);
            }
        }

        #endregion

        #region Methods - Instance

        /// <summary>
        /// Instance rows are keyed by SOPInstanceUID; null means no row, not a missing file.
        /// </summary>
        public Instance FindInstance(string uid)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel model = new InstanceModel(connection, null))
            {
                return model.Find(uid);
            }
        }

        public Instance[] FindInstancesFromPatient(string id, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel model = new InstanceModel(connection, null))
            {
                return model.FindAll("PatientID", id, orderBys).ToArray();
            }
        }

        public Instance[] FindInstancesFromStudy(string uid, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel model = new InstanceModel(connection, null))
            {
                return model.FindAll("StudyInstanceUID", uid, orderBys).ToArray();
            }
        }

        public Instance[] FindInstancesFromSeries(string uid, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel model = new InstanceModel(connection, null))
            {
                return model.FindAll("SeriesInstanceUID", uid, orderBys).ToArray();
            }
        }

        /// <summary>
        /// Builds coronal slice descriptions, without pixel data, from the first instance of the
        /// series; the other instances are used only for their count. The series must have at least
        /// one instance, because instances[0] is read unconditionally. Runs synchronously despite
        /// async.
        /// </summary>
        public async Task<Instance[]> FindCoronalInstancesFromSeries(string account, string id, string uid, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel model = new InstanceModel(connection, null))
            {
                Instance[] instances = model.FindAll("SeriesInstanceUID", uid, orderBys).ToArray();
                // A null Height gives a count of 0 and an empty result.
                int count = instances[0].Height ?? 0;
                var newInstances = new Instance[count];
                Instance copy = instances[0];
                for (int i = 0; i < count; i++)
                {
                    newInstances[i] = new Instance();
                    newInstances[i].AccessionNumber = copy.AccessionNumber;
                    newInstances[i].BitsAllocated = copy.BitsAllocated;
                    newInstances[i].BitsStored = copy.BitsStored;
                    newInstances[i].BodyPartExamined = copy.BodyPartExamined;
                    newInstances[i].HighBit = copy.HighBit;
                    // Position, orientation, aspect ratio, pixel spacing, slice location and
                    // spacing are set to empty strings for every reformatted slice.
                    newInstances[i].ImageOrientationPatient = "";
                    newInstances[i].ImagePositionPatient = "";
                    newInstances[i].ImageType = copy.ImageType;
                    if (!string.IsNullOrEmpty(newInstances[i].ImageType))
                    {
                        // Plain string Replace rewrites every occurrence of these substrings in
                        // ImageType, not just whole values.
                        newInstances[i].ImageType = newInstances[i].ImageType.Replace("ORIGINAL", "DIRIVED");
                        newInstances[i].ImageType = newInstances[i].ImageType.Replace("AXIAL", "CORONAL");
                    }
                    newInstances[i].InstanceNumber = i + 1;
                    newInstances[i].InstitutionName = copy.InstitutionName;
                    newInstances[i].LossyImageCompression = copy.LossyImageCompression;
                    newInstances[i].Modality = copy.Modality;
                    newInstances[i].NumberOfFrames = 1;
                    newInstances[i].PatientAge = copy.PatientAge;
                    newInstances[i].PatientBirthDate = copy.PatientBirthDate;
                    newInstances[i].PatientComments = copy.PatientComments;
                    newInstances[i].PatientID = copy.PatientID;
                    newInstances[i].PatientName = copy.PatientName;
                    newInstances[i].PatientOrientation = copy.PatientOrientation;
                    newInstances[i].PatientSex = copy.PatientSex;
                    newInstances[i].PhotometricInterpretation = copy.PhotometricInterpretation;
                    newInstances[i].PixelAspectRatio = "";
                    newInstances[i].PixelRepresentation = copy.PixelRepresentation;
                    newInstances[i].PixelSpacing = "";
                    newInstances[i].PlanarConfiguration = copy.PlanarConfiguration;
                    newInstances[i].RescaleIntercept = copy.RescaleIntercept;
                    newInstances[i].RescaleSlope = copy.RescaleSlope;
                    newInstances[i].RescaleType = copy.RescaleType;
                    newInstances[i].SamplesPerPixel = copy.SamplesPerPixel;
                    newInstances[i].SeriesDate = copy.SeriesDate;
                    newInstances[i].SeriesDescription = "MPR Coronal " + copy.SeriesDescription;
                    newInstances[i].SeriesInstanceUID = "c." + copy.SeriesInstanceUID;
                    newInstances[i].SeriesNumber = copy.SeriesNumber;
                    newInstances[i].SeriesTime = copy.SeriesTime;
                    newInstances[i].SliceLocation = "";
                    // The new slices' SliceThickness is the first value of the axial PixelSpacing,
                    // or 1 when the spacing cannot be used.
                    var pixelSpacing = ParsePixelSpacing(copy.PixelSpacing);
                    newInstances[i].SliceThickness = pixelSpacing.Item1.ToString();
                    newInstances[i].SOPClassUID = copy.SOPClassUID;
                    // The UIDs use a zero-based index ("c.<series>.0", "c.<series>.1", ...), while
                    // InstanceNumber starts at 1.
                    newInstances[i].SOPInstanceUID = "c." + copy.SeriesInstanceUID + "." + i;
                    newInstances[i].SpacingBetweenSlices = "";
                    newInstances[i].SpecificCharacterSet = copy.SpecificCharacterSet;
                    newInstances[i].StudyDate = copy.StudyDate;
                    newInstances[i].StudyDescription = copy.StudyDescription;
                    newInstances[i].StudyID = copy.StudyID;
                    newInstances[i].StudyInstanceUID = copy.StudyInstanceUID;
                    newInstances[i].StudyTime = copy.StudyTime;
                    newInstances[i].TransferSyntaxUID = copy.TransferSyntaxUID;
                    newInstances[i].Width = copy.Width;
                    // Height stretches the number of axial slices by slice thickness over the
                    // second spacing value. With 200 slices, thickness 2.5 and spacing "0.5\0.8",
                    // the ratio is 3.125 and Height is 625. A missing thickness keeps the ratio at
                    // 1, so Height equals the slice count.
                    var thickness = ToDouble(copy.SliceThickness);
                    double right = 1;
                    if (pixelSpacing.Item2 > 0 && thickness != null)
                    {
                        right = thickness.Value / pixelSpacing.Item2;
                    }
                    newInstances[i].Height = (int)(instances.Length * right);
                    newInstances[i].WindowCenter = copy.WindowCenter;
                    newInstances[i].WindowWidth = copy.WindowWidth;
                }
                return newInstances;
            }
        }

        /// <summary>
        /// Reads a backslash-separated pair, so "0.7\0.6" gives (0.7, 0.6). A null or empty value,
        /// fewer than two parts, a value that does not parse, or a zero gives (1, 1), so callers
        /// can divide by either value. Parsing uses the current culture.
        /// </summary>
        private Tuple<double, double> ParsePixelSpacing(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return Tuple.Create<double, double>(1, 1);
            }
            string[] items = value.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (items == null || items.Length < 2)
            {
                return Tuple.Create<double, double>(1, 1);
            }
            double left = 1D;
            if (double.TryParse(items[0], out left))
            {
                if (left != 0)
                {
                    double right = 1D;
                    if (double.TryParse(items[1], out right))
                    {
                        if (right != 0)
                        {
                            return Tuple.Create<double, double>(left, right);
                        }
                    }
                }
            }
            return Tuple.Create<double, double>(1, 1);
        }

        /// <summary>
        /// Sagittal counterpart of FindCoronalInstancesFromSeries. It makes one slice per column,
        /// swaps Height into Width and stretches by thickness over the first spacing value: 200
        /// slices, thickness 2.5 and spacing "0.5\0.8" give Height 1000. The series must have at
        /// least one instance.
        /// </summary>
        public async Task<Instance[]> FindSagittalInstancesFromSeries(string account, string id, string uid, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel model = new InstanceModel(connection, null))
            {
                Instance[] instances = model.FindAll("SeriesInstanceUID", uid, orderBys).ToArray();
                int count = instances[0].Width ?? 0;
                var newInstances = new Instance[count];
                Instance copy = instances[0];
                for (int i = 0; i < count; i++)
                {
                    newInstances[i] = new Instance();
                    newInstances[i].AccessionNumber = copy.AccessionNumber;
                    newInstances[i].BitsAllocated = copy.BitsAllocated;
                    newInstances[i].BitsStored = copy.BitsStored;
                    newInstances[i].BodyPartExamined = copy.BodyPartExamined;
                    newInstances[i].HighBit = copy.HighBit;
                    newInstances[i].ImageOrientationPatient = "";
                    newInstances[i].ImagePositionPatient = "";
                    newInstances[i].ImageType = copy.ImageType;
                    if (!string.IsNullOrEmpty(newInstances[i].ImageType))
                    {
                        newInstances[i].ImageType = newInstances[i].ImageType.Replace("ORIGINAL", "DIRIVED");
                        newInstances[i].ImageType = newInstances[i].ImageType.Replace("AXIAL", "SAGITTAL");
                    }
                    newInstances[i].InstanceNumber = i + 1;
                    newInstances[i].InstitutionName = copy.InstitutionName;
                    newInstances[i].LossyImageCompression = copy.LossyImageCompression;
                    newInstances[i].Modality = copy.Modality;
                    newInstances[i].NumberOfFrames = 1;
                    newInstances[i].PatientAge = copy.PatientAge;
                    newInstances[i].PatientBirthDate = copy.PatientBirthDate;
                    newInstances[i].PatientComments = copy.PatientComments;
                    newInstances[i].PatientID = copy.PatientID;
                    newInstances[i].PatientName = copy.PatientName;
                    newInstances[i].PatientOrientation = copy.PatientOrientation;
                    newInstances[i].PatientSex = copy.PatientSex;
                    newInstances[i].PhotometricInterpretation = copy.PhotometricInterpretation;
                    newInstances[i].PixelAspectRatio = "";
                    newInstances[i].PixelRepresentation = copy.PixelRepresentation;
                    newInstances[i].PixelSpacing = "";
                    newInstances[i].PlanarConfiguration = copy.PlanarConfiguration;
                    newInstances[i].RescaleIntercept = copy.RescaleIntercept;
                    newInstances[i].RescaleSlope = copy.RescaleSlope;
                    newInstances[i].RescaleType = copy.RescaleType;
                    newInstances[i].SamplesPerPixel = copy.SamplesPerPixel;
                    newInstances[i].SeriesDate = copy.SeriesDate;
                    newInstances[i].SeriesDescription = "MPR Sagittal " + copy.SeriesDescription;
                    newInstances[i].SeriesInstanceUID = "s." + copy.SeriesInstanceUID;
                    newInstances[i].SeriesNumber = copy.SeriesNumber;
                    newInstances[i].SeriesTime = copy.SeriesTime;
                    newInstances[i].SliceLocation = "";
                    var pixelSpacing = ParsePixelSpacing(copy.PixelSpacing);
                    newInstances[i].SliceThickness = pixelSpacing.Item1.ToString();
                    newInstances[i].SOPClassUID = copy.SOPClassUID;
                    newInstances[i].SOPInstanceUID = "s." + copy.SeriesInstanceUID + "." + i;
                    newInstances[i].SpacingBetweenSlices = "";
                    newInstances[i].SpecificCharacterSet = copy.SpecificCharacterSet;
                    newInstances[i].StudyDate = copy.StudyDate;
                    newInstances[i].StudyDescription = copy.StudyDescription;
                    newInstances[i].StudyID = copy.StudyID;
                    newInstances[i].StudyInstanceUID = copy.StudyInstanceUID;
                    newInstances[i].StudyTime = copy.StudyTime;
                    newInstances[i].TransferSyntaxUID = copy.TransferSyntaxUID;
                    newInstances[i].Width = copy.Height;
                    var thickness = ToDouble(copy.SliceThickness);
                    double right = 1;
                    if (pixelSpacing.Item1 > 0 && thickness != null)
                    {
                        right = thickness.Value / pixelSpacing.Item1;
                    }
                    newInstances[i].Height = (int)(instances.Length * right);
                    newInstances[i].WindowCenter = copy.WindowCenter;
                    newInstances[i].WindowWidth = copy.WindowWidth;
                }
                return newInstances;
            }
        }

        public SearchedItems<Instance> SearchInstances(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel model = new InstanceModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        /// <summary>
        /// Writes one instance and rebuilds its series, study and patient rows from the instance
        /// table, all inside one transaction on a shared command. Each derived row is upserted:
        /// updated if its key exists, added otherwise. The lambda's final value is the patient
        /// upsert's result.
        /// </summary>
        public bool AddInstance(Instance instance, DoseReport[] dose, params string[] ignoreProperties)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel instanceModel = new InstanceModel(connection, null))
            using (SeriesModel seriesModel = new SeriesModel(connection, null))
            using (StudyModel studyModel = new StudyModel(connection, null))
            using (PatientModel patientModel = new PatientModel(connection, null))
            {
                return studyModel.DbTransactionExecute(null, () =>
                {
                    // Every model shares the study model's command, so the four tables are written
                    // within the one DbTransactionExecute call.
                    instanceModel.DbCommand = studyModel.DbCommand;
                    seriesModel.DbCommand = studyModel.DbCommand;
                    patientModel.DbCommand = studyModel.DbCommand;

                    bool result = false;
                    // A null PatientID becomes "", so the patient lookups and counts by PatientID
                    // below have a key to use.
                    if (instance.PatientID == null)
                    {
                        instance.PatientID = "";
                    }
                    // UpdatedAt is stamped before the write; the series, study and patient rows
                    // then take the maximum of it across their instances.
                    instance.UpdatedAt = DateTime.Now;
                    // ignoreProperties applies only on the update path; a new instance is added
                    // with all properties.
                    if (instanceModel.Exsits(instance.SOPInstanceUID))
                    {
                        result = instanceModel.Update(instance, ignoreProperties);
                    }
                    else
                    {
                        result = instanceModel.Add(instance);
                    }
                    if (!result)
                    {
                        return false;
                    }

                    // The counts and the newest UpdatedAt are read after the instance write, so
                    // they include this instance.
                    Series series = new Series(instance);
                    series.NumberOfSeriesRelatedInstances = instanceModel.Count("SeriesInstanceUID", series.SeriesInstanceUID);
                    series.UpdatedAt = instanceModel.Max<string, DateTime>("SeriesInstanceUID", series.SeriesInstanceUID, "UpdatedAt");
                    if (seriesModel.Exsits(series.SeriesInstanceUID))
                    {
                        result = seriesModel.Update(series);
                    }
                    else
                    {
                        result = seriesModel.Add(series);
                    }
                    if (!result)
                    {
                        return false;
                    }

                    // The study's series count is read after the series upsert, so a new series is
                    // counted.
                    Study study = new Study(instance);
                    study.Institution = instance.Institution;
                    study.Uploader = instance.Uploader;
                    study.NumberOfStudyRelatedSeries = seriesModel.Count("StudyInstanceUID", study.StudyInstanceUID);
                    study.UpdatedAt = instanceModel.Max<string, DateTime>("StudyInstanceUID", study.StudyInstanceUID, "UpdatedAt");
                    var instances = instanceModel.FindAll("StudyInstanceUID", study.StudyInstanceUID).ToArray();
                    study.NumberOfStudyRelatedInstances = instances.Length;
                    // Distinct modalities are joined by spaces, so CT, CT and SR give "CT SR".
                    // Aggregate without a seed needs at least one element; the instance written
                    // above ensures one.
                    study.ModalitiesInStudy = instances.Select(m => m.Modality).Distinct().Aggregate((c, n) => c + " " + n);
                    // Body parts skip null and empty values before joining, so a study with no
                    // body parts gets an empty string.
                    study.BodyPartsInStudy = string.Join(" ", instances.Select(m => m.BodyPartExamined).Where(m => !string.IsNullOrEmpty(m)).Distinct());
                    study.FileSize = instances.Sum(m => m.FileSize);
                    if (studyModel.Exsits(study.StudyInstanceUID))
                    {
                        result = studyModel.Update(study);
                    }
                    else
                    {
                        result = studyModel.Add(study);
                    }

                    // The patient row is rebuilt the same way from counts in the study, series and
                    // instance tables.
                    Patient patient = new Patient(instance);
                    patient.UpdatedAt = instanceModel.Max<string, DateTime>("PatientID", patient.PatientID, "UpdatedAt");
                    patient.NumberOfPatientRelatedStudies = studyModel.Count("PatientID", patient.PatientID);
                    patient.NumberOfPatientRelatedSeries = seriesModel.Count("PatientID", patient.PatientID);
                    patient.NumberOfPatientRelatedInstances = instanceModel.Count("PatientID", patient.PatientID);
                    if (patientModel.Exsits(patient.PatientID))
                    {
                        result = patientModel.Update(patient);
                    }
                    else
                    {
                        result = patientModel.Add(patient);
                    }
                    return result;
                }, memberName: "AddInstance");
            }
        }

        /// <summary>
        /// Same flow as UpdateStudy, but only the instance whose SOPInstanceUID matches uses the
        /// caller's edited object. Every other instance of the study is rewritten from its stored
        /// row, because the whole study moves to the new study UID. Returns the new study or null.
        /// </summary>
        public Study UpdateInstance(string account, Instance instance)
        {
            Dictionary<string, UID> uidMap = new Dictionary<string, UID>();
            UID newStudyUID = new UID();
            UID newSeriesUID = new UID();
            // The import method comes from the edited instance's Method, with the Edit bit added
            // to skip the license study limit.
            DBMethod method = (DBMethod)instance.Method | DBMethod.Edit;
            foreach (var item in this.FindInstancesFromStudy(instance.StudyInstanceUID))
            {
                if (!uidMap.ContainsKey(item.StudyInstanceUID))
                {
                    uidMap.Add(item.StudyInstanceUID, this.CreateNewUID(UIDName.Study));
                }
                newStudyUID = uidMap[item.StudyInstanceUID];
                if (!uidMap.ContainsKey(item.SeriesInstanceUID))
                {
                    uidMap.Add(item.SeriesInstanceUID, this.CreateNewUID(UIDName.Series));
                }
                newSeriesUID = uidMap[item.SeriesInstanceUID];
                string file = string.Empty;

                if (instance.SOPInstanceUID == item.SOPInstanceUID)
                {
                    file = this.EditFile(account, newStudyUID, newSeriesUID, instance);
                }
                else
                {
                    file = this.EditFile(account, newStudyUID, newSeriesUID, item);
                }
                if (string.IsNullOrEmpty(file))
                {
                    return null;
                }
                ImportResult result = this.Import(file, method, account, null);
                if (result.Status != ImportStatus.Success)
                {
                    string message = "FailedToEditInstance: " + GetImportStatusMessage(result.Status);
                    if (result.Exception != null)
                    {
                        WebServerLogger.Error(this.Id, this.ClassName, "UpdateInstance", message, result.Exception);
                    }
                    else
                    {
                        WebServerLogger.Warning(this.Id, this.ClassName, "UpdateInstance", message);
                    }
                    if (result.Status != ImportStatus.CouldNotSaveFileBackup)
                    {
                        return null;
                    }
                }
                System.IO.File.Delete(file);
            }
            this.DeleteStudy(account, instance.StudyInstanceUID);
            return this.FindStudy(newStudyUID.ToString());
        }

        /// <summary>
        /// Builds a UID from a fixed root, the enum's number and the decimal values of a GUID's 16
        /// bytes. For name value 3 the prefix "1.2.392.200224.1.3." has 19 characters. The bytes
        /// add 1 to 3 digits each, up to 48 in total. Anything past 64 characters, the DICOM UID
        /// limit, is cut off.
        /// </summary>
        public UID CreateNewUID(UIDName name)
        {
            int intValue = (int)name;
            string result = "1.2.392.200224.1." + intValue.ToString() + ".";
            var guid = Guid.NewGuid().ToByteArray();
            foreach (var item in guid)
            {
                result = result + item.ToString();
                if (result.Length > 64)
                {
                    break;
                }
            }
            if (result.Length > 64)
            {
                result = result.Substring(0, 64);
            }
            return new UID(result);
        }

        /// <summary>
        /// Rewrites one stored file with the instance's patient, study and series fields, the given
        /// new study and series UIDs and a fresh SOP instance UID. The result is written to a
        /// temporary file whose path is returned. Returns null when the UIDs fall outside the main
        /// folder, the file is missing or it has fewer than 132 bytes. The caller deletes the
        /// returned file.
        /// </summary>
        public string EditFile(string account, UID newStudyInstanceUID, UID newSeriesInstanceUID, Instance instance)
        {
            if (!IsInsideFolder(GetMainFolder(), instance.StudyInstanceUID, instance.SeriesInstanceUID, instance.SOPInstanceUID + ".dcm"))
            {
                return null;
            }
            // GetFile contains no await, so its task is already complete and Result returns
            // without blocking.
            string file = this.GetFile(instance).Result;
            if (!System.IO.File.Exists(file))
            {
                return null;
            }
            ElementSet dataSet = new ElementSet();
            // Multiple default terms are joined with backslashes, the separator of multi-valued
            // DICOM strings.
            string specificCharacterSet = String.Join(@"\", this.GetDefaultSpecificCharacterSets());
            if (specificCharacterSet == null || specificCharacterSet.Length == 0)
            {
                specificCharacterSet = "ISO 2022 IR 6";
            }
            using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (CALVATIA.DICOM3.IO.ElementReader reader = new CALVATIA.DICOM3.IO.ElementReader(input))
            {
                if (input.Length < 132)
                {
                    return null;
                }
                // Without the prefix marker after the 128-byte preamble, the file is read from its
                // first byte instead of being rejected, unlike CreateInstance and Send.
                input.Position = 128;
                if ((input.ReadByte() << 24) + (input.ReadByte() << 16) + (input.ReadByte() << 8) + input.ReadByte() != 0x4449434D)
                {
                    input.Position = 0;
                }
                long length = input.Length;
                while (length > input.Position)
                {
                    Element element = reader.Read();
                    if (element.Tag == Tag.SPECIFIC_CHARACTER_SET)
                    {
                        string[] strings = DataReader.ReadStringArray(element);
                        if (strings != null && strings.Length > 0)
                        {
                            // A single ASCII or Latin-1 term leaves the configured default in
                            // place. Any other declared set replaces it, and every text element
                            // created below is encoded with it.
                            if (strings.Length == 1 &&
                                (strings[0] == "ISO_IR 6" ||
                                strings[0] == "ISO 2022 IR 6" ||
                                strings[0] == "ISO_IR 100" ||
                                strings[0] == "ISO 2022 IR 100"))
                            {
                            }
                            else
                            {
                                specificCharacterSet = String.Join(@"\", strings);
                            }
                        }
                    }
                    dataSet.Add(element);
                }
                // New data set elements use the file's own transfer syntax, while the group 0x0002
                // meta element below is always created as explicit VR little endian.
                string transferSyntaxUID = reader.TransferSyntaxUID;
                ElementCreator creator;
                // The media storage SOP instance UID and the SOP instance UID both get the same
                // new value, so the file meta and the data set stay consistent.
                dataSet.Remove(Tag.MEDIA_STORAGE_SOP_INSTANCE_UID);
                creator = new ElementCreator(Tag.MEDIA_STORAGE_SOP_INSTANCE_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
                UID newSOPInstanceUID = this.CreateNewUID(UIDName.Instance);
                var e1 = creator.Create(newSOPInstanceUID);
                dataSet.Add(e1);
                // The group length element is rebuilt only if the file had one, and only after the
                // group's elements were replaced, so it matches their new sizes.
                if (dataSet.Remove(0x0002, 0))
                {
                    dataSet.Add(new ElementCreator(0x0002, 0, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN).Create(dataSet.GetGroupLength(0x0002)));
                }
                dataSet.Remove(Tag.SOP_INSTANCE_UID);
                dataSet.Add(new ElementCreator(Tag.SOP_INSTANCE_UID, transferSyntaxUID).Create(newSOPInstanceUID));

                dataSet.Remove(Tag.ACCESSION_NUMBER);
                creator = new ElementCreator(Tag.ACCESSION_NUMBER, transferSyntaxUID);
                dataSet.Add(creator.Create(specificCharacterSet, StringVR.SH, new string[] { instance.AccessionNumber }));

                dataSet.Remove(Tag.MODALITY);
                creator = new ElementCreator(Tag.MODALITY, transferSyntaxUID);
                dataSet.Add(creator.Create(new CodeString(instance.Modality)));

                dataSet.Remove(Tag.INSTITUTION_NAME);
                creator = new ElementCreator(Tag.INSTITUTION_NAME, transferSyntaxUID);
                dataSet.Add(creator.Create(specificCharacterSet, StringVR.LO, new string[] { instance.InstitutionName }));

                dataSet.Remove(Tag.STUDY_DESCRIPTION);
                creator = new ElementCreator(Tag.STUDY_DESCRIPTION, transferSyntaxUID);
                dataSet.Add(creator.Create(specificCharacterSet, StringVR.LO, new string[] { instance.StudyDescription }));

                dataSet.Remove(Tag.SERIES_DESCRIPTION);
                creator = new ElementCreator(Tag.SERIES_DESCRIPTION, transferSyntaxUID);
                dataSet.Add(creator.Create(specificCharacterSet, StringVR.LO, new string[] { instance.SeriesDescription }));

                // Every group 0x0008 change above must come before this recount; editing a group
                // 0x0008 element after it would leave the recorded length stale.
                if (dataSet.Remove(0x0008, 0))
                {
                    creator = new ElementCreator(0x0008, 0, transferSyntaxUID);
                    dataSet.Add(creator.Create(dataSet.GetGroupLength(0x0008)));
                }


                dataSet.Remove(Tag.PATIENT_NAME);
                creator = new ElementCreator(Tag.PATIENT_NAME, transferSyntaxUID);
                dataSet.Add(creator.Create(specificCharacterSet, StringVR.PN, new string[] { instance.PatientName }));

                dataSet.Remove(Tag.PATIENT_ID);
                creator = new ElementCreator(Tag.PATIENT_ID, transferSyntaxUID);
                dataSet.Add(creator.Create(specificCharacterSet, StringVR.LO, new string[] { instance.PatientID }));

                dataSet.Remove(Tag.PATIENT_BIRTH_DATE);
                creator = new ElementCreator(Tag.PATIENT_BIRTH_DATE, transferSyntaxUID);
                dataSet.Add(creator.Create(new Date(instance.PatientBirthDate)));

                dataSet.Remove(Tag.PATIENT_SEX);
                creator = new ElementCreator(Tag.PATIENT_SEX, transferSyntaxUID);
                dataSet.Add(creator.Create(new CodeString(instance.PatientSex)));

                dataSet.Remove(Tag.PATIENT_COMMENTS);
                creator = new ElementCreator(Tag.PATIENT_COMMENTS, transferSyntaxUID);
                dataSet.Add(creator.Create(specificCharacterSet, TextVR.LT, instance.PatientComments));

                // Recount for group 0x0010 after all patient elements were replaced, for the same
                // reason.
                if (dataSet.Remove(0x0010, 0))
                {
                    creator = new ElementCreator(0x0010, 0, transferSyntaxUID);
                    dataSet.Add(creator.Create(dataSet.GetGroupLength(0x0010)));
                }


                dataSet.Remove(Tag.BODY_PART_EXAMINED);
                creator = new ElementCreator(Tag.BODY_PART_EXAMINED, transferSyntaxUID);
                dataSet.Add(creator.Create(new CodeString(instance.BodyPartExamined, true)));
                if (dataSet.Remove(0x0018, 0))
                {
                    creator = new ElementCreator(0x0018, 0, transferSyntaxUID);
                    dataSet.Add(creator.Create(dataSet.GetGroupLength(0x0018)));
                }


                // The new study and series UIDs come from the caller, so every file of the same
                // old series receives the same new values.
                dataSet.Remove(Tag.STUDY_INSTANCE_UID);
                creator = new ElementCreator(Tag.STUDY_INSTANCE_UID, transferSyntaxUID);
                dataSet.Add(creator.Create(newStudyInstanceUID));

                dataSet.Remove(Tag.SERIES_INSTANCE_UID);
                creator = new ElementCreator(Tag.SERIES_INSTANCE_UID, transferSyntaxUID);
                dataSet.Add(creator.Create(newSeriesInstanceUID));

                dataSet.Remove(Tag.STUDY_ID);
                creator = new ElementCreator(Tag.STUDY_ID, transferSyntaxUID);
                dataSet.Add(creator.Create(specificCharacterSet, StringVR.SH, new string[] { instance.StudyID }));

                dataSet.Remove(Tag.SERIES_NUMBER);
                creator = new ElementCreator(Tag.SERIES_NUMBER, transferSyntaxUID);
                // A null SeriesNumber or InstanceNumber turns into an empty string through
                // ToString, giving an empty IntegerString.
                dataSet.Add(creator.Create(new IntegerString(instance.SeriesNumber.ToString())));

                dataSet.Remove(Tag.INSTANCE_NUMBER);
                creator = new ElementCreator(Tag.INSTANCE_NUMBER, transferSyntaxUID);
                dataSet.Add(creator.Create(new IntegerString(instance.InstanceNumber.ToString())));

                // The group 0x0020 recount follows the UID, study ID and number changes it must
                // cover.
                if (dataSet.Remove(0x0020, 0))
                {
                    creator = new ElementCreator(0x0020, 0, transferSyntaxUID);
                    dataSet.Add(creator.Create(dataSet.GetGroupLength(0x0020)));
                }


                // The output goes under the system temp path, per account, with a random file
                // name, not under the configured temp folder.
                string dir = Path.Combine(Path.GetTempPath(), "DICOM", account, "Edit");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                string path = Path.Combine(dir, Path.GetRandomFileName());
                using (FileStream output = new FileStream(path, FileMode.Create))
                using (CALVATIA.DICOM3.IO.ElementWriter writer = new CALVATIA.DICOM3.IO.ElementWriter(output))
                {
                    // The magic number and preamble are written first, so the output always
                    // carries the prefix, even if the source file lacked it.
                    writer.WriteMagicNumber();
                    writer.Write(dataSet);
                }
                return path;
            }
        }

        /// <summary>
        /// Deletes the instance row and its files, then removes or recounts the series, study and
        /// patient rows, all in one transaction. An unknown UID returns true, so repeated calls and
        /// loops over stale lists succeed. Failure of the row delete or of the main-folder file
        /// delete returns false.
        /// </summary>
        public bool DeleteInstance(string account, string uid)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel model = new InstanceModel(connection, null))
            using (SeriesModel seriesModel = new SeriesModel(connection, null))
            using (StudyModel studyModel = new StudyModel(connection, null))
            using (PatientModel patientModel = new PatientModel(connection, null))
            {
                Instance instance = model.Find(uid);
                if (instance == null)
                {
                    return true;
                }
                return model.DbTransactionExecute(null, () =>
                {
                    seriesModel.DbCommand = model.DbCommand;
                    studyModel.DbCommand = model.DbCommand;
                    patientModel.DbCommand = model.DbCommand;

                    Settings settings = SettingsManager.Instance.GetSettings();
                    // The row is deleted before the files, so the counts below already leave this
                    // instance out.
                    if (model.Delete(uid))
                    {
                        FileModel fileMode = new FileModel();
                        fileMode.MainFolder = settings.MainFolder;
                        fileMode.BackupFolders = settings.BackupFolders;
                        if (false == fileMode.DeleteFromMainFolder(instance.StudyInstanceUID, instance.SeriesInstanceUID, uid, "DeleteInstance"))
                        {
                            return false;
                        }
                        // The result of the backup deletion is ignored; only the main-folder
                        // deletion can fail the call.
                        fileMode.DeleteFromBackupFolders(instance.StudyInstanceUID, instance.SeriesInstanceUID, uid, "DeleteInstance");

                        // Example: deleting the last instance of a series removes the series row.
                        // If the study still has 5 instances in 2 series, the study row is updated
                        // with those counts; with 0 instances left, the study row is deleted too.
                        int count = model.Count("SeriesInstanceUID", instance.SeriesInstanceUID);
                        if (count == 0)
                        {
                            if (false == seriesModel.Delete(instance.SeriesInstanceUID))
                            {
                                return false;
                            }
                            count = model.Count("StudyInstanceUID", instance.StudyInstanceUID);
                            if (count == 0)
                            {
                                if (false == studyModel.Delete(instance.StudyInstanceUID))
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                int seriesCount = seriesModel.Count("StudyInstanceUID", instance.StudyInstanceUID);
                                var study = studyModel.Find(instance.StudyInstanceUID);
                                if (study != null)
                                {
                                    study.NumberOfStudyRelatedInstances = count;
                                    study.NumberOfStudyRelatedSeries = seriesCount;
                                    if (false == studyModel.Update(study))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When the series still has instances, only its instance count and the
                            // study's instance count change, because the series and study both
                            // remain.
                            var series = seriesModel.Find(instance.SeriesInstanceUID);
                            if (series != null)
                            {
                                series.NumberOfSeriesRelatedInstances = count;
                                if (false == seriesModel.Update(series))
                                {
                                    return false;
                                }
                            }
                            count = model.Count("StudyInstanceUID", instance.StudyInstanceUID);
                            var study = studyModel.Find(instance.StudyInstanceUID);
                            if (study != null)
                            {
                                study.NumberOfStudyRelatedInstances = count;
                                if (false == studyModel.Update(study))
                                {
                                    return false;
                                }
                            }
                        }
                        // The patient row is deleted once no instance with this PatientID remains;
                        // otherwise its study, series and instance counts are recounted.
                        count = model.Count("PatientID", instance.PatientID);
                        if (count == 0)
                        {
                            if (false == patientModel.Delete(instance.PatientID))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            var patient = patientModel.Find(instance.PatientID);
                            patient.NumberOfPatientRelatedStudies = studyModel.Count("PatientID", patient.PatientID);
                            patient.NumberOfPatientRelatedSeries = seriesModel.Count("PatientID", patient.PatientID);
                            patient.NumberOfPatientRelatedInstances = count;
                            if (false == patientModel.Update(patient))
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                    return false;
                }, memberName: "DeleteInstance");
            }
        }

        #endregion

        #region Methods - Config

        public SearchedItems<Config> SearchConfigs(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            SeedConfig();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ConfigModel model = new ConfigModel(connection))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        /// <summary>
        /// The dictionary is keyed by Name, so two configs with the same name make ToDictionary
        /// throw.
        /// </summary>
        public Dictionary<string, Config> AllConfigs(params OrderBy[] orderBys)
        {
            SeedConfig();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ConfigModel model = new ConfigModel(connection))
            {
                return model.All(orderBys).ToDictionary(c => c.Name);
            }
        }

        public Config FindConfig(string name)
        {
            SeedConfig();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ConfigModel model = new ConfigModel(connection))
            {
                return model.Find(name);
            }
        }

        public bool AddConfig(Config config)
        {
            SeedConfig();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ConfigModel model = new ConfigModel(connection))
            {
                config.Edited = DateTime.Now;
                return model.Add(config);
            }
        }

        public bool UpdateConfig(Config config)
        {
            SeedConfig();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ConfigModel model = new ConfigModel(connection))
            {
                config.Edited = DateTime.Now;
                return model.Update(config);
            }
        }

        /// <summary>
        /// No seeding here, so deleting configs never recreates the defaults by itself; the next
        /// read or write through the other config methods does.
        /// </summary>
        public bool DeleteConfig(string name)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ConfigModel model = new ConfigModel(connection))
            {
                return model.Delete(name);
            }
        }

        #endregion

        #region Methods - Provider

        /// <summary>
        /// Seeds the default provider when none exists, so an empty table yields that provider for
        /// its number rather than nothing.
        /// </summary>
        public Provider FindProvider(int no)
        {
            SeedProvider();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ProviderModel model = new ProviderModel(connection, null))
            {
                return model.Find(no);
            }
        }

        /// <summary>
        /// No seeding here: with an empty provider table this returns an empty array.
        /// </summary>
        public Provider[] FindProviderFromPort(int port, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ProviderModel model = new ProviderModel(connection, null))
            {
                return model.FindAll("Port", port, orderBys).ToArray();
            }
        }

        public Provider[] AllProviders(params OrderBy[] orderBys)
        {
            SeedProvider();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ProviderModel model = new ProviderModel(connection, null))
            {
                return model.All(orderBys).ToArray();
            }
        }

        public SearchedItems<Provider> SearchProviders(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            SeedProvider();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ProviderModel model = new ProviderModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        /// <summary>
        /// The listener is registered with ServerManager only after the insert returned a key of at
        /// least 1; a lower value is returned unchanged without registering anything.
        /// </summary>
        public int AddProvider(Provider provider)
        {
            SeedProvider();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ProviderModel model = new ProviderModel(connection, null))
            {
                int no = model.AddAutoKeyEntity(provider);
                if (no < 1)
                {
                    return no;
                }
                ServerManager.Instance.Add(this, no);
                return no;
            }
        }

        /// <summary>
        /// The stored provider is read through FindProvider, on its own connection, before the
        /// update, so its old port can be compared with the new one. ServerManager.Update is called
        /// only when the port differs.
        /// </summary>
        public bool UpdateProvider(Provider provider)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ProviderModel model = new ProviderModel(connection, null))
            {
                Provider original = FindProvider(provider.No);
                bool result = model.Update(provider);
                if (!result)
                {
                    return false;
                }
                if (original.Port != provider.Port)
                {
                    ServerManager.Instance.Update(this, provider.No);
                }
                return result;
            }
        }

        /// <summary>
        /// Deletes the provider and every user pointing at it, in one transaction.
        /// ServerManager.Remove runs inside the body, after the row deletes and before
        /// DbTransactionExecute returns its result.
        /// </summary>
        public bool DeleteProvider(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ProviderModel model = new ProviderModel(connection, null))
            using (UserModel userModel = new UserModel(connection, null))
            {
                return model.DbTransactionExecute(null, () =>
                {
                    if (false == model.Delete(no))
                    {
                        return false;
                    }
                    userModel.DbCommand = model.DbCommand;
                    var users = userModel.FindAll("Provider", no).ToArray();
                    foreach (var item in users)
                    {
                        if (false == userModel.Delete(item.No))
                        {
                            return false;
                        }
                    }
                    ServerManager.Instance.Remove(no);
                    return true;
                }, memberName: "DeleteProvider");
            }
        }

        #endregion

        #region Methods - User

        public User FindUser(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (UserModel model = new UserModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public User[] AllUsers(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (UserModel model = new UserModel(connection, null))
            {
                return model.All(orderBys).ToArray();
            }
        }

        public SearchedItems<User> SearchUsers(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (UserModel model = new UserModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        public User[] FindUsersFromProvider(int provider, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (UserModel model = new UserModel(connection, null))
            {
                return model.FindAll("Provider", provider, orderBys).ToArray();
            }
        }

        /// <summary>
        /// Users are matched by provider number and calling AE title through
        /// UserModel.FindFromAETitle.
        /// </summary>
        public User[] FindUsersFromAETitle(int provider, ApplicationEntity aeTitle)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (UserModel model = new UserModel(connection, null))
            {
                return model.FindFromAETitle(provider, aeTitle).ToArray();
            }
        }

        /// <summary>
        /// Returns the key from AddAutoKeyEntity; a value below 1 is how the other add methods here
        /// detect a failed insert.
        /// </summary>
        public int AddUser(User user)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (UserModel model = new UserModel(connection, null))
            {
                return model.AddAutoKeyEntity(user);
            }
        }

        public bool UpdateUser(User user)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (UserModel model = new UserModel(connection, null))
            {
                return model.Update(user);
            }
        }

        public bool DeleteUser(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (UserModel model = new UserModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        #endregion

        #region Methods - SendSetting

        public SearchedItems<SendSetting> SearchSendSettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SendSettingModel model = new SendSettingModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        public SendSetting[] AllSendSettings(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SendSettingModel model = new SendSettingModel(connection, null))
            {
                return model.All(orderBys).ToArray();
            }
        }

        public SendSetting FindSendSetting(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SendSettingModel model = new SendSettingModel(connection, null))
            {
                return model.Find(no);
            }
        }

        /// <summary>
        /// Send settings point at accounts through their "Account" column.
        /// </summary>
        public SendSetting[] FindSendSettingsFromAccount(string account, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SendSettingModel model = new SendSettingModel(connection, null))
            {
                return model.FindAll("Account", account, orderBys).ToArray();
            }
        }

        public int AddSendSetting(SendSetting setting)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SendSettingModel model = new SendSettingModel(connection, null))
            {
                return model.AddAutoKeyEntity(setting);
            }
        }

        public bool UpdateSendSetting(SendSetting setting)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SendSettingModel model = new SendSettingModel(connection, null))
            {
                return model.Update(setting);
            }
        }

        public bool DeleteSendSetting(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SendSettingModel model = new SendSettingModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        #endregion

        #region Methods - Account

        /// <summary>
        /// Looks up an account and attaches its joined settings text; null when the id is unknown.
        /// SeedAccount runs first, so an empty account table gains Admin and account "0" before the
        /// lookup.
        /// </summary>
        public Account FindAccount(string id)
        {
            // A share guest ("%" + access key) is the share guest account: no authority, so it
            // sees only what the shares of its access key open.
            if (id?.Length > 1 && id[0] == '%')
            {
                return new Account("sonicdicom_share_guest") { Name = "Guest" };
            }
            SeedAccount();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AccountModel model = new AccountModel(connection, null))
            {
                Account item = model.Find(id);
                if (item == null)
                {
                    return null;
                }
                item.Settings = this.FindSettings(item.Id);
                return item;
            }
        }

        /// <summary>
        /// Includes the seeded Admin and "0" accounts. FindSettings opens a separate connection for
        /// each account.
        /// </summary>
        public Account[] AllAccounts(params OrderBy[] orderBys)
        {
            SeedAccount();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AccountModel model = new AccountModel(connection, null))
            {
                var items =  model.All(orderBys).ToArray();
                foreach (var item in items)
                {
                    item.Settings = this.FindSettings(item.Id);
                }
                return items;
            }
        }

        /// <summary>
        /// Joins the Value of every setting row of the account in the order FindAll returns them;
        /// null values join as empty text. An account without rows gives null rather than "".
        /// </summary>
        private string FindSettings(string id)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SettingModel model = new SettingModel(connection, null))
            {
                Setting[] settings = model.FindAll("Account", id).ToArray();
                if (settings != null && settings.Length > 0)
                {
                    return String.Join("", settings.Select(s => s.Value));
                }
                return null;
            }
        }

        /// <summary>
        /// Settings are attached to the page of accounts returned, one FindSettings query per
        /// account.
        /// </summary>
        public SearchedItems<Account> SearchAccounts(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            SeedAccount();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AccountModel model = new AccountModel(connection, null))
            {
                SearchedItems<Account> items = model.Search(offset, limit, query, orderBys);
                foreach (var item in items.Items)
                {
                    item.Settings = this.FindSettings(item.Id);
                }
                return items;
            }
        }

        /// <summary>
        /// Rejects the new account when a license limit exists and the current count has reached
        /// it. Otherwise it adds the account, its hashed password and exactly 20 setting rows in
        /// one transaction.
        /// </summary>
        public bool AddAccount(Account account, string password)
        {
            var accountCount = GetAccountCount();
            // Example: a limit of 5 with 5 accounts (counting Admin and "0") returns false; a
            // limit of 0 means no limit.
            if (accountCount.Item1 > 0 && accountCount.Item1 <= accountCount.Item2)
            {
                return false;
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AccountModel model = new AccountModel(connection, null))
            using (PasswordModel passwordModel = new PasswordModel(connection, null))
            using (SettingModel settingModel = new SettingModel(connection, null))
            {
                return model.DbTransactionExecute(null, () =>
                {
                    if (false == model.Add(account))
                    {
                        return false;
                    }
                    passwordModel.DbCommand = model.DbCommand;
                    Password pass = new Password(account.Id);
                    using (SHA512 sha = SHA512.Create())
                    {
                        // The password is stored as the same uppercase hyphenated SHA-512 hex that
                        // the other password code writes.
                        pass.Value = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
                    }
                    if (false == passwordModel.Add(pass))
                    {
                        return false;
                    }
                    settingModel.DbCommand = model.DbCommand;
                    // Row i gets the chunk at index i from SubstringAtCount(3900). Rows past the
                    // last chunk keep a null value, and chunks beyond the twentieth are not
                    // stored.
                    var settings = account.Settings.SubstringAtCount(3900).ToArray();
                    for (int i = 0; i < 20; i++)
                    {
                        Setting setting = new Setting(account.Id);
                        if (settings != null && settings.Length > i)
                        {
                            setting.Value = settings[i];
                        }
                        if (settingModel.AddAutoKeyEntity(setting) < 1)
                        {
                            return false;
                        }
                    }
                    return true;
                }, memberName: "AddAccount");
            }
        }

        /// <summary>
        /// Updates the account row and then either the password or the settings, never both in one
        /// call. A non-empty password updates only the password; an empty or null one rewrites the
        /// 20 setting rows from Settings.
        /// </summary>
        public bool UpdateAccount(Account account, string password)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AccountModel model = new AccountModel(connection, null))
            using (PasswordModel passwordModel = new PasswordModel(connection, null))
            using (SettingModel settingModel = new SettingModel(connection, null))
            {
                return model.DbTransactionExecute(null, () =>
                {
                    if (false == model.Update(account))
                    {
                        return false;
                    }
                    if (!String.IsNullOrEmpty(password))
                    {
                        passwordModel.DbCommand = model.DbCommand;
                        Password pass = new Password(account.Id);
                        using (SHA512 sha = SHA512.Create())
                        {
                            pass.Value = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
                        }
                        return passwordModel.Update(pass);
                    }
                    else
                    {
                        settingModel.DbCommand = model.DbCommand;
                        var settings = account.Settings.SubstringAtCount(3900).ToArray();
                        var beforeSettings = settingModel.FindAll("Account", account.Id).ToArray();
                        // Assumes at least 20 existing setting rows, as AddAccount and SeedAccount
                        // create; fewer rows make the indexing throw. Each row is cleared before
                        // its chunk is assigned, so rows past the last chunk end up null.
                        for (int i = 0; i < 20; i++)
                        {
                            beforeSettings[i].Value = null;
                            if (settings != null && settings.Length > i)
                            {
                                beforeSettings[i].Value = settings[i];
                            }
                            if (false == settingModel.Update(beforeSettings[i]))
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                }, memberName: "UpdateAccount");
            }
        }

        /// <summary>
        /// Removes the account, its password and every setting row in one transaction. Any delete
        /// that reports failure makes the whole call return false.
        /// </summary>
        public bool DeleteAccount(string id)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AccountModel model = new AccountModel(connection, null))
            using (PasswordModel passwordModel = new PasswordModel(connection, null))
            using (SettingModel settingModel = new SettingModel(connection, null))
            {
                return model.DbTransactionExecute(null, () =>
                {
                    if (false == model.Delete(id))
                    {
                        return false;
                    }
                    passwordModel.DbCommand = model.DbCommand;
                    if (false == passwordModel.Delete(id))
                    {
                        return false;
                    }
                    settingModel.DbCommand = model.DbCommand;
                    var settings = settingModel.FindAll("Account", id).ToArray();
                    foreach (var item in settings)
                    {
                        if (false == settingModel.Delete(item.No))
                        {
                            return false;
                        }
                    }
                    return true;
                }, memberName: "DeleteAccount");
            }
        }

        /// <summary>
        /// Seeds accounts first, so on an empty database the Admin password row exists before the
        /// lookup.
        /// </summary>
        public Password FindPassword(string id)
        {
            SeedAccount();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PasswordModel model = new PasswordModel(connection, null))
            {
                return model.Find(id);
            }
        }

        #endregion

        #region Methods - Image

        /// <summary>
        /// Returns the cached image of a view, or decodes the instance's frames into the view's
        /// temp folder and caches the result. Null when the view id is unknown, the instance is
        /// missing or it has no pixel data. The view id is lowercased for the lookup, which matches
        /// the lowercase ids from GetTempId.
        /// </summary>
        public async Task<Image> GetImage(string account, string id, string uid)
        {
            ViewStatus status = null;
            Resources.ViewStatuses.TryGetValue(id.ToLower(), out status);
            if (status == null)
            {
                return null;
            }
            Image image = null;
            if (status.Images.TryGetValue(uid, out image))
            {
                return image;
            }
            // Frames go to temp\<view id>\<SOP instance UID>, one file per frame named by its
            // index.
            string folder = Path.Combine(this.GetTempFolder(), id, uid);
            var instance = this.FindInstance(uid);
            if (instance == null)
            {
                return null;
            }
            if (!instance.PixelData.HasValue)
            {
                return null;
            }
            image = this.ToImage(instance);
            image.TempFolder = folder;
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            PixelDataDecoder decoder = new PixelDataDecoder(image);
            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = CALVATIA.DICOM3.Imaging.Util.ProcessorCount;
            // Frames are decoded in parallel up to the processor count. Each frame is written to a
            // random name first and then renamed to its index, so a reader never sees a
            // half-written file under the final name.
            Parallel.ForEach(decoder.DecodeFrames(), options, (bytes, state, index) =>
            {
                string path = Path.Combine(folder, Path.GetRandomFileName());
                using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes, 0, bytes.Length);
                }
                string newPath = Path.Combine(folder, index.ToString());
                // If another request already produced this frame index, the new file keeps its
                // random name and the existing one is left alone.
                if (File.Exists(newPath))
                {
                    return;
                }
                File.Move(path, newPath);
            });
            // For monochrome images with no window, or with a width below 1, the window spans the
            // rescaled range. Example: min 0, max 4095, slope 1, intercept -1024 give the range
            // -1024 to 3071, so the first argument is 4095 and the second 1023. Colour images get
            // (255, 127).
            if (image.PhotometricInterpretation == "MONOCHROME1" || image.PhotometricInterpretation == "MONOCHROME2")
            {
                int max = image.MaxValues[0];
                int min = image.MinValues[0];
                if (image.WindowLevels == null || image.WindowLevels.Length == 0)
                {
                    double rescaleMax = max * image.RescaleSlope + image.RescaleIntercept;
                    double rescaleMin = min * image.RescaleSlope + image.RescaleIntercept;
                    image.WindowLevels = new WindowLevel[] { new WindowLevel((int)(rescaleMax - rescaleMin), (int)(rescaleMax - (rescaleMax - rescaleMin) / 2)) };
                }
                for (int i = 0; i < image.WindowLevels.Length; i++)
                {
                    if (image.WindowLevels[i].Width < 1)
                    {
                        double rescaleMax = max * image.RescaleSlope + image.RescaleIntercept;
                        double rescaleMin = min * image.RescaleSlope + image.RescaleIntercept;
                        image.WindowLevels[i] = new WindowLevel((int)(rescaleMax - rescaleMin), (int)(rescaleMax - (rescaleMax - rescaleMin) / 2));
                    }
                }
            }
            else
            {
                image.WindowLevels = new WindowLevel[] { new WindowLevel(255, 127) };
            }
            // When two requests decode the same image at once, only the first TryAdd is cached,
            // but each caller receives the image it built.
            status.Images.TryAdd(uid, image);
            return image;
        }

        /// <summary>
        /// Returns the path of a cached 300x300 JPEG thumbnail of the series' first instance,
        /// creating it when absent. Thumbnails live under temp\&lt;account&gt;\&lt;series UID&gt;,
        /// apart from the view folders. Null when the series has no instances or no pixel data.
        /// </summary>
        public string GetSeriesImage(string account, string uid)
        {
            string folder = Path.Combine(GetTempFolder(), account, uid);
            string thumb = Path.Combine(folder, "Thumbnail.jpg");
            if (File.Exists(thumb))
            {
                return thumb;
            }
            var instance = this.FindInstancesFromSeries(uid).FirstOrDefault();
            if (instance == null)
            {
                return null;
            }
            return this.CreateThumbnail(instance, folder, thumb);
        }

        /// <summary>
        /// Decodes only the first frame. A null result throws NullReferenceException instead of
        /// producing an empty thumbnail.
        /// </summary>
        private string CreateThumbnail(Instance instance, string folder, string thumb)
        {
            if (!instance.PixelData.HasValue)
            {
                return null;
            }
            Image image = this.ToImage(instance);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            PixelDataDecoder decoder = new PixelDataDecoder(image);
            byte[] bytes = decoder.DecodeFirstFrame();
            if (bytes == null)
            {
                throw new NullReferenceException("bytes");
            }
            return this.SaveThumbnail(image, bytes, thumb);
        }

        /// <summary>
        /// Chooses the window the same way as GetImage: the stored window if any, otherwise the
        /// rescaled range and its midpoint, and again when the width is below 1. Colour images keep
        /// (255, 127). It then scales the frame into a centred 300x300 bitmap and saves it as JPEG
        /// at quality 70.
        /// </summary>
        private string SaveThumbnail(Image image, byte[] bytes, string thumb)
        {
            // Missing maximum or minimum values fall back to 0.
            int max = 0;
            if (image.MaxValues != null && image.MaxValues.Length > 0)
            {
                max = image.MaxValues[0];
            }
            int min = 0;
            if (image.MinValues != null && image.MinValues.Length > 0)
            {
                min = image.MinValues[0];
            }
            WindowLevel window = new WindowLevel(255, 127);
            if (image.PhotometricInterpretation == "MONOCHROME1" || image.PhotometricInterpretation == "MONOCHROME2")
            {
                if (image.WindowLevels != null && image.WindowLevels.Length > 0)
                {
                    window = image.WindowLevels[0];
                }
                else
                {
                    double right0 = max * image.RescaleSlope + image.RescaleIntercept;
                    double right1 = min * image.RescaleSlope + image.RescaleIntercept;
                    window = new WindowLevel((int)(right0 - right1), (int)(right0 - (right0 - right1) / 2));
                }
                if (window.Width < 1)
                {
                    double right0 = max * image.RescaleSlope + image.RescaleIntercept;
                    double right1 = min * image.RescaleSlope + image.RescaleIntercept;
                    window = new WindowLevel((int)(right0 - right1), (int)(right0 - (right0 - right1) / 2));
                }
            }
            System.Windows.Size size = new System.Windows.Size(300, 300);
            // The zoom and offset come from Calculator, which maps the image size into the 300x300
            // box; the bitmap is then rendered with bilinear filtering at that zoom.
            double zoom = Calculator.ZoomMapping(size, new System.Windows.Size(image.Width, image.Height));

            System.Windows.Size ss = new System.Windows.Size(zoom * image.Width, zoom * image.Height);
            System.Windows.Point left = Calculator.LocationCenterMapping(size, ss);
            BilinearFilter filter = new BilinearFilter(image);
            var bitmap = filter.GetBitmap(PseudoColor.None, 0, bytes, zoom, (int)left.X, (int)left.Y, (int)size.Width, (int)size.Height, false, false, false, window.Width, window.Center, max, min);
            // Checked again just before writing because a parallel request may have saved the
            // thumbnail meanwhile; FileMode.CreateNew would otherwise throw on the existing file.
            if (File.Exists(thumb))
            {
                return thumb;
            }
            using (FileStream output = new FileStream(thumb, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.QualityLevel = 70;
                encoder.Save(output);
            }
            return thumb;
        }

        /// <summary>
        /// Copies an instance row into an Image with defaults for missing values: 8 bits allocated
        /// and stored, high bit 7, at least one frame, slope 1, intercept 0, one sample per pixel,
        /// and PixelData -1 when there is no offset. SourceFile points at the stored file in the
        /// main folder.
        /// </summary>
        private Image ToImage(Instance instance)
        {
            Image image = new Image();
            image.SOPInstanceUID = instance.SOPInstanceUID;
            image.TransferSyntaxUID = instance.TransferSyntaxUID.TrimEnd('\0');
            image.BitsAllocated = instance.BitsAllocated ?? 8;
            image.BitsStored = instance.BitsStored ?? 8;
            image.Height = instance.Height ?? 0;
            image.HighBit = instance.HighBit ?? 7;
            image.ImageOrientationPatient = instance.ImageOrientationPatient.ToImageOrientationPatient();
            image.ImagePositionPatient = instance.ImagePositionPatient.ToImagePositionPatient();
            image.ImageType = instance.ImageType;
            image.InstanceNumber = instance.InstanceNumber;
            // Only the exact value "01" counts as lossy compression.
            image.LossyImageCompression = instance.LossyImageCompression == "01";
            image.NumberOfFrames = Math.Max(1, instance.NumberOfFrames ?? 1);
            image.PatientOrientation = instance.PatientOrientation;
            image.PhotometricInterpretation = instance.PhotometricInterpretation.TrimEnd('\0');
            image.PixelAspectRatio = instance.PixelAspectRatio.ToPixelAspectRatio();
            image.PixelData = instance.PixelData ?? -1;
            image.PixelRepresentation = instance.PixelRepresentation ?? 0;
            image.PixelSpacing = instance.PixelSpacing.ToPixelSpacing();
            image.PlanarConfiguration = instance.PlanarConfiguration ?? 0;
            image.RescaleIntercept = instance.RescaleIntercept ?? 0;
            image.RescaleSlope = instance.RescaleSlope ?? 1.0;
            // A stored slope of 0 is replaced by 1, so rescaling cannot collapse every pixel to
            // the intercept.
            if (image.RescaleSlope == 0)
            {
                image.RescaleSlope = 1.0;
            }
            image.RescaleType = instance.RescaleType;

            if (image.RescaleType == "Houndsfield Unit")
            {
                image.RescaleType = "HU";
            }
            if (instance.PhotometricInterpretation == "MONOCHROME2" ||
                instance.PhotometricInterpretation == "MONOCHROME1")
            {
                // Monochrome CT images report HU unless the rescale type is "OD"; other modalities
                // keep their stored type.
                if (instance.Modality == "CT" && image.RescaleType != "OD")
                {
                    image.RescaleType = "HU";
                }
            }

            image.SamplesPerPixel = instance.SamplesPerPixel ?? 1;
            image.SliceLocation = this.ToDouble(instance.SliceLocation);
            image.SliceThickness = this.ToDouble(instance.SliceThickness);
            image.SpacingBetweenSlices = this.ToDouble(instance.SpacingBetweenSlices);
            image.Width = instance.Width ?? 0;
            image.WindowLevels = instance.WindowWidth.ToWindowLevels(instance.WindowCenter);
            image.SourceFile = GetFile(instance).Result;
            return image;
        }

        /// <summary>
        /// Builds main\study\series\sop.dcm from the UIDs without checking that the file exists. It
        /// contains no await, so the task is already complete when returned.
        /// </summary>
        public async Task<string> GetFile(Instance instance)
        {
            return Path.Combine(GetMainFolder(), instance.StudyInstanceUID, instance.SeriesInstanceUID, instance.SOPInstanceUID + ".dcm");
        }

        #endregion

        #region Methods - Importer

        /// <summary>
        /// Null, empty and unparsable text all give null; parsing uses the current culture.
        /// </summary>
        private double? ToDouble(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }
            double result = 0;
            if (!double.TryParse(value, out result))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Uses the file's own name as the name reported in the ImportResult.
        /// </summary>
        public ImportResult Import(string file, DBMethod method, string uploader, int? institution)
        {
            return this.Import(file, System.IO.Path.GetFileName(file), method, uploader, institution);
        }

        /// <summary>
        /// LimitOver reads the license limit at call time, so the message shows the current limit.
        /// Unlisted statuses, Success included, give an empty string.
        /// </summary>
        public string GetImportStatusMessage(ImportStatus status)
        {
            switch (status)
            {
                case ImportStatus.SourceNotFound:
                    return "File not found.";
                case ImportStatus.CouldNotSaveFileBackup:
                    return "Failed to backup.";
                case ImportStatus.LimitOver:
                    return "The maximum number of studies that can be saved has been reached. (maximum " + License.Instance.GetLicenseStatus().LimitNumberOfStudies + " studies)";
                case ImportStatus.CouldNotSaveFileMain:
                    return "Failed to copy file.";
                case ImportStatus.CouldNotSaveDB:
                    return "Failed to write to the database.";
                case ImportStatus.CouldNotRead:
                    return "Failed to read file.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Imports one file in four steps, each with its own status: read (CouldNotRead), copy to
        /// the main folder (CouldNotSaveFileMain), database write (CouldNotSaveDB), copy to the
        /// backups (CouldNotSaveFileBackup). Failures return at once and leave earlier steps done,
        /// so a backup failure means the file and its rows were already saved. A missing source
        /// returns SourceNotFound.
        /// </summary>
        public ImportResult Import(string file, string name, DBMethod method, string uploader, int? institution)
        {
            if (!System.IO.File.Exists(file))
            {
                return new ImportResult(ImportStatus.SourceNotFound, name);
            }
            Instance instance = null;
            string[] frames = null;
            try
            {
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    instance = this.CreateInstance(fs);
                    instance.Uploader = uploader;
                    instance.Institution = institution;
                    instance.Method = (int)method;
                }
                // The study limit applies only without the Edit bit. With a limit of 100 and 100
                // studies stored, a file of a new study gets LimitOver, while another instance of
                // an existing study is accepted.
                if ((method & DBMethod.Edit) != DBMethod.Edit)
                {
                    uint limit = License.Instance.GetLicenseStatus().LimitNumberOfStudies;
                    if (limit > 0)
                    {
                        using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
                        using (StudyModel model = new StudyModel(connection, null))
                        {
                            if (limit <= model.Count())
                            {
                                if (model.Find(instance.StudyInstanceUID) == null)
                                {
                                    return new ImportResult(ImportStatus.LimitOver, name);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Stream, parse and license-count failures are all reported as CouldNotRead.
                return new ImportResult(ImportStatus.CouldNotRead, name, ex);
            }

            try
            {
                // False here also covers UIDs whose path would fall outside the main folder.
                if (false == this.CopyMainFolder(file, instance, out frames))
                {
                    return new ImportResult(ImportStatus.CouldNotSaveFileMain, name);
                }
            }
            catch (Exception ex)
            {
                return new ImportResult(ImportStatus.CouldNotSaveFileMain, name, ex);
            }

            try
            {
                // No ignored properties are passed, so an existing instance row is overwritten in
                // full.
                if (false == this.AddInstance(instance, null))
                {
                    return new ImportResult(ImportStatus.CouldNotSaveDB, name);
                }
            }
            catch (Exception ex)
            {
                return new ImportResult(ImportStatus.CouldNotSaveDB, name, ex);
            }

            try
            {
                if (false == this.CopyBackupFolders(file, instance, frames))
                {
                    return new ImportResult(ImportStatus.CouldNotSaveFileBackup, name);
                }
            }
            catch (Exception ex)
            {
                return new ImportResult(ImportStatus.CouldNotSaveFileBackup, name, ex);
            }
            // Success carries the parsed instance for the caller.
            return new ImportResult(ImportStatus.Success, name, instance);
        }

        #endregion

        #region Methods - Export

        public ExportStatus FindExportStatus(string id)
        {
            ExportStatus status = null;
            Resources.ExportStatuses.TryGetValue(id, out status);
            return status;
        }

        /// <summary>
        /// Signals cancellation only when a token and a status exist for the id and the job is
        /// still running. The running job notices the signal at its next check and sets its own
        /// Stopped state.
        /// </summary>
        public bool CancelExport(string id)
        {
            if (!Resources.ExportCancels.ContainsKey(id))
            {
                return false;
            }
            if (!Resources.ExportStatuses.ContainsKey(id))
            {
                return false;
            }
            if (!Resources.ExportStatuses[id].Running)
            {
                return false;
            }
            CancellationTokenSource cancel = null;
            Resources.ExportCancels.TryGetValue(id, out cancel);
            if (cancel != null)
            {
                cancel.Cancel();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts an export of the given instances on a background task and returns its status at
        /// once. The job has three stages: search, copy and pack. Callers poll with
        /// FindExportStatus and stop it with CancelExport.
        /// </summary>
        public ExportStatus Export(Instance[] instances, ExportRequest request)
        {
            string id = this.GetTempId();
            ExportStatus ret = new ExportStatus(id);
            ExportStatusCode code = default(ExportStatusCode);
            ret.Status = (int)code;
            ret.Description = code.ToString();
            ret.Progress = new Progress();
            ret.Progress.StagePages = 3;
            ret.Progress.StagePage = 1;
            ret.Progress.Maximum = instances.Length;
            ret.Progress.Minimum = 0;
            ret.Progress.Value = 0;
            ret.Processing = "Search";
            ret.UpdatedAt = DateTime.Now;
            ret.Running = true;
            ret.Account = request.Account;
            // The status and its token are registered before the task starts, so a poll right
            // after this call already finds the job.
            Resources.ExportStatuses.TryAdd(ret.Id, ret);

            CancellationTokenSource ct = new CancellationTokenSource();
            Resources.ExportCancels.TryAdd(ret.Id, ct);
            // The token is also passed to Task.Run: if it is cancelled before the task starts, the
            // delegate never runs and the status keeps the values set here.
            Task.Run(() =>
            {
                this.Export(ret, instances, request);
            }, ct.Token);

            return ret;
        }


        /// <summary>
        /// Runs the stages in order, checking the token between items and between stages. Each
        /// stage writes its progress and outcome into the shared status object. The copy and pack
        /// helpers set Running to false on failure or cancellation, which is how this method learns
        /// to stop.
        /// </summary>
        private void Export(ExportStatus status, Instance[] instances, ExportRequest request)
        {
            List<FileInfo> files = new List<FileInfo>();

            // Search
            CancellationTokenSource cancel = null;
            Resources.ExportCancels.TryGetValue(status.Id, out cancel);
            if (cancel == null)
            {
                return;
            }
            // Search stage: every instance's file must exist. The first missing one stops the job
            // with TargetNotFound before anything is copied.
            foreach (var instance in instances)
            {
                if (cancel.IsCancellationRequested)
                {
                    status.Processing = "Stopped";
                    status.Status = (int)ExportStatusCode.Cancelled;
                    status.Description = ExportStatusCode.Cancelled.ToString();
                    status.UpdatedAt = DateTime.Now;
                    status.Running = false;
                    return;
                }
                FileInfo fileInfo = new FileInfo(this.GetFile(instance).Result);
                if (false == fileInfo.Exists)
                {
                    status.Status = (int)ExportStatusCode.TargetNotFound;
                    status.Description = ExportStatusCode.TargetNotFound.ToString();
                    status.Processing = "Stopped";
                    status.UpdatedAt = DateTime.Now;
                    status.Running = false;
                    WebServerLogger.Warning(this.Id, this.ClassName, "Export", ExportStatusCode.TargetNotFound.ToString() + "->" + fileInfo.FullName);
                    return;
                }
                files.Add(fileInfo);
                status.Progress.Value++;
            }

            // Copy
            string temp = Path.Combine(GetTempFolder(), status.Id);
            // Each job works in temp\<job id>; GetTempId made sure no folder of that name existed
            // when the id was chosen.
            if (!Directory.Exists(temp))
            {
                Directory.CreateDirectory(temp);
            }
            status.Target = "";
            status.Progress.StagePage = 2;
            status.Progress.Value = 0;
            status.Processing = "Copy";
            status.Status = (int)ExportStatusCode.Copying;
            status.UpdatedAt = DateTime.Now;
            status.Description = ExportStatusCode.Copying.ToString();

            // An unknown export type copies nothing and goes straight to packing.
            switch (request.ExportType)
            {
                case ExportType.FileOnly:
                    this.FileOnlyExportFileCopy(status, files, temp);
                    break;
                case ExportType.Directory:
                    this.DirectoryExportFileCopy(status, files.ToArray(), instances, temp);
                    break;
                case ExportType.DICOMDIR:
                    this.DICOMDIRExportFileCopy(status, files.ToArray(), instances, temp);
                    // With AttachViewer, every file in the Media folder beside the program is
                    // copied to the export root. A missing Media folder stops the job with
                    // TargetNotFound.
                    if (request.AttachViewer)
                    {
                        DirectoryInfo dir = new DirectoryInfo(Path.Combine(SettingsManager.Instance.StartupPath, "Media"));
                        if (dir.Exists)
                        {
                            var attaches = dir.GetFiles();
                            foreach (var item in attaches)
                            {
                                item.CopyTo(Path.Combine(temp, item.Name));
                            }
                        }
                        else
                        {
                            status.Status = (int)ExportStatusCode.TargetNotFound;
                            status.Description = ExportStatusCode.TargetNotFound.ToString();
                            status.Processing = "Stopped";
                            status.UpdatedAt = DateTime.Now;
                            status.Running = false;
                            WebServerLogger.Warning(this.Id, this.ClassName, "Export", ExportStatusCode.TargetNotFound.ToString() + "->Media Folder");
                            return;
                        }
                    }
                    break;
                default:
                    break;
            }
            if (!status.Running)
            {
                return;
            }

            // A cancellation noticed after copying removes the whole job folder.
            if (cancel.IsCancellationRequested)
            {
                status.Processing = "Stopped";
                status.Status = (int)ExportStatusCode.Cancelled;
                status.Description = ExportStatusCode.Cancelled.ToString();
                status.UpdatedAt = DateTime.Now;
                status.Running = false;
                Directory.Delete(temp, true);
                return;
            }

            // Pack
            status.Target = "";
            status.Progress.StagePage = 3;
            status.Progress.Value = 0;
            status.Progress.Maximum = 1;
            status.Processing = "Pack";
            status.Status = (int)ExportStatusCode.Packing;
            status.UpdatedAt = DateTime.Now;
            status.Description = ExportStatusCode.Packing.ToString();
            string name = "";

            // An unknown pack type leaves the name empty while the job still ends as Completed.
            switch (request.PackType)
            {
                case PackType.Zip:
                    name = this.ZipPack(status, temp);
                    break;
                case PackType.ISO:
                    name = this.ISOPack(status, temp, request.IsoVolumeLabel);
                    break;
                default:
                    break;
            }
            if (!status.Running)
            {
                return;
            }

            if (cancel.IsCancellationRequested)
            {
                status.Processing = "Stopped";
                status.Status = (int)ExportStatusCode.Cancelled;
                status.Description = ExportStatusCode.Cancelled.ToString();
                status.UpdatedAt = DateTime.Now;
                status.Running = false;
                Directory.Delete(temp, true);
                return;
            }

            // Success
            status.Target = "";
            status.Name = name;
            status.Progress.Value = status.Progress.Maximum;
            status.Status = (int)ExportStatusCode.Completed;
            status.Description = ExportStatusCode.Completed.ToString();
            status.Processing = "Stopped";
            status.UpdatedAt = DateTime.Now;
            status.Running = false;
            // Only subdirectories are removed. Files at the top of the job folder stay in
            // temp\<job id>: the archive, a DICOMDIR, flat copies and attached media files.
            var dirs = Directory.GetDirectories(temp);
            foreach (var item in dirs)
            {
                Directory.Delete(item, true);
            }
        }

        /// <summary>
        /// Returns the archive name, or "" after marking the job as ZipError, logging it and
        /// deleting the job folder.
        /// </summary>
        private string ZipPack(ExportStatus status, string temp)
        {
            try
            {
                string compressName = "Export_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip";
                // The archive is created in the parent folder first so it is not inside the folder
                // being zipped, then moved in. Two jobs packing within the same second would use
                // the same intermediate path, and CreateFromDirectory throws when it exists, which
                // ends in the ZipError branch.
                string temporaryFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(temp), compressName);
                System.IO.Compression.ZipFile.CreateFromDirectory(temp, temporaryFilePath);
                System.IO.File.Move(temporaryFilePath, Path.Combine(temp, compressName));
                return compressName;
            }
            catch (Exception ex)
            {
                status.Status = (int)ExportStatusCode.ZipError;
                status.Description = ExportStatusCode.ZipError.ToString();
                string message = "FailedToExport: An error occurred when creating the zip file.";
                WebServerLogger.Error(this.Id, this.ClassName, "ZipPack", message, ex);
                status.Processing = "Stopped";
                status.UpdatedAt = DateTime.Now;
                status.Running = false;
                Directory.Delete(temp, true);
                return "";
            }
        }

        /// <summary>
        /// Writes the ISO image into the same folder it packs, under a name with a
        /// second-resolution timestamp. On failure it marks ISOError, logs, deletes the job folder
        /// and returns "".
        /// </summary>
        private string ISOPack(ExportStatus status, string temp, string volumeLabel)
        {
            try
            {
                string isoName = "export_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".iso";
                CALVATIA.IO.DiscImage.ISOCreator.Create(volumeLabel, temp, Path.Combine(temp, isoName));
                return isoName;
            }
            catch (Exception ex)
            {
                status.Status = (int)ExportStatusCode.ISOError;
                status.Description = ExportStatusCode.ISOError.ToString();
                string message = "FailedToExport: An error occurred when creating the ISO file.";
                WebServerLogger.Error(this.Id, this.ClassName, "ISOPack", message, ex);
                status.Processing = "Stopped";
                status.UpdatedAt = DateTime.Now;
                status.Running = false;
                Directory.Delete(temp, true);
                return "";
            }
        }

        /// <summary>
        /// Copies every file flat into the job folder under its own name, checking the token before
        /// each file. Any failed copy marks CopyError, deletes the job folder and stops.
        /// </summary>
        private void FileOnlyExportFileCopy(ExportStatus status, IEnumerable<FileInfo> files, string temp)
        {
            CancellationTokenSource cancel = null;
            Resources.ExportCancels.TryGetValue(status.Id, out cancel);
            if (cancel == null)
            {
                return;
            }
            foreach (var file in files)
            {
                try
                {
                    status.Target = "";
                    if (cancel.IsCancellationRequested)
                    {
                        status.Processing = "Stopped";
                        status.UpdatedAt = DateTime.Now;
                        status.Status = (int)ExportStatusCode.Cancelled;
                        status.Description = ExportStatusCode.Cancelled.ToString();
                        status.Running = false;
                        return;
                    }
                    status.UpdatedAt = DateTime.Now;
                    status.Target = file.Name;
                    // CopyTo does not overwrite, so two source files with the same name would
                    // throw and end the job with CopyError.
                    file.CopyTo(Path.Combine(temp, file.Name));
                    status.Progress.Value++;
                }
                catch (Exception ex)
                {
                    status.Status = (int)ExportStatusCode.CopyError;
                    status.Description = ExportStatusCode.CopyError.ToString();
                    string message = "FailedToExport: An error occurred when copying the files.";
                    WebServerLogger.Error(this.Id, this.ClassName, "FileOnlyExportFileCopy", message, ex);
                    status.Processing = "Stopped";
                    status.UpdatedAt = DateTime.Now;
                    status.Running = false;
                    Directory.Delete(temp, true);
                    return;
                }
            }
        }

        /// <summary>
        /// Copies files into study\series subfolders of the job folder. files[i] pairs with
        /// instances[i], because the search stage built the file list in instance order and stopped
        /// at the first missing file.
        /// </summary>
        private void DirectoryExportFileCopy(ExportStatus status, FileInfo[] files, Instance[] instances, string temp)
        {
            CancellationTokenSource cancel = null;
            Resources.ExportCancels.TryGetValue(status.Id, out cancel);
            if (cancel == null)
            {
                return;
            }
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    status.Target = "";
                    if (cancel.IsCancellationRequested)
                    {
                        status.Processing = "Stopped";
                        status.Status = (int)ExportStatusCode.Cancelled;
                        status.Description = ExportStatusCode.Cancelled.ToString();
                        status.UpdatedAt = DateTime.Now;
                        status.Running = false;
                        break;
                    }
                    FileInfo file = files[i];
                    status.Target = file.Name;
                    Instance display = instances[i];
                    string dir = Path.Combine(temp, display.StudyInstanceUID, display.SeriesInstanceUID);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    file.CopyTo(Path.Combine(dir, file.Name));
                    status.UpdatedAt = DateTime.Now;
                    status.Progress.Value++;
                }
                catch (Exception ex)
                {
                    status.Status = (int)ExportStatusCode.CopyError;
                    status.Description = ExportStatusCode.CopyError.ToString();
                    string message = "FailedToExport: An error occurred when copying the files.";
                    WebServerLogger.Error(this.Id, this.ClassName, "DirectoryExportFileCopy", message, ex);
                    status.Processing = "Stopped";
                    status.UpdatedAt = DateTime.Now;
                    status.Running = false;
                    Directory.Delete(temp, true);
                    break;
                }
            }
        }

        /// <summary>
        /// Copies each instance to IMAGE\&lt;8-digit index&gt; and writes a DICOMDIR at the job
        /// root that describes patients, studies, series and images. A study or series is loaded
        /// once and then reused from the dictionaries. A copy error marks CopyError; any other
        /// failure, including an unknown study or series, marks DICOMDIRError.
        /// </summary>
        private void DICOMDIRExportFileCopy(ExportStatus status, FileInfo[] files, Instance[] instances, string temp)
        {
            CancellationTokenSource cancel = null;
            Resources.ExportCancels.TryGetValue(status.Id, out cancel);
            if (cancel == null)
            {
                return;
            }
            string imageFolder = Path.Combine(temp, "IMAGE");
            List<DIRPatient> patients = new List<DIRPatient>();
            Dictionary<string, DIRStudy> studies = new Dictionary<string, DIRStudy>();
            Dictionary<string, DIRSeries> series = new Dictionary<string, DIRSeries>();
            Dictionary<string, DIRImage> images = new Dictionary<string, DIRImage>();
            if (!Directory.Exists(imageFolder))
            {
                Directory.CreateDirectory(imageFolder);
            }
            try
            {
                for (int i = 0; i < files.Length; i++)
                {
                    status.Target = "";
                    if (cancel.IsCancellationRequested)
                    {
                        status.Processing = "Stopped";
                        status.Status = (int)ExportStatusCode.Cancelled;
                        status.Description = ExportStatusCode.Cancelled.ToString();
                        status.UpdatedAt = DateTime.Now;
                        status.Running = false;
                        return;
                    }
                    DIRStudy studyRecord;
                    DIRSeries seriesRecord;
                    DIRImage imageRecord;
                    // A patient record is created with each new study, so one patient with two
                    // studies gets two patient records.
                    if (studies.ContainsKey(instances[i].StudyInstanceUID))
                    {
                        studyRecord = studies[instances[i].StudyInstanceUID];
                    }
                    else
                    {
                        // FindStudy applies SignedAccountId. A null result makes the next line
                        // throw, which lands in the outer DICOMDIRError branch.
                        var study = this.FindStudy(instances[i].StudyInstanceUID);
                        DIRPatient patient = new DIRPatient(study.SpecificCharacterSet);
                        patient.PatientID = study.PatientID;
                        patient.PatientName = study.PatientName;
                        patient.PatientBirthDate = study.PatientBirthDate;
                        patient.PatientSex = study.PatientSex;
                        studyRecord = new DIRStudy(patient, study.SpecificCharacterSet);
                        studyRecord.StudyInstanceUID = study.StudyInstanceUID;
                        studyRecord.StudyID = study.StudyID;
                        studyRecord.StudyDescription = study.StudyDescription;
                        studyRecord.StudyDate = study.StudyDate;
                        studyRecord.StudyTime = study.StudyTime;
                        studyRecord.ModalitiesInStudy = study.ModalitiesInStudy;
                        studyRecord.AccessionNumber = study.AccessionNumber;
                        studies.Add(studyRecord.StudyInstanceUID, studyRecord);
                        patients.Add(patient);
                    }
                    if (series.ContainsKey(instances[i].SeriesInstanceUID))
                    {
                        seriesRecord = series[instances[i].SeriesInstanceUID];
                    }
                    else
                    {
                        var ser = this.FindSeries(instances[i].SeriesInstanceUID);
                        seriesRecord = new DIRSeries(instances[i].StudyInstanceUID, ser.SpecificCharacterSet);
                        seriesRecord.SeriesInstanceUID = ser.SeriesInstanceUID;
                        seriesRecord.SeriesDescription = ser.SeriesDescription;
                        seriesRecord.SeriesDate = ser.SeriesDate;
                        seriesRecord.SeriesTime = ser.SeriesTime;
                        seriesRecord.SeriesNumber = ser.SeriesNumber == null ? "" : ser.SeriesNumber.Value.ToString();
                        seriesRecord.Modality = ser.Modality;
                        seriesRecord.BodyPartExamined = ser.BodyPartExamined;
                        series.Add(seriesRecord.SeriesInstanceUID, seriesRecord);
                    }
                    // A repeated SOP instance UID is skipped, with no copy and no progress step.
                    if (!images.ContainsKey(instances[i].SOPInstanceUID))
                    {
                        imageRecord = new DIRImage(instances[i].SeriesInstanceUID, instances[i].SpecificCharacterSet);
                        imageRecord.SOPInstanceUID = instances[i].SOPInstanceUID;
                        imageRecord.ReferencedSOPClassUIDInFile = instances[i].SOPClassUID;
                        imageRecord.ReferencedTransferSyntaxUIDInFile = instances[i].TransferSyntaxUID;
                        imageRecord.InstanceNumber = instances[i].InstanceNumber == null ? "" : instances[i].InstanceNumber.Value.ToString();
                        // The file id uses the loop index, so index 3 gives "IMAGE\00000003".
                        // Skipped duplicates leave gaps in the numbering.
                        imageRecord.ReferencedFileID = @"IMAGE\" + i.ToString("d8");
                        imageRecord.ImageType = instances[i].ImageType;
                        images.Add(instances[i].SOPInstanceUID, imageRecord);
                        try
                        {
                            FileInfo file = files[i];
                            status.Target = file.Name;

                            file.CopyTo(Path.Combine(imageFolder, i.ToString("d8")));
                            status.UpdatedAt = DateTime.Now;
                            status.Progress.Value++;
                        }
                        catch (Exception ex)
                        {
                            status.Status = (int)ExportStatusCode.CopyError;
                            status.Description = ExportStatusCode.CopyError.ToString();
                            string message = "FailedToExport: An error occurred when copying the files.";
                            WebServerLogger.Error(this.Id, this.ClassName, "DICOMDIRExportFileCopy", message, ex);
                            status.Processing = "Stopped";
                            status.UpdatedAt = DateTime.Now;
                            status.Running = false;
                            Directory.Delete(temp, true);
                            return;
                        }
                    }
                }
                // The DICOMDIR gets its own new UID from CreateNewUID and the same implementation
                // class UID and version name as GetSCPConfig.
                var dataSet = new DIR
                {
                    Patients = patients.ToArray(),
                    Studies = studies.Values.ToArray(),
                    Series = series.Values.ToArray(),
                    Images = images.Values.ToArray(),
                    FileSetID = "",
                    ImplementationClassUID = "1.2.392.200224.1.2000",
                    ImplementationVersionName = "2.0",
                    SOPInstanceUID = (string)this.CreateNewUID(UIDName.DIR),
                }.ToElementSet();
                using (FileStream output = new FileStream(Path.Combine(temp, "DICOMDIR"), FileMode.Create))
                using (CALVATIA.DICOM3.IO.ElementWriter writer = new CALVATIA.DICOM3.IO.ElementWriter(output, true))
                {
                    writer.WriteMagicNumber();
                    writer.Write(dataSet);
                }
            }
            catch (Exception ex)
            {
                status.Status = (int)ExportStatusCode.DICOMDIRError;
                status.Description = ExportStatusCode.DICOMDIRError.ToString();
                string message = "FailedToExport: An error occurred when creating the DICOMDIR file.";
                WebServerLogger.Error(this.Id, this.ClassName, "DICOMDIRExportFileCopy", message, ex);
                status.Processing = "Stopped";
                status.UpdatedAt = DateTime.Now;
                status.Running = false;
                Directory.Delete(temp, true);
            }
        }

        #endregion

        #region Methods - Storage

        /// <summary>
        /// Starts sending the instances to a remote node as a background job. It has two stages,
        /// checking that files exist and then sending, plus success and failure counters. Callers
        /// poll with FindStorageStatus and stop it with CancelStorage.
        /// </summary>
        public StorageStatus Storage(Instance[] instances, SendSetting setting, string[] anonymizeColumns)
        {
            string id = this.GetTempId();
            StorageStatus ret = new StorageStatus(id);
            StorageStatusCode code = default(StorageStatusCode);
            ret.Status = (int)code;
            ret.Description = code.ToString();
            ret.FailedCount = 0;
            ret.Progress = new Progress();
            ret.Progress.StagePages = 2;
            ret.Progress.StagePage = 1;
            ret.Progress.Maximum = instances.Length;
            ret.Progress.Minimum = 0;
            ret.Progress.Value = 0;
            ret.SuccessCount = 0;
            ret.Processing = "Search";
            ret.UpdatedAt = DateTime.Now;
            ret.Running = true;
            ret.Account = setting.Account;
            Resources.StorageStatuses.TryAdd(ret.Id, ret);

            CancellationTokenSource ct = new CancellationTokenSource();
            Resources.StorageCancels.TryAdd(ret.Id, ct);
            Task.Run(() =>
            {
                Storage(ret, instances, setting, anonymizeColumns);
            }, ct.Token);

            return ret;
        }


        /// <summary>
        /// Checks that every file exists, then sends the files one by one and updates the shared
        /// status after each. Some errors count a failure and go on to the next file; others stop
        /// the whole job, as the catch blocks below show.
        /// </summary>
        private void Storage(StorageStatus status, Instance[] instances, SendSetting setting, string[] anonymizeColumns)
        {
            List<FileInfo> files = new List<FileInfo>();
            CancellationTokenSource cancel = null;
            Resources.StorageCancels.TryGetValue(status.Id, out cancel);
            if (cancel == null)
            {
                return;
            }
            foreach (var instance in instances)
            {
                status.Target = "";
                if (cancel.IsCancellationRequested)
                {
                    status.Processing = "Stopped";
                    status.Status = (int)StorageStatusCode.Cancelled;
                    status.Description = StorageStatusCode.Cancelled.ToString();
                    status.UpdatedAt = DateTime.Now;
                    status.Running = false;
                    return;
                }
                status.Target = instance.SOPInstanceUID;
                FileInfo fileInfo = new FileInfo(this.GetFile(instance).Result);
                if (false == fileInfo.Exists)
                {
                    status.Status = (int)StorageStatusCode.TargetNotFound;
                    status.Description = StorageStatusCode.TargetNotFound.ToString();
                    WebServerLogger.Warning(this.Id, this.ClassName, "Storage", ExportStatusCode.TargetNotFound.ToString() + "->" + fileInfo.FullName);
                    status.Processing = "Stopped";
                    status.UpdatedAt = DateTime.Now;
                    status.Running = false;
                    return;
                }
                files.Add(fileInfo);
                status.Progress.Value++;
            }
            status.Target = "";
            status.Progress.StagePage = 2;
            status.Progress.Value = 0;
            status.Processing = "Storage";
            status.Status = (int)StorageStatusCode.Sending;
            status.UpdatedAt = DateTime.Now;
            status.Description = StorageStatusCode.Sending.ToString();

            // Not-a-DICOM-file, missing-attribute and remote error statuses count a failure and
            // continue. Socket errors, association rejection and any other exception stop the job,
            // because later files would meet the same problem.
            foreach (var file in files)
            {
                try
                {
                    status.Target = "";
                    if (cancel.IsCancellationRequested)
                    {
                        status.Processing = "Stopped";
                        status.Status = (int)StorageStatusCode.Cancelled;
                        status.Description = StorageStatusCode.Cancelled.ToString();
                        status.UpdatedAt = DateTime.Now;
                        status.Running = false;
                        return;
                    }
                    status.Target = file.Name;
                    this.Send(file, setting, anonymizeColumns);
                    status.UpdatedAt = DateTime.Now;
                    status.SuccessCount++;
                    status.Progress.Value++;
                }
                catch (NotDICOMFileException ex)
                {
                    status.FailedCount++;
                    status.Progress.Value++;
                    status.UpdatedAt = DateTime.Now;
                    string message = "FailedToStorage: Not a DICOM file.";
                    WebServerLogger.Error(this.Id, this.ClassName, "Storage", message, ex);
                }
                catch (ElementNotFoundException ex)
                {
                    status.FailedCount++;
                    status.Progress.Value++;
                    status.UpdatedAt = DateTime.Now;
                    string message = "FailedToStorage: Necessary DICOM attributes do not exist.";
                    WebServerLogger.Error(this.Id, this.ClassName, "Storage", message, ex);
                }
                catch (SocketException ex)
                {
                    status.FailedCount++;
                    status.Status = (int)StorageStatusCode.ConnectionError;
                    status.Description = StorageStatusCode.ConnectionError.ToString();
                    status.UpdatedAt = DateTime.Now;
                    string message = "FailedToStorage: Unable to communicate with destination.";
                    WebServerLogger.Error(this.Id, this.ClassName, "Storage", message, ex);
                    status.Processing = "Stopped";
                    status.Running = false;
                    return;
                }
                catch (AssociateRejectException ex)
                {
                    status.FailedCount++;
                    status.Status = (int)StorageStatusCode.AssociateReject;
                    status.Description = StorageStatusCode.AssociateReject.ToString();
                    status.UpdatedAt = DateTime.Now;
                    string message = "FailedToStorage: Associate request was rejected by the destination.";
                    WebServerLogger.Error(this.Id, this.ClassName, "Storage", message, ex);
                    status.Processing = "Stopped";
                    status.Running = false;
                    return;
                }
                catch (StorageException ex)
                {
                    status.FailedCount++;
                    status.Progress.Value++;
                    status.UpdatedAt = DateTime.Now;
                    string message = "FailedToStorage: An error code was received from the destination.";
                    WebServerLogger.Error(this.Id, this.ClassName, "Storage", message, ex);
                }
                catch (Exception ex)
                {
                    status.FailedCount++;
                    status.Status = (int)StorageStatusCode.Exception;
                    status.Description = StorageStatusCode.Exception.ToString();
                    status.UpdatedAt = DateTime.Now;
                    string message = "FailedToStorage: An error occurred while processing.";
                    WebServerLogger.Error(this.Id, this.ClassName, "Storage", message, ex);
                    status.Processing = "Stopped";
                    status.Running = false;
                    return;
                }
            }
            if (cancel.IsCancellationRequested)
            {
                status.Processing = "Stopped";
                status.Status = (int)ExportStatusCode.Cancelled;
                status.Description = ExportStatusCode.Cancelled.ToString();
                status.UpdatedAt = DateTime.Now;
                status.Running = false;
                return;
            }
            status.Target = "";
            status.Status = (int)StorageStatusCode.Completed;
            status.Description = StorageStatusCode.Completed.ToString();
            status.Processing = "Stopped";
            status.UpdatedAt = DateTime.Now;
            status.Running = false;
        }

        /// <summary>
        /// Reads one file, which must carry the prefix after the 128-byte preamble, and applies the
        /// anonymisation columns. It then sends the file over one association and releases it. Any
        /// failure is raised as an exception for Storage to classify.
        /// </summary>
        private void Send(FileInfo file, SendSetting setting, string[] anonymizeColumns)
        {
            ElementSet dataSet = new ElementSet();
            using (FileStream input = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            using (CALVATIA.DICOM3.IO.ElementReader reader = new CALVATIA.DICOM3.IO.ElementReader(input))
            {
                long length = input.Length;
                if (length < 132)
                {
                    throw new NotDICOMFileException(NotDICOMFileReason.PreambleNotFound);
                }

                input.Position = 128;
                if ((input.ReadByte() << 24) + (input.ReadByte() << 16) + (input.ReadByte() << 8) + input.ReadByte() != 0x4449434D)
                {
                    throw new NotDICOMFileException(NotDICOMFileReason.PrefixNotFound);
                }
                while (length > input.Position)
                {
                    dataSet.Add(reader.Read());
                }
                // SOP class and transfer syntax come from the file meta and are required, because
                // they define the only presentation context proposed.
                object sopClassUID = DataReader.Read(dataSet[Tag.MEDIA_STORAGE_SOP_CLASS_UID]);
                if (sopClassUID == null)
                {
                    throw new ElementNotFoundException(Tag.MEDIA_STORAGE_SOP_CLASS_UID);
                }
                string sopClass = sopClassUID.ToString();
                object transferSyntaxUID = DataReader.Read(dataSet[Tag.TRANSFER_SYNTAX_UID]);
                if (transferSyntaxUID == null)
                {
                    throw new ElementNotFoundException(Tag.TRANSFER_SYNTAX_UID);
                }
                string transferSyntax = transferSyntaxUID.ToString();
                // Anonymize runs after the meta values are read and before the pixel data and
                // instance UID checks.
                Anonymize(dataSet, anonymizeColumns, transferSyntax);
                if (!dataSet.Contains(Tag.PIXEL_DATA))
                {
                    throw new ElementNotFoundException(Tag.PIXEL_DATA);
                }
                if (DataReader.Read(dataSet[Tag.MEDIA_STORAGE_SOP_INSTANCE_UID]) == null)
                {
                    throw new ElementNotFoundException(Tag.MEDIA_STORAGE_SOP_INSTANCE_UID);
                }
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(setting.IPAddress), setting.Port);
                // The socket is IPv4 (InterNetwork), so setting.IPAddress must parse as an IPv4
                // address for the connect to work. Parse failures reach Storage's general catch
                // and stop the job.
                using (Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    client.SendBufferSize = 16384;
                    client.ReceiveBufferSize = 16384;
                    client.NoDelay = true;
                    client.Connect(endPoint);
                    using (CALVATIA.DSP.Net.SCU scu = new CALVATIA.DSP.Net.SCU(client))
                    {
                        AssociateRQPresentationContext presentationContext = new AssociateRQPresentationContext();
                        // Context id 1 is the id passed to SendStorageRequest below, so the two
                        // must stay equal.
                        presentationContext.PresentationContextID = 1;
                        presentationContext.AbstractSyntaxUID = new UID(sopClass);
                        presentationContext.TransferSyntaxUIDs.Add(new UID(transferSyntax));

                        AssociateRequest request = new AssociateRequest();
                        request.AssociateRQPresentationContexts.Add(presentationContext);
                        request.CalledAETitle = new ApplicationEntity(setting.CalledAETitle);
                        request.CallingAETitle = new ApplicationEntity(setting.CallingAETitle);
                        // This outgoing association announces its own implementation UID and
                        // version, which differ from the listener's in GetSCPConfig.
                        request.ImplementationClassUID = new UID("1.2.392.200224.1.2000.100.5");
                        request.ImplementationVersionName = "1.0";
                        var response = scu.SendAssociateRequest(request);
                        ElementSet storeResponse = null;
                        int code = 0;
                        {
                            if (response.ResponseType == AssociateResponseType.Acknowledge)
                            {
                                storeResponse = scu.SendStorageRequest(1, dataSet);
                                if (storeResponse != null)
                                {
                                    // Only status 0 counts as success. Any non-zero status,
                                    // warning statuses included, clears storeResponse and is
                                    // raised as StorageException with that code.
                                    code = (int)CALVATIA.DICOM3.Util.DataReader.Read(storeResponse[Tag.STATUS]).ToDoubleArray()[0];
                                    if (code != 0)
                                    {
                                        storeResponse = null;
                                    }
                                }
                                // The association is released after the store attempt, whatever
                                // its status.
                                scu.SendReleaseRequest();
                            }
                        }

                        if (response.ResponseType == AssociateResponseType.Reject)
                        {
                            var reject = response as AssociateReject;
                            throw new AssociateRejectException(reject.Result, reject.Source, reject.Reason);
                        }
                        // A null response also covers an association that was neither accepted nor
                        // rejected; the code is then still 0.
                        if (storeResponse == null)
                        {
                            throw new StorageException(code);
                        }
                    }
                }
            }
        }

        public StorageStatus FindStorageStatus(string id)
        {
            StorageStatus status = null;
            Resources.StorageStatuses.TryGetValue(id, out status);
            return status;
        }

        /// <summary>
        /// Same conditions as CancelExport: a token, a status and a running job must all exist for
        /// the signal to be sent.
        /// </summary>
        public bool CancelStorage(string id)
        {
            if (!Resources.StorageCancels.ContainsKey(id))
            {
                return false;
            }
            if (!Resources.StorageStatuses.ContainsKey(id))
            {
                return false;
            }
            if (!Resources.StorageStatuses[id].Running)
            {
                return false;
            }
            CancellationTokenSource cancel = null;
            Resources.StorageCancels.TryGetValue(id, out cancel);
            if (cancel != null)
            {
                cancel.Cancel();
                return true;
            }
            return false;
        }

        #endregion

        #region Methods - MetaData

        /// <summary>
        /// Reads every element of the stored file and wraps each in an ElementItem for display,
        /// decoded with the default or declared character sets. Null when the instance is unknown
        /// or the file is shorter than 132 bytes. A file without the prefix is read from its first
        /// byte.
        /// </summary>
        public async Task<ElementItem[]> GetMetaData(string uid)
        {
            Instance instance = this.FindInstance(uid);
            if (instance == null)
            {
                return null;
            }
            // GetFile's task is already complete, so this await does not suspend.
            string file = await this.GetFile(instance);
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (input.Length < 132)
                {
                    return null;
                }
                input.Position = 128;
                if ((input.ReadByte() << 24) + (input.ReadByte() << 16) + (input.ReadByte() << 8) + input.ReadByte() != 0x4449434D)
                {
                    input.Position = 0;
                }
                string[] characterSets = GetDefaultSpecificCharacterSets();
                if (characterSets == null || characterSets.Length == 0)
                {
                    characterSets = new string[] { "ISO 2022 IR 6" };
                }
                using (CALVATIA.DICOM3.IO.ElementReader reader = new CALVATIA.DICOM3.IO.ElementReader(input, true))
                {
                    long length = input.Length;
                    ElementSet dataSet = new ElementSet();
                    while (length > input.Position)
                    {
                        dataSet.Add(reader.Read());
                    }
                    List<ElementItem> metaDatas = new List<ElementItem>();
                    foreach (Element element in dataSet)
                    {
                        // Elements are visited in data set order, so elements before the Specific
                        // Character Set element use the earlier sets. Only a single "ISO 2022 IR
                        // 6" keeps the defaults.
                        if (element.Tag == Tag.SPECIFIC_CHARACTER_SET)
                        {
                            string[] strings = DataReader.ReadStringArray(element);
                            if (strings != null && strings.Length > 0)
                            {
                                if (strings.Length == 1 && strings[0] == "ISO 2022 IR 6")
                                {
                                }
                                else
                                {
                                    characterSets = strings;
                                }
                            }
                        }

                        metaDatas.Add(new ElementItem(element, reader, characterSets));
                    }
                    return metaDatas.ToArray();
                }
            }
        }

        #endregion

        #region Methods - Helpers

        /// <summary>
        /// Parses one DICOM stream into an Instance for import. The stream must be at least 132
        /// bytes and carry the prefix after the preamble; otherwise NotDICOMFileException is
        /// thrown. Only the tags listed below are kept.
        /// </summary>
        private Instance CreateInstance(System.IO.Stream input)
        {
            using (CALVATIA.DICOM3.IO.ElementReader reader = new CALVATIA.DICOM3.IO.ElementReader(input, true))
            {
                long inputLength = input.Length;
                if (inputLength < 132)
                {
                    throw new NotDICOMFileException(NotDICOMFileReason.PreambleNotFound);
                }
                input.Position = 128;
                if ((input.ReadByte() << 24) + (input.ReadByte() << 16) + (input.ReadByte() << 8) + input.ReadByte() != 0x4449434D)
                {
                    throw new NotDICOMFileException(NotDICOMFileReason.PrefixNotFound);
                }
                Instance instance = new Instance();
                string[] sets = GetDefaultSpecificCharacterSets();
                if (sets == null || sets.Length == 0)
                {
                    sets = new string[] { "ISO 2022 IR 6" };
                }
                // Elements are read in file order, so a Specific Character Set read early decodes
                // the text elements that follow it.
                while (inputLength > input.Position)
                {
                    Element element = reader.Read();
                    switch (element.Tag)
                    {
                        case Tag.TRANSFER_SYNTAX_UID:
                            instance.TransferSyntaxUID = DataReader.ReadString(element);
                            break;
                        case Tag.MEDIA_STORAGE_SOP_CLASS_UID:
                            instance.SOPClassUID = DataReader.ReadString(element);
                            break;
                        case Tag.MEDIA_STORAGE_SOP_INSTANCE_UID:
                            instance.SOPInstanceUID = DataReader.ReadString(element);
                            break;
                        case Tag.SERIES_INSTANCE_UID:
                            instance.SeriesInstanceUID = DataReader.ReadString(element);
                            break;
                        case Tag.STUDY_INSTANCE_UID:
                            instance.StudyInstanceUID = DataReader.ReadString(element);
                            break;
                        // A single ASCII or Latin-1 term keeps the configured default; any other
                        // declared set is used for the text read after it.
                        case Tag.SPECIFIC_CHARACTER_SET:
                            string[] strings = DataReader.ReadStringArray(element);
                            if (strings != null)
                            {
                                if (strings.Length > 0)
                                {
                                    if (strings.Length == 1 &&
                                        (strings[0] == "ISO_IR 6" ||
                                        strings[0] == "ISO 2022 IR 6" ||
                                        strings[0] == "ISO_IR 100" ||
                                        strings[0] == "ISO 2022 IR 100"))
                                    {
                                    }
                                    else
                                    {
                                        sets = strings;
                                    }
                                }
                            }
                            break;
                        case Tag.PATIENT_ID:
                            instance.PatientID = DataReader.ReadString(element, sets);
                            break;
                        case Tag.PATIENT_NAME:
                            instance.PatientName = DataReader.ReadString(element, sets);
                            break;
                        case Tag.PATIENT_COMMENTS:
                            instance.PatientComments = DataReader.ReadString(element, sets);
                            break;
                        case Tag.PATIENT_BIRTH_DATE:
                            instance.PatientBirthDate = DataReader.ReadDateString(element);
                            break;
                        case Tag.PATIENT_SEX:
                            instance.PatientSex = DataReader.ReadString(element);
                            break;
                        case Tag.PATIENT_AGE:
                            instance.PatientAge = DataReader.ReadString(element);
                            break;
                        case Tag.STUDY_DESCRIPTION:
                            instance.StudyDescription = DataReader.ReadString(element, sets);
                            break;
                        case Tag.STUDY_ID:
                            instance.StudyID = DataReader.ReadString(element, sets);
                            break;
                        case Tag.STUDY_DATE:
                            instance.StudyDate = DataReader.ReadDateString(element);
                            break;
                        case Tag.STUDY_TIME:
                            instance.StudyTime = DataReader.ReadTimeString(element);
                            break;
                        case Tag.ACCESSION_NUMBER:
                            instance.AccessionNumber = DataReader.ReadString(element, sets);
                            break;
                        case Tag.INSTITUTION_NAME:
                            instance.InstitutionName = DataReader.ReadString(element, sets);
                            break;
                        case Tag.REFERRING_PHYSICIAN_NAME:
                            instance.ReferringPhysicianName = DataReader.ReadString(element, sets);
                            break;
                        case Tag.PERFORMING_PHYSICIAN_NAME:
                            instance.PerformingPhysicianName = DataReader.ReadString(element, sets);
                            break;
                        case Tag.SERIES_NUMBER:
                            instance.SeriesNumber = DataReader.ReadInt32(element);
                            break;
                        case Tag.SERIES_DATE:
                            instance.SeriesDate = DataReader.ReadDateString(element);
                            break;
                        case Tag.SERIES_TIME:
                            instance.SeriesTime = DataReader.ReadTimeString(element);
                            break;
                        case Tag.SERIES_DESCRIPTION:
                            instance.SeriesDescription = DataReader.ReadString(element, sets);
                            break;
                        case Tag.MODALITY:
                            instance.Modality = DataReader.ReadString(element);
                            break;
                        case Tag.BODY_PART_EXAMINED:
                            instance.BodyPartExamined = DataReader.ReadString(element, sets);
                            break;
                        // Modalities In Study also writes Modality, so whichever of the two tags
                        // is read last wins.
                        case Tag.MODALITIES_IN_STUDY:
                            instance.Modality = DataReader.ReadString(element);
                            break;
                        case Tag.IMAGE_TYPE:
                            instance.ImageType = DataReader.ReadString(element);
                            break;
                        case Tag.INSTANCE_NUMBER:
                            instance.InstanceNumber = DataReader.ReadInt32(element);
                            break;
                        case Tag.NUMBER_OF_FRAMES:
                            instance.NumberOfFrames = DataReader.ReadInt32(element);
                            break;
                        case Tag.PIXEL_SPACING:
                            instance.PixelSpacing = DataReader.ReadString(element);
                            break;
                        // Pixel Spacing and Imager Pixel Spacing both fill PixelSpacing; the one
                        // read later wins.
                        case Tag.IMAGER_PIXEL_SPACING:
                            instance.PixelSpacing = DataReader.ReadString(element);
                            break;
                        case Tag.PIXEL_ASPECT_RATIO:
                            instance.PixelAspectRatio = DataReader.ReadString(element);
                            break;
                        case Tag.SLICE_THICKNESS:
                            instance.SliceThickness = DataReader.ReadString(element);
                            break;
                        case Tag.SPACING_BETWEEN_SLICES:
                            instance.SpacingBetweenSlices = DataReader.ReadString(element);
                            break;
                        case Tag.SLICE_LOCATION:
                            instance.SliceLocation = DataReader.ReadString(element);
                            break;
                        case Tag.PATIENT_ORIENTATION:
                            instance.PatientOrientation = DataReader.ReadString(element);
                            break;
                        case Tag.IMAGE_POSITION_PATIENT:
                            instance.ImagePositionPatient = DataReader.ReadString(element);
                            break;
                        case Tag.IMAGE_ORIENTATION_PATIENT:
                            instance.ImageOrientationPatient = DataReader.ReadString(element);
                            break;
                        case Tag.PHOTOMETRIC_INTERPRETATION:
                            instance.PhotometricInterpretation = DataReader.ReadString(element);
                            break;
                        case Tag.SAMPLES_PER_PIXEL:
                            instance.SamplesPerPixel = DataReader.ReadInt32(element);
                            break;
                        case Tag.PLANAR_CONFIGURATION:
                            instance.PlanarConfiguration = DataReader.ReadInt32(element);
                            break;
                        case Tag.COLUMNS:
                            instance.Width = DataReader.ReadInt32(element);
                            break;
                        case Tag.ROWS:
                            instance.Height = DataReader.ReadInt32(element);
                            break;
                        case Tag.BITS_ALLOCATED:
                            instance.BitsAllocated = DataReader.ReadInt32(element);
                            break;
                        case Tag.BITS_STORED:
                            instance.BitsStored = DataReader.ReadInt32(element);
                            break;
                        case Tag.HIGH_BIT:
                            instance.HighBit = DataReader.ReadInt32(element);
                            break;
                        case Tag.PIXEL_REPRESENTATION:
                            instance.PixelRepresentation = DataReader.ReadInt32(element);
                            break;
                        case Tag.RESCALE_INTERCEPT:
                            instance.RescaleIntercept = DataReader.ReadInt32(element);
                            break;
                        case Tag.RESCALE_SLOPE:
                            instance.RescaleSlope = DataReader.ReadDouble(element);
                            break;
                        case Tag.RESCALE_TYPE:
                            instance.RescaleType = DataReader.ReadString(element);
                            break;
                        case Tag.WINDOW_WIDTH:
                            instance.WindowWidth = DataReader.ReadString(element);
                            break;
                        case Tag.WINDOW_CENTER:
                            instance.WindowCenter = DataReader.ReadString(element);
                            break;
                        case Tag.LOSSY_IMAGE_COMPRESSION:
                            instance.LossyImageCompression = DataReader.ReadString(element);
                            break;
                        // The byte position of the pixel data in the file is stored, not the
                        // pixels. ToImage hands this offset to the decoders, and it stays unset
                        // when the file has no pixel data.
                        case Tag.PIXEL_DATA:
                            instance.PixelData = (int)(element.Data as StreamData).Posision;
                            break;
                        default:
                            break;
                    }
                }
                // The sets finally in effect are stored with the instance, along with the full
                // stream length as FileSize.
                instance.SpecificCharacterSet = sets.ToSpecificCharacterSetsValue();
                instance.FileSize = input.Length;
                return instance;
            }
        }

        /// <summary>
        /// Returns the license limit and the current account count, where 0 means no limit.
        /// AllAccounts seeds and loads settings for every account, so the count includes Admin and
        /// "0".
        /// </summary>
        public Tuple<int, int> GetAccountCount()
        {
            uint limit = License.Instance.GetLicenseStatus().LimitNumberOfAccounts;
            int count = AllAccounts().Length;
            return Tuple.Create((int)limit, count);
        }

        #endregion
    }
}
