/*
 * Turns database rows into Config entities for the generic EntityDbModel base, and gives that base
 * Name as the default sort column. Column ordinals are looked up by name the first time each
 * column is read and then kept in a per-instance dictionary, so later rows skip the name lookup.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CALVATIA.DSP
{
    public class ConfigModel : EntityDbModel<Config, string>
    {
        protected ConfigModel()
            : base()
        { }
        public ConfigModel(IDbConnection dbConnection)
            : base(dbConnection)
        { }

        private OrderBy[] _defaultOrderBys = new[] { new OrderBy("Name") };
        protected override OrderBy[] DefaultOrderBys
        {
            get { return _defaultOrderBys; }
        }

        /// <summary>
        /// Maps each column name to its ordinal. ToEntity fills it lazily and nothing clears it, so
        /// every record this instance reads must have the same column order as the first one.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>();

        protected override Config ToEntity(IDataRecord record)
        {
            // A null record yields null rather than an empty entity.
            if (record == null)
            {
                return null;
            }

            var entity = new Config();
            
            if (!_indexies.ContainsKey("Name"))
            {
                _indexies.Add("Name", record.GetOrdinal("Name"));
            }
            // Name is read with GetString, which does not accept a database null, while Value goes
            // through GetValueOrDefault.
            entity.Name = record.GetString(_indexies["Name"]);
            
            if (!_indexies.ContainsKey("Value"))
            {
                _indexies.Add("Value", record.GetOrdinal("Value"));
            }
            entity.Value = record.GetValueOrDefault<string>(_indexies["Value"]);
            
            if (!_indexies.ContainsKey("Edited"))
            {
                _indexies.Add("Edited", record.GetOrdinal("Edited"));
            }
            entity.Edited = record.GetDateTime(_indexies["Edited"]);
            
            return entity;
        }
    }
}
