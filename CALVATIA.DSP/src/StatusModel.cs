/*
 * Maps per-PACS status rows into Status objects, sorted by PACS descending by default. The usage
 * counters and retention period are read as required numbers. The settings and configuration
 * columns are text read through GetValueOrDefault, and their content is not interpreted here. As
 * in the other mappers, column ordinals are resolved by name on the first record and cached for
 * the lifetime of the instance.
 */
using System;
using System.Collections.Generic;
using System.Data;

using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	public class StatusModel : EntityDbModel<Status, string>
	{
		private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("PACS", SortOrder.DESC) };
		/// <summary>
		/// Holds ordinals for the 11 columns read below. The initial capacity of 10 is only a hint,
		/// so the dictionary grows once when the eleventh name is added.
		/// </summary>
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(10);

		protected StatusModel() { }
		public StatusModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }

		protected override OrderBy[] DefaultOrderBys
		{
			get { return _defaultOrderBys; }
		}

		protected override Status ToEntity(IDataRecord record)
		{
			if (record == null) return null;

			Status entity = new Status();
			if (!_indexies.ContainsKey("PACS")) _indexies.Add("PACS", record.GetOrdinal("PACS"));
			entity.PACS = record.GetString(_indexies["PACS"]);
			if (!_indexies.ContainsKey("UsedCapacity")) _indexies.Add("UsedCapacity", record.GetOrdinal("UsedCapacity"));
			// UsedCapacity, SharedCount, UpdatedAt and TrashRetentionPeriod use readers that
			// reject DBNull, so a NULL in any of them makes the whole row fail to map.
			entity.UsedCapacity = record.GetInt64(_indexies["UsedCapacity"]);
			if (!_indexies.ContainsKey("SharedCount")) _indexies.Add("SharedCount", record.GetOrdinal("SharedCount"));
			entity.SharedCount = record.GetInt64(_indexies["SharedCount"]);
			if (!_indexies.ContainsKey("AddSettings")) _indexies.Add("AddSettings", record.GetOrdinal("AddSettings"));
			entity.AddSettings = record.GetValueOrDefault<string>(_indexies["AddSettings"]);
			if (!_indexies.ContainsKey("DefaultSpecificCharacterSets")) _indexies.Add("DefaultSpecificCharacterSets", record.GetOrdinal("DefaultSpecificCharacterSets"));
			entity.DefaultSpecificCharacterSets = record.GetValueOrDefault<string>(_indexies["DefaultSpecificCharacterSets"]);
			if (!_indexies.ContainsKey("TimeZone")) _indexies.Add("TimeZone", record.GetOrdinal("TimeZone"));
			entity.TimeZone = record.GetValueOrDefault<string>(_indexies["TimeZone"]);
			if (!_indexies.ContainsKey("AutoDeleteSettings")) _indexies.Add("AutoDeleteSettings", record.GetOrdinal("AutoDeleteSettings"));
			entity.AutoDeleteSettings = record.GetValueOrDefault<string>(_indexies["AutoDeleteSettings"]);
			if (!_indexies.ContainsKey("PasswordConfig")) _indexies.Add("PasswordConfig", record.GetOrdinal("PasswordConfig"));
			entity.PasswordConfig = record.GetValueOrDefault<string>(_indexies["PasswordConfig"]);
			if (!_indexies.ContainsKey("AuthConfig")) _indexies.Add("AuthConfig", record.GetOrdinal("AuthConfig"));
			entity.AuthConfig = record.GetValueOrDefault<string>(_indexies["AuthConfig"]);
			if (!_indexies.ContainsKey("UpdatedAt")) _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
			entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();
			if (!_indexies.ContainsKey("TrashRetentionPeriod")) _indexies.Add("TrashRetentionPeriod", record.GetOrdinal("TrashRetentionPeriod"));
			// TrashRetentionPeriod is read last and taken as a plain int with no range check here.
			entity.TrashRetentionPeriod = record.GetInt32(_indexies["TrashRetentionPeriod"]);
			return entity;
		}
	}
}
