/*
 * Reads and writes the StripeCustomers table with hand-written SQL on the DbModel base. Each
 * public method passes DbExecute a lambda that fills a command plus an operation name. Queries
 * hand ToEntity to EnumerateRecords, and ToEntity caches column ordinals by name on first use. Add
 * and Update report success only when exactly one row changes, and the string Id is the key for
 * lookups and updates.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALVATIA.DSP
{
    public class StripeCustomerModel : CALVATIA.ServiceModel.DbModel
    {
        /// <summary>
        /// Ordinal cache for ToEntity. Entries are never refreshed, which works because both
        /// queries select all columns from the same table.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected StripeCustomerModel()
        { }

        public StripeCustomerModel(IDbConnection dbConnection)
            : base(dbConnection)
        { }

        protected CALVATIA.DSP.Entities.StripeCustomer ToEntity(IDataRecord record)
        {
            if (record == null) return null;

            if (!_indexies.ContainsKey("Id")) _indexies.Add("Id", record.GetOrdinal("Id"));
            // Id is a string key here, read with GetString, so it must be non-NULL.
            var stripeCustomer = new Entities.StripeCustomer(record.GetString(_indexies["Id"]));

            if (!_indexies.ContainsKey("Email")) _indexies.Add("Email", record.GetOrdinal("Email"));
            stripeCustomer.Email = record.GetString(_indexies["Email"]);

            if (!_indexies.ContainsKey("OldEmails")) _indexies.Add("OldEmails", record.GetOrdinal("OldEmails"));
            // OldEmails may be NULL and is read through GetValueOrDefault. Email above is
            // required.
            stripeCustomer.OldEmails = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["OldEmails"]);

            if (!_indexies.ContainsKey("CreatedAt")) _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            stripeCustomer.CreatedAt = (record.GetDateTime(_indexies["CreatedAt"])).ToKindUtc();

            if (!_indexies.ContainsKey("UpdatedAt")) _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            stripeCustomer.UpdatedAt = (record.GetDateTime(_indexies["UpdatedAt"])).ToKindUtc();

            return stripeCustomer;
        }

        public StripeCustomer Find(String id)
            => DbExecute(cmd => {
                cmd.CommandText = "SELECT * FROM StripeCustomers WHERE Id=@Id";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, id));

                // FirstOrDefault yields null when no row has that Id.
                return cmd.EnumerateRecords(ToEntity).FirstOrDefault();
            }, "Find");

        public IEnumerable<StripeCustomer> FindStripeCustomerFromEmail(String email)
            => DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM StripeCustomers WHERE Email=@Email";
                cmd.Parameters.Add(cmd.CreateParameter("Email", DbType.String, email));

                // No FirstOrDefault here, because several rows can share an Email, so every match
                // is returned.
                return cmd.EnumerateRecords(ToEntity);
            }, "FindStripeCustomerFromEmail");

        public Boolean Add(StripeCustomer customer)
            => DbExecute(cmd => {
                // The caller supplies Id and both timestamps; none is generated by this SQL.
                cmd.CommandText = "INSERT INTO StripeCustomers (Id, Email, OldEmails, CreatedAt, UpdatedAt) VALUES (@Id, @Email, @OldEmails, @CreatedAt, @UpdatedAt)";
				cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, customer.Id));
				cmd.Parameters.Add(cmd.CreateParameter("Email", DbType.String, customer.Email));
				cmd.Parameters.Add(cmd.CreateParameter("OldEmails", DbType.String, customer.OldEmails));
				cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, customer.CreatedAt));
				cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, customer.UpdatedAt));

                // True only when exactly one row is inserted.
                return cmd.ExecuteNonQuery() == 1;
            }, "Add");

        public Boolean Update(StripeCustomer customer)
            => DbExecute(cmd => {
                // CreatedAt is left out of SET, so an update keeps the original creation time, and
                // Id is used only in WHERE.
                cmd.CommandText = "UPDATE StripeCustomers SET Email=@Email, OldEmails=@OldEmails, UpdatedAt=@UpdatedAt WHERE Id=@Id";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, customer.Id));
                cmd.Parameters.Add(cmd.CreateParameter("Email", DbType.String, customer.Email));
                cmd.Parameters.Add(cmd.CreateParameter("OldEmails", DbType.String, customer.OldEmails));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, customer.UpdatedAt));

                // False when no row has that Id, since zero rows are affected.
                return cmd.ExecuteNonQuery() == 1;
            }, "Update");
    }
}
