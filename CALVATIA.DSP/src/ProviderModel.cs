/*
 * Turns database rows into Provider entities keyed by an integer No, with No as the default sort
 * column. ToEntity caches each column ordinal on first use and reuses it for later records. Only
 * Connector may be null; every other column is read with a typed getter that expects a value.
 */
using System.Data;
using System.Collections.Generic;

using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP {
    public class ProviderModel : EntityDbModel<Provider, int> {
        /// <summary>
        /// No direction is given here, so the OrderBy constructor's default direction applies.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("No"), };
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected ProviderModel() : base() {
        }

        public ProviderModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) {
        }

        protected override OrderBy[] DefaultOrderBys {
            get { return _defaultOrderBys; }
        }

        protected override Provider ToEntity(IDataRecord record) {
            // A null record produces a null entity.
            if (record == null) return null;

            /// int
            if (!_indexies.ContainsKey("No")) _indexies.Add("No", record.GetOrdinal("No"));
            Provider entity = new Provider(record.GetInt32(_indexies["No"]));

            /// string
            if (!_indexies.ContainsKey("Name")) _indexies.Add("Name", record.GetOrdinal("Name"));
            entity.Name = record.GetString(_indexies["Name"]);

            /// string
            if (!_indexies.ContainsKey("AETitle")) _indexies.Add("AETitle", record.GetOrdinal("AETitle"));
            entity.AETitle = record.GetString(_indexies["AETitle"]);

            /// int
            if (!_indexies.ContainsKey("Port")) _indexies.Add("Port", record.GetOrdinal("Port"));
            entity.Port = record.GetInt32(_indexies["Port"]);

            /// bool
            if (!_indexies.ContainsKey("IsAnonymous")) _indexies.Add("IsAnonymous", record.GetOrdinal("IsAnonymous"));
            // Both flags are read with GetBoolean, unlike the integer-coded Disabled flag in
            // ModalityWorkModel.
            entity.IsAnonymous = record.GetBoolean(_indexies["IsAnonymous"]);

            /// bool
            if (!_indexies.ContainsKey("AllowAnonymousUsers")) _indexies.Add("AllowAnonymousUsers", record.GetOrdinal("AllowAnonymousUsers"));
            entity.AllowAnonymousUsers = record.GetBoolean(_indexies["AllowAnonymousUsers"]);

            /// int?
            if (!_indexies.ContainsKey("Connector")) _indexies.Add("Connector", record.GetOrdinal("Connector"));
            // Connector may be absent, and GetValueOrDefault<int?> keeps that case as null.
            entity.Connector = record.GetValueOrDefault<int?>(_indexies["Connector"]);

            /// int
            if (!_indexies.ContainsKey("Institution")) _indexies.Add("Institution", record.GetOrdinal("Institution"));
            entity.Institution = record.GetInt32(_indexies["Institution"]);

            return entity;
        }
    }
}
