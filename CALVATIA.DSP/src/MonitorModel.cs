/*
 * Turns database records into Monitor entities for EntityDbModel, keyed by the string Id and
 * ordered by Id ascending. UpdatedAt is read as a date and marked UTC through ToKindUtc, while
 * Name and Value go through GetValueOrDefault.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	public class MonitorModel : EntityDbModel<CALVATIA.DSP.Entities.Monitor, String>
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
		protected MonitorModel()
			: base()
		{
			
		}
		public MonitorModel(IDbConnection dbConnection, string prefix)
			: base(dbConnection, prefix)
		{
		}

		/// <summary>
		/// Column ordinals are looked up by name on the first record and reused, so every record
		/// this instance maps must have the same column layout.
		/// </summary>
		Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

		protected override CALVATIA.DSP.Entities.Monitor ToEntity(IDataRecord record)
		{
			if (record == null)
			{
				return null;
			}
			if (!_indexies.ContainsKey("Id"))
			{
				_indexies.Add("Id", record.GetOrdinal("Id"));
			}
			var entity = new CALVATIA.DSP.Entities.Monitor(record.GetString(_indexies["Id"]));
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
			if (!_indexies.ContainsKey("UpdatedAt"))
			{
				_indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
			}
			entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();
			return entity;
		}
	}
}
