/*
 * Maps rows of the series table, joined to the study and dose report tables, into Entities.Series
 * objects and builds the SQL to search, look up and delete series. GetSelectSQLColumns produces
 * the shared SELECT ... FROM ... JOIN text. Search, Find and FindAll each append a WHERE clause to
 * it, and Search and FindAll also append an ORDER BY clause. ToEntity then reads every returned
 * row. ToEntity caches column ordinals per instance on the first row it sees, so the column layout
 * must not change between queries run through one instance. Search selects series through a
 * subquery on the instance table and reuses the same command for a second count query.
 */
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CALVATIA.DSP
{
	public class SeriesModel : EntityDbModel<Entities.Series, string>
	{
		/// <summary>
		/// Sort used by Search and FindAll when the caller gives none: series number, then series
		/// date, then series time, all ascending.
		/// </summary>
		OrderBy[] _defaultOrderBys = new OrderBy[] {
			new OrderBy("SeriesNumber", SortOrder.ASC),
			new OrderBy("SeriesDate", SortOrder.ASC),
			new OrderBy("SeriesTime", SortOrder.ASC)
		};


		/// <summary>
		/// Column name to ordinal cache, filled lazily by ToEntity from the first record read and
		/// reused for every later record on this instance, with no locking.
		/// </summary>
		Dictionary<string, int> _indexies = new Dictionary<string, int>(16);


		protected SeriesModel() : base()
		{
		}
		public SeriesModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix)
		{
		}
		protected override OrderBy[] DefaultOrderBys 
		{ 
			get
			{
				return this._defaultOrderBys;
			}
		}

		/// <summary>
		/// Returns null for a null record. Each column's ordinal comes from GetOrdinal only the
		/// first time and from the cache afterwards. PatientID, SeriesInstanceUID,
		/// StudyInstanceUID, UpdatedAt and FileSize use the plain typed getters, so a DBNull in
		/// those columns throws. The other columns go through GetValueOrDefault.
		/// </summary>
		protected override Entities.Series ToEntity(IDataRecord record)
		{
			if (record == null)
				return null;

			Entities.Series rs = new Entities.Series();
			if (!this._indexies.ContainsKey(nameof(Entities.Series.PatientID)))
				this._indexies.Add("PatientID", record.GetOrdinal("PatientID"));
			rs.PatientID = record.GetString(this._indexies[nameof(Entities.Series.PatientID)]);
			if (!this._indexies.ContainsKey(nameof(Entities.Series.SeriesInstanceUID)))
				this._indexies.Add("SeriesInstanceUID", record.GetOrdinal("SeriesInstanceUID"));
			rs.SeriesInstanceUID = record.GetString(this._indexies[nameof(Entities.Series.SeriesInstanceUID)]);
			if (!this._indexies.ContainsKey(nameof(Entities.Series.StudyInstanceUID)))
				this._indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID"));
			rs.StudyInstanceUID = record.GetString(this._indexies[nameof(Entities.Series.StudyInstanceUID)]);
			if (!this._indexies.ContainsKey(nameof(Entities.Series.SpecificCharacterSet)))
				this._indexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet"));
			rs.SpecificCharacterSet = record.GetValueOrDefault<string>(this._indexies[nameof(Entities.Series.SpecificCharacterSet)]);
			if (!this._indexies.ContainsKey(nameof(Entities.Series.SeriesNumber)))
				this._indexies.Add("SeriesNumber", record.GetOrdinal("SeriesNumber"));
			rs.SeriesNumber = record.GetValueOrDefault<Int32?>(this._indexies[nameof(Entities.Series.SeriesNumber)]);
			if (!this._indexies.ContainsKey(nameof(Entities.Series.SeriesDate)))
				this._indexies.Add("SeriesDate", record.GetOrdinal("SeriesDate"));
			rs.SeriesDate = record.GetValueOrDefault<string>(this._indexies[nameof(Entities.Series.SeriesDate)]);
			if (!this._indexies.ContainsKey(nameof(Entities.Series.SeriesTime)))
				this._indexies.Add("SeriesTime", record.GetOrdinal("SeriesTime"));
			rs.SeriesTime = record.GetValueOrDefault<string>(this._indexies[nameof(Entities.Series.SeriesTime)]).TrimMillisec();
			if (!this._indexies.ContainsKey(nameof(Entities.Series.SeriesDescription)))
				this._indexies.Add("SeriesDescription", record.GetOrdinal("SeriesDescription"));
			rs.SeriesDescription = record.GetValueOrDefault<string>(this._indexies[nameof(Entities.Series.SeriesDescription)]);
			if (!this._indexies.ContainsKey(nameof(Entities.Series.Modality)))
				this._indexies.Add("Modality", record.GetOrdinal("Modality"));
			rs.Modality = record.GetValueOrDefault<string>(this._indexies[nameof(Entities.Series.Modality)]);
			// Unlike the other columns, this one uses the literal "BodypartExamined" rather than
			// nameof, for both the cache key and the GetOrdinal lookup, so the two match each
			// other.
			if (!this._indexies.ContainsKey("BodypartExamined"))
				this._indexies.Add("BodypartExamined", record.GetOrdinal("BodypartExamined"));
			rs.BodyPartExamined = record.GetValueOrDefault<string>(this._indexies["BodypartExamined"]);
			if (!this._indexies.ContainsKey(nameof(Entities.Series.NumberOfSeriesRelatedInstances)))
				this._indexies.Add("NumberOfSeriesRelatedInstances", record.GetOrdinal("NumberOfSeriesRelatedInstances"));
			rs.NumberOfSeriesRelatedInstances = record.GetValueOrDefault<Int32>(this._indexies[nameof(Entities.Series.NumberOfSeriesRelatedInstances)]);
			if (!this._indexies.ContainsKey(nameof(Entities.Series.UpdatedAt)))
				this._indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
			// UpdatedAt is read as a non-null DateTime and passed through ToKindUtc before it is
			// stored.
			rs.UpdatedAt = record.GetDateTime(this._indexies[nameof(Entities.Series.UpdatedAt)]).ToKindUtc();
			if (!this._indexies.ContainsKey(nameof(Entities.Series.FileSize)))
				this._indexies.Add("FileSize", record.GetOrdinal("FileSize"));
			rs.FileSize = record.GetInt64(this._indexies[nameof(Entities.Series.FileSize)]);
			if (!this._indexies.ContainsKey(nameof(Entities.Series.CTDIvol)))
				this._indexies.Add("CTDIvol", record.GetOrdinal("CTDIvol"));
			// CTDIvol and DLP are the aliased dose report columns added by GetSelectSQLColumns.
			// They can be DBNull when no dose report row matches, hence the nullable reads.
			rs.CTDIvol = record.GetValueOrDefault<double?>(this._indexies[nameof(Entities.Series.CTDIvol)]);
			if (!this._indexies.ContainsKey(nameof(Entities.Series.DLP)))
				this._indexies.Add("DLP", record.GetOrdinal("DLP"));
			rs.DLP = record.GetValueOrDefault<double?>(this._indexies[nameof(Entities.Series.DLP)]);

			return rs;
		}
		/// <summary>
		/// A series matches when any of its instance rows satisfies the query, whose ToString is
		/// used as the condition on the instance table. An empty condition returns an empty result
		/// with count 0 without touching the database.
		/// </summary>
		public override SearchedItems<Entities.Series> Search(Int32 offset, Int32 limit, QueryBase query, OrderBy[] orderBys)
		{
			return this.DbExecute((cmd) =>
			{
				String sqlQuery = query.ToString();
				if (String.IsNullOrEmpty(sqlQuery))
					return new SearchedItems<Entities.Series>(new Entities.Series[0], 0, offset, 0);

				String instanceTableName = EntityDbModel<Entities.Series, String>.GetPluralizedName("Instance", this.Prefix);
				// GROUP BY collapses the many matching instances of one series to a single
				// SeriesInstanceUID inside the IN subquery.
				String where = " WHERE a.SeriesInstanceUID IN (SELECT SeriesInstanceUID FROM " + instanceTableName + " WHERE " + sqlQuery + " GROUP BY SeriesInstanceUID)";

				String orders = "";
				// There is always an ORDER BY, either the caller's or DefaultOrderBys, which the
				// OFFSET/FETCH paging below depends on.
				if (orderBys != null && orderBys.Length > 0)
					orders = " ORDER BY " + String.Join(",", orderBys.Select(o => o.ToString()));
				else
					orders = " ORDER BY " + String.Join(",", this.DefaultOrderBys.Select(o => o.ToString()));

				String sql = this.GetSelectSQLColumns() + where + orders;
				// limit -1 means no limit. For example, offset 0 and limit -1 adds no paging.
				// Offset 20 and limit -1 adds only OFFSET. Offset 20 and limit 10 adds OFFSET
				// @offset ROWS FETCH NEXT @limit ROWS ONLY.
				if (offset > 0 || limit > -1)
				{
					sql += " OFFSET @offset ROWS";
					cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

					if (limit > -1)
					{
						sql += " FETCH NEXT @limit ROWS ONLY";
						cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
					}
				}

				cmd.CommandText = sql;

				// A query parameter whose "@"-prefixed name already exists on the command is
				// skipped, so paging parameters keep their values.
				foreach (QueryParameter qp in query.GetParameters())
				{
					if (cmd.Parameters.IndexOf("@" + qp.Name) > -1)
						continue;

					cmd.Parameters.Add(cmd.CreateParameter(qp.Name, qp.DbType, qp.Value));
				}


				// list
				var rs = new SearchedItems<Entities.Series>(cmd.EnumerateRecords<Entities.Series>(this.ToEntity).ToArray());

				// count
				cmd.CommandText = $"SELECT COUNT(*) FROM (SELECT SeriesInstanceUID FROM {instanceTableName} WHERE {sqlQuery} GROUP BY SeriesInstanceUID) x";
				// The count query reuses the command and its parameters and ignores offset and
				// limit. It reports the total number of matching series. The list above is
				// materialized with ToArray before CommandText is replaced. A null scalar becomes
				// 0.
				var count = cmd.ExecuteScalar();
				rs.Count = count == null ? 0 : (Int32)count;
				rs.Offset = offset;
				// Limit reports how many items were actually returned, not the requested limit.
				rs.Limit = rs.Items.Length;

				return rs;
			}, nameof(this.Search));
		}
		/// <summary>
		/// A null or empty key returns null with no query. Among the mapped scalar properties, only
		/// the one named KeyName becomes the condition, with its parameter typed from the property.
		/// If none matches, the result is null.
		/// </summary>
		public override Entities.Series Find(String key)
		{
			if (String.IsNullOrEmpty(key))
				return null;

			return this.DbExecute((cmd) =>
			{
				String query = "";
				PropertyInfo[] pis = EntityDbModel<Entities.Series, String>.T1Type.GetProperties();
				foreach (var pi in pis)
				{
					// this property is not column name
					var attributes = pi.GetCustomAttributes(EntityDbModel<Entities.Series, String>.NotMappedAttributeType, true);
					if (attributes != null && attributes.Length > 0)
						continue;

					if (!pi.PropertyType.IsValueType && pi.PropertyType != typeof(String) && !pi.PropertyType.IsEnum)
						continue;

					if (pi.Name == EntityDbModel<Entities.Series, String>.KeyName)
					{
						query = $"a.{pi.Name.SqlEscape()}=@{pi.Name}";
						cmd.Parameters.Add(cmd.CreateParameter(pi.Name, pi.PropertyType.ToDbType(), key));
					}
				}

				if (String.IsNullOrEmpty(query))
					return null;

				String columns = this.GetSelectSQLColumns();
				String sql = $"{columns} WHERE {query}";
				cmd.CommandText = sql;
				// Any parameters from GetSelectColumnsParameter are added after the key parameter.
				foreach (var param in this.GetSelectColumnsParameter() ?? new QueryParameter[0])
					cmd.AddParameter(param);
				// Returns the first mapped row, or null when no row matches.
				return cmd.EnumerateRecords<Entities.Series>(this.ToEntity).FirstOrDefault();
			}, nameof(this.Find));
		}
		/// <summary>
		/// Filters on the one mapped scalar property named propertyName. A null or DBNull value
		/// becomes an IS NULL test with no parameter. An unknown or unmapped property name yields
		/// an empty sequence without running a query.
		/// </summary>
		public override IEnumerable<Entities.Series> FindAll<T3>(String propertyName, T3 value, params OrderBy[] orderBys)
		{
			return this.DbExecute((cmd) =>
			{
				String query = "";
				PropertyInfo[] pis = EntityDbModel<Entities.Series, String>.T1Type.GetProperties();
				foreach (var pi in pis)
				{
					// this property is not column name
					var attributes = pi.GetCustomAttributes(EntityDbModel<Entities.Series, String>.NotMappedAttributeType, true);
					if (attributes != null && attributes.Length > 0)
						continue;

					if (!pi.PropertyType.IsValueType && pi.PropertyType != typeof(String) && !pi.PropertyType.IsEnum)
						continue;

					if (pi.Name == propertyName)
					{
						if (value == null || value.Equals(DBNull.Value))
						{
							query = $"a.{pi.Name.SqlEscape()} IS NULL";
						}
						else
						{
							query = $"a.{pi.Name.SqlEscape()}=@{pi.Name}";
							cmd.Parameters.Add(cmd.CreateParameter(pi.Name, pi.PropertyType.ToDbType(), value));
						}
					}
				}

				if (String.IsNullOrEmpty(query))
					return Enumerable.Empty<Entities.Series>();

				OrderBy[] ods = orderBys == null || orderBys.Length == 0 ? this.DefaultOrderBys : orderBys;
				// Each OrderBy is prefixed with the table alias "a." and joined with ", ", falling
				// back to DefaultOrderBys when none is given.
				String orders = String.Join(", ", ods.Select(a => ($"a.{a.ToString()}")));

				cmd.CommandText = $"{this.GetSelectSQLColumns()} WHERE {query} ORDER BY {orders}";
				foreach (var param in this.GetSelectColumnsParameter() ?? new QueryParameter[0])
					cmd.AddParameter(param);
				// Unlike Search, the records are returned as produced by EnumerateRecords, without
				// ToArray.
				return cmd.EnumerateRecords<Entities.Series>(this.ToEntity);
			}, nameof(this.FindAll));
		}
		/// <summary>
		/// Throws ArgumentNullException for a null or empty uid. Otherwise it deletes every row in
		/// this model's table with that StudyInstanceUID and returns true when at least one row was
		/// removed.
		/// </summary>
		public Boolean DeleteFromStudy(String uid)
		{
			if (String.IsNullOrEmpty(uid))
				throw new ArgumentNullException("uid");

			return this.DbExecute<Boolean>((cmd) =>
			{
				var sql = $"DELETE FROM {this.GetPluralizedName()} WHERE StudyInstanceUID = @StudyInstanceUID";
				cmd.CommandText = sql;
				cmd.Parameters.Add(cmd.CreateParameter("StudyInstanceUID", DbType.String, uid));
				return cmd.ExecuteNonQuery() > 0;
			}, nameof(this.DeleteFromStudy));
		}

		/// <summary>
		/// Builds "SELECT [TOP(n)] a.col, ..." from the mapped scalar properties of the entity. It
		/// then adds the DLP, CTDIvol and study columns and the FROM clause with alias a and the
		/// study join alias s. Callers append WHERE and ORDER BY to the result.
		/// </summary>
		protected override String GetSelectSQLColumns(Int32 top = 0)
		{
			StringBuilder sb = new StringBuilder(5000);
			if (top > 0)
				sb.Append($"SELECT TOP({top}) ");
			else
				sb.Append("SELECT ");

			PropertyInfo[] pis = EntityDbModel<Entities.Series, String>.T1Type.GetProperties();
			foreach (var pi in pis)
			{
				// this property is not column name
				var attributes = pi.GetCustomAttributes(EntityDbModel<Entities.Series, String>.NotMappedAttributeType, true);
				if (attributes != null && attributes.Length > 0)
					continue;

				if (!pi.PropertyType.IsValueType && pi.PropertyType != typeof(String) && !pi.PropertyType.IsEnum)
					continue;

				// The trailing ", " is safe to leave because the dose and study columns are always
				// appended after the property columns.
				sb.Append("a." + pi.Name.SqlEscape()).Append(", ");
			}

			// append other join table columns
			var doseReportTableName = EntityDbModel<Entities.Series, String>.GetPluralizedName("DoseReport", this.Prefix);
			var studyTableName = EntityDbModel<Entities.Series, String>.GetPluralizedName("Study", this.Prefix);
			// On a SqlConnection, DLP and CTDIvol come from TOP(1) correlated subqueries, so each
			// series yields one row. Other connections use a LEFT JOIN to the dose report table
			// instead, which returns one row per matching dose report.
			if (this.DbConnection is System.Data.SqlClient.SqlConnection)
			{
				sb.Append("(SELECT TOP(1) DLP FROM " + doseReportTableName + " d WHERE a.SeriesInstanceUID = d.SeriesInstanceUID) AS DLP, ");
				sb.Append("(SELECT TOP(1) CTDIvol FROM " + doseReportTableName + " d WHERE a.SeriesInstanceUID = d.SeriesInstanceUID) AS CTDIvol, ");
				sb.Append("s.InstitutionName, ");
				sb.Append("s.AETitle, ");
				sb.Append("s.Institution ");
				sb.Append("FROM " + this.GetPluralizedName() + " a ");
				sb.Append("LEFT JOIN " + studyTableName + " s ON a.StudyInstanceUID = s.StudyInstanceUID");
			}
			else
			{
				sb.Append("d.DLP AS DLP, d.CTDIvol AS CTDIvol, ");
				sb.Append("s.InstitutionName, ");
				sb.Append("s.AETitle, ");
				sb.Append("s.Institution ");
				sb.Append("FROM " + this.GetPluralizedName() + " a ");
				sb.Append("LEFT JOIN " + doseReportTableName + " d ON a.SeriesInstanceUID = d.SeriesInstanceUID ");
				sb.Append("LEFT JOIN " + studyTableName + " s ON a.StudyInstanceUID = s.StudyInstanceUID");
			}

			return sb.ToString();
		}
	}
}
