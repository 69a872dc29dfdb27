/*
 * Reads license rows into License objects, sorted by PACS descending by default, and offers two
 * targeted updates of a license row keyed by PACS. ToEntity resolves each column's ordinal once
 * through a per-instance cache and then reads typed values. Each update method builds a
 * parameterized UPDATE inside DbExecute and reports success only when exactly one row changed.
 * Neither update reads the row back, so a caller that needs the new values must query again.
 */
using System;
using System.Collections.Generic;
using System.Data;

using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	public class LicenseModel : EntityDbModel<License, string>
	{
		private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("PACS", SortOrder.DESC) };
		/// <summary>
		/// Ordinal cache filled on the first record. 32 is only the starting capacity for the 21
		/// columns read, and later records must keep the first record's column layout.
		/// </summary>
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(32);

		protected LicenseModel() { }
		public LicenseModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }

		protected override OrderBy[] DefaultOrderBys
		{
			get { return _defaultOrderBys; }
		}

		protected override License ToEntity(IDataRecord record)
		{
			if (record == null) return null;

			// Unlike the connector and login-error mappers, the key PACS is set as a property
			// after a parameterless construction.
			License entity = new License();
			if (!_indexies.ContainsKey("PACS")) _indexies.Add("PACS", record.GetOrdinal("PACS"));
			// Columns read with GetString, GetInt64 or GetInt32 must not be NULL, since those
			// IDataRecord readers do not accept DBNull. The optional text columns go through
			// GetValueOrDefault instead.
			entity.PACS = record.GetString(_indexies["PACS"]);
			if (!_indexies.ContainsKey("ProductName")) _indexies.Add("ProductName", record.GetOrdinal("ProductName"));
			entity.ProductName = record.GetString(_indexies["ProductName"]);
			if (!_indexies.ContainsKey("LicensedTo")) _indexies.Add("LicensedTo", record.GetOrdinal("LicensedTo"));
			entity.LicensedTo = record.GetString(_indexies["LicensedTo"]);
			if (!_indexies.ContainsKey("SerialNumber")) _indexies.Add("SerialNumber", record.GetOrdinal("SerialNumber"));
			entity.SerialNumber = record.GetValueOrDefault<string>(_indexies["SerialNumber"]);
			if (!_indexies.ContainsKey("LicenseType")) _indexies.Add("LicenseType", record.GetOrdinal("LicenseType"));
			entity.LicenseType = record.GetString(_indexies["LicenseType"]);
			if (!_indexies.ContainsKey("LicensePeriod")) _indexies.Add("LicensePeriod", record.GetOrdinal("LicensePeriod"));
			entity.LicensePeriod = record.GetString(_indexies["LicensePeriod"]);
			if (!_indexies.ContainsKey("SupportPeriod")) _indexies.Add("SupportPeriod", record.GetOrdinal("SupportPeriod"));
			entity.SupportPeriod = record.GetString(_indexies["SupportPeriod"]);
			if (!_indexies.ContainsKey("MaxCapacity")) _indexies.Add("MaxCapacity", record.GetOrdinal("MaxCapacity"));
			entity.MaxCapacity = record.GetInt64(_indexies["MaxCapacity"]);
			if (!_indexies.ContainsKey("MaxNumberOfStudy")) _indexies.Add("MaxNumberOfStudy", record.GetOrdinal("MaxNumberOfStudy"));
			entity.MaxNumberOfStudy = record.GetInt64(_indexies["MaxNumberOfStudy"]);
			if (!_indexies.ContainsKey("MaxNumberOfSharedStudy")) _indexies.Add("MaxNumberOfSharedStudy", record.GetOrdinal("MaxNumberOfSharedStudy"));
			entity.MaxNumberOfSharedStudy = record.GetInt64(_indexies["MaxNumberOfSharedStudy"]);
			if (!_indexies.ContainsKey("MaxNumberOfWebConnection")) _indexies.Add("MaxNumberOfWebConnection", record.GetOrdinal("MaxNumberOfWebConnection"));
			// The database int is narrowed to ushort. In the default unchecked context 70000
			// becomes 4464 and -1 becomes 65535.
			entity.MaxNumberOfWebConnection = (ushort)record.GetInt32(_indexies["MaxNumberOfWebConnection"]);
			if (!_indexies.ContainsKey("MaxNumberOfDicomConnection")) _indexies.Add("MaxNumberOfDicomConnection", record.GetOrdinal("MaxNumberOfDicomConnection"));
			entity.MaxNumberOfDicomConnection = (ushort)record.GetInt32(_indexies["MaxNumberOfDicomConnection"]);
			if (!_indexies.ContainsKey("MaxNumberOfCXR")) _indexies.Add("MaxNumberOfCXR", record.GetOrdinal("MaxNumberOfCXR"));
			entity.MaxNumberOfCXR = record.GetInt32(_indexies["MaxNumberOfCXR"]);
			if (!_indexies.ContainsKey("DistributorName")) _indexies.Add("DistributorName", record.GetOrdinal("DistributorName"));
			entity.DistributorName = record.GetValueOrDefault<string>(_indexies["DistributorName"]);
			if (!_indexies.ContainsKey("DistributorAddress")) _indexies.Add("DistributorAddress", record.GetOrdinal("DistributorAddress"));
			entity.DistributorAddress = record.GetValueOrDefault<string>(_indexies["DistributorAddress"]);
			if (!_indexies.ContainsKey("DistributorEmail")) _indexies.Add("DistributorEmail", record.GetOrdinal("DistributorEmail"));
			entity.DistributorEmail = record.GetValueOrDefault<string>(_indexies["DistributorEmail"]);
			if (!_indexies.ContainsKey("DistributorPhone")) _indexies.Add("DistributorPhone", record.GetOrdinal("DistributorPhone"));
			entity.DistributorPhone = record.GetValueOrDefault<string>(_indexies["DistributorPhone"]);
			if (!_indexies.ContainsKey("DistributorFax")) _indexies.Add("DistributorFax", record.GetOrdinal("DistributorFax"));
			entity.DistributorFax = record.GetValueOrDefault<string>(_indexies["DistributorFax"]);
			if (!_indexies.ContainsKey("DistributorWebsite")) _indexies.Add("DistributorWebsite", record.GetOrdinal("DistributorWebsite"));
			entity.DistributorWebsite = record.GetValueOrDefault<string>(_indexies["DistributorWebsite"]);
			if (!_indexies.ContainsKey("ConcatenatedLinks")) _indexies.Add("ConcatenatedLinks", record.GetOrdinal("ConcatenatedLinks"));
			entity.ConcatenatedLinks = record.GetValueOrDefault<string>(_indexies["ConcatenatedLinks"]);
			if (!_indexies.ContainsKey("UpdatedAt")) _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
			entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();
			return entity;
		}
		
		/// <summary>
		/// Overwrites only the capacity and count limits plus UpdatedAt. MaxNumberOfStudy and all
		/// text fields keep their stored values, and updatedAt comes from the caller rather than
		/// the clock.
		/// </summary>
		public bool UpdateLicense(string PACS, int web, long capacity, int dicom, long share, int cxr, DateTime updatedAt)
		{
			return DbExecute(cmd =>
			{
				cmd.CommandText = "UPDATE Licenses SET MaxCapacity=@MaxCapacity, MaxNumberOfWebConnection=@MaxNumberOfWebConnection, MaxNumberOfDicomConnection=@MaxNumberOfDicomConnection, MaxNumberOfSharedStudy=@MaxNumberOfSharedStudy, MaxNumberOfCXR=@MaxNumberOfCXR, UpdatedAt=@UpdatedAt WHERE PACS=@PACS";
				cmd.Parameters.Add(cmd.CreateParameter("MaxCapacity", DbType.Int64, capacity));
				// web and dicom are written as Int32, while ToEntity narrows them to ushort when
				// reading, so only values from 0 to 65535 come back unchanged.
				cmd.Parameters.Add(cmd.CreateParameter("MaxNumberOfDicomConnection", DbType.Int32, dicom));
				cmd.Parameters.Add(cmd.CreateParameter("MaxNumberOfWebConnection", DbType.Int32, web));
				cmd.Parameters.Add(cmd.CreateParameter("MaxNumberOfSharedStudy", DbType.Int64, share));
				cmd.Parameters.Add(cmd.CreateParameter("MaxNumberOfCXR", DbType.Int32, cxr));
				cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, updatedAt));
				cmd.Parameters.Add(cmd.CreateParameter("PACS", DbType.String, PACS));
				// Exactly one affected row means success. An unknown PACS gives 0 and false, and
				// more than one matching row would also return false even though those rows were
				// changed.
				return cmd.ExecuteNonQuery() == 1;
			}, "UpdateLicense");
		}
		
		/// <summary>
		/// Changes only the LicensedTo name and UpdatedAt of the row with the given PACS, leaving
		/// every limit untouched.
		/// </summary>
		public bool UpdateLicensedTo(string PACS, string name, DateTime updatedAt)
		{
			return DbExecute(cmd =>
			{
				cmd.CommandText = "UPDATE Licenses SET LicensedTo=@LicensedTo, UpdatedAt=@UpdatedAt WHERE PACS=@PACS";
				cmd.Parameters.Add(cmd.CreateParameter("LicensedTo", DbType.String, name));
				cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, updatedAt));
				cmd.Parameters.Add(cmd.CreateParameter("PACS", DbType.String, PACS));
				// Same single-row rule as UpdateLicense: the result is false when no row has this
				// PACS.
				return cmd.ExecuteNonQuery() == 1;
			}, "UpdateLicensedTo");
		}
	}
}
