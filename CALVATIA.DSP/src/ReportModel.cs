/*
 * Turns database rows into Report entities keyed by an integer No, listing the highest No first by
 * default. ToEntity caches column ordinals on the first record it sees and maps the study
 * identifier, an optional Name, the status and a document count.
 */
using System.Data;
using System.Collections.Generic;

using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP {
    public class ReportModel : EntityDbModel<Report, int> {
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("No", SortOrder.DESC), };
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected ReportModel() : base() {
        }

        public ReportModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) {
        }

        protected override OrderBy[] DefaultOrderBys {
            get { return _defaultOrderBys; }
        }

        protected override Report ToEntity(IDataRecord record) {
            if (record == null) return null;

            /// int
            if (!_indexies.ContainsKey("No")) _indexies.Add("No", record.GetOrdinal("No"));
            Report entity = new Report(record.GetInt32(_indexies["No"]));

            /// string
            if (!_indexies.ContainsKey("StudyInstanceUID")) _indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID"));
            // StudyInstanceUID is read with GetString, so it must be present; only Name may be
            // null.
            entity.StudyInstanceUID = record.GetString(_indexies["StudyInstanceUID"]);

            /// string
            if (!_indexies.ContainsKey("Name")) _indexies.Add("Name", record.GetOrdinal("Name"));
            entity.Name = record.GetValueOrDefault<string>(_indexies["Name"]);

            /// ReportStatus
            if (!_indexies.ContainsKey("Status")) _indexies.Add("Status", record.GetOrdinal("Status"));
            // The status integer is cast to ReportStatus unchecked, so undefined values are kept
            // as they are.
            entity.Status = (ReportStatus)record.GetInt32(_indexies["Status"]);

            /// int
            if (!_indexies.ContainsKey("DocumentCount")) _indexies.Add("DocumentCount", record.GetOrdinal("DocumentCount"));
            // DocumentCount is taken straight from the row rather than counted here.
            entity.DocumentCount = record.GetInt32(_indexies["DocumentCount"]);

            return entity;
        }
    }
}
