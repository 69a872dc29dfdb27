// Stand-in for System.Data.SqlServerCe.SqlCeException of SQL Server Compact: the error raised by
// this stand-in, carrying the SQLite error as its inner exception.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    [Serializable]
    public class SqlCeException : DbException
    {
        public SqlCeException(string message) : base(message) { }

        public SqlCeException(string message, Exception innerException) : base(message, innerException) { }
    }
}
