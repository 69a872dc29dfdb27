/*
 * Maps share-patient rows into Entities.SharePatient objects and counts records created since a
 * given time, building on the inherited EntityDbModel for queries. Like SeriesModel, ToEntity
 * caches column ordinals per instance on the first record. It also derives the Modality array from
 * the space-separated Modalities column. The default sort is by No, ascending.
 */
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;

namespace CALVATIA.DSP
{
	public class SharePatientModel : EntityDbModel<Entities.SharePatient, Int32>
	{
		OrderBy[] _defaultOrderBys = new OrderBy[]
		{
			 new OrderBy(nameof(Entities.SharePatient.No), SortOrder.ASC)
		};

		/// <summary>
		/// Column name to ordinal cache, filled on the first record mapped and reused for all later
		/// records on this instance.
		/// </summary>
		Dictionary<string, int> _indexies = new Dictionary<string, int>();


		protected SharePatientModel() : base() { }
		public SharePatientModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }


		protected override OrderBy[] DefaultOrderBys => this._defaultOrderBys;

		/// <summary>
		/// Returns null for a null record. No is read first because the entity's constructor takes
		/// it. No, PatientID, Writer, UpdatedAt, CreatedAt and ExpiresAt use the plain typed
		/// getters, so a DBNull in those columns throws. The three dates are converted with
		/// ToKindUtc.
		/// </summary>
		protected override Entities.SharePatient ToEntity(IDataRecord record)
		{
			if (record == null)
				return null;

			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.No)))
				this._indexies.Add(nameof(Entities.SharePatient.No), record.GetOrdinal(nameof(Entities.SharePatient.No)));

			var rs = new Entities.SharePatient(record.GetInt32(this._indexies[nameof(Entities.SharePatient.No)]));
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.PatientID)))
				this._indexies.Add(nameof(Entities.SharePatient.PatientID), record.GetOrdinal(nameof(Entities.SharePatient.PatientID)));
			rs.PatientID = record.GetString(this._indexies[nameof(Entities.SharePatient.PatientID)]);
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.Account)))
				this._indexies.Add(nameof(Entities.SharePatient.Account), record.GetOrdinal(nameof(Entities.SharePatient.Account)));
			rs.Account = record.GetValueOrDefault<string>(this._indexies[nameof(Entities.SharePatient.Account)]);
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.Role)))
				this._indexies.Add(nameof(Entities.SharePatient.Role), record.GetOrdinal(nameof(Entities.SharePatient.Role)));
			rs.Role = record.GetValueOrDefault<int?>(this._indexies[nameof(Entities.SharePatient.Role)]);
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.Institution)))
				this._indexies.Add(nameof(Entities.SharePatient.Institution), record.GetOrdinal(nameof(Entities.SharePatient.Institution)));
			rs.Institution = record.GetValueOrDefault<int?>(this._indexies[nameof(Entities.SharePatient.Institution)]);
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.UpdatedAt)))
				this._indexies.Add(nameof(Entities.SharePatient.UpdatedAt), record.GetOrdinal(nameof(Entities.SharePatient.UpdatedAt)));
			rs.UpdatedAt = record.GetDateTime(this._indexies[nameof(Entities.SharePatient.UpdatedAt)]).ToKindUtc();
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.CreatedAt)))
				this._indexies.Add(nameof(Entities.SharePatient.CreatedAt), record.GetOrdinal(nameof(Entities.SharePatient.CreatedAt)));
			rs.CreatedAt = record.GetDateTime(this._indexies[nameof(Entities.SharePatient.CreatedAt)]).ToKindUtc();
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.Writer)))
				this._indexies.Add(nameof(Entities.SharePatient.Writer), record.GetOrdinal(nameof(Entities.SharePatient.Writer)));
			rs.Writer = record.GetString(this._indexies[nameof(Entities.SharePatient.Writer)]);
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.ExpiresAt)))
				this._indexies.Add(nameof(Entities.SharePatient.ExpiresAt), record.GetOrdinal(nameof(Entities.SharePatient.ExpiresAt)));
			rs.ExpiresAt = record.GetDateTime(this._indexies[nameof(Entities.SharePatient.ExpiresAt)]).ToKindUtc();
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.Modalities)))
				this._indexies.Add(nameof(Entities.SharePatient.Modalities), record.GetOrdinal(nameof(Entities.SharePatient.Modalities)));
			rs.Modalities = record.GetValueOrDefault<String>(this._indexies[nameof(Entities.SharePatient.Modalities)]);
			// Modality is derived right after Modalities is read, so the two always describe the
			// same value.
			rs.Modality = this.ConvertModality(rs.Modalities);
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.AccessKey)))
				this._indexies.Add(nameof(Entities.SharePatient.AccessKey), record.GetOrdinal(nameof(Entities.SharePatient.AccessKey)));
			rs.AccessKey = record.GetValueOrDefault<string>(this._indexies[nameof(Entities.SharePatient.AccessKey)]);
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.Name)))
				this._indexies.Add(nameof(Entities.SharePatient.Name), record.GetOrdinal(nameof(Entities.SharePatient.Name)));
			rs.Name = record.GetValueOrDefault<String>(this._indexies[nameof(Entities.SharePatient.Name)]);
			if (!this._indexies.ContainsKey(nameof(Entities.SharePatient.Email)))
				this._indexies.Add(nameof(Entities.SharePatient.Email), record.GetOrdinal(nameof(Entities.SharePatient.Email)));
			rs.Email = record.GetValueOrDefault<String>(this._indexies[nameof(Entities.SharePatient.Email)]);

			return rs;
		}

		/// <summary>
		/// Splits on spaces and drops empty entries. For example, "CT  MR " becomes ["CT", "MR"]. A
		/// null or empty input gives an empty array, never null.
		/// </summary>
		private String[] ConvertModality(String modalities)
		{
			if (String.IsNullOrEmpty(modalities))
				return new String[0];

			return modalities.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Counts rows whose CreatedAt is greater than or equal to start, passing a single
		/// FieldQuery typed as DbType.DateTime to the inherited Count.
		/// </summary>
		public Int32 Count(DateTime start)
		{
			var q = new FieldQuery(nameof(Entities.SharePatient.CreatedAt), SqlOperator.GreaterThanOrEqual, start, DbType.DateTime);
			return base.Count(q);
		}
	}
}
