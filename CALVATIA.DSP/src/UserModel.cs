/*
 * Maps user rows, which hold a provider number, name, AE title, port and IP address, to User
 * entities, sorted by No by default. It also finds the users of one provider that have a given AE
 * title. Column ordinals are cached by name on first read, as in the template models.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALVATIA.DSP
{
    public class UserModel : EntityDbModel<User, int>
    {
        #region Fields
        private OrderBy[] _defaultOrderBys = new OrderBy[]
        {
            new OrderBy("No", SortOrder.ASC),
        };

        /// <summary>
        /// The cached ordinals assume a fixed column layout for every record this instance reads.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);
        #endregion

        #region Constructors
        protected UserModel()
        {

        }

        public UserModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix)
        {

        }

        protected override OrderBy[] DefaultOrderBys => _defaultOrderBys;
        #endregion

        #region Entity Conversion
        protected override User ToEntity(IDataRecord record)
        {
            if (record == null)
                return null;

            if (!_indexies.ContainsKey("No"))
                _indexies.Add("No", record.GetOrdinal("No"));

            // No and Provider are read before the others because the User constructor takes both.
            int no = record.GetInt32(_indexies["No"]);

            if (!_indexies.ContainsKey("Provider"))
                _indexies.Add("Provider", record.GetOrdinal("Provider"));

            int provider = record.GetInt32(_indexies["Provider"]);

            User entity = new User(no, provider);

            if (!_indexies.ContainsKey("Name"))
                _indexies.Add("Name", record.GetOrdinal("Name"));

            // Every column here uses a typed getter, so a database null in any of them makes the
            // read fail.
            entity.Name = record.GetString(_indexies["Name"]);

            if (!_indexies.ContainsKey("AETitle"))
                _indexies.Add("AETitle", record.GetOrdinal("AETitle"));

            entity.AETitle = record.GetString(_indexies["AETitle"]);

            if (!_indexies.ContainsKey("Port"))
                _indexies.Add("Port", record.GetOrdinal("Port"));

            entity.Port = record.GetInt32(_indexies["Port"]);

            if (!_indexies.ContainsKey("IPAddress"))
                _indexies.Add("IPAddress", record.GetOrdinal("IPAddress"));

            entity.IPAddress = record.GetString(_indexies["IPAddress"]);

            return entity;
        }
        #endregion

        /// <summary>
        /// Throws if provider is below 1 or aeTitle is null. Otherwise it runs one parameterized
        /// query against the table named by GetPluralizedName.
        /// </summary>
        public virtual IEnumerable<User> FindFromAETitle(int provider, ApplicationEntity aeTitle)
        {
            if (provider < 1)
                throw new ArgumentException("provider");

            if (aeTitle == null)
                throw new ArgumentNullException("aeTitle");

            return DbExecute((cmd) =>
            {
                string sql = $"SELECT * FROM {GetPluralizedName()} WHERE Provider = @Provider AND AETitle = @AETitle";

                cmd.CommandText = sql;
                cmd.Parameters.Add(cmd.CreateParameter("Provider", DbType.Int32, provider));
                // The cast uses ApplicationEntity's string conversion, the same one used in the
                // comparison below.
                cmd.Parameters.Add(cmd.CreateParameter("AETitle", DbType.String, (string)aeTitle));

                List<User> users = new List<User>();
                foreach (var user in cmd.EnumerateRecords(ToEntity))
                {
                    // The rows the database matched are filtered again with ordinal equality. If
                    // the database compares without regard to case and matches "store" for
                    // "STORE", that row is dropped here.
                    if (user.AETitle == (string)aeTitle) // case-sensitive 비교
                        users.Add(user);
                }

                // The list is built inside the callback, so all records are read before the
                // callback returns.
                return users.ToArray();
            }, nameof(FindFromAETitle));
        }
    }
}
