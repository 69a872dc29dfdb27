// Stand-in for System.Data.SqlServerCe.SqlCeConnection of SQL Server Compact: a connection to the
// database file named by "Data Source" (e.g. dicom.sdf), which here is a SQLite database opened
// through Mono.Data.Sqlite. The other SQL Server Compact keys (Max Database Size, ...) have no
// meaning for SQLite and are left out.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private string _connectionString = "";
        private SqliteConnection _inner;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Inner => _inner;

        internal SqlCeTransaction Transaction { get; set; }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                _inner?.Dispose();
                _inner = null;
                _dataSource = GetDataSource(_connectionString);
            }
        }

        public override string Database => "";

        public override string DataSource => _dataSource;

        private string _dataSource = "";

        public override string ServerVersion => _inner != null && _inner.State == ConnectionState.Open ? _inner.ServerVersion : "";

        public override ConnectionState State => _inner == null ? ConnectionState.Closed : _inner.State;

        /// <summary>
        /// The file must exist (made by SqlCeEngine.CreateDatabase), as with SQL Server Compact. GUIDs
        /// are kept as text, so that a GUID column equals the text form of its value, as with SQL
        /// Server Compact.
        /// </summary>
        public override void Open()
        {
            if (_inner == null)
            {
                var builder = new SqliteConnectionStringBuilder { DataSource = DataSource, FailIfMissing = true, BinaryGUID = false };
                _inner = new SqliteConnection(builder.ConnectionString);
            }
            _inner.Open();
        }

        public override void Close()
        {
            Transaction = null;
            _inner?.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("ChangeDatabase");
        }

        /// <summary>
        /// SQLite has two kinds of transaction: ReadCommitted takes the write lock on the first
        /// write, every other level takes it at the start (the stricter one).
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            var level = isolationLevel == IsolationLevel.ReadCommitted ? IsolationLevel.ReadCommitted : IsolationLevel.Serializable;
            Transaction = new SqlCeTransaction(this, _inner.BeginTransaction(level), isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel);
            return Transaction;
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Transaction = null;
                _inner?.Dispose();
                _inner = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>The value of "Data Source" (spaces around keys and "=" allowed), or "".</summary>
        internal static string GetDataSource(string connectionString)
        {
            foreach (var part in (connectionString ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string key = part.Substring(0, eq).Replace(" ", "");
                if (key.Equals("DataSource", StringComparison.OrdinalIgnoreCase))
                {
                    return part.Substring(eq + 1).Trim().Trim('"', '\'');
                }
            }
            return "";
        }
    }
}
