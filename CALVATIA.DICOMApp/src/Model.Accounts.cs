using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DateTime = System.DateTime;
using AuthConfig = CALVATIA.DSP.AuthConfig;
using PasswordConfig = CALVATIA.DSP.PasswordConfig;
using Product = CALVATIA.DSP.Entities.Product;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Interface members for accounts, roles, settings, auth policy, service/product.
    /// </summary>
    public partial class Model
    {
        #region Connections

        /// <summary>
        /// Admits a web connection and notes when it was last seen. The DICOMApp licence limits
        /// studies and accounts, not web connections, so every key is admitted.
        /// </summary>
        public Task<bool> AcceptHTTPConnection(string key)
        {
            return Task.Run(() =>
            {
                // Overwrites the last-seen time of a key that is already present.
                Resources.HTTPConnections[key] = DateTime.UtcNow;
                return true;
            });
        }

        /// <summary>
        /// Keeps an admitted connection alive; a key that was never admitted is not alive.
        /// </summary>
        public Task<bool> AliveHTTPConnection(string key)
        {
            return Task.Run(() =>
            {
                // Only keys that are already present are refreshed; this never adds a key.
                if (!Resources.HTTPConnections.ContainsKey(key))
                {
                    return false;
                }
                Resources.HTTPConnections[key] = DateTime.UtcNow;
                return true;
            });
        }

        #endregion

        #region Licence, service and product

        /// <summary>
        /// Stores the licence key; the licence status is worked out from it again on the next read.
        /// </summary>
        public void Activate(string password)
        {
            License.Instance.SetPassword(password);
            // Without the reset, the status cached earlier today would be returned until the day
            // changes.
            License.Instance.Reset();
        }

        public ServiceInfo GetServiceInfo()
        {
            ServiceInfo info = new ServiceInfo();
            info.LicenseId = License.Instance.ServerId;
            info.LicenseStatus = this.GetDSPLicenseStatus();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (LicenseModel model = new LicenseModel(connection, null))
            {
                CALVATIA.DSP.Entities.License license = model.Find(StatusKey);
                if (license != null)
                {
                    // The licensee name lives in the database row, not in the registry key, so it
                    // is laid over the status built above.
                    info.LicenseStatus.LicensedTo = license.LicensedTo;
                }
            }
            info.DatabaseStatus = this.GetDatabaseStatus(SettingsManager.Instance.GetSettings());
            return info;
        }

        /// <summary>
        /// The licence status of the web API, taken from the DICOMApp licence.
        /// </summary>
        private CALVATIA.DSP.Entities.LicenseStatus GetDSPLicenseStatus()
        {
            LicenseStatus license = License.Instance.GetLicenseStatus();
            CALVATIA.DSP.Entities.LicenseStatus status = new CALVATIA.DSP.Entities.LicenseStatus();
            // The logger's name is used when it has one; otherwise the status keeps its own
            // default name.
            status.ProductName = DICOMAppEventSource.Logger.ProductName ?? status.ProductName;
            status.SerialNumber = License.Instance.ServerId;
            status.LicensePeriod = license.Period;
            status.MaxNumberOfStudy = license.LimitNumberOfStudies;
            // An unregistered licence leaves LicenseType and IsEmpty at the values of a new
            // status.
            if (license.Registered)
            {
                status.LicenseType = new CALVATIA.DSP.Entities.License().LicenseType;
                status.IsEmpty = false;
            }
            return status;
        }

        public bool UpdateLicensedTo(string name)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (LicenseModel model = new LicenseModel(connection, null))
            {
                // An existing row only gets its name changed. Otherwise a new row is seeded from
                // the current licence status.
                if (model.Exsits(StatusKey))
                {
                    return model.UpdateLicensedTo(StatusKey, name, DateTime.UtcNow);
                }
                CALVATIA.DSP.Entities.License license = new CALVATIA.DSP.Entities.License();
                license.LoadStatus(this.GetDSPLicenseStatus());
                license.PACS = StatusKey;
                license.LicensedTo = name;
                return model.Add(license);
            }
        }

        public Product GetProduct()
        {
            FileInfo file = new FileInfo(typeof(Model).Assembly.Location);
            Product product = new Product();
            product.Name = DICOMAppEventSource.Logger.ProductName;
            product.Version = DICOMAppEventSource.Logger.ProductVersion;
            // ReleaseDate uses the file's local write time and UpdatedAt its UTC write time.
            product.ReleaseDate = file.LastWriteTime.ToString("yyyy/MM/dd");
            product.UpdatedAt = file.LastWriteTimeUtc;
            return product;
        }

        public string GetStartupPath()
        {
            return SettingsManager.Instance.StartupPath;
        }

        #endregion

        #region Static images (logos, favicon)

        private string GetStaticImageFolder()
        {
            return Path.Combine(this.GetStartupPath(), "Static");
        }

        /// <summary>
        /// The image format read from the file's first bytes, as the file extension to store it
        /// under; null when the file is not an image of a known format.
        /// </summary>
        public string GetImageFileFormat(string file)
        {
            // At most 8 bytes are read. The check on the count read stops a short file from
            // matching against the zero-filled end of the buffer.
            byte[] head = new byte[8];
            int read;
            using (FileStream stream = File.OpenRead(file))
            {
                read = stream.Read(head, 0, head.Length);
            }
            Func<byte[], bool> starts = magic => read >= magic.Length && head.Take(magic.Length).SequenceEqual(magic);
            if (starts(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "png";
            if (starts(new byte[] { 0xFF, 0xD8, 0xFF })) return "jpg";
            if (starts(new byte[] { 0x47, 0x49, 0x46, 0x38 })) return "gif";
            if (starts(new byte[] { 0x42, 0x4D })) return "bmp";
            if (starts(new byte[] { 0x49, 0x49, 0x2A, 0x00 }) || starts(new byte[] { 0x4D, 0x4D, 0x00, 0x2A })) return "tif";
            if (starts(new byte[] { 0x00, 0x00, 0x01, 0x00 })) return "ico";
            return null;
        }

        /// <summary>
        /// The stored image whose name without extension is the given name, or null.
        /// </summary>
        public string GetStaticImageFilePath(string name)
        {
            DirectoryInfo folder = new DirectoryInfo(this.GetStaticImageFolder());
            if (!folder.Exists)
            {
                return null;
            }
            // Names match without regard to case. When several formats share a name, the first
            // file listed is returned.
            FileInfo file = folder.GetFiles().FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f.Name), name, StringComparison.OrdinalIgnoreCase));
            return file?.FullName;
        }

        /// <summary>
        /// Stores the file as the named image (name with extension), replacing the image of the
        /// same name in any other format.
        /// </summary>
        public bool SetStaticImageFilePath(string file, string name)
        {
            string folder = this.GetStaticImageFolder();
            Directory.CreateDirectory(folder);
            string old;
            // Each call finds one file, so the loop runs until every format of this name is gone.
            // It must run before the copy, or the new file would be deleted too.
            while ((old = this.GetStaticImageFilePath(Path.GetFileNameWithoutExtension(name))) != null)
            {
                File.Delete(old);
            }
            File.Copy(file, Path.Combine(folder, name), true);
            return true;
        }

        #endregion

        #region Roles

        /// <summary>
        /// Reads and AddRole seed the table when it is empty; UpdateRole and DeleteRole do not.
        /// </summary>
        private void SeedRole()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (RoleModel model = new RoleModel(connection, null))
            {
                if (model.Count() == 0)
                {
                    // Role 1 holds every permission and sees every target.
                    Role role = new Role();
                    role.Name = "Administrator";
                    role.Permissions = "{\"all\":true}";
                    role.Targets = new Targets { All = true };
                    role.Target = JsonConvert.SerializeObject(role.Targets);
                    // The seeded role must get key 1; any other key throws.
                    if (model.AddAutoKeyEntity(role) != 1)
                    {
                        throw new Exception("SeedRole");
                    }
                }
            }
        }

        /// <summary>
        /// Targets are stored as JSON text in the Target column.
        /// </summary>
        private static Role ToTargets(Role role)
        {
            if (role != null)
            {
                // An empty Target column gives empty Targets rather than null.
                role.Targets = string.IsNullOrEmpty(role.Target) ? new Targets() : JsonConvert.DeserializeObject<Targets>(role.Target);
            }
            return role;
        }

        private static void FromTargets(Role role)
        {
            // Null Targets leave the stored Target text unchanged.
            if (role.Targets != null)
            {
                role.Target = JsonConvert.SerializeObject(role.Targets);
            }
        }

        public Role FindRole(int no)
        {
            SeedRole();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (RoleModel model = new RoleModel(connection, null))
            {
                return ToTargets(model.Find(no));
            }
        }

        public Role[] AllRoles(params OrderBy[] orderBys)
        {
            SeedRole();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (RoleModel model = new RoleModel(connection, null))
            {
                return model.All(orderBys).Select(ToTargets).ToArray();
            }
        }

        public SearchedItems<Role> SearchRoles(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            SeedRole();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (RoleModel model = new RoleModel(connection, null))
            {
                SearchedItems<Role> items = model.Search(offset, limit, query, orderBys);
                foreach (var item in items.Items)
                {
                    ToTargets(item);
                }
                return items;
            }
        }

        public Role[] FindRolesByName(string name)
        {
            SeedRole();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (RoleModel model = new RoleModel(connection, null))
            {
                return model.FindAll("Name", name).Select(ToTargets).ToArray();
            }
        }

        public int AddRole(Role role)
        {
            SeedRole();
            FromTargets(role);
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (RoleModel model = new RoleModel(connection, null))
            {
                return model.AddAutoKeyEntity(role);
            }
        }

        public bool UpdateRole(Role role)
        {
            FromTargets(role);
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (RoleModel model = new RoleModel(connection, null))
            {
                return model.Update(role);
            }
        }

        public bool DeleteRole(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (RoleModel model = new RoleModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        #endregion

        #region Accounts

        public string[] AllReferringPhysicianNamesInAccounts()
        {
            SeedAccount();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AccountModel model = new AccountModel(connection, null))
            {
                // Accounts with no referring physician name are left out.
                return model.GroupBy<string>("ReferringPhysicianName").Where(n => !string.IsNullOrEmpty(n)).ToArray();
            }
        }

        /// <summary>
        /// The accounts whose role holds every permission.
        /// </summary>
        public Account[] FindAdminAccounts()
        {
            // Caches the result per authority, so each role is looked up once per call. Authority
            // 0 is never an administrator and is never looked up.
            Dictionary<int, bool> all = new Dictionary<int, bool>();
            return this.AllAccounts().Where(a =>
            {
                if (!all.ContainsKey(a.Authority))
                {
                    all[a.Authority] = a.Authority != 0 && this.FindRole(a.Authority).IsAllPermission();
                }
                return all[a.Authority];
            }).ToArray();
        }

        /// <summary>
        /// Gives the account the default settings, which account "0" holds.
        /// </summary>
        public bool ResetSettings(string account)
        {
            // Both accounts must exist; otherwise nothing is changed.
            Account defaults = this.FindAccount("0");
            Account item = this.FindAccount(account);
            if (defaults == null || item == null)
            {
                return false;
            }
            item.Settings = defaults.Settings;
            return this.UpdateAccount(item, null);
        }

        #endregion

        #region Auth and password policy

        /// <summary>
        /// DICOMApp serves one site and its models take no table prefix, so its one row of site
        /// status and licence is keyed by the empty PACS name.
        /// </summary>
        private const string StatusKey = "";

        private Status FindStatus(StatusModel model)
        {
            // The status row is created on first use, and a failed insert throws.
            Status status = model.Find(StatusKey);
            if (status == null)
            {
                status = new Status();
                status.PACS = StatusKey;
                status.UpdatedAt = DateTime.UtcNow;
                if (!model.Add(status))
                {
                    throw new Exception("FindStatus");
                }
            }
            return status;
        }

        public AuthConfig FindAuthConfig()
        {
            string json = this.FindDataStatus().AuthConfig;
            // An empty column gives the default config.
            return string.IsNullOrEmpty(json) ? new AuthConfig() : JsonConvert.DeserializeObject<AuthConfig>(json);
        }

        public bool UpdateAuthConfig(AuthConfig config)
        {
            return this.UpdateDataStatus(s => s.AuthConfig = JsonConvert.SerializeObject(config));
        }

        public PasswordConfig FindPasswordConfig()
        {
            string json = this.FindDataStatus().PasswordConfig;
            return string.IsNullOrEmpty(json) ? new PasswordConfig() : JsonConvert.DeserializeObject<PasswordConfig>(json);
        }

        public bool UpdatePasswordConfig(PasswordConfig config)
        {
            return this.UpdateDataStatus(s => s.PasswordConfig = JsonConvert.SerializeObject(config));
        }

        /// <summary>
        /// Records a failed login from the address. When the failures since the address's last lock
        /// within the auth interval (minutes) reach the threshold, this failure locks the address
        /// for the lock time (seconds).
        /// </summary>
        public bool AddLoginError(string ip, string account)
        {
            AuthConfig config = this.FindAuthConfig();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (LoginErrorModel model = new LoginErrorModel(connection, null))
            {
                LoginError error = new LoginError();
                error.IPAddress = ip;
                error.Account = account;
                error.CreatedAt = DateTime.UtcNow;
                long no = model.AddAutoKeyEntity(error);
                if (no < 1)
                {
                    return false;
                }
                // Interval is in minutes and the window is passed in seconds; for example, 5
                // minutes gives 300. The count includes the failure just added.
                if (model.Find3Hours(ip, config.Interval * 60).TakeWhile(e => !e.Locked).Count() >= config.Threshold)
                {
                    // Only the failure just added is marked as the one that locked the address.
                    LoginError locked = new LoginError(no);
                    locked.Locked = true;
                    return model.Update(locked);
                }
                return true;
            }
        }

        /// <summary>
        /// The lock on the address, or null when it is not locked.
        /// </summary>
        public AuthLockItem FindAuthLock(string ip)
        {
            AuthConfig config = this.FindAuthConfig();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (LoginErrorModel model = new LoginErrorModel(connection, null))
            {
                // LockTime is already in seconds, so the address stays locked while its locking
                // failure is within that many seconds.
                LoginError locked = model.Find3Hours(ip, config.LockTime).FirstOrDefault(e => e.Locked);
                if (locked == null)
                {
                    return null;
                }
                AuthLockItem item = new AuthLockItem(config.LockTime);
                item.LockedAt = locked.CreatedAt;
                return item;
            }
        }

        /// <summary>
        /// The failed logins of the last month, newest first; Locked marks those that locked their
        /// address.
        /// </summary>
        public LoginError[] MonthLoginErrors()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (LoginErrorModel model = new LoginErrorModel(connection, null))
            {
                // CreatedAt is stored in UTC, so the month is measured back from UtcNow.
                return model.FindAll(new FieldQuery("CreatedAt", SqlOperator.GreaterThanOrEqual, DateTime.UtcNow.AddMonths(-1), DbType.DateTime)).ToArray();
            }
        }

        #endregion
    }
}
