/*
 * Stores key/value Session rows in the Sessions table. Find reads one row by Key through ToEntity,
 * Upsert first calls Find and then issues either an INSERT or an UPDATE, and Delete removes by
 * Key. Column ordinals are cached in _indexies on the first read, and every statement runs through
 * the inherited DbExecute with named parameters.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALVATIA.DSP
{
    public class SessionModel : DbModel
    {
        private Dictionary<string, int> _indexies = new Dictionary<string, int>();

        protected SessionModel()
        {
        }

        public SessionModel(IDbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// Returns null for a null record, and otherwise a Session built from Key with Value and
        /// CreatedAt filled in; Value is read through GetValueOrDefault, unlike Key.
        /// </summary>
        private Session ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!_indexies.ContainsKey("Key"))
            {
                _indexies.Add("Key", record.GetOrdinal("Key"));
            }

            Session entity = new Session(record.GetString(_indexies["Key"]));

            if (!_indexies.ContainsKey("Value"))
            {
                _indexies.Add("Value", record.GetOrdinal("Value"));
            }

            entity.Value = record.GetValueOrDefault<string>(_indexies["Value"]);

            if (!_indexies.ContainsKey("CreatedAt"))
            {
                _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            }

            entity.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();

            return entity;
        }

        /// <summary>
        /// Chooses INSERT when Find returns null and UPDATE otherwise, which takes two DbExecute
        /// calls. Both branches write CreatedAt from the session, so an update also replaces the
        /// stored creation time. Returns true only when exactly one row is affected.
        /// </summary>
        public bool Upsert(Session session)
        {
            if (Find(session.Key) == null)
            {
                return DbExecute((cmd) =>
                {
                    // Double quotes mark Key as a column identifier in standard SQL; every
                    // statement in this class quotes it the same way.
                    cmd.CommandText = $"INSERT INTO Sessions (\"Key\", Value, CreatedAt) VALUES (@Key, @Value, @CreatedAt)";
                    cmd.Parameters.Add(cmd.CreateParameter("Key", DbType.String, session.Key));
                    cmd.Parameters.Add(cmd.CreateParameter("Value", DbType.String, session.Value));
                    cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, session.CreatedAt));

                    return cmd.ExecuteNonQuery() == 1;
                });
            }
            else
            {
                return DbExecute((cmd) =>
                {
                    cmd.CommandText = $"UPDATE Sessions SET Value=@Value, CreatedAt=@CreatedAt WHERE \"Key\"=@Key";
                    cmd.Parameters.Add(cmd.CreateParameter("Key", DbType.String, session.Key));
                    cmd.Parameters.Add(cmd.CreateParameter("Value", DbType.String, session.Value));
                    cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, session.CreatedAt));

                    return cmd.ExecuteNonQuery() == 1;
                });
            }
        }

        public Session Find(string key)
        {
            return DbExecute((cmd) =>
            {
                cmd.CommandText = $"SELECT * FROM Sessions WHERE \"Key\"=@Key";
                cmd.Parameters.Add(cmd.CreateParameter("Key", DbType.String, key));

                return cmd.EnumerateRecords(ToEntity).FirstOrDefault();
            });
        }

        /// <summary>
        /// Returns ExecuteNonQuery() &gt; -1, so removing a missing key still yields true: 0 rows
        /// affected gives 0 &gt; -1.
        /// </summary>
        public bool Delete(string key)
        {
            return DbExecute((cmd) =>
            {
                cmd.CommandText = $"DELETE FROM Sessions WHERE \"Key\"=@Key";
                cmd.Parameters.Add(cmd.CreateParameter("Key", DbType.String, key));

                return cmd.ExecuteNonQuery() > -1;
            });
        }
    }
}
