/*
 * Turns database rows into Account entities keyed by the string Id column, with Id ascending as
 * the default sort. ToEntity resolves each column's ordinal once and keeps it in a per-instance
 * dictionary. It then reads Id, Name, ReferringPhysicianName, Title and Authority from each
 * record.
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
    public class AccountModel: EntityDbModel<Account, string>
    {
        #region Properties

        private OrderBy[] _defaultOrderBys = { new OrderBy("Id", SortOrder.ASC) };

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
        /// Ordinal cache keyed by column name and pre-sized for 16 entries. It stays valid only
        /// while each record has the same column order as the first one read.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected override Account ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!this._indexies.ContainsKey("Id"))
            {
                this._indexies.Add("Id", record.GetOrdinal("Id"));
            }

            var result = new Account(record.GetString(this._indexies["Id"]));

            if (!this._indexies.ContainsKey("Name"))
            {
                this._indexies.Add("Name", record.GetOrdinal("Name"));
            }

            result.Name = record.GetValueOrDefault<string>(this._indexies["Name"]);

            // The Authority ordinal is cached here but its value is read last. Because lookups go
            // by name, moving either step does not change the result.
            if (!this._indexies.ContainsKey("Authority"))
            {
                this._indexies.Add("Authority", record.GetOrdinal("Authority"));
            }

            if (!this._indexies.ContainsKey("ReferringPhysicianName"))
            {
                this._indexies.Add("ReferringPhysicianName", record.GetOrdinal("ReferringPhysicianName"));
            }

            result.ReferringPhysicianName = record.GetValueOrDefault<string>(this._indexies["ReferringPhysicianName"]);

            if (!this._indexies.ContainsKey("Title"))
            {
                this._indexies.Add("Title", record.GetOrdinal("Title"));
            }

            result.Title = record.GetValueOrDefault<string>(this._indexies["Title"]);

            // Authority uses GetInt32 directly, so the column must hold a non-null integer.
            result.Authority = record.GetInt32(this._indexies["Authority"]);

            return result;
        }

        #endregion

        #region Constructors

        protected AccountModel()
        {
        }

        public AccountModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix)
        {
        }

        #endregion
    }
}
