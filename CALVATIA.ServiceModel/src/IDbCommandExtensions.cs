/*
 * Adds a QueryParameter to a command, skipping null or nameless ones; CreateParameter adds "@" and
 * drops dots from the name.
 */
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;

namespace CALVATIA.ServiceModel
{
    public static class IDbCommandExtensions
    {
        public static void AddParameter(this IDbCommand cmd, QueryParameter value)
        {
            if (value == null) { return; }
            if (string.IsNullOrEmpty(value.Name)) { return; }
            cmd.Parameters.Add(cmd.CreateParameter(value.Name, value.DbType, value.Value));
        }
    }
}
