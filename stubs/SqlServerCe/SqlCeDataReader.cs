// Stand-in for System.Data.SqlServerCe.SqlCeDataReader of SQL Server Compact: reads a SQLite
// result and hands values back in the CLR types SQL Server Compact gives for the declared column
// types (int -> Int32, bigint -> Int64, bit -> Boolean, datetime -> DateTime, float -> Double,
// uniqueidentifier -> Guid, nvarchar/ntext -> String). A result column without a declared type (an
// expression such as COUNT(*) or CASE ... THEN 1) that holds a whole number in Int32's range is
// an Int32, as SQL Server types integer expressions; MAX/SUM of a column keep that column's
// type.
using System.Collections;
using System.Data.Common;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader _inner;
        private readonly SqliteCommand _command;
        private readonly SqlCeConnection _closeConnection;
        private readonly Type[] _types;

        internal SqlCeDataReader(SqliteDataReader inner, SqliteCommand command, string[] aggregateTypes, SqlCeConnection closeConnection)
        {
            _inner = inner;
            _command = command;
            _closeConnection = closeConnection;
            _types = new Type[inner.FieldCount];
            for (int i = 0; i < _types.Length; i++)
            {
                string declared = inner.GetDataTypeName(i);
                if (string.IsNullOrEmpty(declared) && aggregateTypes != null && i < aggregateTypes.Length) declared = aggregateTypes[i];
                _types[i] = TypeOf(declared);
            }
        }

        /// <summary>The CLR type for a declared column type, or null when there is none.</summary>
        private static Type TypeOf(string declared)
        {
            if (string.IsNullOrEmpty(declared)) return null;
            string name = declared.ToLowerInvariant();
            int paren = name.IndexOf('(');
            if (paren >= 0) name = name.Substring(0, paren);
            name = name.Trim();
            // An IDENTITY int column is declared INTEGER PRIMARY KEY here.
            if (name == "int" || name == "integer") return typeof(int);
            if (name == "bigint") return typeof(long);
            if (name == "bit") return typeof(bool);
            if (name == "datetime") return typeof(DateTime);
            if (name == "float") return typeof(double);
            if (name == "uniqueidentifier") return typeof(Guid);
            if (name == "nvarchar" || name == "ntext") return typeof(string);
            return null;
        }

        public override object GetValue(int ordinal)
        {
            if (_inner.IsDBNull(ordinal)) return DBNull.Value;
            object value = _inner.GetValue(ordinal);
            if (value == null || value is DBNull) return DBNull.Value;
            Type type = _types[ordinal];
            if (type == null)
            {
                if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue) return (int)(long)value;
                return value;
            }
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(DateTime))
            {
                return DateTime.ParseExact(Convert.ToString(value, CultureInfo.InvariantCulture), SqlCeCommand.DateTimeFormat, CultureInfo.InvariantCulture);
            }
            if (type == typeof(bool))
            {
                if (value is string) return (string)value == "1" || string.Equals((string)value, "true", StringComparison.OrdinalIgnoreCase);
                return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        public override Type GetFieldType(int ordinal) => _types[ordinal] ?? _inner.GetFieldType(ordinal);
        public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);
        public override string GetName(int ordinal) => _inner.GetName(ordinal);

        /// <summary>Exact name first, then without regard to case.</summary>
        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < FieldCount; i++)
            {
                if (GetName(i) == name) return i;
            }
            for (int i = 0; i < FieldCount; i++)
            {
                if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            throw new IndexOutOfRangeException(name);
        }

        public override bool GetBoolean(int ordinal) => (bool)Typed(ordinal, typeof(bool));
        public override byte GetByte(int ordinal) => (byte)Typed(ordinal, typeof(byte));
        public override char GetChar(int ordinal) => GetString(ordinal)[0];
        public override DateTime GetDateTime(int ordinal) => (DateTime)Typed(ordinal, typeof(DateTime));
        public override decimal GetDecimal(int ordinal) => (decimal)Typed(ordinal, typeof(decimal));
        public override double GetDouble(int ordinal) => (double)Typed(ordinal, typeof(double));
        public override float GetFloat(int ordinal) => (float)Typed(ordinal, typeof(float));
        public override Guid GetGuid(int ordinal) => (Guid)Typed(ordinal, typeof(Guid));
        public override short GetInt16(int ordinal) => (short)Typed(ordinal, typeof(short));
        public override int GetInt32(int ordinal) => (int)Typed(ordinal, typeof(int));
        public override long GetInt64(int ordinal) => (long)Typed(ordinal, typeof(long));
        public override string GetString(int ordinal) => (string)Typed(ordinal, typeof(string));

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

        /// <summary>NULL throws, as with SQL Server; numbers convert between numeric types.</summary>
        private object Typed(int ordinal, Type type)
        {
            object value = GetValue(ordinal);
            if (value is DBNull) throw new InvalidCastException("Data is Null. This method or property cannot be called on Null values.");
            if (type.IsInstanceOfType(value)) return value;
            // A date/time from an expression without a declared type comes back as its text.
            if (type == typeof(DateTime) && value is string)
                return DateTime.ParseExact((string)value, SqlCeCommand.DateTimeFormat, CultureInfo.InvariantCulture);
            if (type == typeof(string) || value is string || value is Guid || value is DateTime || value is byte[])
                throw new InvalidCastException("Column " + GetName(ordinal) + " holds " + value.GetType().Name + ", not " + type.Name + ".");
            // Numbers convert between numeric types in this stub, so GetInt64 on an int column
            // succeeds. SQL Server Compact's typed getters throw InvalidCastException for a value
            // of another type.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);

        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override int FieldCount => _inner.FieldCount;
        public override bool HasRows => _inner.HasRows;
        public override bool IsClosed => _inner.IsClosed;
        public override int RecordsAffected => _inner.RecordsAffected;
        public override int Depth => 0;

        public override bool Read() => _inner.Read();

        public override bool NextResult() => _inner.NextResult();

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override DataTable GetSchemaTable() => _inner.GetSchemaTable();

        public override void Close()
        {
            if (_inner.IsClosed) return;
            _inner.Close();
            _command.Dispose();
            _closeConnection?.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }
}
