/*
 * Hands out connections to two named databases, "dicom" and "report", each through a cached
 * connection manager built from the current settings. A manager is rebuilt, and its database and
 * schema initialized, when the configured database type changes, or for SQL Server when the host
 * changes. Reset makes the next request read the settings again.
 */
using CALVATIA.DSP;
using System;
using System.Collections.Generic;
using System.Data;

namespace CALVATIA.DICOMApp
{
	public class DBManager
	{
		public static readonly DBManager Instance = new DBManager();

		/// <summary>
		/// Created on first use with both names mapped to null, so any other name throws
		/// KeyNotFoundException from the indexer.
		/// </summary>
		private Dictionary<string, DbConnectionManager> _connectionManagers = null;
		private Settings Settings { get; set; }

		protected DBManager()
		{
		}

		/// <summary>
		/// Only the settings are dropped; cached managers stay and are reused if the reloaded
		/// settings still match them.
		/// </summary>
		public void Reset()
		{
			Settings = null;
		}

		private DbConnectionManager GetDbConnectionManager(string name)
		{
			if(_connectionManagers == null)
			{
				_connectionManagers = new Dictionary<string, DbConnectionManager>();
				_connectionManagers.Add("dicom", null);
				_connectionManagers.Add("report", null);
			}

			if (Settings == null) Settings = SettingsManager.Instance.GetSettings();
			// For a compact database only the type has to match, because its files sit under the
			// startup path; a SQL Server manager is reused only when the host is unchanged as
			// well.
			if(_connectionManagers[name] != null && ( Settings.Database == _connectionManagers[name].Database))
			{
				if(Settings.Database == Database.SqlServerCompact || Settings.DatabaseHost == _connectionManagers[name].Host)
				{
					return _connectionManagers[name];
				}
			}

			switch (Settings.Database)
			{
				case Database.SqlServerCompact:
					_connectionManagers[name] = new SqlServerCeDbConnectionManager(name, SettingsManager.Instance.StartupPath);
					break;
				case Database.SqlServer:
					_connectionManagers[name] = new SqlServerDbConnectionManager(name, Settings.DatabaseHost);
					break;
				default:
					throw new NotSupportedException("Database:" + Settings.Database);
			}
			// Runs once for each new manager, so the database and its schema are ready before any
			// connection is handed out.
			InitDatabase(_connectionManagers[name]);
			return _connectionManagers[name];
		}

		private void InitDatabase(DbConnectionManager manager)
		{
			manager.Init();
			switch (manager.Name)
			{
				case "dicom":
					new DICOMDbInitializer(manager).Init();
					break;
				case "report":
					new ReportDbInitializer(manager).Init();
					break;
				default:
					throw new NotSupportedException("manager.Name");
			}
		}
		
		public IDbConnection GetDICOMDbConnection()
		{
			return GetDbConnectionManager("dicom").GetDbConnection();
		}

		public IDbConnection GetReportDbConnection()
		{
			return GetDbConnectionManager("report").GetDbConnection();
		}
	}
}
