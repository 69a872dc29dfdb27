/*
 * Reads event rows from a prefixed, pluralized Event table and maps each row to an Event entity.
 * Each query method builds its SQL inside the command passed to DbExecute, filters by name and
 * CreatedAt, binds the values as parameters, and hands ToEntity to EnumerateRecords to map the
 * rows. ToEntity caches column ordinals in a per-instance dictionary that is filled on the first
 * row it maps. When no orderings are given, results are sorted by the default CreatedAt ordering.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALVATIA.DSP
{
	/// <summary>
	/// The key type is long, matching the Int64 No column that ToEntity passes to the Event
	/// constructor.
	/// </summary>
	public class EventModel : EntityDbModel<Event, long>
	{
		/// <summary>
		/// The Find methods use this when the caller passes no orderings; FindResetSize uses its
		/// own fixed ordering instead.
		/// </summary>
		private OrderBy[] _defaultOrderBys = new OrderBy[] {
			new OrderBy("CreatedAt")
		};

		/// <summary>
		/// Maps a column name to its ordinal. Each ordinal is looked up once with GetOrdinal and
		/// reused for later records, which relies on every query returning the same columns in the
		/// same order, as the SELECT * queries on this one table do.
		/// </summary>
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

		protected override OrderBy[] DefaultOrderBys => _defaultOrderBys;

		protected EventModel()
			: base()
		{
		}

		public EventModel(IDbConnection dbConnection, string prefix)
			: base(dbConnection, prefix)
		{
		}


		protected override Event ToEntity(IDataRecord record)
		{
			// A null record maps to null; otherwise the Event is built from No, and the rest is
			// filled in column by column.
			if (record == null)
			{
				return null;
			}

			if (!_indexies.ContainsKey("No"))
			{
				_indexies.Add("No", record.GetOrdinal("No"));
			}
			Event item = new Event(record.GetInt64(_indexies["No"]));

			if (!_indexies.ContainsKey("Name"))
			{
				_indexies.Add("Name", record.GetOrdinal("Name"));
			}
			// In ADO.NET, GetString throws on a DBNull field, so Name and Account must hold
			// values, while Content and IPAddress are read through GetValueOrDefault instead.
			item.Name = record.GetString(_indexies["Name"]);

			if (!_indexies.ContainsKey("Account"))
			{
				_indexies.Add("Account", record.GetOrdinal("Account"));
			}
			item.Account = record.GetString(_indexies["Account"]);

			if (!_indexies.ContainsKey("Content"))
			{
				_indexies.Add("Content", record.GetOrdinal("Content"));
			}
			item.Content = record.GetValueOrDefault<string>(_indexies["Content"]);

			if (!_indexies.ContainsKey("IPAddress"))
			{
				_indexies.Add("IPAddress", record.GetOrdinal("IPAddress"));
			}
			item.IPAddress = record.GetValueOrDefault<string>(_indexies["IPAddress"]);

			if (!_indexies.ContainsKey("CreatedAt"))
			{
				_indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
			}
			item.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();

			return item;
		}

		public IEnumerable<Event> FindRange(string name, DateTime start, DateTime end, params OrderBy[] orderBys)
		{
			return DbExecute(
				cmd =>
				{
					string tableName = GetPluralizedName("Event", Prefix);

					// BETWEEN includes both ends: with a start of 10:00 and an end of 11:00, rows
					// at exactly 10:00 and exactly 11:00 are both returned.
					string cmdText = $"SELECT * FROM {tableName} WHERE Name=@Name AND CreatedAt BETWEEN @CreatedAt1 AND @CreatedAt2";

					string orderBy = "";

					// A null or empty orderBys falls back to DefaultOrderBys; otherwise each
					// OrderBy's text is joined with commas, so two orderings give ORDER BY a,b.
					if (orderBys != null && orderBys.Length > 0)
					{
						orderBy = $" ORDER BY {string.Join(",", orderBys.Select(o => o.ToString()))}";
					}
					else
					{
						orderBy = $" ORDER BY {string.Join(",", DefaultOrderBys.Select(o => o.ToString()))}";
					}

					cmdText += orderBy;

					cmd.CommandText = cmdText;

					// The table name is spliced into the command text, while name and the times
					// are bound as parameters.
					cmd.Parameters.Add(cmd.CreateParameter("Name", DbType.String, name));
					cmd.Parameters.Add(cmd.CreateParameter("CreatedAt1", DbType.DateTime, start));
					cmd.Parameters.Add(cmd.CreateParameter("CreatedAt2", DbType.DateTime, end));

					return cmd.EnumerateRecords(ToEntity);
				}
				, "FindRange"
			);
		}

		public IEnumerable<Event> FindLessThan(string name, DateTime datetime, params OrderBy[] orderBys)
		{
			return DbExecute(
				cmd =>
				{
					string tableName = GetPluralizedName("Event", Prefix);

					// This is a strict bound, so a row at exactly datetime is left out, unlike in
					// FindLessThanOrEqual.
					string cmdText = $"SELECT * FROM {tableName} WHERE Name=@Name AND CreatedAt < @CreatedAt";

					string orderBy = "";

					if (orderBys != null && orderBys.Length > 0)
					{
						orderBy = $" ORDER BY {string.Join(",", orderBys.Select(o => o.ToString()))}";
					}
					else
					{
						orderBy = $" ORDER BY {string.Join(",", DefaultOrderBys.Select(o => o.ToString()))}";
					}

					cmdText += orderBy;

					cmd.CommandText = cmdText;

					cmd.Parameters.Add(cmd.CreateParameter("Name", DbType.String, name));
					cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, datetime));

					return cmd.EnumerateRecords(ToEntity);
				}
				, "FindLessThan"
			);
		}

		public IEnumerable<Event> FindLessThanOrEqual(string name, DateTime datetime, params OrderBy[] orderBys)
		{
			return DbExecute(
				cmd =>
				{
					string tableName = GetPluralizedName("Event", Prefix);

					string cmdText = $"SELECT * FROM {tableName} WHERE Name=@Name AND CreatedAt <= @CreatedAt";

					string orderBy = "";

					if (orderBys != null && orderBys.Length > 0)
					{
						orderBy = $" ORDER BY {string.Join(",", orderBys.Select(o => o.ToString()))}";
					}
					else
					{
						orderBy = $" ORDER BY {string.Join(",", DefaultOrderBys.Select(o => o.ToString()))}";
					}

					cmdText += orderBy;

					cmd.CommandText = cmdText;

					cmd.Parameters.Add(cmd.CreateParameter("Name", DbType.String, name));
					cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, datetime));

					return cmd.EnumerateRecords(ToEntity);
				}
				, "FindLessThanOrEqual"
			);
		}

		public IEnumerable<Event> FindGreaterThanOrEqual(string name, DateTime datetime, params OrderBy[] orderBys)
		{
			return DbExecute(
				cmd =>
				{
					string tableName = GetPluralizedName("Event", Prefix);

					// This is an inclusive lower bound, so together with FindLessThan on the same
					// datetime it splits the rows with that name without overlap.
					string cmdText = $"SELECT * FROM {tableName} WHERE Name=@Name AND CreatedAt >= @CreatedAt";

					string orderBy = "";

					if (orderBys != null && orderBys.Length > 0)
					{
						orderBy = $" ORDER BY {string.Join(",", orderBys.Select(o => o.ToString()))}";
					}
					else
					{
						orderBy = $" ORDER BY {string.Join(",", DefaultOrderBys.Select(o => o.ToString()))}";
					}

					cmdText += orderBy;

					cmd.CommandText = cmdText;

					cmd.Parameters.Add(cmd.CreateParameter("Name", DbType.String, name));
					cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, datetime));

					return cmd.EnumerateRecords(ToEntity);
				}
				, "FindGreaterThanOrEqual"
			);
		}

		public Event FindResetSize()
		{
			return DbExecute(
				cmd =>
				{
					string tableName = GetPluralizedName("Event", Prefix);

					// The name is fixed in the SQL text, so no parameters are added, and DESC puts
					// the latest ResetSize event first.
					string cmdText = $"SELECT * FROM {tableName} WHERE Name='ResetSize'";

					string orderBy = $" ORDER BY CreatedAt DESC";

					cmdText += orderBy;

					cmd.CommandText = cmdText;

					// All matching rows are materialized and only the first is kept; an empty
					// result gives null.
					Event[] array = cmd.EnumerateRecords(ToEntity).ToArray();

					return (array.Length > 0) ? array[0] : null;
				}
				, "FindResetSize"
			);
		}
	}
}
