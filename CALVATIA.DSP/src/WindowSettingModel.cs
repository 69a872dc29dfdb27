/*
 * Turns database records into WindowSetting entities keyed by the string Id, ordered by Id
 * ascending. Column ordinals are looked up by name on the first record and cached in _indexies, so
 * every record given to one instance must share that layout. UpdatedAt is marked UTC through
 * ToKindUtc.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	public class WindowSettingModel : EntityDbModel<CALVATIA.DSP.Entities.WindowSetting, String>
	{
		private OrderBy[] _defaultOrderBys = new[]
		{
			new OrderBy("Id", SortOrder.ASC)
		};
		protected override OrderBy[] DefaultOrderBys
		{
			get
			{
				return _defaultOrderBys;
			}
		}
		protected WindowSettingModel()
			: base()
		{
			
		}
		public WindowSettingModel(IDbConnection dbConnection, string prefix)
			: base(dbConnection, prefix)
		{
		}

		Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

		protected override CALVATIA.DSP.Entities.WindowSetting ToEntity(IDataRecord record)
		{
			if (record == null)
			{
				return null;
			}
			if (!_indexies.ContainsKey("Id"))
			{
				_indexies.Add("Id", record.GetOrdinal("Id"));
			}
			var entity = new CALVATIA.DSP.Entities.WindowSetting(record.GetString(_indexies["Id"]));
			if (!_indexies.ContainsKey("Name"))
			{
				_indexies.Add("Name", record.GetOrdinal("Name"));
			}
			entity.Name = record.GetValueOrDefault<string>(_indexies["Name"]);
			if (!_indexies.ContainsKey("Value"))
			{
				_indexies.Add("Value", record.GetOrdinal("Value"));
			}
			entity.Value = record.GetValueOrDefault<string>(_indexies["Value"]);
			if (!_indexies.ContainsKey("Value2"))
			{
				_indexies.Add("Value2", record.GetOrdinal("Value2"));
			}
			entity.Value2 = record.GetValueOrDefault<string>(_indexies["Value2"]);
			if (!_indexies.ContainsKey("Value3"))
			{
				_indexies.Add("Value3", record.GetOrdinal("Value3"));
			}
			entity.Value3 = record.GetValueOrDefault<string>(_indexies["Value3"]);
			if (!_indexies.ContainsKey("Value4"))
			{
				_indexies.Add("Value4", record.GetOrdinal("Value4"));
			}
			entity.Value4 = record.GetValueOrDefault<string>(_indexies["Value4"]);
			// Value ends up holding all four parts joined in order, while Value2 to Value4 also
			// stay on the entity. C# treats a null part as empty in this join, so "ab", "cd", null
			// and "ef" give "abcdef".
			entity.Value += entity.Value2 + entity.Value3 + entity.Value4;
			if (!_indexies.ContainsKey("UpdatedAt"))
			{
				_indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
			}
			entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();
			return entity;
		}
	}
}
