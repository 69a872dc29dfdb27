/*
 * Turns database rows into ModalityWork entities keyed by the StudyInstanceUID string, ordered by
 * CreatedAt descending by default. ToEntity resolves each column ordinal by name on first use,
 * caches it in _indexies, and reuses it for every later record mapped by the same instance.
 * Optional text and nullable timestamps stay null when absent. StudyInstanceUID, PatientID,
 * Account, CreatedAt, UpdatedAt, Disabled and ReportStatus are read with typed getters that expect
 * a value. Dates and times that are not timestamps, such as the birth date and study date, are
 * kept as raw strings.
 */
using System.Data;
using System.Collections.Generic;

using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP {
    public class ModalityWorkModel : EntityDbModel<ModalityWork, string> {
        /// <summary>
        /// The most recently created work items come first.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("CreatedAt", SortOrder.DESC), };
        /// <summary>
        /// This caches column ordinals the same way the other entity models do. Its initial
        /// capacity of 64 exceeds the 32 columns read below, so the dictionary does not grow while
        /// it is filled.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(64);

        /// <summary>
        /// The parameterless constructor is for subclasses only; the public one passes the
        /// connection and prefix on to the base.
        /// </summary>
        protected ModalityWorkModel() : base() {
        }

        public ModalityWorkModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) {
        }

        protected override OrderBy[] DefaultOrderBys {
            get { return _defaultOrderBys; }
        }

        protected override ModalityWork ToEntity(IDataRecord record) {
            // A null record maps to null rather than throwing.
            if (record == null) return null;

            /// string
            if (!_indexies.ContainsKey("StudyInstanceUID")) _indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID"));
            // StudyInstanceUID is the key handed to the entity constructor. It is read with
            // GetString, so the column is expected to be non-null.
            ModalityWork entity = new ModalityWork(record.GetString(_indexies["StudyInstanceUID"]));

            /// string
            if (!_indexies.ContainsKey("AccessionNumber")) _indexies.Add("AccessionNumber", record.GetOrdinal("AccessionNumber"));
            // Optional text uses GetValueOrDefault with no ?? fallback, so unlike the text fields
            // in DocumentModel these properties can stay null.
            entity.AccessionNumber = record.GetValueOrDefault<string>(_indexies["AccessionNumber"]);

            /// string
            if (!_indexies.ContainsKey("Allergies")) _indexies.Add("Allergies", record.GetOrdinal("Allergies"));
            entity.Allergies = record.GetValueOrDefault<string>(_indexies["Allergies"]);

            /// DateTime
            if (!_indexies.ContainsKey("CreatedAt")) _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            // CreatedAt and UpdatedAt are required timestamps, read with GetDateTime and passed
            // through ToKindUtc.
            entity.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();

            /// DateTime
            if (!_indexies.ContainsKey("UpdatedAt")) _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();

            /// bool
            if (!_indexies.ContainsKey("Disabled")) _indexies.Add("Disabled", record.GetOrdinal("Disabled"));
            // Disabled is stored as an integer: 0 maps to false, and any other value, for example
            // 1 or -1, maps to true.
            entity.IsDisabled = record.GetInt32(_indexies["Disabled"]) == 0 ? false : true;

            /// string
            if (!_indexies.ContainsKey("Modality")) _indexies.Add("Modality", record.GetOrdinal("Modality"));
            entity.Modality = record.GetValueOrDefault<string>(_indexies["Modality"]);

            /// string
            if (!_indexies.ContainsKey("AETitle")) _indexies.Add("AETitle", record.GetOrdinal("AETitle"));
            entity.AETitle = record.GetValueOrDefault<string>(_indexies["AETitle"]);

            /// string
            if (!_indexies.ContainsKey("PatientBirthDate")) _indexies.Add("PatientBirthDate", record.GetOrdinal("PatientBirthDate"));
            // The birth date is kept as text, as are the scheduled step start date and time and
            // the study date and time below; no date parsing happens here.
            entity.PatientBirthDate = record.GetValueOrDefault<string>(_indexies["PatientBirthDate"]);

            /// string
            if (!_indexies.ContainsKey("PatientComments")) _indexies.Add("PatientComments", record.GetOrdinal("PatientComments"));
            entity.PatientComments = record.GetValueOrDefault<string>(_indexies["PatientComments"]);

            /// string
            if (!_indexies.ContainsKey("PatientID")) _indexies.Add("PatientID", record.GetOrdinal("PatientID"));
            // PatientID and Account use GetString, so unlike the neighbouring patient fields they
            // are treated as mandatory.
            entity.PatientID = record.GetString(_indexies["PatientID"]);

            /// string
            if (!_indexies.ContainsKey("Account")) _indexies.Add("Account", record.GetOrdinal("Account"));
            entity.Account = record.GetString(_indexies["Account"]);

            /// string
            if (!_indexies.ContainsKey("PatientName")) _indexies.Add("PatientName", record.GetOrdinal("PatientName"));
            entity.PatientName = record.GetValueOrDefault<string>(_indexies["PatientName"]);

            /// string
            if (!_indexies.ContainsKey("PatientSex")) _indexies.Add("PatientSex", record.GetOrdinal("PatientSex"));
            entity.PatientSex = record.GetValueOrDefault<string>(_indexies["PatientSex"]);

            /// string
            if (!_indexies.ContainsKey("PatientAge")) _indexies.Add("PatientAge", record.GetOrdinal("PatientAge"));
            entity.PatientAge = record.GetValueOrDefault<string>(_indexies["PatientAge"]);

            /// string
            if (!_indexies.ContainsKey("PerformingPhysicianName")) _indexies.Add("PerformingPhysicianName", record.GetOrdinal("PerformingPhysicianName"));
            entity.PerformingPhysicianName = record.GetValueOrDefault<string>(_indexies["PerformingPhysicianName"]);

            /// DateTime?
            if (!_indexies.ContainsKey("ReceivedAt")) _indexies.Add("ReceivedAt", record.GetOrdinal("ReceivedAt"));
            // For nullable timestamps, ?. calls ToKindUtc only when a value is present, so a
            // missing ReceivedAt stays null. SendAt and DeletedAt follow the same pattern.
            entity.ReceivedAt = record.GetValueOrDefault<System.DateTime?>(_indexies["ReceivedAt"])?.ToKindUtc();

            /// string
            if (!_indexies.ContainsKey("ReferringPhysicianName")) _indexies.Add("ReferringPhysicianName", record.GetOrdinal("ReferringPhysicianName"));
            entity.ReferringPhysicianName = record.GetValueOrDefault<string>(_indexies["ReferringPhysicianName"]);

            /// string
            if (!_indexies.ContainsKey("ScheduledProcedureStepDescription")) _indexies.Add("ScheduledProcedureStepDescription", record.GetOrdinal("ScheduledProcedureStepDescription"));
            entity.ScheduledProcedureStepDescription = record.GetValueOrDefault<string>(_indexies["ScheduledProcedureStepDescription"]);

            /// string
            if (!_indexies.ContainsKey("ScheduledProcedureStepID")) _indexies.Add("ScheduledProcedureStepID", record.GetOrdinal("ScheduledProcedureStepID"));
            entity.ScheduledProcedureStepID = record.GetValueOrDefault<string>(_indexies["ScheduledProcedureStepID"]);

            /// string
            if (!_indexies.ContainsKey("ScheduledProcedureStepStartDate")) _indexies.Add("ScheduledProcedureStepStartDate", record.GetOrdinal("ScheduledProcedureStepStartDate"));
            entity.ScheduledProcedureStepStartDate = record.GetValueOrDefault<string>(_indexies["ScheduledProcedureStepStartDate"]);

            /// string
            if (!_indexies.ContainsKey("ScheduledProcedureStepStartTime")) _indexies.Add("ScheduledProcedureStepStartTime", record.GetOrdinal("ScheduledProcedureStepStartTime"));
            entity.ScheduledProcedureStepStartTime = record.GetValueOrDefault<string>(_indexies["ScheduledProcedureStepStartTime"]);

            /// string
            if (!_indexies.ContainsKey("ScheduledStationAETitle")) _indexies.Add("ScheduledStationAETitle", record.GetOrdinal("ScheduledStationAETitle"));
            entity.ScheduledStationAETitle = record.GetValueOrDefault<string>(_indexies["ScheduledStationAETitle"]);

            /// string
            if (!_indexies.ContainsKey("ScheduledStationName")) _indexies.Add("ScheduledStationName", record.GetOrdinal("ScheduledStationName"));
            entity.ScheduledStationName = record.GetValueOrDefault<string>(_indexies["ScheduledStationName"]);

            /// DateTime?
            if (!_indexies.ContainsKey("SendAt")) _indexies.Add("SendAt", record.GetOrdinal("SendAt"));
            entity.SendAt = record.GetValueOrDefault<System.DateTime?>(_indexies["SendAt"])?.ToKindUtc();

            /// DateTime?
            if (!_indexies.ContainsKey("DeletedAt")) _indexies.Add("DeletedAt", record.GetOrdinal("DeletedAt"));
            entity.DeletedAt = record.GetValueOrDefault<System.DateTime?>(_indexies["DeletedAt"])?.ToKindUtc();

            /// string
            if (!_indexies.ContainsKey("SpecificCharacterSet")) _indexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet"));
            entity.SpecificCharacterSet = record.GetValueOrDefault<string>(_indexies["SpecificCharacterSet"]);

            /// string
            if (!_indexies.ContainsKey("StudyDate")) _indexies.Add("StudyDate", record.GetOrdinal("StudyDate"));
            entity.StudyDate = record.GetValueOrDefault<string>(_indexies["StudyDate"]);

            /// string
            if (!_indexies.ContainsKey("StudyDescription")) _indexies.Add("StudyDescription", record.GetOrdinal("StudyDescription"));
            entity.StudyDescription = record.GetValueOrDefault<string>(_indexies["StudyDescription"]);

            /// string
            if (!_indexies.ContainsKey("StudyID")) _indexies.Add("StudyID", record.GetOrdinal("StudyID"));
            entity.StudyID = record.GetValueOrDefault<string>(_indexies["StudyID"]);

            /// string
            if (!_indexies.ContainsKey("StudyTime")) _indexies.Add("StudyTime", record.GetOrdinal("StudyTime"));
            entity.StudyTime = record.GetValueOrDefault<string>(_indexies["StudyTime"]);

            /// ReportStatus
            if (!_indexies.ContainsKey("ReportStatus")) _indexies.Add("ReportStatus", record.GetOrdinal("ReportStatus"));
            // The integer is cast to ReportStatus without a range check, so an undefined value
            // passes through unchanged.
            entity.ReportStatus = (ReportStatus)record.GetInt32(_indexies["ReportStatus"]);

            return entity;
        }
    }
}
