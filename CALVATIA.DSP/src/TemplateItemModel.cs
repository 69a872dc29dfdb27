using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System.Collections.Generic;
using System.Data;

namespace CALVATIA.DSP
{
    /// <summary>
    /// Maps template item rows, which carry findings, impression and comment texts, to TemplateItem
    /// entities, sorted by OrderNo ascending by default. Each column's ordinal is looked up by name
    /// on first use and cached, so later rows skip the name lookup.
    /// </summary>
    public class TemplateItemModel : EntityDbModel<TemplateItem, int>
    {
        #region Fields
        private OrderBy[] _defaultOrderBys = new OrderBy[]
        {
            new OrderBy("OrderNo", SortOrder.ASC),
        };

        /// <summary>
        /// The cache lives as long as this instance and is never cleared, so a result set with a
        /// different column order would be read at stale positions.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);
        #endregion

        #region Constructors
        protected TemplateItemModel()
        {

        }

        public TemplateItemModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix)
        {

        }

        protected override OrderBy[] DefaultOrderBys => _defaultOrderBys;
        #endregion

        #region Entity Conversion
        protected override TemplateItem ToEntity(IDataRecord record)
        {
            // A null record yields a null entity rather than an exception.
            if (record == null)
                return null;

            // GetOrdinal throws when the named column is missing, so every mapped column must
            // appear in the selected rows.
            if (!_indexies.ContainsKey("No"))
                _indexies.Add("No", record.GetOrdinal("No"));

            // No, Parent, Account and OrderNo use typed getters, which fail on a database null.
            // Name, Findings, Impression and Comments go through GetValueOrDefault instead.
            TemplateItem entity = new TemplateItem(record.GetInt32(_indexies["No"]));

            if (!_indexies.ContainsKey("Parent"))
                _indexies.Add("Parent", record.GetOrdinal("Parent"));

            entity.Parent = record.GetInt32(_indexies["Parent"]);

            if (!_indexies.ContainsKey("Name"))
                _indexies.Add("Name", record.GetOrdinal("Name"));

            entity.Name = record.GetValueOrDefault<string>(_indexies["Name"]);

            if (!_indexies.ContainsKey("Findings"))
                _indexies.Add("Findings", record.GetOrdinal("Findings"));

            entity.Findings = record.GetValueOrDefault<string>(_indexies["Findings"]);

            if (!_indexies.ContainsKey("Impression"))
                _indexies.Add("Impression", record.GetOrdinal("Impression"));

            entity.Impression = record.GetValueOrDefault<string>(_indexies["Impression"]);

            if (!_indexies.ContainsKey("Comments"))
                _indexies.Add("Comments", record.GetOrdinal("Comments"));

            entity.Comments = record.GetValueOrDefault<string>(_indexies["Comments"]);

            if (!_indexies.ContainsKey("Account"))
                _indexies.Add("Account", record.GetOrdinal("Account"));

            entity.Account = record.GetString(_indexies["Account"]);

            if (!_indexies.ContainsKey("OrderNo"))
                _indexies.Add("OrderNo", record.GetOrdinal("OrderNo"));

            entity.OrderNo = record.GetInt32(_indexies["OrderNo"]);

            return entity;
        }
        #endregion
    }
}
