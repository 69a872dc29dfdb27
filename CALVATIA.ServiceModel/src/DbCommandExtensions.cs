/*
 * Builds command parameters and streams the rows of a command's reader, either as raw records or
 * mapped through a caller function.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CALVATIA.ServiceModel
{
    public static class DbCommandExtensions
    {
        public static IDbDataParameter CreateParameter(this IDbCommand cmd, string name, DbType type, object value)
        {
            var parameter = cmd.CreateParameter();
            parameter.SourceColumn = name;
            // Dots are stripped, so "t.Col" becomes "@tCol", matching the names the query classes
            // write into SQL; SourceColumn keeps the original name.
            parameter.ParameterName = "@" + name.Replace(".", "");
            parameter.DbType = type;
            // A null value becomes DBNull so the provider sends SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            return parameter;
        }

        public static IEnumerable<IDataRecord> EnumerateRecords(this IDbCommand cmd)
        {
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The same live reader is yielded each time, so a record is valid only until
                    // the next iteration.
                    yield return reader;
                }
            }
        }

        public static IEnumerable<T> EnumerateRecords<T>(this IDbCommand cmd, Func<IDataRecord, T> func)
        {
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return func(reader);
                }
            }
        }
    }
}
