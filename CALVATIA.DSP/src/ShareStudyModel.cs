/*
 * Maps study share link rows to ShareStudy entities and counts links created since a given time.
 * ToEntity looks up each column's ordinal by name the first time it is needed and keeps it in
 * _indexies, so later records on the same instance are read by position. DefaultOrderBys supplies
 * the sort used when callers give none. Count builds a single CreatedAt filter and passes it to
 * the base class's Count, which runs the query.
 */
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;

namespace CALVATIA.DSP
{
	/// <summary>
	/// Reads study share links, ordered by No when no sort order is given.
	/// </summary>
	public class ShareStudyModel : EntityDbModel<Entities.ShareStudy, Int32>
	{
		/// <summary>
		/// DefaultOrderBys returns this same array every time, so changing its contents would
		/// change the default order for every later query on this instance.
		/// </summary>
		OrderBy[] _defaultOrderBys = new OrderBy[]
		{
			 new OrderBy(nameof(Entities.ShareStudy.No), SortOrder.ASC)
		};

		/// <summary>
		/// Ordinal cache filled on the first record; it assumes one column layout per instance.
		/// </summary>
		Dictionary<string, int> _indexies = new Dictionary<string, int>();


		protected ShareStudyModel() : base() { }
		/// <summary>
		/// The prefix goes to the base class, where GetPluralizedName combines it with an entity
		/// name to form table names, as SeriesModel does for its joined tables.
		/// </summary>
		public ShareStudyModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }


		protected override OrderBy[] DefaultOrderBys => this._defaultOrderBys;

		/// <summary>
		/// No is read first because it is passed to the constructor. StudyInstanceUID, Writer and
		/// the three dates are read without a null check, so a NULL in those columns throws.
		/// </summary>
		protected override Entities.ShareStudy ToEntity(IDataRecord record)
		{
			// A null record gives a null entity instead of an exception.
			if (record == null)
				return null;

			// The cache key and the column name both come from nameof on the property, so renaming
			// a property also changes which column is read.
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.No)))
				this._indexies.Add(nameof(Entities.ShareStudy.No), record.GetOrdinal(nameof(Entities.ShareStudy.No)));

			// No is read through the cached ordinal like the other columns, but it goes into the
			// constructor rather than a property.
			var rs = new Entities.ShareStudy(record.GetInt32(this._indexies[nameof(Entities.ShareStudy.No)]));
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.StudyInstanceUID)))
				this._indexies.Add(nameof(Entities.ShareStudy.StudyInstanceUID), record.GetOrdinal(nameof(Entities.ShareStudy.StudyInstanceUID)));
			rs.StudyInstanceUID = record.GetString(this._indexies[nameof(Entities.ShareStudy.StudyInstanceUID)]);
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.Account)))
				this._indexies.Add(nameof(Entities.ShareStudy.Account), record.GetOrdinal(nameof(Entities.ShareStudy.Account)));
			// Account, Role, Institution, AccessKey, Name and Email are read with
			// GetValueOrDefault into nullable or reference types, unlike the GetString and
			// GetDateTime reads.
			rs.Account = record.GetValueOrDefault<string>(this._indexies[nameof(Entities.ShareStudy.Account)]);
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.Role)))
				this._indexies.Add(nameof(Entities.ShareStudy.Role), record.GetOrdinal(nameof(Entities.ShareStudy.Role)));
			rs.Role = record.GetValueOrDefault<int?>(this._indexies[nameof(Entities.ShareStudy.Role)]);
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.Institution)))
				this._indexies.Add(nameof(Entities.ShareStudy.Institution), record.GetOrdinal(nameof(Entities.ShareStudy.Institution)));
			rs.Institution = record.GetValueOrDefault<int?>(this._indexies[nameof(Entities.ShareStudy.Institution)]);
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.UpdatedAt)))
				this._indexies.Add(nameof(Entities.ShareStudy.UpdatedAt), record.GetOrdinal(nameof(Entities.ShareStudy.UpdatedAt)));
			rs.UpdatedAt = record.GetDateTime(this._indexies[nameof(Entities.ShareStudy.UpdatedAt)]).ToKindUtc();
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.CreatedAt)))
				this._indexies.Add(nameof(Entities.ShareStudy.CreatedAt), record.GetOrdinal(nameof(Entities.ShareStudy.CreatedAt)));
			rs.CreatedAt = record.GetDateTime(this._indexies[nameof(Entities.ShareStudy.CreatedAt)]).ToKindUtc();
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.Writer)))
				this._indexies.Add(nameof(Entities.ShareStudy.Writer), record.GetOrdinal(nameof(Entities.ShareStudy.Writer)));
			rs.Writer = record.GetString(this._indexies[nameof(Entities.ShareStudy.Writer)]);
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.ExpiresAt)))
				this._indexies.Add(nameof(Entities.ShareStudy.ExpiresAt), record.GetOrdinal(nameof(Entities.ShareStudy.ExpiresAt)));
			rs.ExpiresAt = record.GetDateTime(this._indexies[nameof(Entities.ShareStudy.ExpiresAt)]).ToKindUtc();
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.AccessKey)))
				this._indexies.Add(nameof(Entities.ShareStudy.AccessKey), record.GetOrdinal(nameof(Entities.ShareStudy.AccessKey)));
			rs.AccessKey = record.GetValueOrDefault<string>(this._indexies[nameof(Entities.ShareStudy.AccessKey)]);
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.Name)))
				this._indexies.Add(nameof(Entities.ShareStudy.Name), record.GetOrdinal(nameof(Entities.ShareStudy.Name)));
			rs.Name = record.GetValueOrDefault<String>(this._indexies[nameof(Entities.ShareStudy.Name)]);
			if (!this._indexies.ContainsKey(nameof(Entities.ShareStudy.Email)))
				this._indexies.Add(nameof(Entities.ShareStudy.Email), record.GetOrdinal(nameof(Entities.ShareStudy.Email)));
			rs.Email = record.GetValueOrDefault<String>(this._indexies[nameof(Entities.ShareStudy.Email)]);

			return rs;
		}

		/// <summary>
		/// Counts links whose CreatedAt is on or after start, so a link created at exactly start is
		/// included.
		/// </summary>
		public Int32 Count(DateTime start)
		{
			// start is passed as given with DbType.DateTime and is not converted to UTC here,
			// whereas ToEntity passes every date it reads through ToKindUtc.
			var q = new FieldQuery(nameof(Entities.ShareStudy.CreatedAt), SqlOperator.GreaterThanOrEqual, start, DbType.DateTime);
			// The call goes through base because this class's own Count takes a DateTime, so
			// base.Count(q) selects the overload that takes the query.
			return base.Count(q);
		}
	}
}
