/*
 * Maps query result rows to StatisticalData, with Date ascending as the default order, and caches
 * column ordinals on first use.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;

namespace CALVATIA.ServiceModel
{
    public class StatisticalDataModel : EntityDbModel<StatisticalData, string>
    {

        protected StatisticalDataModel() { }

        public StatisticalDataModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }

        private OrderBy[] _defaultOrderBys = new[] { new OrderBy(nameof(StatisticalData.Date), SortOrder.ASC) };
        /// <summary>
        /// Ordinals are looked up once per instance and reused, so every record this instance reads
        /// must have the same column layout.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(2);

        protected override OrderBy[] DefaultOrderBys
        {
            get { return _defaultOrderBys; }
        }

        protected override StatisticalData ToEntity(IDataRecord record)
        {
            if (record == null) { return null; }

            if (!_indexies.ContainsKey(nameof(StatisticalData.Date)))
            {
                _indexies.Add(nameof(StatisticalData.Date), record.GetOrdinal(nameof(StatisticalData.Date)));
            }
            // Date goes through GetValueOrDefault, so a NULL Date arrives as null.
            var Date = record.GetValueOrDefault<string>(_indexies[nameof(StatisticalData.Date)]);

            var entity = new StatisticalData();
            entity.Date = Date;
            // A null or empty Date is stored as "None".
            if (string.IsNullOrEmpty(Date)) entity.Date = "None";
            if (!_indexies.ContainsKey(nameof(StatisticalData.Count)))
            {
                _indexies.Add(nameof(StatisticalData.Count), record.GetOrdinal(nameof(StatisticalData.Count)));
            }
            // Count is read with GetInt32 and widened into the long property.
            entity.Count = record.GetInt32(_indexies[nameof(StatisticalData.Count)]);

            return entity;
        }

    }
}
