/*
 * Turns database records into SendSetting entities keyed by the integer No, with rows ordered by
 * No ascending. Each entity carries a name, called and calling AE titles, an IP address, a port
 * and an account. Column ordinals are looked up by name on the first record and cached in
 * _indexies for later records.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	public class SendSettingModel : EntityDbModel<CALVATIA.DSP.Entities.SendSetting, Int32>
	{
		private OrderBy[] _defaultOrderBys = new []
		{
			new OrderBy("No", SortOrder.ASC)
		};
		protected override OrderBy[] DefaultOrderBys
		{
			get
			{
				return _defaultOrderBys;
			}
		}
		protected SendSettingModel()
			: base()
		{
		}
		public SendSettingModel(IDbConnection dbConnection, string prefix)
			: base(dbConnection, prefix)
		{
		}

		Dictionary<string, int> _indexies = new Dictionary<string, int>(16);
		
		protected override CALVATIA.DSP.Entities.SendSetting ToEntity(IDataRecord record)
		{
			if (record == null)
			{
				return null;
			}
			if (!_indexies.ContainsKey("No"))
			{
				_indexies.Add("No", record.GetOrdinal("No"));
			}
			// No is read as a 32-bit integer, matching the model's Int32 key type.
			var entity = new CALVATIA.DSP.Entities.SendSetting(record.GetInt32(_indexies["No"]));
			if (!_indexies.ContainsKey("Name"))
			{
				_indexies.Add("Name", record.GetOrdinal("Name"));
			}
			// Every column is read with the typed getters and no null check, so each must hold a
			// value of the expected type in every row.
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
