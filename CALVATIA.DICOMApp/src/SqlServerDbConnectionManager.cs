/*
 * Implements the DbConnectionManager hooks for a SQL Server host. It builds two kinds of
 * connection. GetManagerDbConnection carries no database and serves server-level work: the
 * readiness test, listing databases and creating one. GetDbConnection is bound to Name and serves
 * the catalog queries that list tables, columns and indexes. Database names are lowercased on both
 * sides of each comparison, so existence checks ignore case. Every method opens its own connection
 * and closes it before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Uses Windows integrated authentication against Host; Name is the database.
    /// </summary>
    public class SqlServerDbConnectionManager : DbConnectionManager
    {
        /// <summary>
        /// Identifies this backend as SQL Server.
        /// </summary>
        public override CALVATIA.DSP.Database Database { get { return DSP.Database.SqlServer; } }



        /// <summary>
        /// Passes an empty name and host to the base class.
        /// </summary>
        protected SqlServerDbConnectionManager() : base("", "") { }
        /// <summary>
        /// host fills the Server= part of each connection string, and name fills the Database=
        /// part.
        /// </summary>
        public SqlServerDbConnectionManager(String name, String host)
            : base(name, host) { }



        public override IDbConnection GetDbConnection()
        {
            // Returns an unopened connection to database Name on Host; callers open it and dispose
            // it.
            return new SqlConnection("Server=" + Host + ";Database=" + Name + ";Trusted_Connection=True;");
        }
        public override IDbConnection GetManagerDbConnection()
        {
            // An empty Database value connects to the login's default database, which is used for
            // server-level queries.
            return new SqlConnection("Server=" + Host + ";Database=;Trusted_Connection=True;");
        }

        protected override void CreateDb()
        {
            // GetDbs lowercases every name, so Name is lowercased before the check.
            if (GetDbs().Contains(Name.ToLower()) == false)
            {
                // The target database does not exist yet, so the statement runs on the manager
                // connection.
                using (IDbConnection connection = GetManagerDbConnection())
                using (IDbCommand command = connection.CreateCommand())
                {
                    // Doubling "]" keeps the name inside the bracketed identifier.
                    command.CommandText = @"CREATE DATABASE [" + Name.Replace("]", "]]") + "]";
                    connection.Open();
                    // No file or collation options are given, so the server's defaults apply to
                    // the new database.
                    command.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        protected override bool ExistsDb()
        {
            // For example, Name "Reports" and a server database "reports" both compare as
            // "reports", which gives true.
            return GetDbs().Contains(Name.ToLower());
        }

        /// <summary>
        /// Reports false instead of throwing when the server cannot be opened; the error goes to
        /// the console.
        /// </summary>
        protected override bool Ready()
        {
            // Only opening the connection is tested; no query is run.
            using (IDbConnection connection = GetManagerDbConnection())
            {
                try
                {
                    connection.Open();
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    return false;
                }
                finally
                {
                    // Runs on both paths, after the return value has been chosen.
                    connection.Close();
                }
            }
        }

        public override string[] GetDbs()
        {
            using (IDbConnection connection = GetManagerDbConnection())
            using (IDbCommand command = connection.CreateCommand())
            {
                // sys.databases also holds the system databases, so their names appear in the
                // result.
                command.CommandText = @"SELECT name FROM sys.databases";
                connection.Open();
                List<String> databaseNames = new List<string>();
                using (IDataReader reader = command.ExecuteReader())
                {
                    // The "name" column is located once, on the first row, by a case-insensitive
                    // match.
                    int nameIdx = -1;
                    while (reader.Read())
                    {
                        if (nameIdx < 0)
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                if (reader.GetName(i).ToLower() == "name")
                                {
                                    nameIdx = i;
                                    break;
                                }
                            }
                        }
                        // Each name is lowercased here, and CreateDb and ExistsDb depend on that.
                        if (reader.IsDBNull(nameIdx) == false)
                            databaseNames.Add(reader.GetString(nameIdx).ToLower());
                    }
                }
                connection.Close();

                return databaseNames.ToArray();
            }
        }

        public override string[] GetIndexNames(string table)
        {
            using (IDbConnection connection = GetDbConnection())
            using (IDbCommand command = connection.CreateCommand())
            {
                // object_id(@table) resolves against the current database's default schema. Heaps
                // also produce a row with a NULL name, which the IsDBNull check skips.
                command.CommandText = @"SELECT name FROM sys.indexes WHERE object_id = object_id(@table)";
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

        public override string[] GetTableNames()
        {
            using (IDbConnection connection = GetDbConnection())
            using (IDbCommand command = connection.CreateCommand())
            {
                // sys.tables covers all schemas but returns bare names without the schema.
                command.CommandText = @"SELECT name FROM sys.tables";
                connection.Open();
                List<String> tables = new List<string>();
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0) == false)
                            tables.Add(reader.GetString(0));
                    }
                }
                connection.Close();

                return tables.ToArray();
            }
        }

        public override string[] GetColumnNames(string table)
        {
            using (IDbConnection connection = GetDbConnection())
            using (IDbCommand command = connection.CreateCommand())
            {
                // An unknown table makes object_id(@table) NULL, which matches no rows, so the
                // result is an empty array.
                command.CommandText = @"SELECT name FROM sys.columns WHERE object_id = object_id(@table)";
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
                        // A NULL name is skipped rather than passed to GetString.
                        if (reader.IsDBNull(0) == false)
                            columns.Add(reader.GetString(0));
                    }
                }
                // Closed explicitly on success; if a query throws, the using blocks still dispose
                // the connection.
                connection.Close();

                return columns.ToArray();
            }
        }
    }


}
