/*
 * Maps template folder rows to TemplateFolder entities for the EntityDbModel base, which sorts by
 * OrderNo ascending by default. The first time ToEntity reads a column, it looks up that column's
 * ordinal by name and caches it in _indexies, so later rows are read by position.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System.Collections.Generic;
using System.Data;

namespace CALVATIA.DSP
{
    public class TemplateFolderModel : EntityDbModel<TemplateFolder, int>
    {
        #region Fields
        private OrderBy[] _defaultOrderBys = new OrderBy[]
        {
            new OrderBy("OrderNo", SortOrder.ASC),
        };

        /// <summary>
        /// Ordinals are cached per model instance and never refreshed, so every record read through
        /// this instance must have the same column layout.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);
        #endregion

        #region Constructors
        protected TemplateFolderModel()
        {

        }

        public TemplateFolderModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix)
        {

        }

        protected override OrderBy[] DefaultOrderBys => _defaultOrderBys;
        #endregion

        #region Entity Conversion
        protected override TemplateFolder ToEntity(IDataRecord record)
        {
            // A null record yields a null entity rather than an exception.
            if (record == null)
                return null;

            // GetOrdinal throws if the result set has no column with this name, so a query that
            // leaves out any mapped column fails on its first row.
            if (!_indexies.ContainsKey("No"))
                _indexies.Add("No", record.GetOrdinal("No"));

            // Typed getters such as GetInt32 and GetString fail on a database null, so No, Parent,
            // Account, OrderNo, FolderCount and ItemCount must be non-null. Name is the only
            // column read with GetValueOrDefault.
            TemplateFolder entity = new TemplateFolder(record.GetInt32(_indexies["No"]));

            if (!_indexies.ContainsKey("Parent"))
                _indexies.Add("Parent", record.GetOrdinal("Parent"));

            entity.Parent = record.GetInt32(_indexies["Parent"]);

            if (!_indexies.ContainsKey("Name"))
                _indexies.Add("Name", record.GetOrdinal("Name"));

            entity.Name = record.GetValueOrDefault<string>(_indexies["Name"]);

            if (!_indexies.ContainsKey("Account"))
                _indexies.Add("Account", record.GetOrdinal("Account"));

            entity.Account = record.GetString(_indexies["Account"]);

            if (!_indexies.ContainsKey("OrderNo"))
                _indexies.Add("OrderNo", record.GetOrdinal("OrderNo"));

            entity.OrderNo = record.GetInt32(_indexies["OrderNo"]);

            if (!_indexies.ContainsKey("FolderCount"))
                _indexies.Add("FolderCount", record.GetOrdinal("FolderCount"));

            entity.FolderCount = record.GetInt32(_indexies["FolderCount"]);

            if (!_indexies.ContainsKey("ItemCount"))
                _indexies.Add("ItemCount", record.GetOrdinal("ItemCount"));

            entity.ItemCount = record.GetInt32(_indexies["ItemCount"]);

            return entity;
        }
        #endregion
    }
}
