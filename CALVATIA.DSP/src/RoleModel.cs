/*
 * Maps database rows to Role entities keyed by the integer No column, with No ascending as the
 * default sort. ToEntity caches each column's ordinal in a per-instance dictionary the first time
 * it sees that column. It then fills Name, Permissions, Target, Institution and Teleradiology.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SortOrder = CALVATIA.ServiceModel.SortOrder;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP
{
    public class RoleModel: EntityDbModel<Role, int>
    {
        #region Properties

        private OrderBy[] _defaultOrderBys = { new OrderBy("No", SortOrder.ASC) };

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
        /// Name-to-ordinal cache with room for 16 entries. Ordinals taken from the first record are
        /// reused for every later one, so all records must share its column layout.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected override Role ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!this._indexies.ContainsKey("No"))
            {
                this._indexies.Add("No", record.GetOrdinal("No"));
            }

            // GetOrdinal fails if a named column is missing from the result set, so every query
            // feeding this model must select all six columns.
            var result = new Role(record.GetInt32(this._indexies["No"]));

            if (!this._indexies.ContainsKey("Name"))
            {
                this._indexies.Add("Name", record.GetOrdinal("Name"));
            }

            result.Name = record.GetValueOrDefault<string>(this._indexies["Name"]);

            if (!this._indexies.ContainsKey("Permissions"))
            {
                this._indexies.Add("Permissions", record.GetOrdinal("Permissions"));
            }

            // Permissions and Target are kept as raw strings, and no parsing happens in this
            // model.
            result.Permissions = record.GetValueOrDefault<string>(this._indexies["Permissions"]);

            if (!this._indexies.ContainsKey("Target"))
            {
                this._indexies.Add("Target", record.GetOrdinal("Target"));
            }

            result.Target = record.GetValueOrDefault<string>(this._indexies["Target"]);

            if (!this._indexies.ContainsKey("Institution"))
            {
                this._indexies.Add("Institution", record.GetOrdinal("Institution"));
            }

            // Institution is the only column besides No that is read with GetInt32 directly, so it
            // must hold a non-null integer.
            result.Institution = record.GetInt32(this._indexies["Institution"]);

            if (!this._indexies.ContainsKey("Teleradiology"))
            {
                this._indexies.Add("Teleradiology", record.GetOrdinal("Teleradiology"));
            }

            result.Teleradiology = record.GetValueOrDefault<string>(this._indexies["Teleradiology"]);

            return result;
        }

        #endregion

        #region Constructors

        protected RoleModel()
        {
        }

        public RoleModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix)
        {
        }

        #endregion
    }
}
