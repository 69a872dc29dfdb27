/*
 * Brings a database schema up to date by comparing the tables, columns and indexes reported by
 * DbConnectionManager against lists a subclass supplies. It then runs subclass-built SQL only for
 * items that are missing (to add) or present (to drop). Each statement runs on its own freshly
 * opened connection. Running Init again on a schema that already matches runs no create or drop
 * SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALVATIA.DICOMApp
{
	public abstract class DbInitializer
	{
		/// <summary>
		/// Must be set before Init, since every pass calls it; the parameterless constructor leaves
		/// it null, so the first pass would throw.
		/// </summary>
		public DbConnectionManager DbConnectionManager { get; set; }

		protected DbInitializer() : this(null) {}
		protected DbInitializer(DbConnectionManager manager)
		{
			DbConnectionManager = manager;
		}
		protected void CreateTables()
		{
			// The existing table list is read once, before any table is created, so a name listed
			// twice in TableNames gets its create SQL run twice.
			var tables = DbConnectionManager.GetTableNames();
			foreach (var t in TableNames)
			{
				if(!tables.Contains(t))
				{
					using (var conn = DbConnectionManager.GetDbConnection())
					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = GetCreateTableSql(t);
						conn.Open();
						cmd.ExecuteNonQuery();
					}
				}
			}
		}
		protected abstract string GetCreateTableSql(string name);

		protected void CreateColumns()
		{
			foreach(var p in AddColumnNames)
			{
				// Column names are fetched once per table key, then each column to add costs one
				// extra connection and statement.
				var columns = DbConnectionManager.GetColumnNames(p.Key);
				foreach(var c in p.Value)
				{
					if (!columns.Contains(c))
					{
						using (var conn = DbConnectionManager.GetDbConnection())
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = GetCreateColumnSql(p.Key, c);
							conn.Open();
							cmd.ExecuteNonQuery();
						}
					}
				}
			}
		}

		protected void DeleteColumns()
		{
			foreach (var p in DropColumnNames)
			{
				var columns = DbConnectionManager.GetColumnNames(p.Key);
				foreach (var c in p.Value)
				{
					// Only columns currently present are dropped, so a drop list naming an absent
					// column is skipped rather than failing.
					if (columns.Contains(c))
					{
						using (var conn = DbConnectionManager.GetDbConnection())
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = GetDeleteColumnSql(p.Key, c);
							conn.Open();
							cmd.ExecuteNonQuery();
						}
					}
				}
			}
		}

		protected void CreateIndexies()
		{
			foreach (var p in AddIndexNames)
			{
				var names = DbConnectionManager.GetIndexNames(p.Key);
				foreach (var n in p.Value)
				{
					if (!names.Contains(n))
					{
						using (var conn = DbConnectionManager.GetDbConnection())
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = GetCreateIndexSql(p.Key, n);
							conn.Open();
							cmd.ExecuteNonQuery();
						}
					}
				}
			}
		}

		protected void DeleteIndexies()
		{
			foreach (var p in DropIndexNames)
			{
				var names = DbConnectionManager.GetIndexNames(p.Key);
				foreach (var n in p.Value)
				{
					if (names.Contains(n))
					{
						using (var conn = DbConnectionManager.GetDbConnection())
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = GetDeleteIndexSql(p.Key, n);
							conn.Open();
							cmd.ExecuteNonQuery();
						}
					}
				}
			}
		}

		protected abstract string GetCreateIndexSql(string table, string name);
		protected abstract string GetCreateColumnSql(string table, string name);
		protected virtual string GetDeleteColumnSql(string table, string name)
		{
			// Both names are bracketed, e.g. table T and column C give ALTER TABLE [T] DROP COLUMN
			// [C]; subclasses can override this.
			return $"ALTER TABLE [{table}] DROP COLUMN [{name}] ";
		}
		protected virtual string GetDeleteIndexSql(string table, string name)
		{
			return $"DROP INDEX [{table}].[{name}]";
		}

		/// <summary>
		/// Order matters. Tables must exist before columns are added, and columns must exist before
		/// indexes on them are created. Indexes are dropped before the columns they cover.
		/// </summary>
		public void Init()
		{
			CreateTables();
			CreateColumns();
			DeleteIndexies();
			DeleteColumns();
			CreateIndexies();
		}

		protected abstract string[] TableNames { get; }
		/// <summary>
		/// In each dictionary below, keys are table names and values are the column or index names
		/// for that table.
		/// </summary>
		protected abstract Dictionary<string, string[]> AddIndexNames { get; }
		protected abstract Dictionary<string, string[]> AddColumnNames { get; }
		protected abstract Dictionary<string, string[]> DropColumnNames { get; }
		protected abstract Dictionary<string, string[]> DropIndexNames { get; }
	}
}
