/*
 * Maps frame metadata rows to FrameMetaData entities for the generic EntityDbModel base, which
 * supplies the connection, the table prefix and the shared query methods. Results sort by
 * SOPInstanceUID unless a caller supplies another order.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP {
    public class FrameMetaDataModel : EntityDbModel<FrameMetaData, string> {
        private OrderBy[] _defaultOrderBys = new OrderBy[] {
            new OrderBy("SOPInstanceUID"),
        };
        /// <summary>
        /// Holds column ordinals, each looked up by name on the first record ToEntity sees and
        /// reused for later records, so every result set passed in must keep the same column
        /// layout.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>();

        protected FrameMetaDataModel() {}

        public FrameMetaDataModel(IDbConnection dbConnection, string prefix)
            : base(dbConnection, prefix) {}

        protected override OrderBy[] DefaultOrderBys {
            get { return _defaultOrderBys; }
        }

        protected override FrameMetaData ToEntity(IDataRecord record) {
            if (record == null)
                return null;

            var entity = new FrameMetaData();
            if (!_indexies.ContainsKey("SOPInstanceUID"))
                _indexies.Add("SOPInstanceUID", record.GetOrdinal("SOPInstanceUID"));
            // GetString needs a non-null SOPInstanceUID, while MetaData is read through
            // GetValueOrDefault.
            entity.SOPInstanceUID = record.GetString(_indexies["SOPInstanceUID"]);
            if (!_indexies.ContainsKey("MetaData"))
                _indexies.Add("MetaData", record.GetOrdinal("MetaData"));
            entity.MetaData = record.GetValueOrDefault<string>(_indexies["MetaData"]);
            return entity;
        }
    }
}
