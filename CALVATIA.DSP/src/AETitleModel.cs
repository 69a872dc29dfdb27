/*
 * Maps database rows to AETitle entities for a generic entity model keyed by string, and supplies
 * Title ascending as the default sort. ToEntity builds each entity from the Title column, then
 * fills Name, and caches the column ordinals between calls.
 */
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using SortOrder = CALVATIA.ServiceModel.SortOrder;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP
{
    public class AETitleModel: EntityDbModel<AETitle, string>
    {
        #region Properties

        private OrderBy[] _defaultOrderBys = { new OrderBy("Title", SortOrder.ASC) };

        protected override OrderBy[] DefaultOrderBys
        {
            get
            {
                return this._defaultOrderBys;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Column ordinals are cached by column name on first use. Every record passed to this
        /// instance must share the first record's column layout, or a cached ordinal points at the
        /// wrong column.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>();

        protected override AETitle ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!this._indexies.ContainsKey("Title"))
            {
                this._indexies.Add("Title", record.GetOrdinal("Title"));
            }

            // Title is read with GetString directly, so the column is expected to hold a non-null
            // value. Name goes through GetValueOrDefault instead.
            var result = new AETitle(record.GetString(this._indexies["Title"]));

            if (!this._indexies.ContainsKey("Name"))
            {
                this._indexies.Add("Name", record.GetOrdinal("Name"));
            }

            result.Name = record.GetValueOrDefault<string>(this._indexies["Name"]);

            return result;
        }

        #endregion

        #region Constructors

        protected AETitleModel()
        {
        }

        public AETitleModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix)
        {
        }

        #endregion
    }
}
