/*
 * Turns database rows into print-query destination entities for the generic entity model, sorting
 * by No ascending unless another order is given. ToEntity creates each entity from its integer No,
 * then sets Name, the called and calling AE titles, IPAddress, Port and Account, caching every
 * column ordinal in _indexies the first time it is needed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	/// <summary>
	/// Loads query destinations ordered by No with the same columns as send settings; a null in any
	/// column throws.
	/// </summary>
	public class QuerySettingModel : EntityDbModel<CALVATIA.DSP.Entities.QuerySetting, Int32>
	{
		private OrderBy[] _defaultOrderBys = new []
		{
			new OrderBy("No", SortOrder.ASC)
		};
		/// <summary>
		/// Every call hands back the one shared array, so a caller that edits it alters the default
		/// sort for this instance.
		/// </summary>
		protected override OrderBy[] DefaultOrderBys
		{
			get
			{
				return _defaultOrderBys;
			}
		}
		protected QuerySettingModel()
			: base()
		{
		}
		public QuerySettingModel(IDbConnection dbConnection, string prefix)
			: base(dbConnection, prefix)
		{
		}

		/// <summary>
		/// Ordinals are cached per instance after the first record, so every query through it must
		/// keep the same column order.
		/// </summary>
		Dictionary<string, int> _indexies = new Dictionary<string, int>(16);
		
		protected override CALVATIA.DSP.Entities.QuerySetting ToEntity(IDataRecord record)
		{
			// Null input returns null rather than an entity.
			if (record == null)
			{
				return null;
			}
			if (!_indexies.ContainsKey("No"))
			{
				_indexies.Add("No", record.GetOrdinal("No"));
			}
			var entity = new CALVATIA.DSP.Entities.QuerySetting(record.GetInt32(_indexies["No"]));
			if (!_indexies.ContainsKey("Name"))
			{
				_indexies.Add("Name", record.GetOrdinal("Name"));
			}
			entity.Name = record.GetString(_indexies["Name"]);
			if (!_indexies.ContainsKey("CalledAETitle"))
			{
				_indexies.Add("CalledAETitle", record.GetOrdinal("CalledAETitle"));
			}
			entity.CalledAETitle = record.GetString(_indexies["CalledAETitle"]);
			if (!_indexies.ContainsKey("CallingAETitle"))
			{
				_indexies.Add("CallingAETitle", record.GetOrdinal("CallingAETitle"));
			}
			entity.CallingAETitle = record.GetString(_indexies["CallingAETitle"]);
			if (!_indexies.ContainsKey("IPAddress"))
			{
				_indexies.Add("IPAddress", record.GetOrdinal("IPAddress"));
			}
			entity.IPAddress = record.GetString(_indexies["IPAddress"]);
			if (!_indexies.ContainsKey("Port"))
			{
				_indexies.Add("Port", record.GetOrdinal("Port"));
			}
			// Port goes through GetInt32 like No, so a column stored as another numeric type
			// throws instead of being converted.
			entity.Port = record.GetInt32(_indexies["Port"]);
			if (!_indexies.ContainsKey("Account"))
			{
				_indexies.Add("Account", record.GetOrdinal("Account"));
			}
			entity.Account = record.GetString(_indexies["Account"]);
			
			return entity;
		}
	}
}
