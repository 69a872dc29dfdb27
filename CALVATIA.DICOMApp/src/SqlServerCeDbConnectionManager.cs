/*
 * Implements the DbConnectionManager hooks for SQL Server Compact, where the database is a single
 * file and not a server. Every path, connection string and existence check is built from the same
 * StartupPath plus Name plus ".sdf", so they all point at one file. Each schema query opens its
 * own connection from GetDbConnection, reads one column of an INFORMATION_SCHEMA view into a list,
 * and closes the connection before returning, so no connection is held between calls. Index and
 * column lookups pass the table name as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Reflection;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// File-based backend: each database is a &lt;name&gt;.sdf file in the startup folder, and no
    /// server connection exists.
    /// </summary>
    public class SqlServerCeDbConnectionManager : DbConnectionManager
    {
        /// <summary>
        /// Identifies this backend as SQL Server Compact.
        /// </summary>
        public override CALVATIA.DSP.Database Database { get { return DSP.Database.SqlServerCompact; } }



        /// <summary>
        /// Passes empty strings, so StartupPath becomes just one separator and the Data Source
        /// would read "\.sdf".
        /// </summary>
        protected SqlServerCeDbConnectionManager() : this("", "") { }
        public SqlServerCeDbConnectionManager(String name, String startupPath)
            : base(name)
        {
            // Trims trailing separators and adds exactly one, so paths such as "C:\App\" and
            // "C:\App" both build "C:\App\<name>.sdf".
            String tmp = startupPath.TrimEnd(Path.DirectorySeparatorChar);
            this.StartupPath = tmp + Path.DirectorySeparatorChar;
        }
        /// <summary>
        /// Defaults the folder to the directory of the executing assembly.
        /// </summary>
        public SqlServerCeDbConnectionManager(String name) : this(name, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)) { }

        /// <summary>
        /// Always ends in exactly one separator, set by the constructor, so Name and ".sdf" can be
        /// appended directly.
        /// </summary>
        private String StartupPath { get; }
        /// <summary>
        /// Max Database Size is in megabytes, so 4091 caps the file just under 4 GB.
        /// </summary>
        private String ConnectionString { get { return "Data Source = " + StartupPath + Name + ".sdf;Max Database Size = 4091;Max Buffer Size = 8192;Persist Security Info = False;"; } }



        /// <summary>
        /// There is no master database for a file store, so any base code that calls this must not
        /// run for this backend.
        /// </summary>
        public override IDbConnection GetManagerDbConnection()
        {
            throw new NotSupportedException("GetManagerDbConnection");
        }
        public override IDbConnection GetDbConnection()
        {
            // Returns an unopened connection; the callers below open it and dispose it through
            // their using blocks.
            return new SqlCeConnection(ConnectionString);
        }

        /// <summary>
        /// There is no server to reach, so the store always counts as ready.
        /// </summary>
        protected override bool Ready()
        {
            return true;
        }
        protected override bool ExistsDb()
        {
            // Checks the same path that ConnectionString uses, so this test and the connection
            // agree on which file counts.
            return File.Exists(StartupPath + Name + ".sdf");
        }
        protected override void CreateDb()
        {
            // Creation is skipped when the file exists, so a second call does nothing.
            if (File.Exists(StartupPath + Name + ".sdf") == false)
            {
                // SqlCeEngine writes a new empty .sdf at the Data Source path of the connection
                // string.
                using (SqlCeEngine engine = new SqlCeEngine(ConnectionString))
                    engine.CreateDatabase();

            }

        }

        /// <summary>
        /// Lists only the top-level .sdf files, returned as names without the extension.
        /// </summary>
        public override string[] GetDbs()
        {
            // For example, "C:\App\Reports.sdf" yields "Reports"; names keep their case, unlike
            // the SQL Server backend, which lowercases them.
            return Directory.GetFiles(StartupPath, "*.sdf", SearchOption.TopDirectoryOnly)
                            .Select(f => Path.GetFileNameWithoutExtension(f)).ToArray();
        }

        public override string[] GetTableNames()
        {
            using (IDbConnection connection = GetDbConnection())
            using (IDbCommand command = connection.CreateCommand())
            {
                // No schema filter is applied, so every table in the file is listed.
                command.CommandText = @"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES";
                connection.Open();
                List<String> tables = new List<string>();
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A NULL name is skipped rather than passed to GetString.
                        if (reader.IsDBNull(0) == false)
                            tables.Add(reader.GetString(0));
                    }
                }
                // Closed explicitly on success; if a query throws, the using blocks still dispose
                // the connection.
                connection.Close();

                return tables.ToArray();
            }
        }

        public override string[] GetIndexNames(string table)
        {
            using (IDbConnection connection = GetDbConnection())
            using (IDbCommand command = connection.CreateCommand())
            {
                // The table name is bound as @table, so it is never spliced into the SQL text.
                command.CommandText = @"SELECT INDEX_NAME FROM INFORMATION_SCHEMA.INDEXES WHERE TABLE_NAME = @table";
                IDbDataParameter tableParam = command.CreateParameter();
                tableParam.DbType = DbType.String;
                tableParam.ParameterName = "@table";
                tableParam.Value = table;
                command.Parameters.Add(tableParam);

                connection.Open();
                List<String> indexes = new List<string>();
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0) == false)
                            indexes.Add(reader.GetString(0));
                    }
                }
                connection.Close();

                return indexes.ToArray();
            }
        }

        public override string[] GetColumnNames(string table)
        {
            using (IDbConnection connection = GetDbConnection())
            using (IDbCommand command = connection.CreateCommand())
            {
                // Uses the same parameter pattern as GetIndexNames; a table with no matching rows
                // gives an empty array.
                command.CommandText = @"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table";
                IDbDataParameter tableParam = command.CreateParameter();
                tableParam.DbType = DbType.String;
                tableParam.ParameterName = "@table";
                tableParam.Value = table;
                command.Parameters.Add(tableParam);

                connection.Open();
                List<String> columns = new List<string>();
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0) == false)
                            columns.Add(reader.GetString(0));
                    }
                }
                connection.Close();

                return columns.ToArray();
            }
        }
    }


}
