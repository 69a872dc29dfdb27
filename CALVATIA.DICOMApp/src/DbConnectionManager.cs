/*
 * Abstract base for per-database connection providers: a name and a host identify the target, and
 * subclasses supply the engine type, connections and schema queries. Init creates the database
 * only when Ready returns true.
 */
using System.Data;
using System.Data.SqlServerCe;
using CALVATIA.DSP;

namespace CALVATIA.DICOMApp
{
	public abstract class DbConnectionManager
	{
		public string Name { get; }
		/// <summary>
		/// Settable, unlike Name; DBManager compares it with the configured host to decide whether
		/// a SQL Server manager can be reused.
		/// </summary>
		public string Host { get; set; }

		protected DbConnectionManager() : this("", "") { }
		protected DbConnectionManager(string name) : this(name, "") { }
		protected DbConnectionManager(string name, string host)
		{
			Name = name;
			Host = host;
		}

		public abstract Database Database { get; }
		public abstract IDbConnection GetManagerDbConnection();
		public abstract IDbConnection GetDbConnection();
		public virtual void Init()
		{
			// When Ready returns false, Init returns without calling CreateDb.
			if (!Ready()) return;

			CreateDb();
		}
		protected abstract bool Ready();
		protected abstract void CreateDb();
		protected abstract bool ExistsDb();
		public abstract string[] GetDbs();
		public abstract string[] GetTableNames();
		public abstract string[] GetIndexNames(string table);
		public abstract string[] GetColumnNames(string table);
	}
}
