using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Stripe;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DateTime = System.DateTime;
using AuthConfig = CALVATIA.DSP.AuthConfig;
using PasswordConfig = CALVATIA.DSP.PasswordConfig;
using Product = CALVATIA.DSP.Entities.Product;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Interface members for shares, teleradiology, billing, AI.
    /// </summary>
    public partial class Model
    {
        #region Properties - Shares, teleradiology, billing

        /// <summary>
        /// DICOMApp is the on-premises archive, not the cloud service.
        /// </summary>
        public bool IsCloud => false;

        /// <summary>
        /// The table prefix of this archive: DICOMApp keeps one archive per database, so its
        /// tables have no prefix (every model here is made with a null prefix).
        /// </summary>
        public string PACS => "";

        /// <summary>
        /// Teleradiology mode is a server-wide switch kept with the other server settings in
        /// Configs: on when the config "Teleradiology" is "true".
        /// </summary>
        public bool IsTeleradiology
        {
            get
            {
                Config config = this.FindConfig("Teleradiology");
                // A missing config means off. The value is compared ignoring case, so "True" also
                // turns it on.
                return config != null && string.Equals(config.Value, "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The Tasuky address is a server setting like the others in Configs ("TasukyURL"); null
        /// when it is not set.
        /// </summary>
        public string GetTasukyURL()
        {
            Config config = this.FindConfig("TasukyURL");
            return config?.Value;
        }

        #endregion

        #region Methods - Share

        private static string HashSharePassword(string password)
        {
            using (SHA512 sha = SHA512.Create())
            {
                // There is no salt, so the same password always gives the same string. Any check
                // against a stored SharePassword must hash the same way: UTF-8 bytes, SHA-512,
                // then BitConverter's format. That format is uppercase hex pairs joined by
                // hyphens, so the 64 hash bytes give 128 digits plus 63 hyphens, 191 characters.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
            }
        }

        private static string CreateAccessKey()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        private static QueryBase EnableQuery()
        {
            // ExpiresAt is compared with the time of the call and is inclusive. Under SQL NULL
            // rules, a share with no ExpiresAt never matches.
            return new FieldQuery(nameof(ShareStudy.ExpiresAt), SqlOperator.GreaterThanOrEqual, DateTime.UtcNow, DbType.DateTime);
        }

        /// <summary>
        /// Matches a share made to the account, to the role or to the institution; null when none
        /// of them is given.
        /// </summary>
        private static QueryBase ToQuery(string account, int? role, int? institution)
        {
            List<QueryBase> to = new List<QueryBase>();
            if (!string.IsNullOrEmpty(account))
            {
                to.Add(new FieldQuery(nameof(ShareStudy.Account), SqlOperator.Equal, account, DbType.String));
            }
            // A role or institution of 0 or less counts as not given.
            if (role.HasValue && role.Value > 0)
            {
                to.Add(new FieldQuery(nameof(ShareStudy.Role), SqlOperator.Equal, role.Value, DbType.Int32));
            }
            if (institution.HasValue && institution.Value > 0)
            {
                to.Add(new FieldQuery(nameof(ShareStudy.Institution), SqlOperator.Equal, institution.Value, DbType.Int32));
            }
            if (to.Count == 0)
            {
                return null;
            }
            // The criteria are joined with OR, so a share matches when it was made to any one of
            // them.
            return new OrQuery(to.ToArray());
        }

        private ShareStudy WithStudy(ShareStudy share)
        {
            if (share != null)
            {
                share.Study = this.FindStudy(share.StudyInstanceUID);
            }
            return share;
        }

        private ShareStudy[] WithStudy(IEnumerable<ShareStudy> shares)
        {
            // The rows are read into an array before any study is looked up. Each share costs one
            // FindStudy, and Study stays null when the study is not found.
            return shares.ToArray().Select(s => this.WithStudy(s)).ToArray();
        }

        private SharePatient WithPatient(SharePatient share)
        {
            if (share != null)
            {
                share.Patient = this.FindPatient(share.PatientID);
            }
            return share;
        }

        private SharePatient[] WithPatient(IEnumerable<SharePatient> shares)
        {
            return shares.ToArray().Select(s => this.WithPatient(s)).ToArray();
        }

        /// <summary>
        /// Stores the share's password (hashed like the account passwords) with the command of the
        /// share's transaction; no password leaves the stored one as it is.
        /// </summary>
        private static bool UpsertSharePassword(SharePasswordModel model, IDbCommand command, string accessKey, string password)
        {
            // A null or empty password counts as success, so the share's transaction still goes
            // through. The stored password stays as it is, and a share added without a password
            // gets no SharePassword row.
            if (string.IsNullOrEmpty(password))
            {
                return true;
            }
            // Reusing the share model's command makes the password write part of the same
            // transaction as the share row.
            model.DbCommand = command;
            SharePassword pass = new SharePassword(accessKey);
            pass.Value = HashSharePassword(password);
            return model.Upsert(pass);
        }

        public int AddShareStudy(ShareStudy shareStudy, string password)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel model = new ShareStudyModel(connection, null))
            using (SharePasswordModel passwordModel = new SharePasswordModel(connection, null))
            {
                int no = 0;
                // Every new share gets a new access key. Updates keep the one the caller passes,
                // and that key also finds the password.
                shareStudy.AccessKey = CreateAccessKey();
                shareStudy.CreatedAt = DateTime.UtcNow;
                shareStudy.UpdatedAt = shareStudy.CreatedAt;
                model.DbTransactionExecute(null, () =>
                {
                    no = model.AddAutoKeyEntity(shareStudy);
                    // && stops here when the row was not added, so no password is written without
                    // a share.
                    return no > 0 && UpsertSharePassword(passwordModel, model.DbCommand, shareStudy.AccessKey, password);
                }, memberName: "AddShareStudy");
                return no;
            }
        }

        public bool UpdateShareStudy(ShareStudy shareStudy, string password)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel model = new ShareStudyModel(connection, null))
            using (SharePasswordModel passwordModel = new SharePasswordModel(connection, null))
            {
                shareStudy.UpdatedAt = DateTime.UtcNow;
                return model.DbTransactionExecute(null, () =>
                {
                    // When the update fails, the password is not touched.
                    return model.Update(shareStudy) && UpsertSharePassword(passwordModel, model.DbCommand, shareStudy.AccessKey, password);
                }, memberName: "UpdateShareStudy");
            }
        }

        public bool DeleteShareStudy(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel model = new ShareStudyModel(connection, null))
            using (SharePasswordModel passwordModel = new SharePasswordModel(connection, null))
            {
                ShareStudy share = model.Find(no);
                if (share == null)
                {
                    return false;
                }
                if (!string.IsNullOrEmpty(share.AccessKey))
                {
                    // The password row goes first, keyed by the share's access key. Only the share
                    // row's delete decides the result.
                    passwordModel.Delete(share.AccessKey);
                }
                return model.Delete(no);
            }
        }

        public ShareStudy FindShareStudy(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel model = new ShareStudyModel(connection, null))
            {
                return this.WithStudy(model.Find(no));
            }
        }

        public ShareStudy[] AllShareStudies(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel model = new ShareStudyModel(connection, null))
            {
                return this.WithStudy(model.All(orderBys));
            }
        }

        public ShareStudy[] FindShareStudiesFromStudy(string uid, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel model = new ShareStudyModel(connection, null))
            {
                return this.WithStudy(model.FindAll(nameof(ShareStudy.StudyInstanceUID), uid, orderBys));
            }
        }

        public ShareStudy FindShareStudyFromAccessKey(string accessKey)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel model = new ShareStudyModel(connection, null))
            {
                return this.WithStudy(model.FindAll(nameof(ShareStudy.AccessKey), accessKey).FirstOrDefault());
            }
        }

        public ShareStudy FindEnableShareStudyFromAccessKey(string accessKey, string studyInstanceUID)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel model = new ShareStudyModel(connection, null))
            {
                QueryBase query = new AndQuery(
                    new FieldQuery(nameof(ShareStudy.AccessKey), SqlOperator.Equal, accessKey, DbType.String),
                    new FieldQuery(nameof(ShareStudy.StudyInstanceUID), SqlOperator.Equal, studyInstanceUID, DbType.String),
                    EnableQuery());
                // This returns the share without its Study attached.
                return model.FindAll(query).FirstOrDefault();
            }
        }

        public ShareStudy FindEnableShareStudiesFromTo(string account, int? role, int? institution, string studyInstanceUID)
        {
            QueryBase to = ToQuery(account, role, institution);
            // With no recipient, no query is run; the OR above would otherwise have nothing in it.
            if (to == null)
            {
                return null;
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel model = new ShareStudyModel(connection, null))
            {
                QueryBase query = new AndQuery(
                    new FieldQuery(nameof(ShareStudy.StudyInstanceUID), SqlOperator.Equal, studyInstanceUID, DbType.String),
                    EnableQuery(),
                    to);
                return model.FindAll(query).FirstOrDefault();
            }
        }

        /// <summary>
        /// The unexpired share of the study made to nobody in particular (no account, role or
        /// institution): the one opened with its access key alone.
        /// </summary>
        public ShareStudy FindEnableShareStudiesFromGuest(string studyInstanceUID)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel model = new ShareStudyModel(connection, null))
            {
                QueryBase query = new AndQuery(
                    new FieldQuery(nameof(ShareStudy.StudyInstanceUID), SqlOperator.Equal, studyInstanceUID, DbType.String),
                    EnableQuery(),
                    new IsNullQuery(nameof(ShareStudy.Account)),
                    new IsNullQuery(nameof(ShareStudy.Role)),
                    new IsNullQuery(nameof(ShareStudy.Institution)));
                // When several guest shares match, the one with the highest No, the newest, is
                // returned.
                return model.FindAll(query, new OrderBy(nameof(ShareStudy.No), SortOrder.DESC)).FirstOrDefault();
            }
        }

        public int AddSharePatient(SharePatient sharePatient, string password)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SharePatientModel model = new SharePatientModel(connection, null))
            using (SharePasswordModel passwordModel = new SharePasswordModel(connection, null))
            {
                int no = 0;
                if (sharePatient.Modality != null)
                {
                    // Modality is joined with spaces, so "CT" and "MR" become "CT MR". An empty
                    // array gives null, and a null Modality leaves Modalities as it was.
                    sharePatient.Modalities = sharePatient.Modality.Length > 0 ? string.Join(" ", sharePatient.Modality) : null;
                }
                sharePatient.AccessKey = CreateAccessKey();
                sharePatient.CreatedAt = DateTime.UtcNow;
                sharePatient.UpdatedAt = sharePatient.CreatedAt;
                model.DbTransactionExecute(null, () =>
                {
                    no = model.AddAutoKeyEntity(sharePatient);
                    return no > 0 && UpsertSharePassword(passwordModel, model.DbCommand, sharePatient.AccessKey, password);
                }, memberName: "AddSharePatient");
                return no;
            }
        }

        public bool UpdateSharePatient(SharePatient sharePatient, string password)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SharePatientModel model = new SharePatientModel(connection, null))
            using (SharePasswordModel passwordModel = new SharePasswordModel(connection, null))
            {
                if (sharePatient.Modality != null)
                {
                    sharePatient.Modalities = sharePatient.Modality.Length > 0 ? string.Join(" ", sharePatient.Modality) : null;
                }
                sharePatient.UpdatedAt = DateTime.UtcNow;
                return model.DbTransactionExecute(null, () =>
                {
                    return model.Update(sharePatient) && UpsertSharePassword(passwordModel, model.DbCommand, sharePatient.AccessKey, password);
                }, memberName: "UpdateSharePatient");
            }
        }

        public bool DeleteSharePatient(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SharePatientModel model = new SharePatientModel(connection, null))
            using (SharePasswordModel passwordModel = new SharePasswordModel(connection, null))
            {
                SharePatient share = model.Find(no);
                if (share == null)
                {
                    return false;
                }
                if (!string.IsNullOrEmpty(share.AccessKey))
                {
                    passwordModel.Delete(share.AccessKey);
                }
                return model.Delete(no);
            }
        }

        public SharePatient FindSharePatient(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SharePatientModel model = new SharePatientModel(connection, null))
            {
                return this.WithPatient(model.Find(no));
            }
        }

        public SharePatient[] AllSharePatients(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SharePatientModel model = new SharePatientModel(connection, null))
            {
                return this.WithPatient(model.All(orderBys));
            }
        }

        public SharePatient[] FindSharePatientsFromPatient(string id, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SharePatientModel model = new SharePatientModel(connection, null))
            {
                return this.WithPatient(model.FindAll(nameof(SharePatient.PatientID), id, orderBys));
            }
        }

        public SharePatient FindSharePatientFromAccessKey(string accessKey)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SharePatientModel model = new SharePatientModel(connection, null))
            {
                return this.WithPatient(model.FindAll(nameof(SharePatient.AccessKey), accessKey).FirstOrDefault());
            }
        }

        public SharePatient FindEnableSharePatientsFromAccessKey(string accessKey, string patientID)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SharePatientModel model = new SharePatientModel(connection, null))
            {
                QueryBase query = new AndQuery(
                    new FieldQuery(nameof(SharePatient.AccessKey), SqlOperator.Equal, accessKey, DbType.String),
                    new FieldQuery(nameof(SharePatient.PatientID), SqlOperator.Equal, patientID, DbType.String),
                    EnableQuery());
                return model.FindAll(query).FirstOrDefault();
            }
        }

        public SharePatient FindEnableSharePatientsFromTo(string account, int? role, int? institution, string patientID)
        {
            QueryBase to = ToQuery(account, role, institution);
            if (to == null)
            {
                return null;
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SharePatientModel model = new SharePatientModel(connection, null))
            {
                QueryBase query = new AndQuery(
                    new FieldQuery(nameof(SharePatient.PatientID), SqlOperator.Equal, patientID, DbType.String),
                    EnableQuery(),
                    to);
                return model.FindAll(query).FirstOrDefault();
            }
        }

        public SharePassword FindSharePassword(string accessKey)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SharePasswordModel model = new SharePasswordModel(connection, null))
            {
                return model.Find(accessKey);
            }
        }

        /// <summary>
        /// The study and patient shares made since the first day of this month (UTC).
        /// </summary>
        public ShareCount GetShareCount()
        {
            DateTime now = DateTime.UtcNow;
            // Any moment in a month gives the 1st of that month at 00:00 UTC. The Utc kind matches
            // the UTC CreatedAt values being compared.
            DateTime start = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel studyModel = new ShareStudyModel(connection, null))
            using (SharePatientModel patientModel = new SharePatientModel(connection, null))
            {
                return new ShareCount()
                {
                    Date = start,
                    ShareStudies = studyModel.Count(start),
                    SharePatients = patientModel.Count(start)
                };
            }
        }

        /// <summary>
        /// Shares (study and patient) made per period between the two dates, the way the other
        /// statistics are counted.
        /// </summary>
        public StatisticalData[] GetStatisticalAddedShare(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ShareStudyModel studyModel = new ShareStudyModel(connection, null))
            using (SharePatientModel patientModel = new SharePatientModel(connection, null))
            {
                // UNION ALL keeps every row, so each study share and each patient share counts
                // once in its period.
                string shares = "(SELECT CreatedAt FROM " + studyModel.GetPluralizedName() + " UNION ALL SELECT CreatedAt FROM " + patientModel.GetPluralizedName() + ") s";
                return Statistical(studyModel, shares, "CreatedAt", null, null, null, startDate, endDate, unit, sum, DateTime.UtcNow);
            }
        }

        #endregion

        #region Methods - Teleradiology

        public Order FindOrder(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (OrderModel model = new OrderModel(connection, null))
            {
                return model.Find(no);
            }
        }

        /// <summary>
        /// The order of the study that is assigned to the account (an active assignment).
        /// </summary>
        public Order FindOrder(string study, string assigned)
        {
            Assignment assignment = this.FindAssignment(study, assigned);
            // An assignment's Order holds the order's No.
            return assignment == null ? null : this.FindOrder(assignment.Order);
        }

        public Order[] FindOrdersFromStudy(string uid, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (OrderModel model = new OrderModel(connection, null))
            {
                return model.FindAll(nameof(Order.Study), uid, orderBys).ToArray();
            }
        }

        /// <summary>
        /// Adds an order; -1 when the study already has an order that is not deleted (the study
        /// lists join one live order per study).
        /// </summary>
        public int AddOrder(Order order)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (OrderModel model = new OrderModel(connection, null))
            {
                // Only orders with no DeletedAt count, so a cancelled order does not block a new
                // one.
                QueryBase live = new AndQuery(new FieldQuery(nameof(Order.Study), SqlOperator.Equal, order.Study, DbType.String), new IsNullQuery(nameof(Order.DeletedAt)));
                if (model.Count(live) > 0)
                {
                    return -1;
                }
                // CreatedAt is set only after the check, so a refused order is left unchanged.
                order.CreatedAt = DateTime.UtcNow;
                return model.AddAutoKeyEntity(order);
            }
        }

        public bool UpdateOrder(Order order)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (OrderModel model = new OrderModel(connection, null))
            {
                return model.Update(order);
            }
        }

        /// <summary>
        /// Cancels an order: it stays in the table as Deleted.
        /// </summary>
        public bool DeleteOrder(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (OrderModel model = new OrderModel(connection, null))
            {
                Order order = model.Find(no);
                if (order == null)
                {
                    return false;
                }
                // DeletedAt is what the live-order queries test, so once it is set the study can
                // take a new order.
                order.Status = TeleradiologyStatus.Deleted;
                order.DeletedAt = DateTime.UtcNow;
                return model.Update(order);
            }
        }

        public Assignment FindAssignment(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AssignmentModel model = new AssignmentModel(connection, null))
            {
                return model.Find(no);
            }
        }

        /// <summary>
        /// The active assignment to the account of a live order of the study.
        /// </summary>
        public Assignment FindAssignment(string study, string assigned)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (OrderModel orderModel = new OrderModel(connection, null))
            using (AssignmentModel model = new AssignmentModel(connection, null))
            {
                QueryBase live = new AndQuery(new FieldQuery(nameof(Order.Study), SqlOperator.Equal, study, DbType.String), new IsNullQuery(nameof(Order.DeletedAt)));
                // The orders are read into an array before the per-order queries run. The first
                // live order with an active assignment to the account wins.
                foreach (Order order in orderModel.FindAll(live).ToArray())
                {
                    QueryBase active = new AndQuery(
                        new FieldQuery(nameof(Assignment.Order), SqlOperator.Equal, order.No, DbType.Int32),
                        new FieldQuery(nameof(Assignment.AssignedTo), SqlOperator.Equal, assigned, DbType.String),
                        new IsNullQuery(nameof(Assignment.UnassignedAt)));
                    Assignment assignment = model.FindAll(active).FirstOrDefault();
                    if (assignment != null)
                    {
                        return assignment;
                    }
                }
                return null;
            }
        }

        public Assignment[] FindAssignmentsFromOrder(int no, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AssignmentModel model = new AssignmentModel(connection, null))
            {
                return model.FindAll(nameof(Assignment.Order), no, orderBys).ToArray();
            }
        }

        /// <summary>
        /// Assigns the order to a radiologist: the order is then being read (Reading), which puts
        /// it in the radiologist's job list.
        /// </summary>
        public int AddAssignment(Assignment assignment)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AssignmentModel model = new AssignmentModel(connection, null))
            using (OrderModel orderModel = new OrderModel(connection, null))
            {
                // When the order is missing, this returns 0 and nothing is written.
                Order order = orderModel.Find(assignment.Order);
                if (order == null)
                {
                    return 0;
                }
                int no = 0;
                assignment.CreatedAt = DateTime.UtcNow;
                model.DbTransactionExecute(null, () =>
                {
                    no = model.AddAutoKeyEntity(assignment);
                    if (no < 1)
                    {
                        return false;
                    }
                    // Sharing the assignment model's command puts the order's status change in the
                    // same transaction as the new assignment.
                    orderModel.DbCommand = model.DbCommand;
                    // Whatever status the order had, it becomes Reading, and it is changed on the
                    // caller's own object before the update.
                    order.Status = TeleradiologyStatus.Reading;
                    return orderModel.Update(order);
                }, memberName: "AddAssignment");
                return no;
            }
        }

        public bool UpdateAssignment(Assignment assignment)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AssignmentModel model = new AssignmentModel(connection, null))
            {
                return model.Update(assignment);
            }
        }

        /// <summary>
        /// Withdraws an assignment; an order still being read goes back to Ordered.
        /// </summary>
        public bool DeleteAssignment(Assignment assignment)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AssignmentModel model = new AssignmentModel(connection, null))
            using (OrderModel orderModel = new OrderModel(connection, null))
            {
                // The order is read before the transaction. If it no longer exists, only the
                // assignment is updated.
                Order order = orderModel.Find(assignment.Order);
                // Setting UnassignedAt is what makes the assignment inactive; the row itself is
                // kept.
                assignment.UnassignedAt = DateTime.UtcNow;
                return model.DbTransactionExecute(null, () =>
                {
                    if (!model.Update(assignment))
                    {
                        return false;
                    }
                    // Only a Reading order goes back to Ordered. Final and Deleted orders keep
                    // their status.
                    if (order == null || order.Status != TeleradiologyStatus.Reading)
                    {
                        return true;
                    }
                    orderModel.DbCommand = model.DbCommand;
                    order.Status = TeleradiologyStatus.Ordered;
                    return orderModel.Update(order);
                }, memberName: "DeleteAssignment");
            }
        }

        /// <summary>
        /// The radiologist's final report: the order is Final and the assignment read.
        /// </summary>
        public bool UpdateFinalTeleradiology(Order order, Assignment assignment)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (OrderModel model = new OrderModel(connection, null))
            using (AssignmentModel assignmentModel = new AssignmentModel(connection, null))
            {
                // Both values are set on the caller's objects before the transaction, and they
                // stay set even if it fails.
                order.Status = TeleradiologyStatus.Final;
                assignment.ReadAt = DateTime.UtcNow;
                return model.DbTransactionExecute(null, () =>
                {
                    if (!model.Update(order))
                    {
                        return false;
                    }
                    assignmentModel.DbCommand = model.DbCommand;
                    return assignmentModel.Update(assignment);
                }, memberName: "UpdateFinalTeleradiology");
            }
        }

        /// <summary>
        /// The study model of the teleradiology lists, bound to the signed account (its favourites
        /// and, for radiologists, its assigned jobs).
        /// </summary>
        private StudyModel TeleradiologyStudyModel(IDbConnection connection)
        {
            // The signed account's id is what ties the favourites and assigned jobs to this user.
            return new StudyModel(connection, null, this.SignedAccountId);
        }

        public TeleradiologyStudy[] AllTeleradiologyStudies(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.AllTeleradiologyStudies(orderBys).ToArray();
            }
        }

        public SearchedItems<TeleradiologyStudy> AllTeleradiologyStudies(int offset, int limit, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.AllTeleradiologyStudies(offset, limit, orderBys);
            }
        }

        public SearchedItems<TeleradiologyStudy> SearchTeleradiologyStudiesFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.SearchTeleradiologyFromStudies(offset, limit, query, orderBys, isShared, favorite);
            }
        }

        public SearchedItems<TeleradiologyStudy> SearchTeleradiologyStudiesFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.SearchTeleradiologyFromInstances(offset, limit, query, orderBys, isShared, favorite);
            }
        }

        public TeleradiologyOrder[] AllTeleradiologyOrders(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.AllTeleradiologyOrders(orderBys).ToArray();
            }
        }

        public SearchedItems<TeleradiologyOrder> AllTeleradiologyOrders(int offset, int limit, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.AllTeleradiologyOrders(offset, limit, orderBys);
            }
        }

        public SearchedItems<TeleradiologyOrder> SearchTeleradiologyOrdersFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.SearchTeleradiologyOrdersFromStudies(offset, limit, query, orderBys, isShared, favorite);
            }
        }

        public SearchedItems<TeleradiologyOrder> SearchTeleradiologyOrdersFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.SearchTeleradiologyOrdersFromInstances(offset, limit, query, orderBys, isShared, favorite);
            }
        }

        public TeleradiologyJob[] AllTeleradiologyJobs(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.AllTeleradiologyJobs(orderBys).ToArray();
            }
        }

        public SearchedItems<TeleradiologyJob> AllTeleradiologyJobs(int offset, int limit, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.AllTeleradiologyJobs(offset, limit, orderBys);
            }
        }

        public SearchedItems<TeleradiologyJob> SearchTeleradiologyJobsFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.SearchTeleradiologyJobsFromStudies(offset, limit, query, orderBys, isShared, favorite);
            }
        }

        public SearchedItems<TeleradiologyJob> SearchTeleradiologyJobsFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = this.TeleradiologyStudyModel(connection))
            {
                return model.SearchTeleradiologyJobsFromInstances(offset, limit, query, orderBys, isShared, favorite);
            }
        }

        #endregion

        #region Methods - Billing

        private static readonly object StripeLock = new object();
        private static bool _stripeReady;

        /// <summary>
        /// The billing service. DICOMApp holds no Stripe key and the Stripe API cannot be reached
        /// from here, so Stripe.net is wired to the billing stand-in, which answers as an account
        /// where nothing is paid. A client a test set up itself beforehand is kept.
        /// </summary>
        private static StripeService Billing()
        {
            lock (StripeLock)
            {
                if (!_stripeReady)
                {
                    // This setup runs once per process under the lock, and the flag is static, so
                    // every Model shares it. When a Stripe key is already set, the client
                    // configuration is left exactly as it was found.
                    if (global::Stripe.StripeConfiguration.ApiKey == null)
                    {
                        StripeService.SetApiKey(null);
                        global::Stripe.StripeConfiguration.StripeClient = new global::Stripe.StripeClient("sk_test_standin", httpClient: new StripeBilling.UnpaidStripeHttpClient());
                    }
                    _stripeReady = true;
                }
            }
            // A new StripeService per call is enough because the Stripe key and client live in
            // Stripe.net's static configuration, set up just above.
            return new StripeService();
        }

        /// <summary>
        /// Runs a billing call; a refusal from Stripe reaches the contracts as the
        /// CALVATIA.DSP.StripeException they answer 402 for.
        /// </summary>
        private static T Billing<T>(Func<StripeService, T> call)
        {
            try
            {
                return call(Billing());
            }
            catch (global::Stripe.StripeException ex)
            {
                // Only Stripe.net's exception is translated, and only its message is carried over.
                // Any other exception reaches the caller unchanged.
                throw new StripeException(ex.Message);
            }
        }

        public Customer GetCustomer()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (CustomerModel model = new CustomerModel(connection))
            {
                // PACS is the key, and with no prefix there is one billing customer per database.
                return model.Find(this.PACS);
            }
        }

        /// <summary>
        /// Stores the archive's billing customer: the first time it is created at Stripe too, later
        /// its name is brought up to date there.
        /// </summary>
        public bool UpdateCustomer(Customer customer)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (CustomerModel model = new CustomerModel(connection))
            {
                Customer existing = model.Find(this.PACS);
                customer.PACS = this.PACS;
                customer.UpdatedAt = DateTime.UtcNow;
                if (existing == null)
                {
                    // A customer is created at Stripe only when the archive has no stored
                    // customer, and Stripe's id is the one stored.
                    customer.Id = Billing(s => s.CreateCustomer(customer.Email, customer.Name)).Id;
                    customer.CreatedAt = customer.UpdatedAt;
                    return model.Add(customer);
                }
                // A caller that leaves Id empty gets the stored id, so the Stripe update reaches
                // the customer that already exists.
                if (string.IsNullOrEmpty(customer.Id))
                {
                    customer.Id = existing.Id;
                }
                // Stripe is updated first. If it refuses, the exception is thrown before the
                // stored row changes.
                Billing(s => s.UpdateCustomer(customer));
                return model.Update(customer);
            }
        }

        public bool AddSurveyResponses(string name, string response)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SurveyResponseModel model = new SurveyResponseModel(connection))
            {
                // Each response is stamped with this archive's PACS and the UTC time.
                return model.Add(new SurveyResponse() { Name = name, Response = response, PACS = this.PACS, CreatedAt = DateTime.UtcNow });
            }
        }

        public CreditCard[] GetCreditCards()
        {
            Customer customer = this.GetCustomer();
            if (customer == null)
            {
                // With no customer this returns an empty array, not null; the other card calls
                // return null or false instead.
                return new CreditCard[0];
            }
            return Billing(s => s.GetCards(customer.Id));
        }

        public CreditCard AddCreditCard(string subject, string name, string number, uint year, uint month, string cvc)
        {
            Customer customer = this.GetCustomer();
            if (customer == null)
            {
                return null;
            }
            return Billing(s => s.CreateCard(customer.Id, subject, name, number, year, month, cvc));
        }

        public bool SetDefaultCreditCard(string cardId)
        {
            Customer customer = this.GetCustomer();
            if (customer == null)
            {
                return false;
            }
            Subscription subscription = this.FindStoredSubscription();
            // When no subscription is stored, the subscription id passed on is null.
            return Billing(s => s.SetDefault(customer.Id, cardId, subscription?.Id));
        }

        public bool SetSubjectCreditCard(string cardId, string subject)
        {
            Customer customer = this.GetCustomer();
            if (customer == null)
            {
                return false;
            }
            return Billing(s => s.SetSubject(customer.Id, cardId, subject));
        }

        public bool DeleteCreditCard(string cardId)
        {
            Customer customer = this.GetCustomer();
            if (customer == null)
            {
                return false;
            }
            return Billing(s => s.DeleteCard(customer.Id, cardId));
        }

        private Subscription FindStoredSubscription()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SubscriptionModel model = new SubscriptionModel(connection))
            {
                return model.Find(this.PACS);
            }
        }

        /// <summary>
        /// The archive's active subscription, with the end of its current billing period as the
        /// next billing date.
        /// </summary>
        public Subscription FindSubscription()
        {
            Subscription subscription = this.FindStoredSubscription();
            // Without a Stripe id no Stripe call is made, and NextBillingDate stays as stored.
            if (subscription != null && !string.IsNullOrEmpty(subscription.Id))
            {
                StripeSubscription period = Billing(s => s.GetSubscription(subscription.Id));
                if (period != null)
                {
                    subscription.NextBillingDate = period.CurrentPeriodEnd;
                }
            }
            return subscription;
        }

        public Subscription[] AllSubscriptions()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SubscriptionModel model = new SubscriptionModel(connection))
            {
                return model.All(this.PACS);
            }
        }

        /// <summary>
        /// The subscription items StripeService takes: the plan (its sale price when asked), then
        /// one item per web, storage and share option.
        /// </summary>
        private static string[] SubscriptionItems(string plan, int web, int storage, int share, bool sale)
        {
            List<string> items = new List<string>();
            // For example, plan "Pro" with web 2, storage 1, share 0 and sale true gives
            // "ProSale", "WebOption", "WebOption", "StorageOption". A negative count makes
            // Enumerable.Repeat throw ArgumentOutOfRangeException.
            items.Add(sale ? plan + "Sale" : plan);
            items.AddRange(Enumerable.Repeat("WebOption", web));
            items.AddRange(Enumerable.Repeat("StorageOption", storage));
            items.AddRange(Enumerable.Repeat("ShareOption", share));
            return items.ToArray();
        }

        private Subscription NewSubscription(Customer customer, string id, string plan, int web, int storage, int share, string currency, string interval)
        {
            DateTime now = DateTime.UtcNow;
            return new Subscription()
            {
                Id = id,
                Email = customer.Email,
                PACS = this.PACS,
                PlanName = plan,
                WebOption = web,
                StorageOption = storage,
                ShareOption = share,
                Currency = currency,
                Interval = interval,
                CreatedAt = now,
                UpdatedAt = now
            };
        }

        public Subscription CreateSubscription(string cardId, string plan, int web, int storage, int share, string currency, string interval, bool sale)
        {
            Customer customer = this.GetCustomer();
            if (customer == null)
            {
                return null;
            }
            // The subscription is made at Stripe before anything is stored. If the row cannot be
            // added afterwards, null is returned.
            Subscription created = Billing(s => s.Subscribe(customer.Id, cardId, SubscriptionItems(plan, web, storage, share, sale), currency, interval));
            if (created == null)
            {
                return null;
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SubscriptionModel model = new SubscriptionModel(connection))
            {
                if (!model.Add(this.NewSubscription(customer, created.Id, plan, web, storage, share, currency, interval)))
                {
                    return null;
                }
                // The row is read back by PACS, so the caller gets it as stored rather than the
                // object that was built.
                return model.Find(this.PACS);
            }
        }

        /// <summary>
        /// Changes the plan at Stripe; the stored plan is fixed once written, so the old row is
        /// cancelled and the new plan stored as a new row.
        /// </summary>
        public Subscription UpdateSubscription(string cardId, string plan, int web, int storage, int share, string currency, string interval)
        {
            Customer customer = this.GetCustomer();
            Subscription existing = this.FindStoredSubscription();
            if (customer == null || existing == null)
            {
                return null;
            }
            // A plan change never uses the sale price.
            Subscription updated = Billing(s => s.UpdateSubscribe(customer.Id, cardId, existing.Id, SubscriptionItems(plan, web, storage, share, false), currency, interval));
            if (updated == null)
            {
                return null;
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SubscriptionModel model = new SubscriptionModel(connection))
            {
                Subscription next = this.NewSubscription(customer, updated.Id, plan, web, storage, share, currency, interval);
                // Cancel and Add run in one transaction, so the archive never keeps both rows or
                // neither. The Stripe change above has already been made by the time this runs.
                bool result = model.DbTransactionExecute(null, () => model.Cancel(existing.No) && model.Add(next), memberName: "UpdateSubscription");
                return result ? model.Find(this.PACS) : null;
            }
        }

        public bool CancelSubscription()
        {
            Subscription existing = this.FindStoredSubscription();
            if (existing == null)
            {
                return false;
            }
            // With no Stripe id, only the stored row is cancelled. When Stripe refuses, the stored
            // row is left untouched.
            if (!string.IsNullOrEmpty(existing.Id) && !Billing(s => s.Cancel(existing.Id)))
            {
                return false;
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SubscriptionModel model = new SubscriptionModel(connection))
            {
                return model.Cancel(existing.No);
            }
        }

        #endregion

        #region Methods - Anonymized, samples, CXRAI

        public AnonymizedStudy[] FindAnonymizedStudies(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AnonymizedStudyModel model = new AnonymizedStudyModel(connection, null))
            {
                return model.All(orderBys).ToArray();
            }
        }

        /// <summary>
        /// Sample studies are what the cloud service gives a new account; DICOMApp is not the
        /// cloud service (IsCloud is false), so it adds none.
        /// </summary>
        public ImportResult[] AddCloudSamples(string account)
        {
            return new ImportResult[0];
        }

        /// <summary>
        /// The outside chest X-ray analysis program, where CALVATIA.DSP.Web Instances.CXRAI looks for it.
        /// </summary>
        private const string CXRAIProgram = @"C:\konicaminolta\CXRAI\bin\CXRAI64.exe";

        /// <summary>
        /// The name under which each analysis run is recorded in Events (GetCXRAICount counts
        /// today's runs).
        /// </summary>
        private const string CXRAIEventName = "CXRAI";

        /// <summary>
        /// True when today's analyses (GetCXRAICount) have reached the licensed number (the
        /// licence's MaxNumberOfCXR; a negative number sets no limit).
        /// </summary>
        public bool LimitOverCXRAI()
        {
            int limit;
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (LicenseModel model = new LicenseModel(connection, null))
            {
                CALVATIA.DSP.Entities.License license = model.Find(this.PACS);
                // A missing licence falls back to the MaxNumberOfCXR of a newly made License.
                limit = (license ?? new CALVATIA.DSP.Entities.License()).MaxNumberOfCXR;
            }
            // A negative limit never stops analyses. With a limit of 10, the tenth run of the day
            // makes this true. A limit of 0 is always reached, since 0 >= 0.
            return limit >= 0 && this.GetCXRAICount().Count >= limit;
        }

        /// <summary>
        /// Runs the analysis program on the instance's file (arguments: the file and a folder for
        /// its results), records the run, and imports the result file it writes into the archive
        /// for the signed account and institution.
        /// </summary>
        public async Task<ImportResult> CXRAI(string file, int? signed, Instance instance, string id)
        {
            // A fresh folder per run keeps concurrent analyses from picking up each other's result
            // files.
            string output = Path.Combine(this.GetTempFolder(), "CXRAI", this.GetTempId());
            // The folder is created before the try, so a failure here leaves nothing behind for
            // the finally to delete.
            Directory.CreateDirectory(output);
            try
            {
                // Both paths are quoted so that a path containing spaces stays one argument.
                ProcessStartInfo info = new ProcessStartInfo(CXRAIProgram, "\"" + file + "\" \"" + output + "\"") { UseShellExecute = false, CreateNoWindow = true };
                // WaitForExit blocks, so the wait runs on a pool thread. ConfigureAwait(false)
                // lets the rest of this method go on without returning to the caller's context, so
                // everything below may run on a pool thread.
                int exitCode = await Task.Run(() =>
                {
                    using (Process process = Process.Start(info))
                    {
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                }).ConfigureAwait(false);

                using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
                using (EventModel model = new EventModel(connection, null))
                {
                    // The run is recorded whatever its exit code, so failed runs also count
                    // towards LimitOverCXRAI's daily limit. Content holds the instance's
                    // SOPInstanceUID.
                    model.AddAutoKeyEntity(new Event() { Name = CXRAIEventName, Account = id, Content = instance.SOPInstanceUID, IPAddress = "", CreatedAt = DateTime.UtcNow });
                }

                // Only one result file is taken. If the program writes several, GetFiles gives no
                // promised order, so which one is imported is not fixed.
                string result = Directory.GetFiles(output).FirstOrDefault();
                if (exitCode != 0 || result == null)
                {
                    return new ImportResult(ImportStatus.CouldNotRead, Path.GetFileName(file));
                }
                // The import runs before the finally block deletes the folder, so the result file
                // still exists while it is read.
                return this.Import(result, DBMethod.Create, id, signed);
            }
            finally
            {
                // This runs on every way out of the try, exceptions included, and removes the
                // results with the folder.
                Directory.Delete(output, true);
            }
        }

        #endregion
    }
}
