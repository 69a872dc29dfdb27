/*
 * Maps rows of the Subscriptions table to Subscription entities and writes them back, addressing
 * rows by PACS or by the integer No. Reads for a PACS go through ToEntity, which caches column
 * ordinals in _indexies on first use, and every statement runs through the inherited DbExecute
 * with named parameters. Find filters on the Canceled flag that Cancel sets, so after the newest
 * uncanceled row is canceled, Find returns the next-highest uncanceled No or null. All ignores
 * that flag and returns the full history.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALVATIA.DSP
{
    public class SubscriptionModel : DbModel
    {
        /// <summary>
        /// Column name to ordinal cache shared by every read on this instance; each column is added
        /// on first sight and never cleared.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>();

        protected SubscriptionModel()
        {
        }

        public SubscriptionModel(IDbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// Returns null for a null record, and otherwise a Subscription created from No, with the
        /// remaining columns assigned in turn.
        /// </summary>
        private Subscription ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!_indexies.ContainsKey("No"))
            {
                _indexies.Add("No", record.GetOrdinal("No"));
            }

            Subscription entity = new Subscription(record.GetInt32(_indexies["No"]));

            if (!_indexies.ContainsKey("Email"))
            {
                _indexies.Add("Email", record.GetOrdinal("Email"));
            }

            entity.Email = record.GetString(_indexies["Email"]);

            if (!_indexies.ContainsKey("PACS"))
            {
                _indexies.Add("PACS", record.GetOrdinal("PACS"));
            }

            entity.PACS = record.GetString(_indexies["PACS"]);

            if (!_indexies.ContainsKey("Id"))
            {
                _indexies.Add("Id", record.GetOrdinal("Id"));
            }

            entity.Id = record.GetValueOrDefault<string>(_indexies["Id"]);

            if (!_indexies.ContainsKey("PlanName"))
            {
                _indexies.Add("PlanName", record.GetOrdinal("PlanName"));
            }

            entity.PlanName = record.GetString(_indexies["PlanName"]);

            if (!_indexies.ContainsKey("Interval"))
            {
                _indexies.Add("Interval", record.GetOrdinal("Interval"));
            }

            entity.Interval = record.GetValueOrDefault<string>(_indexies["Interval"]);

            // A NULL or empty Interval becomes "month", so mapped entities never carry an empty
            // interval; e.g. a row whose Interval is NULL maps to "month".
            if (string.IsNullOrEmpty(entity.Interval))
            {
                entity.Interval = "month";
            }

            if (!_indexies.ContainsKey("WebOption"))
            {
                _indexies.Add("WebOption", record.GetOrdinal("WebOption"));
            }

            entity.WebOption = record.GetInt32(_indexies["WebOption"]);

            if (!_indexies.ContainsKey("StorageOption"))
            {
                _indexies.Add("StorageOption", record.GetOrdinal("StorageOption"));
            }

            entity.StorageOption = record.GetInt32(_indexies["StorageOption"]);

            if (!_indexies.ContainsKey("ShareOption"))
            {
                _indexies.Add("ShareOption", record.GetOrdinal("ShareOption"));
            }

            entity.ShareOption = record.GetInt32(_indexies["ShareOption"]);

            if (!_indexies.ContainsKey("Price"))
            {
                _indexies.Add("Price", record.GetOrdinal("Price"));
            }

            entity.Price = record.GetInt32(_indexies["Price"]);

            if (!_indexies.ContainsKey("Currency"))
            {
                _indexies.Add("Currency", record.GetOrdinal("Currency"));
            }

            entity.Currency = record.GetString(_indexies["Currency"]);

            if (!_indexies.ContainsKey("Canceled"))
            {
                _indexies.Add("Canceled", record.GetOrdinal("Canceled"));
            }

            // Canceled is stored as an integer and read as a flag: 0 gives false, and any other
            // value, such as the 1 written by Cancel, gives true.
            entity.Canceled = record.GetInt32(_indexies["Canceled"]) != 0;

            if (!_indexies.ContainsKey("UpdatedAt"))
            {
                _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            }

            entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();

            if (!_indexies.ContainsKey("CreatedAt"))
            {
                _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            }

            entity.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();

            return entity;
        }

        /// <summary>
        /// Returns the uncanceled subscription with the highest No for this PACS, or null when none
        /// exists. Example: rows No 3 (canceled), No 5 and No 7 (canceled) yield No 5, because the
        /// Canceled=0 filter drops 3 and 7 and DESC puts the largest remaining No first.
        /// </summary>
        public Subscription Find(string pacs)
        {
            return DbExecute((cmd) =>
            {
                cmd.CommandText = "SELECT * FROM Subscriptions WHERE PACS=@PACS AND Canceled=@Canceled ORDER BY No DESC";
                cmd.Parameters.Add(cmd.CreateParameter("PACS", DbType.String, pacs));
                cmd.Parameters.Add(cmd.CreateParameter("Canceled", DbType.Int32, 0));

                return cmd.EnumerateRecords(ToEntity).FirstOrDefault();
            });
        }

        /// <summary>
        /// Returns every subscription for this PACS, canceled or not, lowest No first; an unknown
        /// PACS gives an empty array.
        /// </summary>
        public Subscription[] All(string pacs)
        {
            return DbExecute((cmd) =>
            {
                cmd.CommandText = "SELECT * FROM Subscriptions WHERE PACS=@PACS ORDER BY No ASC";
                cmd.Parameters.Add(cmd.CreateParameter("PACS", DbType.String, pacs));

                return cmd.EnumerateRecords(ToEntity).ToArray();
            });
        }

        /// <summary>
        /// Inserts a subscription. No and Canceled are not in the column list, so their values are
        /// left to the database's column definitions, and the entity's No is not read back. Returns
        /// true only when exactly one row was inserted.
        /// </summary>
        public bool Add(Subscription subscription)
        {
            return DbExecute((cmd) =>
            {
                cmd.CommandText = $"INSERT INTO Subscriptions (Id, Email, PACS, PlanName, WebOption, StorageOption, ShareOption, Price, Currency, CreatedAt, UpdatedAt, Interval) VALUES (@Id, @Email, @PACS, @PlanName, @WebOption, @StorageOption, @ShareOption, @Price, @Currency, @CreatedAt, @UpdatedAt, @Interval)";
                cmd.Parameters.Add(cmd.CreateParameter("PACS", DbType.String, subscription.PACS));
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, subscription.Id));
                cmd.Parameters.Add(cmd.CreateParameter("Email", DbType.String, subscription.Email));
                cmd.Parameters.Add(cmd.CreateParameter("PlanName", DbType.String, subscription.PlanName));
                cmd.Parameters.Add(cmd.CreateParameter("WebOption", DbType.Int32, subscription.WebOption));
                cmd.Parameters.Add(cmd.CreateParameter("StorageOption", DbType.Int32, subscription.StorageOption));
                cmd.Parameters.Add(cmd.CreateParameter("ShareOption", DbType.Int32, subscription.ShareOption));
                cmd.Parameters.Add(cmd.CreateParameter("Price", DbType.Int32, subscription.Price));
                cmd.Parameters.Add(cmd.CreateParameter("Currency", DbType.String, subscription.Currency));
                cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, subscription.CreatedAt));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, subscription.UpdatedAt));
                cmd.Parameters.Add(cmd.CreateParameter("Interval", DbType.String, subscription.Interval));

                return cmd.ExecuteNonQuery() == 1;
            });
        }

        /// <summary>
        /// Only Id and UpdatedAt change, matched by No; plan, price, options and Interval stay as
        /// inserted. True only when exactly one row matched.
        /// </summary>
        public bool Update(Subscription subscription)
        {
            return DbExecute((cmd) =>
            {
                cmd.CommandText = $"UPDATE Subscriptions SET Id=@Id, UpdatedAt=@UpdatedAt WHERE No=@No";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, subscription.Id));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, subscription.UpdatedAt));
                cmd.Parameters.Add(cmd.CreateParameter("No", DbType.Int32, subscription.No));

                return cmd.ExecuteNonQuery() == 1;
            });
        }

        /// <summary>
        /// Marks the row with this No as canceled and stamps UpdatedAt with DateTime.UtcNow instead
        /// of a caller-supplied time. Returns true only when exactly one row matched, so an unknown
        /// No gives false; canceling an already canceled row still updates it and returns true.
        /// </summary>
        public bool Cancel(int no)
        {
            return DbExecute((cmd) =>
            {
                cmd.CommandText = $"UPDATE Subscriptions SET Canceled=@Canceled, UpdatedAt=@UpdatedAt WHERE No=@No";
                cmd.Parameters.Add(cmd.CreateParameter("Canceled", DbType.Int32, 1));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, DateTime.UtcNow));
                cmd.Parameters.Add(cmd.CreateParameter("No", DbType.Int32, no));

                return cmd.ExecuteNonQuery() == 1;
            });
        }
    }
}
