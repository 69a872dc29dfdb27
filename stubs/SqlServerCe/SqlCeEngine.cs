// Stand-in for System.Data.SqlServerCe.SqlCeEngine of SQL Server Compact: CreateDatabase makes an
// empty SQLite database file at the connection string's Data Source.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            string path = SqlCeConnection.GetDataSource(_connectionString);
            var builder = new SqliteConnectionStringBuilder { DataSource = path };
            using (var connection = new SqliteConnection(builder.ConnectionString))
            {
                connection.Open();
            }
        }

        public void Dispose() { }
    }
}
