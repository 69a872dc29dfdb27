// Stand-in for System.Data.SqlServerCe.SqlCeTransaction of SQL Server Compact, over a SQLite
// transaction.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection _connection;
        private readonly IsolationLevel _level;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner, IsolationLevel level)
        {
            _connection = connection;
            Inner = inner;
            _level = level;
        }

        internal SqliteTransaction Inner { get; private set; }

        public override IsolationLevel IsolationLevel => _level;

        protected override DbConnection DbConnection => _connection;

        public override void Commit()
        {
            Inner.Commit();
            Done();
        }

        public override void Rollback()
        {
            Inner.Rollback();
            Done();
        }

        private void Done()
        {
            if (_connection.Transaction == this) _connection.Transaction = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Inner != null)
            {
                Inner.Dispose();
                Done();
                Inner = null;
            }
            base.Dispose(disposing);
        }
    }
}
