/*
 * Maps rows of the Customers table to Customer entities and writes Customer entities back, looking
 * customers up by PACS while updating and deleting them by Email. Every public method passes a
 * lambda to the inherited DbExecute and returns what that lambda returns; the lambda sets the SQL
 * text and named parameters. Reads go through ToEntity, which takes column positions from the
 * first record it sees and keeps them in _indexies for the life of the instance, so later records
 * are expected to share that column layout. Write methods report success only when exactly one row
 * is affected.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALVATIA.DSP
{
    public class CustomerModel : DbModel
    {
        /// <summary>
        /// Cache from column name to ordinal, filled lazily by ToEntity one column at a time.
        /// Entries are never refreshed, so one instance should only read result sets shaped like
        /// SELECT * FROM Customers; a query with a different column order would read the wrong
        /// positions.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>();

        /// <summary>
        /// Parameterless constructor for derived types; it hands no connection to the base.
        /// </summary>
        protected CustomerModel()
        {
        }

        /// <summary>
        /// The connection goes to the DbModel base; this class keeps no reference of its own.
        /// </summary>
        public CustomerModel(IDbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// Builds one Customer from the current record, or returns null for a null record. Each
        /// column's ordinal is looked up by name only the first time it is needed and is then read
        /// from _indexies. Email goes to the constructor and every other column is assigned
        /// afterwards.
        /// </summary>
        private Customer ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!_indexies.ContainsKey("Email"))
            {
                _indexies.Add("Email", record.GetOrdinal("Email"));
            }

            // Email, PACS and Name are read with GetString instead of GetValueOrDefault, so these
            // columns are expected to hold a value in every row.
            Customer entity = new Customer(record.GetString(_indexies["Email"]));

            if (!_indexies.ContainsKey("Agent"))
            {
                _indexies.Add("Agent", record.GetOrdinal("Agent"));
            }

            entity.Agent = record.GetValueOrDefault<string>(_indexies["Agent"]);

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

            if (!_indexies.ContainsKey("Name"))
            {
                _indexies.Add("Name", record.GetOrdinal("Name"));
            }

            entity.Name = record.GetString(_indexies["Name"]);

            if (!_indexies.ContainsKey("FirstName"))
            {
                _indexies.Add("FirstName", record.GetOrdinal("FirstName"));
            }

            entity.FirstName = record.GetValueOrDefault<string>(_indexies["FirstName"]);

            if (!_indexies.ContainsKey("MiddleName"))
            {
                _indexies.Add("MiddleName", record.GetOrdinal("MiddleName"));
            }

            entity.MiddleName = record.GetValueOrDefault<string>(_indexies["MiddleName"]);

            if (!_indexies.ContainsKey("LastName"))
            {
                _indexies.Add("LastName", record.GetOrdinal("LastName"));
            }

            entity.LastName = record.GetValueOrDefault<string>(_indexies["LastName"]);

            if (!_indexies.ContainsKey("Occupation"))
            {
                _indexies.Add("Occupation", record.GetOrdinal("Occupation"));
            }

            entity.Occupation = record.GetValueOrDefault<string>(_indexies["Occupation"]);

            if (!_indexies.ContainsKey("Organization"))
            {
                _indexies.Add("Organization", record.GetOrdinal("Organization"));
            }

            entity.Organization = record.GetValueOrDefault<string>(_indexies["Organization"]);

            if (!_indexies.ContainsKey("Phone"))
            {
                _indexies.Add("Phone", record.GetOrdinal("Phone"));
            }

            entity.Phone = record.GetValueOrDefault<string>(_indexies["Phone"]);

            if (!_indexies.ContainsKey("Country"))
            {
                _indexies.Add("Country", record.GetOrdinal("Country"));
            }

            entity.Country = record.GetValueOrDefault<string>(_indexies["Country"]);

            if (!_indexies.ContainsKey("Area"))
            {
                _indexies.Add("Area", record.GetOrdinal("Area"));
            }

            entity.Area = record.GetValueOrDefault<string>(_indexies["Area"]);

            if (!_indexies.ContainsKey("Language"))
            {
                _indexies.Add("Language", record.GetOrdinal("Language"));
            }

            entity.Language = record.GetValueOrDefault<string>(_indexies["Language"]);

            if (!_indexies.ContainsKey("NoHubSpot"))
            {
                _indexies.Add("NoHubSpot", record.GetOrdinal("NoHubSpot"));
            }

            // Read with GetInt32 and no default fallback, so the column is expected to hold an
            // integer in every row.
            entity.NoHubSpot = record.GetInt32(_indexies["NoHubSpot"]);

            if (!_indexies.ContainsKey("UpdatedAt"))
            {
                _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            }

            // Both timestamps pass through ToKindUtc after GetDateTime, the same treatment given
            // to timestamps in the other models.
            entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();

            if (!_indexies.ContainsKey("CreatedAt"))
            {
                _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            }

            entity.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();

            return entity;
        }

        /// <summary>
        /// Looks up a customer by PACS and returns the first mapped row, or null when no row
        /// matches. The query has no ORDER BY, so when several rows share a PACS value, the
        /// database decides which one comes back.
        /// </summary>
        public Customer Find(string pacs)
        {
            return DbExecute((cmd) =>
            {
                // The value travels as the named parameter @PACS instead of being spliced into the
                // text; the $ prefix interpolates nothing here.
                cmd.CommandText = $"SELECT * FROM Customers WHERE PACS=@PACS";
                cmd.Parameters.Add(cmd.CreateParameter("PACS", DbType.String, pacs));

                return cmd.EnumerateRecords(ToEntity).FirstOrDefault();
            });
        }

        /// <summary>
        /// Inserts every column of the Customer, writing CreatedAt and UpdatedAt as the entity
        /// holds them; nothing is stamped here. Returns true only when ExecuteNonQuery reports
        /// exactly one row, so 0 or any other count gives false.
        /// </summary>
        public bool Add(Customer customer)
        {
            return DbExecute((cmd) =>
            {
                cmd.CommandText = $"INSERT INTO Customers (Agent, PACS, Id, Email, Name, FirstName, MiddleName, LastName, Organization, Phone, Country, Occupation, Area, Language, CreatedAt, UpdatedAt, NoHubSpot) VALUES (@Agent, @PACS, @Id, @Email, @Name, @FirstName, @MiddleName, @LastName, @Organization, @Phone, @Country, @Occupation, @Area, @Language, @CreatedAt, @UpdatedAt, @NoHubSpot)";
                cmd.Parameters.Add(cmd.CreateParameter("Agent", DbType.String, customer.Agent));
                cmd.Parameters.Add(cmd.CreateParameter("PACS", DbType.String, customer.PACS));
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, customer.Id));
                cmd.Parameters.Add(cmd.CreateParameter("Email", DbType.String, customer.Email));
                cmd.Parameters.Add(cmd.CreateParameter("Name", DbType.String, customer.Name));
                cmd.Parameters.Add(cmd.CreateParameter("FirstName", DbType.String, customer.FirstName));
                cmd.Parameters.Add(cmd.CreateParameter("MiddleName", DbType.String, customer.MiddleName));
                cmd.Parameters.Add(cmd.CreateParameter("LastName", DbType.String, customer.LastName));
                cmd.Parameters.Add(cmd.CreateParameter("Organization", DbType.String, customer.Organization));
                cmd.Parameters.Add(cmd.CreateParameter("Phone", DbType.String, customer.Phone));
                cmd.Parameters.Add(cmd.CreateParameter("Country", DbType.String, customer.Country));
                cmd.Parameters.Add(cmd.CreateParameter("Occupation", DbType.String, customer.Occupation));
                cmd.Parameters.Add(cmd.CreateParameter("Area", DbType.String, customer.Area));
                cmd.Parameters.Add(cmd.CreateParameter("Language", DbType.String, customer.Language));
                cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, customer.CreatedAt));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, customer.UpdatedAt));
                cmd.Parameters.Add(cmd.CreateParameter("NoHubSpot", DbType.Int32, customer.NoHubSpot));

                return cmd.ExecuteNonQuery() == 1;
            });
        }

        /// <summary>
        /// Rewrites the profile columns of the row whose Email matches; Agent, PACS and CreatedAt
        /// are not in the SET list and keep their stored values. Email is the key, so this method
        /// cannot change it. Returns true only when exactly one row was updated, e.g. false when no
        /// row has that Email.
        /// </summary>
        public bool Update(Customer customer)
        {
            return DbExecute((cmd) =>
            {
                cmd.CommandText = $"UPDATE Customers SET Name=@Name, Id=@Id, FirstName=@FirstName, Country=@Country, MiddleName=@MiddleName, LastName=@LastName, Organization=@Organization, Phone=@Phone, Occupation=@Occupation, Area=@Area, Language=@Language, UpdatedAt=@UpdatedAt WHERE Email=@Email";
                cmd.Parameters.Add(cmd.CreateParameter("Email", DbType.String, customer.Email));
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, customer.Id));
                cmd.Parameters.Add(cmd.CreateParameter("Name", DbType.String, customer.Name));
                cmd.Parameters.Add(cmd.CreateParameter("FirstName", DbType.String, customer.FirstName));
                cmd.Parameters.Add(cmd.CreateParameter("MiddleName", DbType.String, customer.MiddleName));
                cmd.Parameters.Add(cmd.CreateParameter("LastName", DbType.String, customer.LastName));
                cmd.Parameters.Add(cmd.CreateParameter("Organization", DbType.String, customer.Organization));
                cmd.Parameters.Add(cmd.CreateParameter("Phone", DbType.String, customer.Phone));
                cmd.Parameters.Add(cmd.CreateParameter("Country", DbType.String, customer.Country));
                cmd.Parameters.Add(cmd.CreateParameter("Occupation", DbType.String, customer.Occupation));
                cmd.Parameters.Add(cmd.CreateParameter("Area", DbType.String, customer.Area));
                cmd.Parameters.Add(cmd.CreateParameter("Language", DbType.String, customer.Language));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, customer.UpdatedAt));
                cmd.Parameters.Add(cmd.CreateParameter("NoHubSpot", DbType.Int32, customer.NoHubSpot));

                return cmd.ExecuteNonQuery() == 1;
            });
        }

        /// <summary>
        /// Removes the customer with this Email and returns true only if exactly one row was
        /// deleted; an Email with no row gives false.
        /// </summary>
        public bool Delete(string email)
        {
            return DbExecute((cmd) =>
            {
                cmd.CommandText = $"DELETE FROM Customers WHERE Email=@Email";
                cmd.Parameters.Add(cmd.CreateParameter("Email", DbType.String, email));

                return cmd.ExecuteNonQuery() == 1;
            });
        }
    }
}
