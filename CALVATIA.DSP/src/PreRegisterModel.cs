/*
 * Keeps pre-registered mail addresses in the PreRegisters table, where the address is the only
 * column read and acts as the row's identity. Find, Add and Delete each match on the address
 * through a bound parameter, and All returns every row. Each command runs through DbExecute under
 * an operation label. Removal is a real DELETE, so a deleted address leaves no trace in the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
    public class PreRegisterModel : DbModel
    {
        protected PreRegisterModel() : base() { }
        public PreRegisterModel(IDbConnection dbConnection) : base(dbConnection) { }

        /// <summary>
        /// Column ordinal cache. Only MailAddress is ever stored in it.
        /// </summary>
        private readonly Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        /// <summary>
        /// Builds a PreRegister from the MailAddress column alone. GetString throws if that column
        /// is null.
        /// </summary>
        protected PreRegister ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!_indexies.ContainsKey("MailAddress")) { _indexies.Add("MailAddress", record.GetOrdinal("MailAddress")); }
            var entity = new PreRegister(
                record.GetString(_indexies["MailAddress"])
            );
            return entity;
        }

        /// <summary>
        /// Returns the entry for an exact address match, or null when none exists.
        /// </summary>
        public PreRegister Find(string mailAddress)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM PreRegisters WHERE MailAddress=@MailAddress";
                cmd.Parameters.Add(cmd.CreateParameter("MailAddress", DbType.String, mailAddress));

                return cmd.EnumerateRecords(ToEntity).FirstOrDefault();
            }, "Find");
        }

        /// <summary>
        /// Runs an unfiltered SELECT and returns every stored address.
        /// </summary>
        public IEnumerable<PreRegister> All(string to)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM PreRegisters";

                return cmd.EnumerateRecords(ToEntity);
            }, "All");
        }

        /// <summary>
        /// Inserts one address. It returns true when the statement reports exactly one affected
        /// row.
        /// </summary>
        public bool Add(PreRegister preRegister)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "INSERT INTO PreRegisters (MailAddress) VALUES (@MailAddress)";
                cmd.Parameters.Add(cmd.CreateParameter("MailAddress", DbType.String, preRegister.MailAddress));

                return cmd.ExecuteNonQuery() == 1;
            }, "Add");
        }

        /// <summary>
        /// Deletes every row with this address and returns true only if exactly one was removed. A
        /// missing address gives false. If two rows shared the address, both would be deleted and
        /// the result would still be false.
        /// </summary>
        public bool Delete(string mailAddress)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "DELETE FROM PreRegisters WHERE MailAddress=@MailAddress";
                cmd.Parameters.Add(cmd.CreateParameter("MailAddress", DbType.String, mailAddress));

                return cmd.ExecuteNonQuery() == 1;
            }, "Delete");
        }
    }
}
