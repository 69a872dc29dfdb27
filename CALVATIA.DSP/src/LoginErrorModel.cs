/*
 * Maps login-failure rows into LoginError objects, newest CreatedAt first by default. It also
 * finds the failures from one IP address within a recent time window measured back from the
 * current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	public class LoginErrorModel : EntityDbModel<LoginError, long>
	{
		private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("CreatedAt", SortOrder.DESC) };
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(10);

		protected LoginErrorModel() { }
		public LoginErrorModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }

		protected override OrderBy[] DefaultOrderBys
		{
			get { return _defaultOrderBys; }
		}

		protected override LoginError ToEntity(IDataRecord record)
		{
			if (record == null) return null;

			if (!_indexies.ContainsKey("No")) _indexies.Add("No", record.GetOrdinal("No"));
			LoginError entity = new LoginError(record.GetInt64(_indexies["No"]));
			if (!_indexies.ContainsKey("IPAddress")) _indexies.Add("IPAddress", record.GetOrdinal("IPAddress"));
			entity.IPAddress = record.GetString(_indexies["IPAddress"]);
			if (!_indexies.ContainsKey("Account")) _indexies.Add("Account", record.GetOrdinal("Account"));
			entity.Account = record.GetValueOrDefault<string>(_indexies["Account"]);
			if (!_indexies.ContainsKey("Locked")) _indexies.Add("Locked", record.GetOrdinal("Locked"));
			entity.Locked = record.GetBoolean(_indexies["Locked"]);
			if (!_indexies.ContainsKey("CreatedAt")) _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
			entity.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();
			return entity;
		}

		/// <summary>
		/// The window length comes only from seconds, whatever the name says: 10800 looks back
		/// three hours and 60 looks back one minute. Both the IP match and the time bound must
		/// hold.
		/// </summary>
		public IEnumerable<LoginError> Find3Hours(string ip, int seconds)
		{
			// The cutoff is taken from UtcNow, so the comparison holds only when CreatedAt is
			// stored as UTC. A negative seconds value pushes the cutoff into the future and
			// matches only rows dated after now.
			DateTime cutoff = DateTime.UtcNow.Add(new TimeSpan(0, 0, -seconds));
			FieldQuery qIp = new FieldQuery("IPAddress", SqlOperator.Equal, ip, DbType.String);
			FieldQuery qDateTime = new FieldQuery("CreatedAt", SqlOperator.GreaterThanOrEqual, cutoff, DbType.DateTime);
			return FindAll(new AndQuery(qIp, qDateTime));
		}
	}
}
