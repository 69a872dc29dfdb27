/*
 * Maps database rows to Setting entities keyed by the integer No column, ordered by No ascending
 * by default. ToEntity reads No and Account first because both go to the Setting constructor. It
 * then sets Value, and caches each column's ordinal on first use.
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
    public class SettingModel: EntityDbModel<Setting, int>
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
        /// Ordinal cache reused across calls. It stays valid only while each record has No, Account
        /// and Value at the same positions as the first record read.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected override Setting ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!this._indexies.ContainsKey("No"))
            {
                this._indexies.Add("No", record.GetOrdinal("No"));
            }

            var no = record.GetInt32(this._indexies["No"]);

            if (!this._indexies.ContainsKey("Account"))
            {
                this._indexies.Add("Account", record.GetOrdinal("Account"));
            }

            // Account is read with GetString directly and must be non-null, unlike Value, which
            // goes through GetValueOrDefault.
            var account = record.GetString(this._indexies["Account"]);

            var result = new Setting(no, account);

            if (!this._indexies.ContainsKey("Value"))
            {
                this._indexies.Add("Value", record.GetOrdinal("Value"));
            }

            result.Value = record.GetValueOrDefault<string>(this._indexies["Value"]);

            return result;
        }

        #endregion

        #region Constructors

        protected SettingModel()
        {
        }

        public SettingModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix)
        {
        }

        #endregion
    }
}
