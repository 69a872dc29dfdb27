// Stand-in for System.Data.SqlServerCe.SqlCeEngine of SQL Server Compact: CreateDatabase makes an
// empty SQLite database file at the connection string's Data Source.
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine : IDisposable
    {
        public SqlCeEngine() { }

        public SqlCeEngine(string connectionString)
        {
            LocalConnectionString = connectionString;
        }

        public string LocalConnectionString { get; set; }

        /// <summary>Fails when the file already exists, as SQL Server Compact does.</summary>
        public void CreateDatabase()
        {
            string path = SqlCeConnection.GetDataSource(LocalConnectionString);
            if (File.Exists(path))
            {
                throw new SqlCeException("The database file already exists: " + path);
            }
            var builder = new SqliteConnectionStringBuilder { DataSource = path };
            using (var connection = new SqliteConnection(builder.ConnectionString))
            {
                connection.Open();
            }
        }

        public void Dispose() { }
    }
}
