/*
 * Maps connector rows into Connector objects and makes highest No first the default sort order.
 * Each column's ordinal is looked up by name on the first record and reused from a per-instance
 * cache for every later record.
 */
using System.Collections.Generic;
using System.Data;

using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	public class ConnectorModel : EntityDbModel<Connector, int>
	{
		private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("No", SortOrder.DESC) };
		/// <summary>
		/// Maps each column name to its ordinal once the first record is read, so every record this
		/// instance reads must share that record's column layout. Eight slots match the eight
		/// columns read below.
		/// </summary>
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(8);

		protected ConnectorModel() { }
		public ConnectorModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }

		protected override OrderBy[] DefaultOrderBys
		{
			get { return _defaultOrderBys; }
		}

		protected override Connector ToEntity(IDataRecord record)
		{
			if (record == null) return null;

			if (!_indexies.ContainsKey("No")) _indexies.Add("No", record.GetOrdinal("No"));
			// No is read before anything else because it is the Connector constructor argument.
			Connector entity = new Connector(record.GetInt32(_indexies["No"]));
			if (!_indexies.ContainsKey("PACS")) _indexies.Add("PACS", record.GetOrdinal("PACS"));
			entity.PACS = record.GetString(_indexies["PACS"]);
			if (!_indexies.ContainsKey("Name")) _indexies.Add("Name", record.GetOrdinal("Name"));
			entity.Name = record.GetString(_indexies["Name"]);
			if (!_indexies.ContainsKey("Id")) _indexies.Add("Id", record.GetOrdinal("Id"));
			entity.Id = record.GetString(_indexies["Id"]);
			if (!_indexies.ContainsKey("UploaderKey")) _indexies.Add("UploaderKey", record.GetOrdinal("UploaderKey"));
			entity.UploaderKey = record.GetValueOrDefault<string>(_indexies["UploaderKey"]);
			if (!_indexies.ContainsKey("Status")) _indexies.Add("Status", record.GetOrdinal("Status"));
			// The cast accepts any integer, so a stored value with no matching ConnectorStatus
			// member still produces an entity rather than an exception.
			entity.Status = (ConnectorStatus)record.GetInt32(_indexies["Status"]);
			if (!_indexies.ContainsKey("UpdatedAt")) _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
			entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();
			if (!_indexies.ContainsKey("Institution")) _indexies.Add("Institution", record.GetOrdinal("Institution"));
			entity.Institution = record.GetInt32(_indexies["Institution"]);
			return entity;
		}
	}
}
