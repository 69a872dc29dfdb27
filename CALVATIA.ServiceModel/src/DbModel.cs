/*
 * Wraps one connection and one cached command that callers run SQL through. DbExecute opens the
 * connection if it is closed, resets the shared command and hands it to a callback.
 * DbTransactionExecute swaps in a fresh command bound to a new transaction, so a callback that
 * uses DbCommand runs inside that transaction, then commits or rolls back by the callback's
 * result. Every call on an instance shares that one command.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;

namespace CALVATIA.ServiceModel
{
    public abstract class DbModel : IDisposable
    {
        /// <summary>
        /// Created lazily by the DbCommand getter and cleared after each transaction, so it may be
        /// null between calls.
        /// </summary>
        private IDbCommand _cmd;

        protected DbModel() : this(null) { }

        protected DbModel(IDbConnection connection)
        {
            DbConnection = connection;
        }

        public IDbConnection DbConnection { get; }

        public IDbCommand DbCommand
        {
            get
            {
                // Without a connection there is nothing to create a command from, so null is
                // returned instead of throwing.
                if (DbConnection == null) { return null; }
                _cmd = _cmd ?? DbConnection.CreateCommand();
                // For SqlCommand the timeout is set to 3000 seconds on every read of the property.
                if (_cmd is SqlCommand) { _cmd.CommandTimeout = 3000;}
                return _cmd;
            }
            set
            {
                // Assigning a command disposes the previous one first; assigning null only
                // disposes.
                if (_cmd != null)
                {
                    _cmd.Dispose();
                }
                _cmd = value;
            }
        }


        public virtual T DbExecute<T>(Func<IDbCommand, T> function, [CallerMemberName] string memberName = "")
        {
            if (function == null) { throw new ArgumentNullException("function"); }
            if (DbConnection == null) { throw new NullReferenceException("DbConnection"); }

            if (DbConnection.State == ConnectionState.Closed)
            {
                DbConnection.Open();
            }

            // The command is reused from earlier calls, so its parameters, text and type are reset
            // before the callback sees it.
            DbCommand.Parameters.Clear();
            DbCommand.CommandText = "";
            DbCommand.CommandType = CommandType.Text;

            return function(DbCommand);
        }


        public virtual bool DbTransactionExecute(object lockObj, Func<bool> function, IsolationLevel level =IsolationLevel.RepeatableRead, [CallerMemberName] string memberName = "")
        {
            if (function == null) { throw new ArgumentNullException("function"); }
            if (DbConnection == null) { throw new NullReferenceException("DbConnection"); }


            // Database
            if (lockObj != null)
            {
                // Callers that pass the same lock object run their transactions one at a time.
                lock (lockObj)
                {

                    if (DbConnection.State == ConnectionState.Closed)
                    {
                        DbConnection.Open();
                    }
                    using (var transaction = DbConnection.BeginTransaction(level))
                    {
                        try
                        {
                            if (_cmd != null)
                            {
                                _cmd.Dispose();
                            }
                            // The command is enlisted in the transaction; while the callback runs,
                            // DbCommand returns it because _cmd is non-null.
                            _cmd = DbConnection.CreateCommand();
                            _cmd.Transaction = transaction;
                            
                            // A false result rolls back and returns false; an exception rolls back
                            // and is rethrown.
                            if (function())
                            {
                                transaction.Commit();
                                return true;
                            }
                            else
                            {
                                transaction.Rollback();
                                return false;
                            }
                        }
                        catch (Exception)
                        {
                            transaction.Rollback();
                            throw;
                        }
                        finally
                        {
                            // Disposing and clearing the command makes the next DbCommand read
                            // create a fresh one that is not tied to the finished transaction.
                            _cmd.Dispose();
                            _cmd = null;
                        }

                    }
                }
            }
            else
            {
                // Same flow as the locked branch, without serializing callers.
                if (DbConnection.State == ConnectionState.Closed)
                {
                    DbConnection.Open();
                }
                using (var transaction = DbConnection.BeginTransaction(level))
                {
                    try
                    {
                        if (_cmd != null)
                        {
                            _cmd.Dispose();
                        }
                        _cmd = DbConnection.CreateCommand();
                        _cmd.Transaction = transaction;

                        if (function())
                        {
                            transaction.Commit();
                            return true;
                        }
                        else
                        {
                            transaction.Rollback();
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        transaction.Rollback();
                        throw;
                    }
                    finally
                    {
                        _cmd.Dispose();
                        _cmd = null;
                    }
                }
            }
        }
        /// <summary>
        /// Disposes only the cached command; DbConnection is not closed or disposed here.
        /// </summary>
        public virtual void Dispose()
        {
            if (_cmd != null)
            {
                _cmd.Dispose();
                _cmd = null;
            }
        }
    }
}
