/*
 * Stores webhook records in the Webhooks table and reads them back, using hand-written SQL on the
 * DbModel base. Every public method gives DbExecute a lambda that sets the SQL and its parameters,
 * along with an operation name. Reads map rows through ToEntity, which resolves each column
 * ordinal by name once and caches it. Rows can be fetched by No, by CustomerId or by
 * CustomerEmail. Add inserts a row without No, and the inserted row's No is not returned to the
 * caller.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALVATIA.DSP
{
    public class WebhookModel : CALVATIA.ServiceModel.DbModel
    {
        /// <summary>
        /// Ordinal cache for the fourteen columns ToEntity reads. It is filled on first use and
        /// kept for the life of the instance, so all queries must keep the same column order. Every
        /// query here selects all columns from Webhooks.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(32);

        protected WebhookModel()
        { }

        public WebhookModel(IDbConnection dbConnection)
            : base(dbConnection)
        { }

        /// <summary>
        /// Only No, CreatedAt and UpdatedAt use typed getters and must be non-NULL. The other
        /// eleven columns go through GetValueOrDefault, so a webhook row can lack any of them.
        /// </summary>
        protected CALVATIA.DSP.Entities.Webhook ToEntity(IDataRecord record)
        {
            if (record == null) return null;

            if (!_indexies.ContainsKey("No")) _indexies.Add("No", record.GetOrdinal("No"));
            // No is read as an int and passed to the constructor before the other fields are
            // assigned.
            var webhook = new Entities.Webhook(record.GetInt32(_indexies["No"]));

            if (!_indexies.ContainsKey("Currency")) _indexies.Add("Currency", record.GetOrdinal("Currency"));
            webhook.Currency = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["Currency"]);

            if (!_indexies.ContainsKey("CustomerEmail")) _indexies.Add("CustomerEmail", record.GetOrdinal("CustomerEmail"));
            webhook.CustomerEmail = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["CustomerEmail"]);

            if (!_indexies.ContainsKey("CustomerId")) _indexies.Add("CustomerId", record.GetOrdinal("CustomerId"));
            webhook.CustomerId = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["CustomerId"]);

            if (!_indexies.ContainsKey("Description")) _indexies.Add("Description", record.GetOrdinal("Description"));
            webhook.Description = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["Description"]);

            if (!_indexies.ContainsKey("InvoiceId")) _indexies.Add("InvoiceId", record.GetOrdinal("InvoiceId"));
            webhook.InvoiceId = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["InvoiceId"]);

            if (!_indexies.ContainsKey("LineItemId")) _indexies.Add("LineItemId", record.GetOrdinal("LineItemId"));
            webhook.LineItemId = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["LineItemId"]);

            if (!_indexies.ContainsKey("PaymentIntentId")) _indexies.Add("PaymentIntentId", record.GetOrdinal("PaymentIntentId"));
            webhook.PaymentIntentId = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["PaymentIntentId"]);

            if (!_indexies.ContainsKey("Price")) _indexies.Add("Price", record.GetOrdinal("Price"));
            // Price is stored and read as a string, not a number, so the entity gets the column's
            // text unchanged.
            webhook.Price = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["Price"]);

            if (!_indexies.ContainsKey("PriceId")) _indexies.Add("PriceId", record.GetOrdinal("PriceId"));
            webhook.PriceId = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["PriceId"]);

            if (!_indexies.ContainsKey("SubscriptionId")) _indexies.Add("SubscriptionId", record.GetOrdinal("SubscriptionId"));
            webhook.SubscriptionId = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["SubscriptionId"]);

            if (!_indexies.ContainsKey("Status")) _indexies.Add("Status", record.GetOrdinal("Status"));
            webhook.Status = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["Status"]);

            if (!_indexies.ContainsKey("CreatedAt")) _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            // CreatedAt and UpdatedAt are both required, and ToKindUtc is applied to each.
            webhook.CreatedAt = (record.GetDateTime(_indexies["CreatedAt"])).ToKindUtc();

            if (!_indexies.ContainsKey("UpdatedAt")) _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            webhook.UpdatedAt = (record.GetDateTime(_indexies["UpdatedAt"])).ToKindUtc();

            return webhook;
        }

        public Webhook Find(Int32 no)
            => DbExecute(cmd => {
                cmd.CommandText = "SELECT * FROM Webhooks WHERE No=@No";
                cmd.Parameters.Add(cmd.CreateParameter("No", DbType.Int32, no));

                // FirstOrDefault gives null when no webhook has that No.
                return cmd.EnumerateRecords(ToEntity).FirstOrDefault();
            }, "Find");

        public IEnumerable<Webhook> FindWebhooksFromCustomer(String id)
            => DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM Webhooks WHERE CustomerId=@CustomerId";
                cmd.Parameters.Add(cmd.CreateParameter("CustomerId", DbType.String, id));

                // Every webhook row with the given CustomerId is returned, and the result can be
                // empty.
                return cmd.EnumerateRecords(ToEntity);
            }, "FindWebhooksFromCustomer");

        public IEnumerable<Webhook> FindWebhooksFromEmail(String email)
            => DbExecute(cmd =>
            {
                // Matches on CustomerEmail, which ToEntity treats as nullable.
                cmd.CommandText = "SELECT * FROM Webhooks WHERE CustomerEmail=@CustomerEmail";
                cmd.Parameters.Add(cmd.CreateParameter("CustomerEmail", DbType.String, email));

                // Every row with that CustomerEmail is returned, and the result can be empty.
                return cmd.EnumerateRecords(ToEntity);
            }, "FindWebhooksFromEmail");

        public Boolean Add(Webhook webhook)
            => DbExecute(cmd => {
                // No is not in the column list, so its value is left to the database. Each of the
                // other thirteen columns gets a parameter whose name matches its placeholder.
                cmd.CommandText = "INSERT INTO Webhooks (CustomerId, CustomerEmail, Description, Price, Currency, InvoiceId, PriceId, PaymentIntentId, LineItemId, SubscriptionId, Status, CreatedAt, UpdatedAt) VALUES (@CustomerId, @CustomerEmail, @Description, @Price, @Currency, @InvoiceId, @PriceId, @PaymentIntentId, @LineItemId, @SubscriptionId, @Status, @CreatedAt, @UpdatedAt)";
				cmd.Parameters.Add(cmd.CreateParameter("CustomerId", DbType.String, webhook.CustomerId));
				cmd.Parameters.Add(cmd.CreateParameter("CustomerEmail", DbType.String, webhook.CustomerEmail));
				cmd.Parameters.Add(cmd.CreateParameter("Description", DbType.String, webhook.Description));
				cmd.Parameters.Add(cmd.CreateParameter("Price", DbType.String, webhook.Price));
				cmd.Parameters.Add(cmd.CreateParameter("Currency", DbType.String, webhook.Currency));
				cmd.Parameters.Add(cmd.CreateParameter("InvoiceId", DbType.String, webhook.InvoiceId));
				cmd.Parameters.Add(cmd.CreateParameter("PriceId", DbType.String, webhook.PriceId));
				cmd.Parameters.Add(cmd.CreateParameter("PaymentIntentId", DbType.String, webhook.PaymentIntentId));
				cmd.Parameters.Add(cmd.CreateParameter("LineItemId", DbType.String, webhook.LineItemId));
				cmd.Parameters.Add(cmd.CreateParameter("SubscriptionId", DbType.String, webhook.SubscriptionId));
				cmd.Parameters.Add(cmd.CreateParameter("Status", DbType.String, webhook.Status));
				// The two timestamps are bound as DbType.DateTime, and the other eleven values as
				// strings, even Price.
				cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, webhook.CreatedAt));
				cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, webhook.UpdatedAt));

                // True only when exactly one row is inserted.
                return cmd.ExecuteNonQuery() == 1;
            }, "Add");
    }
}
