/*
 * Turns database rows into Document entities for the generic EntityDbModel base, which is keyed by
 * Guid and ordered by UpdatedAt descending by default. ToEntity looks up each column ordinal by
 * name once, caches it in _indexies, and reuses it for every later row. This means one instance
 * assumes the same column layout for all the records it maps. Most text columns come out as empty
 * strings rather than null, while the id, status and timestamp columns are read with typed
 * getters.
 */
using System.Data;
using System.Collections.Generic;

using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP {
    public class DocumentModel : EntityDbModel<Document, System.Guid> {
        /// <summary>
        /// Newest documents come first, and DefaultOrderBys hands back this same array instance on
        /// every call.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("UpdatedAt", SortOrder.DESC), };
        /// <summary>
        /// Maps column names to ordinals and is filled lazily by ToEntity. Each stored ordinal is
        /// reused for every later record, so records with a different column order mapped through
        /// the same instance would read the wrong columns.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(32);

        /// <summary>
        /// The parameterless constructor is open only to subclasses; the public one forwards the
        /// connection and prefix to the base.
        /// </summary>
        protected DocumentModel() : base() {
        }

        public DocumentModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) {
        }

        protected override OrderBy[] DefaultOrderBys {
            get { return _defaultOrderBys; }
        }

        protected override Document ToEntity(IDataRecord record) {
            // A null record yields a null entity instead of an exception.
            if (record == null) return null;

            /// System.Guid
            if (!_indexies.ContainsKey("Id")) _indexies.Add("Id", record.GetOrdinal("Id"));
            Document entity = new Document(record.GetGuid(_indexies["Id"]));

            /// int
            if (!_indexies.ContainsKey("Report")) _indexies.Add("Report", record.GetOrdinal("Report"));
            entity.Report = record.GetInt32(_indexies["Report"]);

            /// string
            if (!_indexies.ContainsKey("Findings")) _indexies.Add("Findings", record.GetOrdinal("Findings"));
            // When GetValueOrDefault yields null, the ?? substitutes an empty string, so Findings,
            // Impression, Comments and Row_1 to Row_7 are never null after mapping.
            entity.Findings = record.GetValueOrDefault<string>(_indexies["Findings"]) ?? "";

            /// string
            if (!_indexies.ContainsKey("Impression")) _indexies.Add("Impression", record.GetOrdinal("Impression"));
            entity.Impression = record.GetValueOrDefault<string>(_indexies["Impression"]) ?? "";

            /// string
            if (!_indexies.ContainsKey("Comments")) _indexies.Add("Comments", record.GetOrdinal("Comments"));
            entity.Comments = record.GetValueOrDefault<string>(_indexies["Comments"]) ?? "";

            /// string
            if (!_indexies.ContainsKey("Row_1")) _indexies.Add("Row_1", record.GetOrdinal("Row_1"));
            entity.Row_1 = record.GetValueOrDefault<string>(_indexies["Row_1"]) ?? "";

            /// string
            if (!_indexies.ContainsKey("Row_2")) _indexies.Add("Row_2", record.GetOrdinal("Row_2"));
            entity.Row_2 = record.GetValueOrDefault<string>(_indexies["Row_2"]) ?? "";

            /// string
            if (!_indexies.ContainsKey("Row_3")) _indexies.Add("Row_3", record.GetOrdinal("Row_3"));
            entity.Row_3 = record.GetValueOrDefault<string>(_indexies["Row_3"]) ?? "";

            /// string
            if (!_indexies.ContainsKey("Row_4")) _indexies.Add("Row_4", record.GetOrdinal("Row_4"));
            entity.Row_4 = record.GetValueOrDefault<string>(_indexies["Row_4"]) ?? "";

            /// string
            if (!_indexies.ContainsKey("Row_5")) _indexies.Add("Row_5", record.GetOrdinal("Row_5"));
            entity.Row_5 = record.GetValueOrDefault<string>(_indexies["Row_5"]) ?? "";

            /// string
            if (!_indexies.ContainsKey("Row_6")) _indexies.Add("Row_6", record.GetOrdinal("Row_6"));
            entity.Row_6 = record.GetValueOrDefault<string>(_indexies["Row_6"]) ?? "";

            /// string
            if (!_indexies.ContainsKey("Row_7")) _indexies.Add("Row_7", record.GetOrdinal("Row_7"));
            entity.Row_7 = record.GetValueOrDefault<string>(_indexies["Row_7"]) ?? "";

            /// string
            if (!_indexies.ContainsKey("Title")) _indexies.Add("Title", record.GetOrdinal("Title"));
            // Unlike the text fields above, Title keeps a null from GetValueOrDefault as null.
            entity.Title = record.GetValueOrDefault<string>(_indexies["Title"]);

            /// string
            if (!_indexies.ContainsKey("Account")) _indexies.Add("Account", record.GetOrdinal("Account"));
            // Account is read with GetString instead of GetValueOrDefault, so this column is
            // expected to hold a value in every row.
            entity.Account = record.GetString(_indexies["Account"]);

            /// DocumentStatus
            if (!_indexies.ContainsKey("Status")) _indexies.Add("Status", record.GetOrdinal("Status"));
            // The cast does not check that the integer is a defined DocumentStatus member, so an
            // unlisted value such as 99 is kept as (DocumentStatus)99.
            entity.Status = (DocumentStatus)record.GetInt32(_indexies["Status"]);

            /// DateTime
            if (!_indexies.ContainsKey("UpdatedAt")) _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            // UpdatedAt is required here and also drives the default ordering.
            entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();

            return entity;
        }
    }
}
