// Stand-in for System.Data.SqlServerCe.SqlCeCommand of SQL Server Compact: runs the command text,
// translated from the SQL Server dialect into SQLite (SqlCeDialect), on the connection's SQLite
// database. Parameter values are stored as SQL Server Compact would compare them: date/time
// values as text yyyy-MM-dd HH:mm:ss.fff, enums and unsigned numbers as integers.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private readonly SqlCeParameterCollection _parameters = new SqlCeParameterCollection();
        private SqlCeConnection _connection;
        private SqlCeTransaction _transaction;

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set { _connection = (SqlCeConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection => _parameters;

        protected override DbTransaction DbTransaction
        {
            get { return _transaction; }
            set { _transaction = (SqlCeTransaction)value; }
        }

        public override void Cancel() { }

        public override void Prepare() { }

        protected override DbParameter CreateDbParameter() => new SqlCeParameter();

        /// <summary>Rows changed by INSERT, UPDATE and DELETE; -1 when the text has none.</summary>
        public override int ExecuteNonQuery()
        {
            int total = -1;
            // This stub splits the text on ';' and runs every statement in turn, whereas SQL
            // Server Compact accepts only one statement per command. The result adds up the counts
            // of INSERT, UPDATE and DELETE only.
            foreach (var statement in Statements())
            {
                using (var command = Create(statement))
                {
                    int n = Run(statement, () => command.ExecuteNonQuery());
                    if (statement.Counts) total = (total < 0 ? 0 : total) + n;
                }
            }
            return total;
        }

        /// <summary>The first column of the first row, DBNull for NULL, or null without rows.</summary>
        public override object ExecuteScalar()
        {
            using (var reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                if (reader.Read() && reader.FieldCount > 0) return reader.GetValue(0);
                return null;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var statements = Statements();
            // Every statement but the last runs without a reader here; SQL Server Compact takes a
            // single statement per command.
            for (int i = 0; i < statements.Count - 1; i++)
            {
                using (var command = Create(statements[i]))
                {
                    Run(statements[i], () => command.ExecuteNonQuery());
                }
            }
            var last = statements.Count > 0 ? statements[statements.Count - 1] : new TranslatedStatement { Sql = "SELECT 1 WHERE 0" };
            var declared = AggregateTypes(last);
            var inner = Create(last);
            try
            {
                var reader = Run(last, () => inner.ExecuteReader());
                return new SqlCeDataReader(reader, inner, declared, (behavior & CommandBehavior.CloseConnection) != 0 ? _connection : null);
            }
            catch
            {
                inner.Dispose();
                throw;
            }
        }

        private List<TranslatedStatement> Statements()
        {
            return SqlCeDialect.Translate(CommandText);
        }

        private SqliteCommand Create(TranslatedStatement statement)
        {
            var command = _connection.Inner.CreateCommand();
            command.CommandText = statement.Sql;
            command.CommandTimeout = CommandTimeout;
            var transaction = _transaction ?? _connection.Transaction;
            if (transaction?.Inner != null) command.Transaction = transaction.Inner;
            foreach (var name in statement.ParameterNames)
            {
                object value;
                if (!statement.OwnParameters.TryGetValue(name, out value))
                {
                    int i = _parameters.IndexOf(name);
                    if (i < 0)
                    {
                        command.Dispose();
                        throw new SqlCeException("A parameter is missing: " + name);
                    }
                    value = ToStored((SqlCeParameter)_parameters[i]);
                }
                var parameter = new SqliteParameter(name, TypeOf(value));
                parameter.Value = value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private static T Run<T>(TranslatedStatement statement, Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex.Message + " [SQL: " + statement.Sql + "]", ex);
            }
        }

        /// <summary>The declared type of the column each MAX/SUM result column reads.</summary>
        private string[] AggregateTypes(TranslatedStatement statement)
        {
            var types = new string[statement.AggregateSources.Count];
            for (int i = 0; i < types.Length; i++)
            {
                var source = statement.AggregateSources[i];
                if (source.Value == null) continue;
                using (var command = _connection.Inner.CreateCommand())
                {
                    command.CommandText = "SELECT type FROM pragma_table_info(@table) WHERE name = @column COLLATE NOCASE";
                    command.Parameters.Add(new SqliteParameter("@table", DbType.String) { Value = source.Key });
                    command.Parameters.Add(new SqliteParameter("@column", DbType.String) { Value = source.Value });
                    var transaction = _transaction ?? _connection.Transaction;
                    if (transaction?.Inner != null) command.Transaction = transaction.Inner;
                    types[i] = command.ExecuteScalar() as string;
                }
            }
            return types;
        }

        private static object ToStored(SqlCeParameter parameter)
        {
            object value = parameter.Value;
            if (value == null || value is DBNull) return DBNull.Value;
            if (value is DateTime)
            {
                return ((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            }
            if (parameter.DbType == DbType.DateTime && value is string)
            {
                DateTime parsed;
                if (DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                {
                    return parsed.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                }
                return value;
            }
            if (value is Enum) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (value is ushort || value is uint || value is ulong || value is sbyte) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (parameter.DbType == DbType.Guid && value is string) return Guid.Parse((string)value);
            return value;
        }

        private static DbType TypeOf(object value)
        {
            if (value is string) return DbType.String;
            if (value is long) return DbType.Int64;
            if (value is int) return DbType.Int32;
            if (value is short) return DbType.Int16;
            if (value is byte) return DbType.Byte;
            if (value is bool) return DbType.Boolean;
            if (value is double) return DbType.Double;
            if (value is float) return DbType.Single;
            if (value is decimal) return DbType.Decimal;
            if (value is Guid) return DbType.Guid;
            if (value is byte[]) return DbType.Binary;
            return DbType.Object;
        }
    }
}
