/*
 * Maps rows from the studies table, optionally joined with their live orders and current
 * assignments, to Study, TeleradiologyStudy, TeleradiologyOrder and TeleradiologyJob objects, and
 * runs filtered, sorted and paged searches over them. A search first stores its share and
 * favourite choices and a teleradiology mode in instance properties. GetSelectSQLColumns then
 * builds the column list and joins from those properties, GetOrderBySQL adds the sort, and
 * OFFSET/FETCH adds paging. Every query built on those columns must bind @Account9999 and
 * @ExpiresAt9999, either inline or through GetSelectColumnsParameter. Most paged methods run the
 * page query and then reuse the same command for a COUNT with the same filter, with GetFromSQL
 * supplying matching joins. The mappers cache column ordinals per result shape, so state set by
 * one call carries over to later calls on the same instance.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Reflection;
using System.ComponentModel.DataAnnotations.Schema;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP
{
    /// <summary>
    /// Data model for Study entities with a string key, which ToEntity reads from StudyInstanceUID.
    /// Besides the base model's behaviour, it adds search methods that choose between filtering the
    /// instances table and filtering studies directly, plus three teleradiology views: studies with
    /// their orders, orders with their current assignments, and one account's assigned jobs. Its
    /// fields carry state from one call to the next: the mode flags, the share and favourite
    /// choices, the ordinal caches and LastQuery.
    /// </summary>
    public class StudyModel : EntityDbModel<Study, string>
    {
        #region Fields 

        /// <summary>
        /// The default order puts the newest studies first.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[2]
        {
            new OrderBy("StudyDate", SortOrder.DESC),
            new OrderBy("StudyTime", SortOrder.DESC)
        };

        /// <summary>
        /// Column ordinals are cached by name on the first record this mapper reads. Every query it
        /// maps must return these columns at the same positions.
        /// </summary>
        Dictionary<string, int> _indexies = new Dictionary<string, int>(40);

        /// <summary>
        /// An empty account matches no favourites.
        /// </summary>
        private string FavoriteAccount { get; set; } = "";

        #endregion

        #region Constructors


        /// <summary>
        /// This holds the SQL text of the most recent search.
        /// </summary>
        public string LastQuery = "";

        /// <summary>
        /// Each result shape has its own ordinal cache because the joined column lists differ.
        /// </summary>
        private Dictionary<string, int> _teleradiologyStudyIndexies = new Dictionary<string, int>(64);
        /// <summary>
        /// Ordinal cache used only by ToTeleradiologyOrder. It is filled from the first order row
        /// this instance maps and reused for every later order query on the same instance, so every
        /// company-mode query must keep returning the same column layout.
        /// </summary>
        private Dictionary<string, int> _teleradiologyOrderIndexies = new Dictionary<string, int>(64);
        /// <summary>
        /// Ordinal cache used only by ToTeleradiologyJob, filled and reused in the same way. It
        /// relies on the radiologist-mode column layout staying the same across all job queries on
        /// this instance.
        /// </summary>
        private Dictionary<string, int> _teleradiologyJobIndexies = new Dictionary<string, int>(64);

        /// <summary>
        /// Create new instance
        /// </summary>
        protected StudyModel()
            : base()
        { }

        /// <summary>
        /// Create new instance
        /// </summary>
        public StudyModel(IDbConnection dbConnection, string prefix)
            : base(dbConnection, prefix)
        {
        }

        /// <summary>
        /// Create new instance
        /// </summary>
        public StudyModel(IDbConnection dbConnection, string prefix, string account)
            : base(dbConnection, prefix)
        {
            // This account drives the favourite lookup and, for radiologist jobs, the AssignedTo
            // filter. With the two-argument constructor it stays empty.
            FavoriteAccount = account;
        }

        #endregion

        /// <summary>
        /// Used when a caller passes no order.
        /// </summary>
        protected override OrderBy[] DefaultOrderBys { get { return _defaultOrderBys; } }

        /// <summary>
        /// Builds one Study from a row whose columns come from GetSelectSQLColumns. Columns read
        /// with GetString, GetDateTime, GetInt32 or GetInt64 must be non-NULL in every row, because
        /// those IDataRecord getters fail on DBNull. Columns read through GetValueOrDefault may be
        /// NULL. The IsShared and IsFavorite values are not table columns: they are the computed or
        /// constant expressions that GetSelectSQLColumns appends, so a query that omits them cannot
        /// be mapped here.
        /// </summary>
        protected override Study ToEntity(IDataRecord record)
        {
            // A null record yields a null Study instead of an exception, so a caller that passes
            // records directly has to be ready for null entries.
            if (record == null) return null;

            // Each row gets a new Study. Only the ordinal dictionary is shared between rows and
            // between queries.
            var entity = new Study();

            // The ContainsKey check runs GetOrdinal only once per column name for the life of the
            // instance. If the result set has no column with that name, GetOrdinal fails on the
            // first row and the whole search fails with it.
            if (!_indexies.ContainsKey("StudyInstanceUID")) { _indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID")); }
            // StudyInstanceUID is read as non-null. It is the key of the study.
            entity.StudyInstanceUID = record.GetString(_indexies["StudyInstanceUID"]);

            if (!_indexies.ContainsKey("SpecificCharacterSet")) { _indexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet")); }
            entity.SpecificCharacterSet = record.GetValueOrDefault<string>(_indexies["SpecificCharacterSet"]);

            if (!_indexies.ContainsKey("PatientID")) { _indexies.Add("PatientID", record.GetOrdinal("PatientID")); }
            entity.PatientID = record.GetValueOrDefault<string>(_indexies["PatientID"]);

            if (!_indexies.ContainsKey("PatientName")) { _indexies.Add("PatientName", record.GetOrdinal("PatientName")); }
            entity.PatientName = record.GetValueOrDefault<string>(_indexies["PatientName"]);

            if (!_indexies.ContainsKey("ReferringPhysicianName")) { _indexies.Add("ReferringPhysicianName", record.GetOrdinal("ReferringPhysicianName")); }
            entity.ReferringPhysicianName = record.GetValueOrDefault<string>(_indexies["ReferringPhysicianName"]);

            if (!_indexies.ContainsKey("PerformingPhysicianName")) { _indexies.Add("PerformingPhysicianName", record.GetOrdinal("PerformingPhysicianName")); }
            entity.PerformingPhysicianName = record.GetValueOrDefault<string>(_indexies["PerformingPhysicianName"]);

            if (!_indexies.ContainsKey("PatientComments")) { _indexies.Add("PatientComments", record.GetOrdinal("PatientComments")); }
            entity.PatientComments = record.GetValueOrDefault<string>(_indexies["PatientComments"]);

            if (!_indexies.ContainsKey("PatientBirthDate")) { _indexies.Add("PatientBirthDate", record.GetOrdinal("PatientBirthDate")); }
            // Birth date, sex and age are kept as the stored strings. No parsing or date
            // conversion happens here, so any format checks belong to callers.
            entity.PatientBirthDate = record.GetValueOrDefault<string>(_indexies["PatientBirthDate"]);

            if (!_indexies.ContainsKey("PatientSex")) { _indexies.Add("PatientSex", record.GetOrdinal("PatientSex")); }
            entity.PatientSex = record.GetValueOrDefault<string>(_indexies["PatientSex"]);

            if (!_indexies.ContainsKey("PatientAge")) { _indexies.Add("PatientAge", record.GetOrdinal("PatientAge")); }
            entity.PatientAge = record.GetValueOrDefault<string>(_indexies["PatientAge"]);

            if (!_indexies.ContainsKey("StudyDescription")) { _indexies.Add("StudyDescription", record.GetOrdinal("StudyDescription")); }
            entity.StudyDescription = record.GetValueOrDefault<string>(_indexies["StudyDescription"]);

            if (!_indexies.ContainsKey("StudyID")) { _indexies.Add("StudyID", record.GetOrdinal("StudyID")); }
            entity.StudyID = record.GetValueOrDefault<string>(_indexies["StudyID"]);

            if (!_indexies.ContainsKey("StudyDate")) { _indexies.Add("StudyDate", record.GetOrdinal("StudyDate")); }
            // StudyDate is also kept as text. The sort keys added by GetOrderBySQL name this
            // column and StudyTime, so both must exist in the studies table.
            entity.StudyDate = record.GetValueOrDefault<string>(_indexies["StudyDate"]);

            if (!_indexies.ContainsKey("StudyTime")) { _indexies.Add("StudyTime", record.GetOrdinal("StudyTime")); }
            entity.StudyTime = record.GetValueOrDefault<string>(_indexies["StudyTime"]).TrimMillisec();

            if (!_indexies.ContainsKey("AccessionNumber")) { _indexies.Add("AccessionNumber", record.GetOrdinal("AccessionNumber")); }
            entity.AccessionNumber = record.GetValueOrDefault<string>(_indexies["AccessionNumber"]);

            if (!_indexies.ContainsKey("InstitutionName")) { _indexies.Add("InstitutionName", record.GetOrdinal("InstitutionName")); }
            entity.InstitutionName = record.GetValueOrDefault<string>(_indexies["InstitutionName"]);

            if (!_indexies.ContainsKey("ModalitiesInStudy")) { _indexies.Add("ModalitiesInStudy", record.GetOrdinal("ModalitiesInStudy")); }
            entity.ModalitiesInStudy = record.GetValueOrDefault<string>(_indexies["ModalitiesInStudy"]);

            if (!_indexies.ContainsKey("BodyPartsInStudy")) { _indexies.Add("BodyPartsInStudy", record.GetOrdinal("BodyPartsInStudy")); }
            entity.BodyPartsInStudy = record.GetValueOrDefault<string>(_indexies["BodyPartsInStudy"]);

            if (!_indexies.ContainsKey("NumberOfStudyRelatedSeries")) { _indexies.Add("NumberOfStudyRelatedSeries", record.GetOrdinal("NumberOfStudyRelatedSeries")); }
            // The series and instance counts go through GetValueOrDefault<int>, so a NULL count
            // becomes 0 instead of failing the row.
            entity.NumberOfStudyRelatedSeries = record.GetValueOrDefault<int>(_indexies["NumberOfStudyRelatedSeries"]);

            if (!_indexies.ContainsKey("NumberOfStudyRelatedInstances")) { _indexies.Add("NumberOfStudyRelatedInstances", record.GetOrdinal("NumberOfStudyRelatedInstances")); }
            entity.NumberOfStudyRelatedInstances = record.GetValueOrDefault<int>(_indexies["NumberOfStudyRelatedInstances"]);

            if (!_indexies.ContainsKey("UpdatedAt")) { _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt")); }
            // UpdatedAt is read as non-null and marked UTC.
            entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();

            if (!_indexies.ContainsKey("AETitle")) { _indexies.Add("AETitle", record.GetOrdinal("AETitle")); }
            entity.AETitle = record.GetValueOrDefault<string>(_indexies["AETitle"]);

            if (!_indexies.ContainsKey("ReportStatus")) { _indexies.Add("ReportStatus", record.GetOrdinal("ReportStatus")); }
            // ReportStatus is read as a non-null integer and cast to the enum.
            entity.ReportStatus = (ReportStatus)(record.GetInt32(_indexies["ReportStatus"]));

            if (!_indexies.ContainsKey("FileSize")) { _indexies.Add("FileSize", record.GetOrdinal("FileSize")); }
            // FileSize is read as a non-null 64-bit value.
            entity.FileSize = record.GetInt64(_indexies["FileSize"]);

            if (!_indexies.ContainsKey("Uploader")) { _indexies.Add("Uploader", record.GetOrdinal("Uploader")); }
            // Uploader is the account column that UpdateInstitution matches when it reassigns a
            // user's studies to an institution.
            entity.Uploader = record.GetValueOrDefault<string>(_indexies["Uploader"]);

            if (!_indexies.ContainsKey("IsShared")) { _indexies.Add("IsShared", record.GetOrdinal("IsShared")); }
            // IsShared and IsFavorite arrive as computed 0 or 1 integers, never NULL.
            entity.IsShared = record.GetInt32(_indexies["IsShared"]) > 0;

            if (!_indexies.ContainsKey("CTDIvols")) { _indexies.Add("CTDIvols", record.GetOrdinal("CTDIvols")); }
            // CTDIvols is carried as a single string, while TotalDLP below is numeric and
            // nullable.
            entity.CTDIvols = record.GetValueOrDefault<string>(_indexies["CTDIvols"]);

            if (!_indexies.ContainsKey("TotalDLP")) { _indexies.Add("TotalDLP", record.GetOrdinal("TotalDLP")); }
            // TotalDLP may be NULL.
            entity.TotalDLP = record.GetValueOrDefault<Double?>(_indexies["TotalDLP"]);
            
            if (!_indexies.ContainsKey("Note")) { _indexies.Add("Note", record.GetOrdinal("Note")); }
            entity.Note = record.GetValueOrDefault<string>(_indexies["Note"]);

            if (!_indexies.ContainsKey("IsFavorite")) { _indexies.Add("IsFavorite", record.GetOrdinal("IsFavorite")); }
            // This value comes from whichever IsFavorite expression GetSelectSQLColumns chose: the
            // constant 1 or 0, or the EXISTS subquery run against @Account9999.
            entity.IsFavorite = record.GetInt32(_indexies["IsFavorite"]) > 0;

            if (!_indexies.ContainsKey("Institution")) { _indexies.Add("Institution", record.GetOrdinal("Institution")); }
            // Institution may be NULL for studies that have none set.
            entity.Institution = record.GetValueOrDefault<int?>(_indexies["Institution"]);

            return entity;
        }

        /// <summary>
        /// These flags select the column list and joins. Once set, a teleradiology flag is never
        /// cleared on this instance.
        /// </summary>
        private bool? IsShared { get; set; }
        /// <summary>
        /// Null makes every row compute its favourite flag with a subquery on the Favorites table.
        /// True or false emits a constant 1 or 0 for every row without checking that table. The
        /// search methods set it from their favorite argument.
        /// </summary>
        private bool? IsFavorite { get; set; }
        /// <summary>
        /// Set to true by AllTeleradiologyStudies and the SearchTeleradiology methods. It adds the
        /// Orders join and the order columns, but not the assignments.
        /// </summary>
        private bool IsTeleradiologyInstitution { get; set; }
        /// <summary>
        /// Set to true by the order listing and order search methods. It adds both the Orders join
        /// and the Assignments join, together with their columns.
        /// </summary>
        private bool IsTeleradiologyCompany { get; set; }
        /// <summary>
        /// Set to true by the job listing and job search methods. It uses the same joins and
        /// columns as company mode, and only the WHERE clause and the mapper differ.
        /// </summary>
        private bool IsTeleradiologyRadiologist { get; set; }

        /// <summary>
        /// Builds "SELECT [TOP(n)] columns FROM studies a [joins]" without a WHERE or ORDER BY
        /// clause, which callers append. The columns are the mapped scalar properties of T1Type,
        /// then order and assignment columns in the teleradiology modes, then IsFavorite and then
        /// IsShared. For example, with no mode flag set and both share flags null, the result is
        /// SELECT p1, p2, ..., (CASE ... END) AS IsFavorite, (CASE ... END) AS IsShared FROM
        /// &lt;studies&gt; a.
        /// </summary>
        protected override string GetSelectSQLColumns(int top = 0)
        {
            StringBuilder sb = new StringBuilder(10000);

            // A positive top adds TOP(n). Zero or a negative value selects without a row cap.
            if (top > 0)
            {
                sb.Append("SELECT TOP(" + top + ") ");
            }
            else
            {
                sb.Append("SELECT ");
            }

            // The properties come out in the order GetProperties returns them. The mappers find
            // each column by name through GetOrdinal, so that order does not matter to them.
            foreach (var pi in T1Type.GetProperties())
            {
                var o = pi.GetCustomAttributes(NotMappedAttributeType, true);
                // Properties marked NotMapped are excluded from the SELECT list.
                if (o != null && o.Length > 0) { continue; }
                // Only value types, enums and strings become columns. Reference-typed properties
                // are not stored as columns.
                if (!pi.PropertyType.IsValueType && pi.PropertyType != typeof(string) && !pi.PropertyType.IsEnum) { continue; }

                // Every column written in the loops is followed by ", ". The list is closed only
                // by the IsShared expression, which has no trailing comma, so IsFavorite and
                // IsShared must stay after all the loops.
                sb.Append(pi.Name.SqlEscape()).Append(", ");
            }

            // The Orders columns are added only for the three teleradiology modes. The FROM clause
            // below adds the matching joins under the same conditions, so the two checks must
            // change together.
            if (IsTeleradiologyInstitution || IsTeleradiologyCompany || IsTeleradiologyRadiologist)
            {
                // Order columns are qualified with the orders table name so that they are taken
                // from the joined table and not from the study alias a.
                var ordersTable = GetPluralizedName(nameof(Order));

                // The same exclusions as for Study apply here: properties marked NotMapped and
                // non-scalar properties are skipped.
                foreach (var pi in typeof(Order).GetProperties())
                {
                    var o = pi.GetCustomAttributes(NotMappedAttributeType, true);
                    if (o != null && o.Length > 0) { continue; }
                    if (!pi.PropertyType.IsValueType && pi.PropertyType != typeof(string) && !pi.PropertyType.IsEnum) { continue; }

                    // Navigation back to the study is skipped because it is not a scalar column.
                    if (pi.Name == nameof(Order.Study)) { continue; }
                    // Order columns that share names with Study columns, or are read under other
                    // names, are aliased. The mappers read OrderedBy, OrderedAt and ReadingStatus,
                    // not the raw names.
                    if (pi.Name == nameof(Order.Account)) { sb.Append(ordersTable + "." + pi.Name.SqlEscape()).Append(" AS OrderedBy, "); continue; }
                    if (pi.Name == nameof(Order.CreatedAt)) { sb.Append(ordersTable + "." + pi.Name.SqlEscape()).Append(" AS OrderedAt, "); continue; }
                    if (pi.Name == nameof(Order.Status)) { sb.Append(ordersTable + "." + pi.Name.SqlEscape()).Append(" AS ReadingStatus, "); continue; }

                    // Order columns that are not aliased appear under their own property names,
                    // and the teleradiology mappers read them under those names.
                    sb.Append(ordersTable + "." + pi.Name.SqlEscape()).Append(", ");
                }

                // Assignments are joined only in company and radiologist modes.
                // ToTeleradiologyStudy, used in institution mode, reads no assignment columns.
                if (IsTeleradiologyCompany || IsTeleradiologyRadiologist)
                {
                    // Assignment columns are qualified with this table name, just as the order
                    // columns are qualified with theirs.
                    var assignmentsTable = GetPluralizedName(nameof(Assignment));

                    foreach (var pi in typeof(Assignment).GetProperties())
                    {
                        var o = pi.GetCustomAttributes(NotMappedAttributeType, true);
                        if (o != null && o.Length > 0) { continue; }
                        if (!pi.PropertyType.IsValueType && pi.PropertyType != typeof(string) && !pi.PropertyType.IsEnum) { continue; }

                        // Navigation to the order is skipped for the same reason.
                        if (pi.Name == nameof(Assignment.Order)) { continue; }
                        // Assignment columns are aliased for the same reason. TeleradiologyOrder
                        // and TeleradiologyJob read AssignmentNo, AssignedAt, AssignmentComments
                        // and AssignedBy.
                        if (pi.Name == nameof(Assignment.No)) { sb.Append(assignmentsTable + "." + pi.Name.SqlEscape()).Append(" AS AssignmentNo, "); continue; }
                        if (pi.Name == nameof(Assignment.CreatedAt)) { sb.Append(assignmentsTable + "." + pi.Name.SqlEscape()).Append(" AS AssignedAt, "); continue; }
                        if (pi.Name == nameof(Assignment.Comments)) { sb.Append(assignmentsTable + "." + pi.Name.SqlEscape()).Append(" AS AssignmentComments, "); continue; }
                        if (pi.Name == nameof(Assignment.Account)) { sb.Append(assignmentsTable + "." + pi.Name.SqlEscape()).Append(" AS AssignedBy, "); continue; }

                        // Assignment columns outside the alias list keep their own names, which is
                        // how later WHERE texts and the order and job mappers reach them.
                        sb.Append(assignmentsTable + "." + pi.Name.SqlEscape()).Append(", ");
                    }
                }
            }

            // Each branch appends exactly one IsFavorite column, so the mappers' GetInt32 read
            // always gets 0 or 1 and never NULL.
            if (IsFavorite != null)
            {
                if (IsFavorite.Value)
                {
                    // When the caller has already restricted results to favourites or
                    // non-favourites, the flag is emitted as a constant and the per-row subquery
                    // is skipped.
                    sb.Append("(1) AS IsFavorite, ");
                }
                else
                {
                    sb.Append("(0) AS IsFavorite, ");
                }
            }
            else
            {
                // The subquery is correlated on a.StudyInstanceUID, the outer studies alias, so
                // every study row is checked on its own.
                var favoriteTable = GetPluralizedName(nameof(Favorite));
                // The favourite flag is computed per row from the Favorites table for the account
                // bound to @Account9999. Any command using these columns must add that parameter,
                // or the statement fails.
                sb.Append("(CASE WHEN EXISTS(SELECT No FROM " + favoriteTable + " f WHERE a.StudyInstanceUID = f.StudyInstanceUID AND f.Account = @Account9999) THEN 1 ELSE 0  END) AS IsFavorite, ");
            }

            if (IsShared != null)
            {
                if (IsShared.Value)
                {
                    // The same shortcut applies to IsShared: a known value becomes the constant 1
                    // or 0. The FROM clause is appended in both branches, so this must stay the
                    // last column.
                    sb.Append("(1) AS IsShared FROM " + this.GetPluralizedName() + " a");
                }
                else
                {
                    sb.Append("(0) AS IsShared FROM " + this.GetPluralizedName() + " a");
                }
            }
            else
            {
                // Three tables take part in the share test: study-level shares, series (used for
                // their Modality values) and patient-level shares.
                var shareStudyTable = GetPluralizedName(nameof(ShareStudy));
                var sereisTable = GetPluralizedName(nameof(Series));
                var sharePatientTable = GetPluralizedName(nameof(SharePatient));
                // A study counts as shared if either condition holds. The first is an unexpired
                // study-level share. The second is an unexpired patient-level share for the same
                // PatientID whose Modalities is NULL, which matches every modality, or contains
                // the modality of one of the study's series as a substring. For example, Modalities 'CT,MR' matches a
                // series with Modality 'CT'. The expiry test compares against @ExpiresAt9999, so
                // every query built from these columns must bind that parameter.
                sb.Append("(CASE WHEN EXISTS (SELECT StudyInstanceUID FROM " + shareStudyTable + " s where a.StudyInstanceUID = s.studyinstanceuid AND ExpiresAt >= @ExpiresAt9999) THEN 1 ELSE CASE WHEN EXISTS (SELECT StudyInstanceUID FROM " + sereisTable + " b1 WHERE a.StudyInstanceUID = b1.StudyInstanceUID AND EXISTS (SELECT PatientID, Modalities FROM " + sharePatientTable + " b2 WHERE a.PatientID = b2.PatientID AND ExpiresAt >= @ExpiresAt9999 AND (b2.Modalities IS NULL or (b2.Modalities LIKE '%' + b1.Modality + '%')))) THEN 1 ELSE 0 END END) AS IsShared FROM " + this.GetPluralizedName() + " a");
            }

            // The joins go after the "FROM <studies> a" that the IsShared branch wrote and before
            // any WHERE that callers append. These conditions must match the ones in the
            // order-column block above and in GetFromSQL.
            if (IsTeleradiologyInstitution || IsTeleradiologyCompany || IsTeleradiologyRadiologist)
            {
                var ordersTable = GetPluralizedName(nameof(Order));

                // This is a LEFT JOIN so that studies without an order still appear. Deleted
                // orders are filtered in the ON clause, not in WHERE, so a study whose only order
                // is deleted still returns one row with NULL order columns.
                sb.Append(" LEFT JOIN " + ordersTable + " ON a.StudyInstanceUID = " + ordersTable + ".Study AND " + ordersTable + ".DeletedAt IS NULL");

                if (IsTeleradiologyCompany || IsTeleradiologyRadiologist)
                {
                    var assignmentsTable = GetPluralizedName(nameof(Assignment));
                    // Only current assignments are joined. A study with one live order and no
                    // active assignment yields NULL assignment columns instead of disappearing.
                    sb.Append(" LEFT JOIN " + assignmentsTable + " ON " + ordersTable + ".No = " + assignmentsTable + "." + "Order".SqlEscape() + " AND " + assignmentsTable + ".UnassignedAt IS NULL");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// This builds the same FROM and joins as GetSelectSQLColumns without the column list.
        /// COUNT queries can then use a WHERE that refers to order or assignment columns such as
        /// Status or AssignedTo.
        /// </summary>
        private string GetFromSQL(string fromTable)
        {
            // fromTable is either the studies table or the instances table, and both get alias a.
            // The join on a.StudyInstanceUID therefore works for either. With the instances table,
            // each matching instance row carries its study's order and assignment columns, so
            // filters on Status or AssignedTo can run in an instance subquery.
            StringBuilder sb = new StringBuilder(1000);
            sb.Append("FROM " + fromTable + " a");

            // The mode checks mirror GetSelectSQLColumns, so a COUNT built here sees the same
            // joined rows as the page query. For example, in company mode a study with one live
            // order and two current assignments gives two rows in both.
            if (IsTeleradiologyInstitution || IsTeleradiologyCompany || IsTeleradiologyRadiologist)
            {
                var ordersTable = GetPluralizedName(nameof(Order));

                // This join text must stay identical to the one in GetSelectSQLColumns, or the
                // count and the page query would be computed over different rows.
                sb.Append(" LEFT JOIN " + ordersTable + " ON a.StudyInstanceUID = " + ordersTable + ".Study AND " + ordersTable + ".DeletedAt IS NULL");

                if (IsTeleradiologyCompany || IsTeleradiologyRadiologist)
                {
                    var assignmentsTable = GetPluralizedName(nameof(Assignment));
                    // Same rule for the assignment join: its conditions, including UnassignedAt IS
                    // NULL, have to match the page query's join.
                    sb.Append(" LEFT JOIN " + assignmentsTable + " ON " + ordersTable + ".No = " + assignmentsTable + "." + "Order".SqlEscape() + " AND " + assignmentsTable + ".UnassignedAt IS NULL");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns values for the two parameters that the IsFavorite and IsShared subqueries
        /// reference. The All... listing methods, which have no query object, bind these. The
        /// expiry time is read from the clock on each call.
        /// </summary>
        protected override QueryParameter[] GetSelectColumnsParameter()
        {
            // The names and values match the ones bound inline by the search methods, so both
            // paths satisfy the subqueries in the column list.
            return new QueryParameter[]
            {
                new QueryParameter("Account9999", DbType.String, FavoriteAccount),
                new QueryParameter("ExpiresAt9999", DbType.DateTime, DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss")),
            };
        }

        /// <summary>
        /// The returned text starts with a space, so callers append it directly after the FROM and
        /// joins or after their WHERE clause. Paging text, when present, is appended after it.
        /// </summary>
        private string GetOrderBySQL(OrderBy[] orderBys)
        {
            // An ORDER BY is always produced. The OFFSET/FETCH paging appended by callers is only
            // valid with one.
            string sql = " ORDER BY ";

            if (orderBys != null && orderBys.Length > 0)
            {
                // The caller's keys are joined with commas and no spaces, in the order given.
                sql += string.Join(",", orderBys.Select(o => o.ToString()));
            }
            else
            {
                // A null or empty array falls back to DefaultOrderBys, the newest-first StudyDate
                // and StudyTime pair.
                sql += string.Join(",", DefaultOrderBys.Select(o => o.ToString()));
            }

            // Sort ties are always broken by StudyDate then StudyTime, newest first, unless the
            // clause already mentions them. The test is a case-insensitive substring match, so
            // "studydate ASC" counts and no second StudyDate key is added. For example, an order
            // by PatientName becomes "ORDER BY PatientName,StudyDate DESC,StudyTime DESC".
            if (!sql.ToLower().Contains(("StudyDate").ToLower()))
            {
                sql += ",StudyDate DESC";
            }

            // The two tie-breakers are checked separately. For example, if the given order renders
            // as "StudyDate ASC", only ",StudyTime DESC" is appended, giving "ORDER BY StudyDate
            // ASC,StudyTime DESC".
            if (!sql.ToLower().Contains(("StudyTime").ToLower()))
            {
                sql += ",StudyTime DESC";
            }

            return sql;
        }

        /// <summary>
        /// Searches entities. If fails, throws an exception.
        /// </summary>
        /// <param name="offset">Offset.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="orderBys">Order bys.</param>
        /// <param name="query">Query.</param>
        public SearchedItems<Study> SearchFromInstances(int offset, int limit, QueryBase query, OrderBy[] orderBys, bool? isShared = null, bool? favorite = null)
        {
            // The page query and the count run on the one command that DbExecute supplies, so
            // parameters bound for the page stay in place for the count.
            return DbExecute<SearchedItems<Study>>(cmd =>
            {
                #region instance 

                // The caller's filter is applied to the instances table, so it may use series- and
                // instance-level columns that the studies table lacks.
                string pluralName = GetPluralizedName(nameof(Instance));

                // query.ToString() supplies the condition text without the WHERE keyword, and the
                // values for its placeholders come separately from query.GetParameters().
                string w = query.ToString();
                if (string.IsNullOrEmpty(w))
                {
                    // An empty filter returns an empty page without touching the database, so this
                    // method never lists every study unfiltered.
                    return new SearchedItems<Study>(new Study[] { }, 0, offset);
                }

                // These flags stay on the instance after the call and shape every later column
                // list built by this object.
                this.IsShared = isShared;
                this.IsFavorite = favorite;

                // The filter is applied to the instances table and reduced to distinct
                // StudyInstanceUIDs, so the outer query returns each study once.
                string where = " WHERE StudyInstanceUID IN (SELECT StudyInstanceUID FROM " + pluralName + " WHERE " + w + " GROUP BY StudyInstanceUID)";

                // The ORDER BY is built first but is placed after the WHERE clause when the pieces
                // are joined on the next line.
                string sql = GetOrderBySQL(orderBys);

                // The text is assembled as column list and FROM, then the IN filter, then the
                // ORDER BY. Paging text is appended last.
                sql = GetSelectSQLColumns() + where + sql;

                // A limit of -1 means no row cap. OFFSET is emitted whenever paging is requested
                // because FETCH cannot appear without it. For example, offset 40 with limit 20
                // returns rows 41 to 60.
                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";

                    // offset is bound whenever the paging block runs. When only a limit was
                    // requested, offset is 0 and skips no rows.
                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        // Without FETCH, OFFSET alone returns every row after the offset. For
                        // example, offset 100 with limit -1 returns row 101 onward.
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;
                // LastQuery keeps the page query text only. The count text that replaces
                // CommandText below is never stored there.
                LastQuery = sql;

                foreach (var queryParameter in query.GetParameters())
                {
                    // Parameters already on the command, such as offset or limit, are not added
                    // twice. A query parameter with the same name therefore takes the value
                    // already bound.
                    if (cmd.Parameters.IndexOf("@" + queryParameter.Name) == -1)
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(queryParameter.Name, queryParameter.DbType, queryParameter.Value));
                    }
                }

                // The expiry comparison uses the current UTC time at second precision, formatted
                // as text and bound as DateTime.
                var serverTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                // ExpiresAt9999 is bound with DbType.DateTime but given the formatted string,
                // which leaves the conversion to the provider. The text has second precision, so a
                // share that expires in the current second still counts as shared because the test
                // is >=.
                cmd.Parameters.Add(cmd.CreateParameter("ExpiresAt9999", DbType.DateTime, serverTime));
                cmd.Parameters.Add(cmd.CreateParameter("Account9999", DbType.String, FavoriteAccount));

                // ToArray reads the whole page before CommandText is replaced for the count on the
                // same command.
                var items = new SearchedItems<Study>(cmd.EnumerateRecords(ToEntity).ToArray());

                // The count groups by study so that a study with many matching instances counts
                // once, matching the IN-subquery used for the page.
                cmd.CommandText = "SELECT COUNT(*) FROM (SELECT StudyInstanceUID FROM " + pluralName + " a WHERE " + w + " GROUP BY StudyInstanceUID) x";

                // The count reuses the query's bound parameters for its WHERE. The offset, limit,
                // @ExpiresAt9999 and @Account9999 parameters stay bound but are not referenced by
                // this text.
                var obj = cmd.ExecuteScalar();
                // COUNT(*) returns an int. A null scalar is treated as zero.
                items.Count = obj != null ? (int)obj : 0;
                // Offset repeats the requested value even when it lies past the last row, in which
                // case Items is empty while Count still reports the full total.
                items.Offset = offset;
                // Limit reports how many rows this page actually returned, not the size requested.
                // A last page of 7 rows reports 7.
                items.Limit = items.Items.Length;

                return items;

                #endregion
            }, nameof(SearchFromInstances));
        }

        /// <summary>
        /// Same flow as SearchFromInstances, except that the filter applies directly to the studies
        /// query. It may therefore use study columns and, in any teleradiology mode an earlier call
        /// left set on this instance, the joined order or assignment columns.
        /// </summary>
        public SearchedItems<Study> SearchFromStudies(int offset, int limit, QueryBase query, OrderBy[] orderBys, bool? isShared = null, bool? favorite = null)
        {
            return DbExecute<SearchedItems<Study>>(cmd =>
            {
                #region studies

                // An empty filter returns an empty page with Count 0 and Offset as given, without
                // a database round trip and without changing the share or favourite flags.
                string w = query.ToString();
                if (string.IsNullOrEmpty(w))
                {
                    return new SearchedItems<Study>(new Study[] { }, 0, offset);
                }

                this.IsShared = isShared;
                this.IsFavorite = favorite;

                string sql = GetOrderBySQL(orderBys);

                // For example, a filter "PatientID = @PatientID" gives SELECT ... FROM <studies> a
                // WHERE PatientID = @PatientID ORDER BY ..., followed by the paging text if any.
                sql = GetSelectSQLColumns() + " WHERE " + w + sql;

                // Same paging rules as the instance search: a limit of -1 omits FETCH, and offset
                // 0 with limit -1 adds no paging at all, returning every match.
                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";

                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;
                // Only the page text is recorded. A later call on this instance overwrites it.
                LastQuery = sql;

                foreach (var queryParameter in query.GetParameters())
                {
                    if (cmd.Parameters.IndexOf("@" + queryParameter.Name) == -1)
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(queryParameter.Name, queryParameter.DbType, queryParameter.Value));
                    }
                }

                // The current UTC time is taken once here. Every share subquery in this page query
                // compares against the same instant.
                var serverTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                cmd.Parameters.Add(cmd.CreateParameter("ExpiresAt9999", DbType.DateTime, serverTime));
                cmd.Parameters.Add(cmd.CreateParameter("Account9999", DbType.String, FavoriteAccount));


                var items = new SearchedItems<Study>(cmd.EnumerateRecords(ToEntity).ToArray());

                // The count is built from GetFromSQL so that it sees the same joined columns as
                // the page query.
                cmd.CommandText = "SELECT COUNT(*) " + GetFromSQL(this.GetPluralizedName()) + " WHERE " + w;
                // Unlike the instance path, this count has no GROUP BY. When joins are active, a
                // study that appears on several joined rows is counted once per row, the same way
                // the page query returns it.
                var obj = cmd.ExecuteScalar();
                items.Count = obj != null ? (int)obj : 0;
                items.Offset = offset;
                // Limit is the number of rows actually returned, which is at most the requested
                // limit.
                items.Limit = items.Items.Length;

                return items;

                #endregion
            }, nameof(SearchFromStudies));
        }

        


        /// <summary>
        /// Searches entities. If fails, throws an exception.
        /// </summary>
        /// <param name="offset">Offset.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="orderBys">Order bys.</param>
        /// <param name="query">Query.</param>
        public override SearchedItems<Study> Search(int offset, int limit, QueryBase query, OrderBy[] orderBys)
        {
            // Search does not set IsShared, IsFavorite or any mode flag. Its column list therefore
            // follows whatever an earlier call on this instance left. On a fresh instance both
            // share flags are null, so both flags are computed per row, and no joins are added.
            return DbExecute<SearchedItems<Study>>(cmd =>
            {
                string w = query.ToString();
                if (string.IsNullOrEmpty(w))
                {
                    // An empty filter returns an empty page without running SQL, as in the other
                    // search methods.
                    return new SearchedItems<Study>(new Study[] { }, 0, offset);
                }

                #region instances 

                // The query goes to the instances table when any parameter name contains a series-
                // or instance-level field. The match is a substring, so any parameter name that
                // includes, for example, "SeriesDate" routes here.
                if (query.GetParameters().Any(q => q.Name.Contains("SeriesDescription") || q.Name.Contains("SeriesInstanceUID") || q.Name.Contains("SOPInstanceUID") || q.Name.Contains("SeriesDate") || q.Name.Contains("SeriesTime") || q.Name.Contains("BodyPartExamined") || q.Name.Contains("Method") || q.Name.Contains("SeriesNumber")))
                {
                    // Instance path: it builds the same SQL and the same grouped count as
                    // SearchFromInstances, using the filter text unchanged.
                    string pluralName = GetPluralizedName(nameof(Instance));
                    // Study rows are selected through a distinct set of StudyInstanceUIDs taken
                    // from the matching instances.
                    string where = " WHERE StudyInstanceUID IN (SELECT StudyInstanceUID FROM " + pluralName + " WHERE " + w + " GROUP BY StudyInstanceUID)";

                    string sql = GetOrderBySQL(orderBys);

                    // The column list and joins come from the current flags, while the filter only
                    // shapes the IN subquery over instances.
                    sql = GetSelectSQLColumns() + where + sql;

                    if (offset > 0 || limit > -1)
                    {
                        sql += " OFFSET @offset ROWS";

                        // The paging values are bound before the query parameters, so the
                        // duplicate-name check below skips any query parameter named offset or
                        // limit.
                        cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                        if (limit > -1)
                        {
                            sql += " FETCH NEXT @limit ROWS ONLY";
                            cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                        }
                    }

                    cmd.CommandText = sql;
                    LastQuery = sql;

                    foreach (var queryParameter in query.GetParameters())
                    {
                        if (cmd.Parameters.IndexOf("@" + queryParameter.Name) == -1)
                        {
                            cmd.Parameters.Add(cmd.CreateParameter(queryParameter.Name, queryParameter.DbType, queryParameter.Value));
                        }
                    }

                    var serverTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                    cmd.Parameters.Add(cmd.CreateParameter("ExpiresAt9999", DbType.DateTime, serverTime));
                    cmd.Parameters.Add(cmd.CreateParameter("Account9999", DbType.String, FavoriteAccount));

                    var items = new SearchedItems<Study>(cmd.EnumerateRecords(ToEntity).ToArray());

                    // This count groups instance rows by StudyInstanceUID over the instances table
                    // alone, without the order joins.
                    cmd.CommandText = "SELECT COUNT(*) FROM (SELECT StudyInstanceUID FROM " + pluralName + " a WHERE " + w + " GROUP BY StudyInstanceUID) x";

                    var obj = cmd.ExecuteScalar();
                    items.Count = obj != null ? (int)obj : 0;
                    items.Offset = offset;
                    // Limit reports the rows returned on this page, not the requested page size.
                    items.Limit = items.Items.Length;

                    return items;
                }

                #endregion

                #region studies

                else
                {
                    // Otherwise the filter applies directly to study columns.
                    string sql = GetOrderBySQL(orderBys);

                    // Study path: it builds the same SQL and the same joined count as
                    // SearchFromStudies.
                    sql = GetSelectSQLColumns() + " WHERE " + w + sql;

                    if (offset > 0 || limit > -1)
                    {
                        // Paging is appended only when requested, with the same meaning of -1 as
                        // in the instance path.
                        sql += " OFFSET @offset ROWS";

                        cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                        if (limit > -1)
                        {
                            sql += " FETCH NEXT @limit ROWS ONLY";
                            cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                        }
                    }

                    cmd.CommandText = sql;
                    // LastQuery is set in both branches, so it holds whichever form this call
                    // used.
                    LastQuery = sql;

                    foreach (var queryParameter in query.GetParameters())
                    {
                        if (cmd.Parameters.IndexOf("@" + queryParameter.Name) == -1)
                        {
                            cmd.Parameters.Add(cmd.CreateParameter(queryParameter.Name, queryParameter.DbType, queryParameter.Value));
                        }
                    }

                    var serverTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                    cmd.Parameters.Add(cmd.CreateParameter("ExpiresAt9999", DbType.DateTime, serverTime));
                    cmd.Parameters.Add(cmd.CreateParameter("Account9999", DbType.String, FavoriteAccount));


                    // The page is read completely before the command text is swapped for the
                    // count.
                    var items = new SearchedItems<Study>(cmd.EnumerateRecords(ToEntity).ToArray());

                    // The count uses the same FROM and joins as the page query, so the WHERE
                    // resolves against the same columns.
                    cmd.CommandText = "SELECT COUNT(*) " + GetFromSQL(this.GetPluralizedName()) + " WHERE " + w;
                    var obj = cmd.ExecuteScalar();
                    items.Count = obj != null ? (int)obj : 0;
                    // Offset echoes the request, and Count is the total that the COUNT query
                    // reported for the same filter.
                    items.Offset = offset;
                    items.Limit = items.Items.Length;

                    return items;
                }
                #endregion

            }, nameof(Search));
        }

        // UPDATE Studies SET Institution = @Institution WHERE Uploader = @Uploader

        /// <summary>
        /// Updates the institution of an uploader's studies. If fails, throws an exception.
        /// </summary>
        /// <param name="account">Account.</param>
        /// <param name="institution">Institution.</param>
        public virtual void UpdateInstitution(string account, int institution)
        {
            // Check arguments
            if (string.IsNullOrEmpty(account)) { throw new ArgumentNullException(nameof(account)); }

            // An empty or null account is rejected before any SQL runs. Otherwise the WHERE clause
            // would target studies with an empty uploader.
            DbExecute<bool>(cmd =>
            {

                // Called with no argument, GetPluralizedName gives this model's own studies table,
                // the same table the search methods alias as a.
                string sql = "UPDATE " + GetPluralizedName() + " SET Institution = @Institution WHERE Uploader = @Uploader";

                cmd.CommandText = sql;

                cmd.Parameters.Add(cmd.CreateParameter("Uploader", DbType.String, account));
                // Every study uploaded by this account is set to the given institution in one
                // statement. If the account has no studies, nothing changes and no error is
                // raised.
                cmd.Parameters.Add(cmd.CreateParameter("Institution", DbType.Int32, institution));

                // The affected-row count from ExecuteNonQuery is not used, so callers cannot tell
                // how many studies changed.
                cmd.ExecuteNonQuery();

                // The true result only satisfies DbExecute<bool>. This method returns void, so
                // callers never see it.
                return true;

            }, nameof(UpdateInstitution));
        }


        #region teleradiology - institution

        /// <summary>
        /// Enumerates the Teleradiology Studies. If fails, throws an exception.
        /// </summary>
        /// <param name="orderBys">Order bys.</param>
        public IEnumerable<TeleradiologyStudy> AllTeleradiologyStudies(params OrderBy[] orderBys)
        {
            // No WHERE is added, so every study appears at least once: one row per live order, or
            // a single row with NULL order columns when it has none. LastQuery is not updated on
            // this path.
            return DbExecute<IEnumerable<TeleradiologyStudy>>(cmd =>
            {
                // This switches the instance to institution mode, which joins Orders, for this
                // call and every later call on the same object.
                IsTeleradiologyInstitution = true;

                string orderby = GetOrderBySQL(orderBys);

                // The text is the column list, FROM and joins, followed directly by the ORDER BY.
                string sql = GetSelectSQLColumns() + orderby;

                cmd.CommandText = sql;

                // The parameters for the favourite and share subqueries are bound from
                // GetSelectColumnsParameter, because this path has no query object.
                var ps = GetSelectColumnsParameter();

                if (ps != null && ps.Length > 0)
                {
                    foreach (var p in ps)
                    {
                        // AddParameter takes each QueryParameter as built by
                        // GetSelectColumnsParameter, instead of creating parameters inline as the
                        // search methods do.
                        cmd.AddParameter(p);
                    }
                }

                // The records are enumerated by the returned sequence, not materialised here.
                return cmd.EnumerateRecords(ToTeleradiologyStudy);
            }, nameof(AllTeleradiologyStudies));
        }

        /// <summary>
        /// Enumerates the Teleradiology Studies. If fails, throws an exception.
        /// </summary>
        /// <param name="orderBys">Order bys.</param>
        public SearchedItems<TeleradiologyStudy> AllTeleradiologyStudies(int offset, int limit, OrderBy[] orderBys)
        {
            // Paged form of the institution listing: the same column list, joins and sort, plus
            // OFFSET/FETCH, with no filter.
            return DbExecute<SearchedItems<TeleradiologyStudy>>(cmd =>
            {
                IsTeleradiologyInstitution = true;

                string orderby = GetOrderBySQL(orderBys);

                string sql = GetSelectSQLColumns() + orderby;

                // For example, offset 20 with limit 10 returns rows 21 to 30 of the sorted, joined
                // result, and offset 0 with limit -1 returns every row.
                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";

                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;

                var ps = GetSelectColumnsParameter();

                if (ps != null && ps.Length > 0)
                {
                    foreach (var p in ps)
                    {
                        cmd.AddParameter(p);
                    }
                }

                // ToArray reads the page before Count() runs a separate query.
                var items = new SearchedItems<TeleradiologyStudy>(cmd.EnumerateRecords(ToTeleradiologyStudy).ToArray());
                // The total comes from Count(), not from a COUNT over the joined query.
                items.Count = this.Count();
                // Offset echoes the request, and Limit below reports the rows actually returned.
                items.Offset = offset;
                items.Limit = items.Items.Length;

                return items;
            }, nameof(AllTeleradiologyStudies));
        }

        /// <summary>
        /// Searches the teleradiology studies. If fails, throws an exception.
        /// </summary>
        /// <param name="offset">Offset.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="query">Query.</param>
        /// <param name="orderBys">Order bys.</param>
        public SearchedItems<TeleradiologyStudy> SearchTeleradiologyFromStudies(int offset, int limit, QueryBase query, OrderBy[] orderBys, bool? isShared = null, bool? favorite = null)
        {
            // Institution-mode search over studies. The caller's filter is applied to the studies
            // query with the Orders join in place, and the rows are mapped with
            // ToTeleradiologyStudy.
            return DbExecute<SearchedItems<TeleradiologyStudy>>(cmd =>
            {
                string w = query.ToString();
                if (string.IsNullOrEmpty(w))
                {
                    return new SearchedItems<TeleradiologyStudy>(new TeleradiologyStudy[] { }, 0, offset);
                }

                // All three flags must be set before GetSelectSQLColumns and GetFromSQL run,
                // because both read them when building their text.
                IsShared = isShared;
                IsFavorite = favorite;
                IsTeleradiologyInstitution = true;
                string orderby = GetOrderBySQL(orderBys);

                // Because the Orders join is present, the filter may refer to order columns by
                // their table names as well as to study columns.
                string sql = GetSelectSQLColumns() + " WHERE " + w + orderby;

                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";

                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;
                // LastQuery holds this page query for later inspection, and the count text below
                // does not replace it.
                LastQuery = sql;

                foreach (var queryParameter in query.GetParameters())
                {
                    if (cmd.Parameters.IndexOf("@" + queryParameter.Name) == -1)
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(queryParameter.Name, queryParameter.DbType, queryParameter.Value));
                    }
                }

                var serverTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                cmd.Parameters.Add(cmd.CreateParameter("ExpiresAt9999", DbType.DateTime, serverTime));
                cmd.Parameters.Add(cmd.CreateParameter("Account9999", DbType.String, FavoriteAccount));

                var items = new SearchedItems<TeleradiologyStudy>(cmd.EnumerateRecords(ToTeleradiologyStudy).ToArray());

                // The count uses the same filter over the same joins from GetFromSQL, so it counts
                // joined rows in the same way the page query returns them.
                cmd.CommandText = "SELECT COUNT(*) " + GetFromSQL(this.GetPluralizedName()) + " WHERE " + w;
                var obj = cmd.ExecuteScalar();
                items.Count = obj != null ? (int)obj : 0;
                items.Offset = offset;
                items.Limit = items.Items.Length;

                return items;

            }, nameof(SearchTeleradiologyFromStudies));
        }

        /// <summary>
        /// Searches the teleradiology studies. If fails, throws an exception.
        /// </summary>
        /// <param name="offset">Offset.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="query">Query.</param>
        /// <param name="orderBys">Order bys.</param>
        public SearchedItems<TeleradiologyStudy> SearchTeleradiologyFromInstances(int offset, int limit, QueryBase query, OrderBy[] orderBys, bool? isShared = null, bool? favorite = null)
        {
            // Institution-mode search in which the filter is applied to instance rows that carry
            // their study's order columns. The matching studies are then listed with
            // ToTeleradiologyStudy.
            return DbExecute<SearchedItems<TeleradiologyStudy>>(cmd =>
            {
                // The instances table name is used both in the IN subquery and in the grouped
                // count below.
                string instanceTable = GetPluralizedName(nameof(Instance));

                string w = query.ToString();
                if (string.IsNullOrEmpty(w))
                {
                    return new SearchedItems<TeleradiologyStudy>(new TeleradiologyStudy[] { }, 0, offset);
                }

                IsShared = isShared;
                IsFavorite = favorite;
                IsTeleradiologyInstitution = true;

                // The instance subquery is built with the order joins so that a filter may mention
                // order columns. Its WHERE matches that of the count below.
                string where = " WHERE StudyInstanceUID IN (SELECT StudyInstanceUID " + GetFromSQL(instanceTable) + " WHERE " + w + " GROUP BY StudyInstanceUID)";
                string orderby = GetOrderBySQL(orderBys);

                // The outer query adds no filter of its own. Studies are selected only through the
                // IN list, and each selected study returns one row for every live order joined to
                // it.
                string sql = GetSelectSQLColumns() + where + orderby;

                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";

                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;
                LastQuery = sql;

                foreach (var queryParameter in query.GetParameters())
                {
                    if (cmd.Parameters.IndexOf("@" + queryParameter.Name) == -1)
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(queryParameter.Name, queryParameter.DbType, queryParameter.Value));
                    }
                }

                var serverTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                cmd.Parameters.Add(cmd.CreateParameter("ExpiresAt9999", DbType.DateTime, serverTime));
                cmd.Parameters.Add(cmd.CreateParameter("Account9999", DbType.String, FavoriteAccount));

                var items = new SearchedItems<TeleradiologyStudy>(cmd.EnumerateRecords(ToTeleradiologyStudy).ToArray());

                // This counts distinct StudyInstanceUIDs among the matching joined instance rows,
                // using the same filter text as the IN subquery.
                cmd.CommandText = "SELECT COUNT(*) FROM (SELECT StudyInstanceUID " + GetFromSQL(instanceTable) + " WHERE " + w + " GROUP BY StudyInstanceUID) x";

                var obj = cmd.ExecuteScalar();
                items.Count = obj != null ? (int)obj : 0;
                items.Offset = offset;
                items.Limit = items.Items.Length;


                return items;
            }, nameof(SearchTeleradiologyFromInstances));
        }

        /// <summary>
        /// Maps one institution-mode row. The order fields come first, and all of them may be NULL
        /// for a study without a live order, so they are read with GetValueOrDefault. The study
        /// fields that follow repeat most of ToEntity's reads with the same NULL rules, using a
        /// separate ordinal cache because the joined column list differs.
        /// </summary>
        protected TeleradiologyStudy ToTeleradiologyStudy(IDataRecord record)
        {
            if (record == null) return null;

            var entity = new TeleradiologyStudy();


            if (!_teleradiologyStudyIndexies.ContainsKey("No")) { _teleradiologyStudyIndexies.Add("No", record.GetOrdinal("No")); }
            // No becomes 0 when the study has no order.
            entity.No = record.GetValueOrDefault<int>(_teleradiologyStudyIndexies["No"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("ReadingStatus")) { _teleradiologyStudyIndexies.Add("ReadingStatus", record.GetOrdinal("ReadingStatus"));
            }
            // A NULL status becomes 0 before the enum cast, so a study without an order gets the
            // enum's zero value.
            entity.ReadingStatus = (TeleradiologyStatus)record.GetValueOrDefault<int>(_teleradiologyStudyIndexies["ReadingStatus"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("Priority")) { _teleradiologyStudyIndexies.Add("Priority", record.GetOrdinal("Priority")); }
            // Priority follows the same rule: NULL becomes 0 and is then cast to the enum.
            entity.Priority = (TeleradiologyPriority)record.GetValueOrDefault<int>(_teleradiologyStudyIndexies["Priority"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("PatientInformation")) { _teleradiologyStudyIndexies.Add("PatientInformation", record.GetOrdinal("PatientInformation")); }
            entity.PatientInformation = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["PatientInformation"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("OrderedAt")) { _teleradiologyStudyIndexies.Add("OrderedAt", record.GetOrdinal("OrderedAt")); }
            // In institution mode, studies without an order are included, so OrderedAt may be
            // NULL.
            entity.OrderedAt = record.GetValueOrDefault<DateTime?>(_teleradiologyStudyIndexies["OrderedAt"])?.ToKindUtc();

            if (!_teleradiologyStudyIndexies.ContainsKey("OrderedBy")) { _teleradiologyStudyIndexies.Add("OrderedBy", record.GetOrdinal("OrderedBy")); }
            // OrderedBy is the order's Account column under the alias given in
            // GetSelectSQLColumns. It is NULL when the study has no live order.
            entity.OrderedBy = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["OrderedBy"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("StudyInformation")) { _teleradiologyStudyIndexies.Add("StudyInformation", record.GetOrdinal("StudyInformation")); }
            entity.StudyInformation = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["StudyInformation"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("BodyParts")) { _teleradiologyStudyIndexies.Add("BodyParts", record.GetOrdinal("BodyParts")); }
            entity.BodyParts = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["BodyParts"]);


            if (!_teleradiologyStudyIndexies.ContainsKey("StudyInstanceUID")) { _teleradiologyStudyIndexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID")); }
            // StudyInstanceUID is read without NULL handling, as in ToEntity, because it comes
            // from the studies side of the LEFT JOIN.
            entity.StudyInstanceUID = record.GetString(_teleradiologyStudyIndexies["StudyInstanceUID"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("SpecificCharacterSet")) { _teleradiologyStudyIndexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet")); }
            entity.SpecificCharacterSet = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["SpecificCharacterSet"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("PatientID")) { _teleradiologyStudyIndexies.Add("PatientID", record.GetOrdinal("PatientID")); }
            entity.PatientID = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["PatientID"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("PatientName")) { _teleradiologyStudyIndexies.Add("PatientName", record.GetOrdinal("PatientName")); }
            entity.PatientName = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["PatientName"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("ReferringPhysicianName")) { _teleradiologyStudyIndexies.Add("ReferringPhysicianName", record.GetOrdinal("ReferringPhysicianName")); }
            entity.ReferringPhysicianName = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["ReferringPhysicianName"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("PerformingPhysicianName")) { _teleradiologyStudyIndexies.Add("PerformingPhysicianName", record.GetOrdinal("PerformingPhysicianName")); }
            entity.PerformingPhysicianName = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["PerformingPhysicianName"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("PatientComments")) { _teleradiologyStudyIndexies.Add("PatientComments", record.GetOrdinal("PatientComments")); }
            entity.PatientComments = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["PatientComments"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("PatientBirthDate")) { _teleradiologyStudyIndexies.Add("PatientBirthDate", record.GetOrdinal("PatientBirthDate")); }
            entity.PatientBirthDate = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["PatientBirthDate"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("PatientSex")) { _teleradiologyStudyIndexies.Add("PatientSex", record.GetOrdinal("PatientSex")); }
            entity.PatientSex = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["PatientSex"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("PatientAge")) { _teleradiologyStudyIndexies.Add("PatientAge", record.GetOrdinal("PatientAge")); }
            entity.PatientAge = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["PatientAge"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("StudyDescription")) { _teleradiologyStudyIndexies.Add("StudyDescription", record.GetOrdinal("StudyDescription")); }
            entity.StudyDescription = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["StudyDescription"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("StudyID")) { _teleradiologyStudyIndexies.Add("StudyID", record.GetOrdinal("StudyID")); }
            entity.StudyID = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["StudyID"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("StudyDate")) { _teleradiologyStudyIndexies.Add("StudyDate", record.GetOrdinal("StudyDate")); }
            entity.StudyDate = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["StudyDate"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("StudyTime")) { _teleradiologyStudyIndexies.Add("StudyTime", record.GetOrdinal("StudyTime")); }
            entity.StudyTime = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["StudyTime"]).TrimMillisec();

            if (!_teleradiologyStudyIndexies.ContainsKey("AccessionNumber")) { _teleradiologyStudyIndexies.Add("AccessionNumber", record.GetOrdinal("AccessionNumber")); }
            entity.AccessionNumber = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["AccessionNumber"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("InstitutionName")) { _teleradiologyStudyIndexies.Add("InstitutionName", record.GetOrdinal("InstitutionName")); }
            entity.InstitutionName = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["InstitutionName"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("ModalitiesInStudy")) { _teleradiologyStudyIndexies.Add("ModalitiesInStudy", record.GetOrdinal("ModalitiesInStudy")); }
            entity.ModalitiesInStudy = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["ModalitiesInStudy"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("BodyPartsInStudy")) { _teleradiologyStudyIndexies.Add("BodyPartsInStudy", record.GetOrdinal("BodyPartsInStudy")); }
            entity.BodyPartsInStudy = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["BodyPartsInStudy"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("NumberOfStudyRelatedSeries")) { _teleradiologyStudyIndexies.Add("NumberOfStudyRelatedSeries", record.GetOrdinal("NumberOfStudyRelatedSeries")); }
            entity.NumberOfStudyRelatedSeries = record.GetValueOrDefault<int>(_teleradiologyStudyIndexies["NumberOfStudyRelatedSeries"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("NumberOfStudyRelatedInstances")) { _teleradiologyStudyIndexies.Add("NumberOfStudyRelatedInstances", record.GetOrdinal("NumberOfStudyRelatedInstances")); }
            entity.NumberOfStudyRelatedInstances = record.GetValueOrDefault<int>(_teleradiologyStudyIndexies["NumberOfStudyRelatedInstances"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("UpdatedAt")) { _teleradiologyStudyIndexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt")); }
            entity.UpdatedAt = record.GetDateTime(_teleradiologyStudyIndexies["UpdatedAt"]).ToKindUtc();

            if (!_teleradiologyStudyIndexies.ContainsKey("AETitle")) { _teleradiologyStudyIndexies.Add("AETitle", record.GetOrdinal("AETitle")); }
            entity.AETitle = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["AETitle"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("FileSize")) { _teleradiologyStudyIndexies.Add("FileSize", record.GetOrdinal("FileSize")); }
            entity.FileSize = record.GetInt64(_teleradiologyStudyIndexies["FileSize"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("Uploader")) { _teleradiologyStudyIndexies.Add("Uploader", record.GetOrdinal("Uploader")); }
            entity.Uploader = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["Uploader"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("Note")) { _teleradiologyStudyIndexies.Add("Note", record.GetOrdinal("Note")); }
            entity.Note = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["Note"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("IsShared")) { _teleradiologyStudyIndexies.Add("IsShared", record.GetOrdinal("IsShared")); }
            // IsShared comes from the computed or constant expression and is never NULL, so
            // GetInt32 is used directly.
            entity.IsShared = record.GetInt32(_teleradiologyStudyIndexies["IsShared"]) > 0;

            if (!_teleradiologyStudyIndexies.ContainsKey("CTDIvols")) { _teleradiologyStudyIndexies.Add("CTDIvols", record.GetOrdinal("CTDIvols")); }
            entity.CTDIvols = record.GetValueOrDefault<string>(_teleradiologyStudyIndexies["CTDIvols"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("TotalDLP")) { _teleradiologyStudyIndexies.Add("TotalDLP", record.GetOrdinal("TotalDLP")); }
            entity.TotalDLP = record.GetValueOrDefault<Double?>(_teleradiologyStudyIndexies["TotalDLP"]);

            if (!_teleradiologyStudyIndexies.ContainsKey("IsFavorite")) { _teleradiologyStudyIndexies.Add("IsFavorite", record.GetOrdinal("IsFavorite")); }
            entity.IsFavorite = record.GetInt32(_teleradiologyStudyIndexies["IsFavorite"]) > 0;

            if (!_teleradiologyStudyIndexies.ContainsKey("Institution")) { _teleradiologyStudyIndexies.Add("Institution", record.GetOrdinal("Institution")); }
            entity.Institution = record.GetValueOrDefault<int?>(_teleradiologyStudyIndexies["Institution"]);

            return entity;
        }

        #endregion

        #region teleradiology order - company

        /// <summary>
        /// Enumerates the Teleradiology Orders. If fails, throws an exception.
        /// </summary>
        /// <param name="orderBys">Order bys.</param>
        public IEnumerable<TeleradiologyOrder> AllTeleradiologyOrders(params OrderBy[] orderBys)
        {
            // Lists every in-range order together with its study and current assignment, using the
            // company-mode joins and ToTeleradiologyOrder.
            return DbExecute<IEnumerable<TeleradiologyOrder>>(cmd =>
            {
                // In company mode, each order appears once per current assignment, or once with
                // NULL assignment columns when it has none.
                IsTeleradiologyCompany = true;

                // Only orders with Status from 1 to 30 inclusive are listed. Studies without an
                // order have a NULL Status and drop out, so every row here has an order.
                string where = " WHERE Status BETWEEN 1 AND 30";
                string orderby = GetOrderBySQL(orderBys);

                // This WHERE text already holds a leading space and the keyword. The paged variant
                // instead adds " WHERE " itself around a bare condition.
                string sql = GetSelectSQLColumns() + where + orderby;

                cmd.CommandText = sql;

                var ps = GetSelectColumnsParameter();

                if (ps != null && ps.Length > 0)
                {
                    foreach (var p in ps)
                    {
                        cmd.AddParameter(p);
                    }
                }
                return cmd.EnumerateRecords(ToTeleradiologyOrder);
            }, nameof(AllTeleradiologyOrders));
        }

        /// <summary>
        /// Enumerates the Teleradiology Orders. If fails, throws an exception.
        /// </summary>
        /// <param name="orderBys">Order bys.</param>
        public SearchedItems<TeleradiologyOrder> AllTeleradiologyOrders(int offset, int limit, OrderBy[] orderBys)
        {
            return DbExecute<SearchedItems<TeleradiologyOrder>>(cmd =>
            {
                IsTeleradiologyCompany = true;

                // The condition is kept without WHERE so that the same text serves both the page
                // query and the count.
                string where = " Status BETWEEN 1 AND 30";
                string orderby = GetOrderBySQL(orderBys);

                string sql = GetSelectSQLColumns() + " WHERE " + where + orderby;

                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";

                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;

                var ps = GetSelectColumnsParameter();

                if (ps != null && ps.Length > 0)
                {
                    foreach (var p in ps)
                    {
                        cmd.AddParameter(p);
                    }
                }

                var items = new SearchedItems<TeleradiologyOrder>(cmd.EnumerateRecords(ToTeleradiologyOrder).ToArray());

                // The count over GetFromSQL with the same status range counts joined rows, one per
                // current assignment of each in-range order.
                cmd.CommandText = "SELECT COUNT(*) " + GetFromSQL(this.GetPluralizedName()) + " WHERE " + where;
                var obj = cmd.ExecuteScalar();
                items.Count = obj != null ? (int)obj : 0;

                items.Offset = offset;
                items.Limit = items.Items.Length;

                return items;
            }, nameof(AllTeleradiologyOrders));
        }

        /// <summary>
        /// Searches the teleradiology orders from studies. If fails, throws an exception.
        /// </summary>
        /// <param name="offset">Offset.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="query">Query.</param>
        /// <param name="orderBys">Order bys.</param>
        public SearchedItems<TeleradiologyOrder> SearchTeleradiologyOrdersFromStudies(int offset, int limit, QueryBase query, OrderBy[] orderBys, bool? isShared = null, bool? favorite = null)
        {
            // Company-mode search over studies. The caller's filter is combined with the order
            // status range, and the rows are mapped with ToTeleradiologyOrder.
            return DbExecute<SearchedItems<TeleradiologyOrder>>(cmd =>
            {
                string w = query.ToString();
                if (string.IsNullOrEmpty(w))
                {
                    return new SearchedItems<TeleradiologyOrder>(new TeleradiologyOrder[] { }, 0, offset);
                }

                // The status range is appended after the empty-query check, so an empty filter
                // still returns nothing.
                w += " AND Status BETWEEN 1 AND 30";

                this.IsShared = isShared;
                this.IsFavorite = favorite;
                this.IsTeleradiologyCompany = true;

                string orderby = GetOrderBySQL(orderBys);

                // For example, a filter "PatientID = @PatientID" becomes "PatientID = @PatientID
                // AND Status BETWEEN 1 AND 30", so the caller's filter and the status range must
                // both hold.
                string sql = GetSelectSQLColumns() + " WHERE " + w + orderby;

                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";

                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;
                LastQuery = sql;

                foreach (var queryParameter in query.GetParameters())
                {
                    if (cmd.Parameters.IndexOf("@" + queryParameter.Name) == -1)
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(queryParameter.Name, queryParameter.DbType, queryParameter.Value));
                    }
                }

                var serverTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                cmd.Parameters.Add(cmd.CreateParameter("ExpiresAt9999", DbType.DateTime, serverTime));
                cmd.Parameters.Add(cmd.CreateParameter("Account9999", DbType.String, FavoriteAccount));

                var items = new SearchedItems<TeleradiologyOrder>(cmd.EnumerateRecords(ToTeleradiologyOrder).ToArray());

                // w already holds the status range at this point, so the count applies it as well.
                cmd.CommandText = "SELECT COUNT(*) " + GetFromSQL(this.GetPluralizedName()) + " WHERE " + w;
                var obj = cmd.ExecuteScalar();
                items.Count = obj != null ? (int)obj : 0;

                items.Offset = offset;
                items.Limit = items.Items.Length;

                return items;

            }, nameof(SearchTeleradiologyOrdersFromStudies));
        }

        /// <summary>
        /// Searches the teleradiology orders from instances. If fails, throws an exception.
        /// </summary>
        /// <param name="offset">Offset.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="query">Query.</param>
        /// <param name="orderBys">Order bys.</param>
        public SearchedItems<TeleradiologyOrder> SearchTeleradiologyOrdersFromInstances(int offset, int limit, QueryBase query, OrderBy[] orderBys, bool? isShared = null, bool? favorite = null)
        {
            // Company-mode search in which the filter and the status range apply to instance rows
            // that carry their order and assignment columns.
            return DbExecute<SearchedItems<TeleradiologyOrder>>(cmd =>
            {
                string instanceTable = GetPluralizedName(nameof(Instance));

                string w = query.ToString();
                if (string.IsNullOrEmpty(w))
                {
                    return new SearchedItems<TeleradiologyOrder>(new TeleradiologyOrder[] { }, 0, offset);
                }

                // The status condition sits inside the instance subquery, which carries the order
                // joins from GetFromSQL.
                w += " AND Status BETWEEN 1 AND 30";

                this.IsShared = isShared;
                this.IsFavorite = favorite;
                this.IsTeleradiologyCompany = true;

                // A study enters the IN list only if one of its instances matches the filter while
                // joined to an order whose Status is within 1 to 30.
                string where = " WHERE StudyInstanceUID IN (SELECT StudyInstanceUID " + GetFromSQL(instanceTable) + " WHERE " + w + " GROUP BY StudyInstanceUID)";
                string orderby = GetOrderBySQL(orderBys);

                string sql = GetSelectSQLColumns() + where + orderby;

                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";

                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;
                LastQuery = sql;

                foreach (var queryParameter in query.GetParameters())
                {
                    if (cmd.Parameters.IndexOf("@" + queryParameter.Name) == -1)
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(queryParameter.Name, queryParameter.DbType, queryParameter.Value));
                    }
                }

                var serverTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                cmd.Parameters.Add(cmd.CreateParameter("ExpiresAt9999", DbType.DateTime, serverTime));
                cmd.Parameters.Add(cmd.CreateParameter("Account9999", DbType.String, FavoriteAccount));

                var items = new SearchedItems<TeleradiologyOrder>(cmd.EnumerateRecords(ToTeleradiologyOrder).ToArray());

                // The count uses the same extended filter inside the grouped instance subquery as
                // the IN list above.
                cmd.CommandText = "SELECT COUNT(*) FROM (SELECT StudyInstanceUID " + GetFromSQL(instanceTable) + " WHERE " + w + " GROUP BY StudyInstanceUID) x";
                var obj = cmd.ExecuteScalar();
                items.Count = obj != null ? (int)obj : 0;

                items.Offset = offset;
                items.Limit = items.Items.Length;

                return items;

            }, nameof(SearchTeleradiologyOrdersFromInstances));
        }

        /// <summary>
        /// Maps one company-mode row: order fields, then the current assignment's fields, then
        /// study fields. No and OrderedAt are read as non-null, unlike in ToTeleradiologyStudy, so
        /// every row passed here must carry a joined order.
        /// </summary>
        protected TeleradiologyOrder ToTeleradiologyOrder(IDataRecord record)
        {
            if (record == null) return null;

            var entity = new TeleradiologyOrder();


            if (!_teleradiologyOrderIndexies.ContainsKey("No")) { _teleradiologyOrderIndexies.Add("No", record.GetOrdinal("No")); }
            // No is the order's number. The assignment's own No is aliased to AssignmentNo, which
            // leaves this name to the order.
            entity.No = record.GetInt32(_teleradiologyOrderIndexies["No"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("ReadingStatus")) { _teleradiologyOrderIndexies.Add("ReadingStatus", record.GetOrdinal("ReadingStatus")); }
            entity.ReadingStatus = (TeleradiologyStatus)record.GetValueOrDefault<int>(_teleradiologyOrderIndexies["ReadingStatus"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("Priority")) { _teleradiologyOrderIndexies.Add("Priority", record.GetOrdinal("Priority")); }
            entity.Priority = (TeleradiologyPriority)record.GetValueOrDefault<int>(_teleradiologyOrderIndexies["Priority"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("PatientInformation")) { _teleradiologyOrderIndexies.Add("PatientInformation", record.GetOrdinal("PatientInformation")); }
            entity.PatientInformation = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["PatientInformation"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("OrderedAt")) { _teleradiologyOrderIndexies.Add("OrderedAt", record.GetOrdinal("OrderedAt")); }
            // OrderedAt is read as non-null. The Status filter guarantees a joined order on every
            // row these queries return.
            entity.OrderedAt = record.GetDateTime(_teleradiologyOrderIndexies["OrderedAt"]).ToKindUtc();

            if (!_teleradiologyOrderIndexies.ContainsKey("StudyInformation")) { _teleradiologyOrderIndexies.Add("StudyInformation", record.GetOrdinal("StudyInformation")); }
            entity.StudyInformation = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["StudyInformation"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("OrderedBy")) { _teleradiologyOrderIndexies.Add("OrderedBy", record.GetOrdinal("OrderedBy")); }
            entity.OrderedBy = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["OrderedBy"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("BodyParts")) { _teleradiologyOrderIndexies.Add("BodyParts", record.GetOrdinal("BodyParts")); }
            entity.BodyParts = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["BodyParts"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("AssignmentNo")) { _teleradiologyOrderIndexies.Add("AssignmentNo", record.GetOrdinal("AssignmentNo")); }
            // AssignmentNo becomes 0 when the order has no current assignment.
            entity.AssignmentNo = record.GetValueOrDefault<int>(_teleradiologyOrderIndexies["AssignmentNo"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("AssignedTo")) { _teleradiologyOrderIndexies.Add("AssignedTo", record.GetOrdinal("AssignedTo")); }
            // AssignedTo is NULL when the order has no current assignment joined.
            entity.AssignedTo = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["AssignedTo"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("AssignedBy")) { _teleradiologyOrderIndexies.Add("AssignedBy", record.GetOrdinal("AssignedBy")); }
            // AssignedBy is the assignment's Account column under its alias, kept apart from
            // OrderedBy, which is the order's Account.
            entity.AssignedBy = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["AssignedBy"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("ExpiresAt")) { _teleradiologyOrderIndexies.Add("ExpiresAt", record.GetOrdinal("ExpiresAt")); }
            // ExpiresAt, AssignedAt and ReadAt are NULL when unset, and UTC otherwise.
            entity.ExpiresAt = record.GetValueOrDefault<DateTime?>(_teleradiologyOrderIndexies["ExpiresAt"])?.ToKindUtc();

            if (!_teleradiologyOrderIndexies.ContainsKey("AssignedAt")) { _teleradiologyOrderIndexies.Add("AssignedAt", record.GetOrdinal("AssignedAt")); }
            entity.AssignedAt = record.GetValueOrDefault<DateTime?>(_teleradiologyOrderIndexies["AssignedAt"])?.ToKindUtc();

            if (!_teleradiologyOrderIndexies.ContainsKey("ReadAt")) { _teleradiologyOrderIndexies.Add("ReadAt", record.GetOrdinal("ReadAt")); }
            entity.ReadAt = record.GetValueOrDefault<DateTime?>(_teleradiologyOrderIndexies["ReadAt"])?.ToKindUtc();

            if (!_teleradiologyOrderIndexies.ContainsKey("AssignmentComments")) { _teleradiologyOrderIndexies.Add("AssignmentComments", record.GetOrdinal("AssignmentComments")); }
            // AssignmentComments is the assignment's Comments column under its alias.
            entity.AssignmentComments = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["AssignmentComments"]);


            if (!_teleradiologyOrderIndexies.ContainsKey("StudyInstanceUID")) { _teleradiologyOrderIndexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID")); }
            entity.StudyInstanceUID = record.GetString(_teleradiologyOrderIndexies["StudyInstanceUID"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("SpecificCharacterSet")) { _teleradiologyOrderIndexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet")); }
            entity.SpecificCharacterSet = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["SpecificCharacterSet"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("PatientID")) { _teleradiologyOrderIndexies.Add("PatientID", record.GetOrdinal("PatientID")); }
            entity.PatientID = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["PatientID"]);

            // Patient names are never returned in order listings. The column is not read, and the
            // name is set to empty.
            entity.PatientName = "";

            if (!_teleradiologyOrderIndexies.ContainsKey("ReferringPhysicianName")) { _teleradiologyOrderIndexies.Add("ReferringPhysicianName", record.GetOrdinal("ReferringPhysicianName")); }
            entity.ReferringPhysicianName = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["ReferringPhysicianName"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("PerformingPhysicianName")) { _teleradiologyOrderIndexies.Add("PerformingPhysicianName", record.GetOrdinal("PerformingPhysicianName")); }
            entity.PerformingPhysicianName = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["PerformingPhysicianName"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("PatientComments")) { _teleradiologyOrderIndexies.Add("PatientComments", record.GetOrdinal("PatientComments")); }
            entity.PatientComments = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["PatientComments"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("PatientBirthDate")) { _teleradiologyOrderIndexies.Add("PatientBirthDate", record.GetOrdinal("PatientBirthDate")); }
            entity.PatientBirthDate = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["PatientBirthDate"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("PatientSex")) { _teleradiologyOrderIndexies.Add("PatientSex", record.GetOrdinal("PatientSex")); }
            entity.PatientSex = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["PatientSex"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("PatientAge")) { _teleradiologyOrderIndexies.Add("PatientAge", record.GetOrdinal("PatientAge")); }
            entity.PatientAge = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["PatientAge"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("StudyDescription")) { _teleradiologyOrderIndexies.Add("StudyDescription", record.GetOrdinal("StudyDescription")); }
            entity.StudyDescription = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["StudyDescription"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("StudyID")) { _teleradiologyOrderIndexies.Add("StudyID", record.GetOrdinal("StudyID")); }
            entity.StudyID = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["StudyID"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("StudyDate")) { _teleradiologyOrderIndexies.Add("StudyDate", record.GetOrdinal("StudyDate")); }
            entity.StudyDate = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["StudyDate"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("StudyTime")) { _teleradiologyOrderIndexies.Add("StudyTime", record.GetOrdinal("StudyTime")); }
            entity.StudyTime = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["StudyTime"]).TrimMillisec();

            if (!_teleradiologyOrderIndexies.ContainsKey("AccessionNumber")) { _teleradiologyOrderIndexies.Add("AccessionNumber", record.GetOrdinal("AccessionNumber")); }
            entity.AccessionNumber = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["AccessionNumber"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("InstitutionName")) { _teleradiologyOrderIndexies.Add("InstitutionName", record.GetOrdinal("InstitutionName")); }
            entity.InstitutionName = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["InstitutionName"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("ModalitiesInStudy")) { _teleradiologyOrderIndexies.Add("ModalitiesInStudy", record.GetOrdinal("ModalitiesInStudy")); }
            entity.ModalitiesInStudy = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["ModalitiesInStudy"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("BodyPartsInStudy")) { _teleradiologyOrderIndexies.Add("BodyPartsInStudy", record.GetOrdinal("BodyPartsInStudy")); }
            entity.BodyPartsInStudy = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["BodyPartsInStudy"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("NumberOfStudyRelatedSeries")) { _teleradiologyOrderIndexies.Add("NumberOfStudyRelatedSeries", record.GetOrdinal("NumberOfStudyRelatedSeries")); }
            entity.NumberOfStudyRelatedSeries = record.GetValueOrDefault<int>(_teleradiologyOrderIndexies["NumberOfStudyRelatedSeries"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("NumberOfStudyRelatedInstances")) { _teleradiologyOrderIndexies.Add("NumberOfStudyRelatedInstances", record.GetOrdinal("NumberOfStudyRelatedInstances")); }
            entity.NumberOfStudyRelatedInstances = record.GetValueOrDefault<int>(_teleradiologyOrderIndexies["NumberOfStudyRelatedInstances"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("UpdatedAt")) { _teleradiologyOrderIndexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt")); }
            entity.UpdatedAt = record.GetDateTime(_teleradiologyOrderIndexies["UpdatedAt"]).ToKindUtc();

            if (!_teleradiologyOrderIndexies.ContainsKey("AETitle")) { _teleradiologyOrderIndexies.Add("AETitle", record.GetOrdinal("AETitle")); }
            entity.AETitle = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["AETitle"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("FileSize")) { _teleradiologyOrderIndexies.Add("FileSize", record.GetOrdinal("FileSize")); }
            entity.FileSize = record.GetInt64(_teleradiologyOrderIndexies["FileSize"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("Uploader")) { _teleradiologyOrderIndexies.Add("Uploader", record.GetOrdinal("Uploader")); }
            entity.Uploader = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["Uploader"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("Note")) { _teleradiologyOrderIndexies.Add("Note", record.GetOrdinal("Note")); }
            entity.Note = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["Note"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("IsShared")) { _teleradiologyOrderIndexies.Add("IsShared", record.GetOrdinal("IsShared")); }
            entity.IsShared = record.GetInt32(_teleradiologyOrderIndexies["IsShared"]) > 0;

            if (!_teleradiologyOrderIndexies.ContainsKey("CTDIvols")) { _teleradiologyOrderIndexies.Add("CTDIvols", record.GetOrdinal("CTDIvols")); }
            entity.CTDIvols = record.GetValueOrDefault<string>(_teleradiologyOrderIndexies["CTDIvols"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("TotalDLP")) { _teleradiologyOrderIndexies.Add("TotalDLP", record.GetOrdinal("TotalDLP")); }
            entity.TotalDLP = record.GetValueOrDefault<Double?>(_teleradiologyOrderIndexies["TotalDLP"]);

            if (!_teleradiologyOrderIndexies.ContainsKey("IsFavorite")) { _teleradiologyOrderIndexies.Add("IsFavorite", record.GetOrdinal("IsFavorite")); }
            entity.IsFavorite = record.GetInt32(_teleradiologyOrderIndexies["IsFavorite"]) > 0;

            if (!_teleradiologyOrderIndexies.ContainsKey("Institution")) { _teleradiologyOrderIndexies.Add("Institution", record.GetOrdinal("Institution")); }
            entity.Institution = record.GetValueOrDefault<int?>(_teleradiologyOrderIndexies["Institution"]);

            return entity;
        }

        #endregion

        #region teleradiology job - radiologist

        /// <summary>
        /// Enumerates the Teleradiology Jobs. If fails, throws an exception.
        /// </summary>
        /// <param name="orderBys">Order bys.</param>
        public IEnumerable<TeleradiologyJob> AllTeleradiologyJobs(params OrderBy[] orderBys)
        {
            // Lists the jobs assigned to the account given at construction, using the
            // radiologist-mode joins and ToTeleradiologyJob.
            return DbExecute<IEnumerable<TeleradiologyJob>>(cmd =>
            {
                // Radiologist mode uses the same joins and columns as company mode, and only the
                // WHERE clause and the mapper differ.
                IsTeleradiologyRadiologist = true;

                // Jobs are limited to the account given at construction, matched against the
                // assignment, with Status from 20 to 30 inclusive.
                string where = " WHERE AssignedTo = @AssignedTo AND Status BETWEEN 20 AND 30";
                string orderby = GetOrderBySQL(orderBys);

                // For example, with the account "r1", only rows whose current assignment names r1
                // and whose order Status is between 20 and 30 are returned. With the two-argument
                // constructor the account is empty.
                string sql = GetSelectSQLColumns() + where + orderby;

                cmd.CommandText = sql;

                var ps = GetSelectColumnsParameter();

                if (ps != null && ps.Length > 0)
                {
                    foreach (var p in ps)
                    {
                        cmd.AddParameter(p);
                    }
                }
                // AssignedTo is bound to the same account used for favourites. It is added after
                // the shared parameters and must not collide with them.
                cmd.Parameters.Add(cmd.CreateParameter("AssignedTo", DbType.String, FavoriteAccount));

                return cmd.EnumerateRecords(ToTeleradiologyJob);
            }, nameof(AllTeleradiologyJobs));
        }

        /// <summary>
        /// Enumerates the Teleradiology Jobs. If fails, throws an exception.
        /// </summary>
        /// <param name="orderBys">Order bys.</param>
        public SearchedItems<TeleradiologyJob> AllTeleradiologyJobs(int offset, int limit, OrderBy[] orderBys)
        {
            return DbExecute<SearchedItems<TeleradiologyJob>>(cmd =>
            {
                IsTeleradiologyRadiologist = true;

                // This bare condition is shared by the page query and the count, each of which
                // adds " WHERE " itself.
                string where = "AssignedTo = @AssignedTo AND Status BETWEEN 20 AND 30";
                string orderby = GetOrderBySQL(orderBys);

                string sql = GetSelectSQLColumns() + " WHERE " + where + orderby;

                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";

                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;

                var ps = GetSelectColumnsParameter();

                if (ps != null && ps.Length > 0)
                {
                    foreach (var p in ps)
                    {
                        cmd.AddParameter(p);
                    }
                }

                // @AssignedTo is bound before either query runs, and the count below needs it too.
                cmd.Parameters.Add(cmd.CreateParameter("AssignedTo", DbType.String, FavoriteAccount));

                var items = new SearchedItems<TeleradiologyJob>(cmd.EnumerateRecords(ToTeleradiologyJob).ToArray());

                cmd.CommandText = "SELECT COUNT(*) " + GetFromSQL(this.GetPluralizedName()) + " WHERE " + where;
                var obj = cmd.ExecuteScalar();
                items.Count = obj != null ? (int)obj : 0;

                items.Offset = offset;
                items.Limit = items.Items.Length;

                return items;
            }, nameof(AllTeleradiologyJobs));
        }

        /// <summary>
        /// Searches the teleradiology jobs from studies. If fails, throws an exception.
        /// </summary>
        /// <param name="offset">Offset.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="query">Query.</param>
        /// <param name="orderBys">Order bys.</param>
        public SearchedItems<TeleradiologyJob> SearchTeleradiologyJobsFromStudies(int offset, int limit, QueryBase query, OrderBy[] orderBys, bool? isShared = null, bool? favorite = null)
        {
            // Radiologist-mode search over studies. The caller's filter is combined with the
            // assignee and status conditions, and the rows are mapped with ToTeleradiologyJob.
            return DbExecute<SearchedItems<TeleradiologyJob>>(cmd =>
            {
                string w = query.ToString();
                if (string.IsNullOrEmpty(w))
                {
                    return new SearchedItems<TeleradiologyJob>(new TeleradiologyJob[] { }, 0, offset);
                }

                // The assignee and status conditions are appended after the empty-query check, and
                // the count below reuses the same text.
                w += " AND AssignedTo = @AssignedTo AND Status BETWEEN 20 AND 30";

                // The flags are set before any SQL is built, because GetOrderBySQL does not read
                // them but GetSelectSQLColumns and GetFromSQL do.
                this.IsShared = isShared;
                this.IsFavorite = favorite;
                this.IsTeleradiologyRadiologist = true;

                string orderby = GetOrderBySQL(orderBys);

                // For example, a filter "PatientID = @PatientID" becomes "PatientID = @PatientID
                // AND AssignedTo = @AssignedTo AND Status BETWEEN 20 AND 30".
                string sql = GetSelectSQLColumns() + " WHERE " + w + orderby;

                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";

                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;
                LastQuery = sql;

                foreach (var queryParameter in query.GetParameters())
                {
                    if (cmd.Parameters.IndexOf("@" + queryParameter.Name) == -1)
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(queryParameter.Name, queryParameter.DbType, queryParameter.Value));
                    }
                }

                var serverTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                cmd.Parameters.Add(cmd.CreateParameter("ExpiresAt9999", DbType.DateTime, serverTime));
                cmd.Parameters.Add(cmd.CreateParameter("Account9999", DbType.String, FavoriteAccount));
                // AssignedTo is bound once because @AssignedTo appears in the appended filter of
                // both the page query and the count.
                cmd.Parameters.Add(cmd.CreateParameter("AssignedTo", DbType.String, FavoriteAccount));

                var items = new SearchedItems<TeleradiologyJob>(cmd.EnumerateRecords(ToTeleradiologyJob).ToArray());

                cmd.CommandText = "SELECT COUNT(*) " + GetFromSQL(this.GetPluralizedName()) + " WHERE " + w;
                var obj = cmd.ExecuteScalar();
                items.Count = obj != null ? (int)obj : 0;

                items.Offset = offset;
                items.Limit = items.Items.Length;

                return items;

            }, nameof(SearchTeleradiologyJobsFromStudies));
        }

        /// <summary>
        /// Searches the teleradiology jobs from instances. If fails, throws an exception.
        /// </summary>
        /// <param name="offset">Offset.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="query">Query.</param>
        /// <param name="orderBys">Order bys.</param>
        public SearchedItems<TeleradiologyJob> SearchTeleradiologyJobsFromInstances(int offset, int limit, QueryBase query, OrderBy[] orderBys, bool? isShared = null, bool? favorite = null)
        {
            // Radiologist-mode search in which the filter, the assignee and the status range apply
            // to instance rows that carry their order and assignment columns.
            return DbExecute<SearchedItems<TeleradiologyJob>>(cmd =>
            {
                string instanceTable = GetPluralizedName(nameof(Instance));

                string w = query.ToString();
                if (string.IsNullOrEmpty(w))
                {
                    return new SearchedItems<TeleradiologyJob>(new TeleradiologyJob[] { }, 0, offset);
                }

                // These conditions sit inside the instance subquery, where the assignment join
                // from GetFromSQL makes AssignedTo available.
                w += " AND AssignedTo = @AssignedTo AND Status BETWEEN 20 AND 30";


                this.IsShared = isShared;
                this.IsFavorite = favorite;
                this.IsTeleradiologyRadiologist = true;

                // A study qualifies only if one of its matching instances joins to a live order
                // with Status from 20 to 30 that is currently assigned to this account.
                string where = " WHERE StudyInstanceUID IN (SELECT StudyInstanceUID " + GetFromSQL(instanceTable) + " WHERE " + w + " GROUP BY StudyInstanceUID)";
                string orderby = GetOrderBySQL(orderBys);

                string sql = GetSelectSQLColumns() + where + orderby;

                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";

                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;
                LastQuery = sql;

                foreach (var queryParameter in query.GetParameters())
                {
                    if (cmd.Parameters.IndexOf("@" + queryParameter.Name) == -1)
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(queryParameter.Name, queryParameter.DbType, queryParameter.Value));
                    }
                }

                var serverTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                cmd.Parameters.Add(cmd.CreateParameter("ExpiresAt9999", DbType.DateTime, serverTime));
                cmd.Parameters.Add(cmd.CreateParameter("Account9999", DbType.String, FavoriteAccount));
                cmd.Parameters.Add(cmd.CreateParameter("AssignedTo", DbType.String, FavoriteAccount));

                var items = new SearchedItems<TeleradiologyJob>(cmd.EnumerateRecords(ToTeleradiologyJob).ToArray());

                cmd.CommandText = "SELECT COUNT(*) FROM (SELECT StudyInstanceUID " + GetFromSQL(instanceTable) + " WHERE " + w + " GROUP BY StudyInstanceUID) x";
                var obj = cmd.ExecuteScalar();
                items.Count = obj != null ? (int)obj : 0;

                items.Offset = offset;
                items.Limit = items.Items.Length;


                return items;
            }, nameof(SearchTeleradiologyJobsFromInstances));
        }

        protected TeleradiologyJob ToTeleradiologyJob(IDataRecord record)
        {
            if (record == null) return null;

            var entity = new TeleradiologyJob();

            if (!_teleradiologyJobIndexies.ContainsKey("No")) { _teleradiologyJobIndexies.Add("No", record.GetOrdinal("No")); }
            entity.No = record.GetInt32(_teleradiologyJobIndexies["No"]);

            if (!_teleradiologyJobIndexies.ContainsKey("ReadingStatus")) { _teleradiologyJobIndexies.Add("ReadingStatus", record.GetOrdinal("ReadingStatus")); }
            entity.ReadingStatus = (TeleradiologyStatus)record.GetValueOrDefault<int>(_teleradiologyJobIndexies["ReadingStatus"]);

            if (!_teleradiologyJobIndexies.ContainsKey("Priority")) { _teleradiologyJobIndexies.Add("Priority", record.GetOrdinal("Priority")); }
            // Priority and ReadingStatus fall back to 0 when the column is NULL.
            entity.Priority = (TeleradiologyPriority)record.GetValueOrDefault<int>(_teleradiologyJobIndexies["Priority"]);

            if (!_teleradiologyJobIndexies.ContainsKey("PatientInformation")) { _teleradiologyJobIndexies.Add("PatientInformation", record.GetOrdinal("PatientInformation")); }
            entity.PatientInformation = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["PatientInformation"]);

            if (!_teleradiologyJobIndexies.ContainsKey("OrderedAt")) { _teleradiologyJobIndexies.Add("OrderedAt", record.GetOrdinal("OrderedAt")); }
            // OrderedAt is read without NULL handling, as in ToTeleradiologyOrder.
            entity.OrderedAt = record.GetDateTime(_teleradiologyJobIndexies["OrderedAt"]).ToKindUtc();

            if (!_teleradiologyJobIndexies.ContainsKey("AssignmentNo")) { _teleradiologyJobIndexies.Add("AssignmentNo", record.GetOrdinal("AssignmentNo")); }
            entity.AssignmentNo = record.GetValueOrDefault<int>(_teleradiologyJobIndexies["AssignmentNo"]);

            if (!_teleradiologyJobIndexies.ContainsKey("StudyInformation")) { _teleradiologyJobIndexies.Add("StudyInformation", record.GetOrdinal("StudyInformation")); }
            entity.StudyInformation = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["StudyInformation"]);

            if (!_teleradiologyJobIndexies.ContainsKey("AssignedTo")) { _teleradiologyJobIndexies.Add("AssignedTo", record.GetOrdinal("AssignedTo")); }
            // On rows that pass the AssignedTo filter, this value equals the account given at
            // construction.
            entity.AssignedTo = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["AssignedTo"]);

            if (!_teleradiologyJobIndexies.ContainsKey("AssignedBy")) { _teleradiologyJobIndexies.Add("AssignedBy", record.GetOrdinal("AssignedBy")); }
            entity.AssignedBy = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["AssignedBy"]);

            if (!_teleradiologyJobIndexies.ContainsKey("BodyParts")) { _teleradiologyJobIndexies.Add("BodyParts", record.GetOrdinal("BodyParts")); }
            entity.BodyParts = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["BodyParts"]);
            

            if (!_teleradiologyJobIndexies.ContainsKey("ExpiresAt")) { _teleradiologyJobIndexies.Add("ExpiresAt", record.GetOrdinal("ExpiresAt")); }
            entity.ExpiresAt = record.GetValueOrDefault<DateTime?>(_teleradiologyJobIndexies["ExpiresAt"])?.ToKindUtc();

            if (!_teleradiologyJobIndexies.ContainsKey("AssignedAt")) { _teleradiologyJobIndexies.Add("AssignedAt", record.GetOrdinal("AssignedAt")); }
            entity.AssignedAt = record.GetValueOrDefault<DateTime?>(_teleradiologyJobIndexies["AssignedAt"])?.ToKindUtc();

            if (!_teleradiologyJobIndexies.ContainsKey("ReadAt")) { _teleradiologyJobIndexies.Add("ReadAt", record.GetOrdinal("ReadAt")); }
            entity.ReadAt = record.GetValueOrDefault<DateTime?>(_teleradiologyJobIndexies["ReadAt"])?.ToKindUtc();

            if (!_teleradiologyJobIndexies.ContainsKey("AssignmentComments")) { _teleradiologyJobIndexies.Add("AssignmentComments", record.GetOrdinal("AssignmentComments")); }
            entity.AssignmentComments = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["AssignmentComments"]);


            if (!_teleradiologyJobIndexies.ContainsKey("StudyInstanceUID")) { _teleradiologyJobIndexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID")); }
            entity.StudyInstanceUID = record.GetString(_teleradiologyJobIndexies["StudyInstanceUID"]);

            if (!_teleradiologyJobIndexies.ContainsKey("SpecificCharacterSet")) { _teleradiologyJobIndexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet")); }
            entity.SpecificCharacterSet = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["SpecificCharacterSet"]);

            if (!_teleradiologyJobIndexies.ContainsKey("PatientID")) { _teleradiologyJobIndexies.Add("PatientID", record.GetOrdinal("PatientID")); }
            entity.PatientID = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["PatientID"]);

            // Patient names are never returned in job listings either.
            entity.PatientName = "";

            if (!_teleradiologyJobIndexies.ContainsKey("ReferringPhysicianName")) { _teleradiologyJobIndexies.Add("ReferringPhysicianName", record.GetOrdinal("ReferringPhysicianName")); }
            entity.ReferringPhysicianName = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["ReferringPhysicianName"]);

            if (!_teleradiologyJobIndexies.ContainsKey("PerformingPhysicianName")) { _teleradiologyJobIndexies.Add("PerformingPhysicianName", record.GetOrdinal("PerformingPhysicianName")); }
            entity.PerformingPhysicianName = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["PerformingPhysicianName"]);

            if (!_teleradiologyJobIndexies.ContainsKey("PatientComments")) { _teleradiologyJobIndexies.Add("PatientComments", record.GetOrdinal("PatientComments")); }
            entity.PatientComments = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["PatientComments"]);

            if (!_teleradiologyJobIndexies.ContainsKey("PatientBirthDate")) { _teleradiologyJobIndexies.Add("PatientBirthDate", record.GetOrdinal("PatientBirthDate")); }
            entity.PatientBirthDate = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["PatientBirthDate"]);

            if (!_teleradiologyJobIndexies.ContainsKey("PatientSex")) { _teleradiologyJobIndexies.Add("PatientSex", record.GetOrdinal("PatientSex")); }
            entity.PatientSex = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["PatientSex"]);

            if (!_teleradiologyJobIndexies.ContainsKey("PatientAge")) { _teleradiologyJobIndexies.Add("PatientAge", record.GetOrdinal("PatientAge")); }
            entity.PatientAge = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["PatientAge"]);

            if (!_teleradiologyJobIndexies.ContainsKey("StudyDescription")) { _teleradiologyJobIndexies.Add("StudyDescription", record.GetOrdinal("StudyDescription")); }
            entity.StudyDescription = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["StudyDescription"]);

            if (!_teleradiologyJobIndexies.ContainsKey("StudyID")) { _teleradiologyJobIndexies.Add("StudyID", record.GetOrdinal("StudyID")); }
            entity.StudyID = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["StudyID"]);

            if (!_teleradiologyJobIndexies.ContainsKey("StudyDate")) { _teleradiologyJobIndexies.Add("StudyDate", record.GetOrdinal("StudyDate")); }
            entity.StudyDate = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["StudyDate"]);

            if (!_teleradiologyJobIndexies.ContainsKey("StudyTime")) { _teleradiologyJobIndexies.Add("StudyTime", record.GetOrdinal("StudyTime")); }
            entity.StudyTime = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["StudyTime"]).TrimMillisec();

            if (!_teleradiologyJobIndexies.ContainsKey("AccessionNumber")) { _teleradiologyJobIndexies.Add("AccessionNumber", record.GetOrdinal("AccessionNumber")); }
            entity.AccessionNumber = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["AccessionNumber"]);

            if (!_teleradiologyJobIndexies.ContainsKey("InstitutionName")) { _teleradiologyJobIndexies.Add("InstitutionName", record.GetOrdinal("InstitutionName")); }
            entity.InstitutionName = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["InstitutionName"]);

            if (!_teleradiologyJobIndexies.ContainsKey("ModalitiesInStudy")) { _teleradiologyJobIndexies.Add("ModalitiesInStudy", record.GetOrdinal("ModalitiesInStudy")); }
            entity.ModalitiesInStudy = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["ModalitiesInStudy"]);

            if (!_teleradiologyJobIndexies.ContainsKey("BodyPartsInStudy")) { _teleradiologyJobIndexies.Add("BodyPartsInStudy", record.GetOrdinal("BodyPartsInStudy")); }
            entity.BodyPartsInStudy = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["BodyPartsInStudy"]);

            if (!_teleradiologyJobIndexies.ContainsKey("NumberOfStudyRelatedSeries")) { _teleradiologyJobIndexies.Add("NumberOfStudyRelatedSeries", record.GetOrdinal("NumberOfStudyRelatedSeries")); }
            entity.NumberOfStudyRelatedSeries = record.GetValueOrDefault<int>(_teleradiologyJobIndexies["NumberOfStudyRelatedSeries"]);

            if (!_teleradiologyJobIndexies.ContainsKey("NumberOfStudyRelatedInstances")) { _teleradiologyJobIndexies.Add("NumberOfStudyRelatedInstances", record.GetOrdinal("NumberOfStudyRelatedInstances")); }
            entity.NumberOfStudyRelatedInstances = record.GetValueOrDefault<int>(_teleradiologyJobIndexies["NumberOfStudyRelatedInstances"]);

            if (!_teleradiologyJobIndexies.ContainsKey("UpdatedAt")) { _teleradiologyJobIndexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt")); }
            entity.UpdatedAt = record.GetDateTime(_teleradiologyJobIndexies["UpdatedAt"]).ToKindUtc();

            if (!_teleradiologyJobIndexies.ContainsKey("ReportStatus")) { _teleradiologyJobIndexies.Add("ReportStatus", record.GetOrdinal("ReportStatus")); }
            // Only the job mapper reads ReportStatus among the teleradiology shapes.
            entity.ReportStatus = (ReportStatus)(record.GetInt32(_teleradiologyJobIndexies["ReportStatus"]));

            if (!_teleradiologyJobIndexies.ContainsKey("AETitle")) { _teleradiologyJobIndexies.Add("AETitle", record.GetOrdinal("AETitle")); }
            entity.AETitle = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["AETitle"]);

            if (!_teleradiologyJobIndexies.ContainsKey("FileSize")) { _teleradiologyJobIndexies.Add("FileSize", record.GetOrdinal("FileSize")); }
            entity.FileSize = record.GetInt64(_teleradiologyJobIndexies["FileSize"]);

            if (!_teleradiologyJobIndexies.ContainsKey("Note")) { _teleradiologyJobIndexies.Add("Note", record.GetOrdinal("Note")); }
            entity.Note = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["Note"]);

            if (!_teleradiologyJobIndexies.ContainsKey("IsShared")) { _teleradiologyJobIndexies.Add("IsShared", record.GetOrdinal("IsShared")); }
            entity.IsShared = record.GetInt32(_teleradiologyJobIndexies["IsShared"]) > 0;

            if (!_teleradiologyJobIndexies.ContainsKey("CTDIvols")) { _teleradiologyJobIndexies.Add("CTDIvols", record.GetOrdinal("CTDIvols")); }
            entity.CTDIvols = record.GetValueOrDefault<string>(_teleradiologyJobIndexies["CTDIvols"]);

            if (!_teleradiologyJobIndexies.ContainsKey("TotalDLP")) { _teleradiologyJobIndexies.Add("TotalDLP", record.GetOrdinal("TotalDLP")); }
            entity.TotalDLP = record.GetValueOrDefault<Double?>(_teleradiologyJobIndexies["TotalDLP"]);

            if (!_teleradiologyJobIndexies.ContainsKey("IsFavorite")) { _teleradiologyJobIndexies.Add("IsFavorite", record.GetOrdinal("IsFavorite")); }
            // IsFavorite is the last column read. Institution, which the other three mappers read,
            // is not read here.
            entity.IsFavorite = record.GetInt32(_teleradiologyJobIndexies["IsFavorite"]) > 0;

            return entity;
        }

        #endregion
    }
}

#pragma warning restore 1591
