/*
 * Gives data access to invitations sent from one account to another. Each public method runs one
 * parameterized SQL command through DbExecute, under a label naming the operation. Reads convert
 * rows with ToEntity and filter out rows whose Status is Deleted, because Delete only sets that
 * status and never removes the row. Add writes the two accounts and the timestamps. Update later
 * writes the status and send tracking for the row matched by No.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
    public class InvitationModel : DbModel
    {
        protected InvitationModel() : base() { }
        public InvitationModel(IDbConnection dbConnection) : base(dbConnection) { }

        /// <summary>
        /// Column name to ordinal cache. It is filled on the first record and reused by every query
        /// on this instance.
        /// </summary>
        private readonly Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected Invitation ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!_indexies.ContainsKey("No")) { _indexies.Add("No", record.GetOrdinal("No")); }
            // No is read first because the Invitation constructor takes it.
            var entity = new Invitation(
                record.GetInt32(_indexies["No"])
            );

            if (!_indexies.ContainsKey("AccountTo")) { _indexies.Add("AccountTo", record.GetOrdinal("AccountTo")); }
            entity.AccountTo = record.GetString(_indexies["AccountTo"]);

            if (!_indexies.ContainsKey("AccountFrom")) { _indexies.Add("AccountFrom", record.GetOrdinal("AccountFrom")); }
            entity.AccountFrom = record.GetString(_indexies["AccountFrom"]);

            if (!_indexies.ContainsKey("CreatedAt")) { _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt")); }
            entity.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();

            if (!_indexies.ContainsKey("UpdatedAt")) { _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt")); }
            entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();

            if (!_indexies.ContainsKey("Status")) { _indexies.Add("Status", record.GetOrdinal("Status")); }
            // The int is cast straight to InvitedStatus, so any stored number is accepted, even
            // one that matches no named member.
            entity.Status = (InvitedStatus)record.GetInt32(_indexies["Status"]);

            if (!_indexies.ContainsKey("SendCount")) { _indexies.Add("SendCount", record.GetOrdinal("SendCount")); }
            entity.SendCount = record.GetInt32(_indexies["SendCount"]);

            if (!_indexies.ContainsKey("SendAt")) { _indexies.Add("SendAt", record.GetOrdinal("SendAt")); }
            // SendAt is read as a nullable DateTime, unlike CreatedAt and UpdatedAt, which use
            // GetDateTime and throw on a null.
            entity.SendAt = record.GetValueOrDefault<DateTime?>(_indexies["SendAt"]).ToKindUtc();

            return entity;
        }

        /// <summary>
        /// Returns the invitation with this No, or null if there is none or it has been
        /// soft-deleted.
        /// </summary>
        public Invitation Find(int no)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM Invitations WHERE No=@No AND Status <> @Status";
                cmd.Parameters.Add(cmd.CreateParameter("No", DbType.Int32, no));
                cmd.Parameters.Add(cmd.CreateParameter("Status", DbType.Int32, (int)InvitedStatus.Deleted));

                // FirstOrDefault takes the first match. No selects at most one row only if No is
                // unique.
                return cmd.EnumerateRecords(ToEntity).FirstOrDefault();
            }, "Find");
        }

        /// <summary>
        /// Lists every invitation sent by the given account, with soft-deleted ones left out.
        /// </summary>
        public IEnumerable<Invitation> FindInvitationsFromAccountFrom(string from)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM Invitations WHERE AccountFrom=@AccountFrom AND Status <> @Status";
                cmd.Parameters.Add(cmd.CreateParameter("AccountFrom", DbType.String, from));
                cmd.Parameters.Add(cmd.CreateParameter("Status", DbType.Int32, (int)InvitedStatus.Deleted));

                // Returns the sequence from EnumerateRecords directly, without FirstOrDefault, so
                // every non-deleted match is passed back.
                return cmd.EnumerateRecords(ToEntity);
            }, "FindInvitationsFromAccountFrom");
        }
        /// <summary>
        /// Lists the invitations addressed to the given account, with the same Deleted filter as
        /// the other reads.
        /// </summary>
        public IEnumerable<Invitation> FindInvitationsFromAccountTo(string to)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM Invitations WHERE AccountTo=@AccountTo AND Status <> @Status";
                cmd.Parameters.Add(cmd.CreateParameter("AccountTo", DbType.String, to));
                cmd.Parameters.Add(cmd.CreateParameter("Status", DbType.Int32, (int)InvitedStatus.Deleted));

                return cmd.EnumerateRecords(ToEntity);
            }, "FindInvitationsFromAccountTo");

        }


        /// <summary>
        /// Inserts a new invitation. Only AccountFrom, AccountTo, CreatedAt and UpdatedAt come from
        /// the argument. No, Status, SendCount and SendAt are not written, so the table supplies
        /// them and invitation.No is ignored.
        /// </summary>
        public bool Add(Invitation invitation)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "INSERT INTO Invitations (AccountFrom, AccountTo, CreatedAt, UpdatedAt) VALUES (@AccountFrom, @AccountTo, @CreatedAt, @UpdatedAt)";
                cmd.Parameters.Add(cmd.CreateParameter("AccountFrom", DbType.String, invitation.AccountFrom));
                cmd.Parameters.Add(cmd.CreateParameter("AccountTo", DbType.String, invitation.AccountTo));
                cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, invitation.CreatedAt));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, invitation.UpdatedAt));

                // True only when exactly one row was inserted. The new No is not read back into
                // the entity.
                return cmd.ExecuteNonQuery() == 1;
            }, "Add");
        }

        /// <summary>
        /// Writes back the status and send tracking. The accounts and CreatedAt are never changed
        /// after Add.
        /// </summary>
        public bool Update(Invitation invitation)
        {
            return DbExecute(cmd =>
            {
                // The WHERE clause has no Status filter. This lets Update change a soft-deleted
                // row, for example setting Status to any value other than Deleted makes it visible
                // to the Find methods again.
                cmd.CommandText = "UPDATE Invitations SET Status=@Status, SendAt=@SendAt, SendCount=@SendCount, UpdatedAt=@UpdatedAt WHERE No=@No";
                cmd.Parameters.Add(cmd.CreateParameter("No", DbType.Int32, invitation.No));
                cmd.Parameters.Add(cmd.CreateParameter("Status", DbType.Int32, (int)invitation.Status));
                cmd.Parameters.Add(cmd.CreateParameter("SendAt", DbType.DateTime, invitation.SendAt));
                cmd.Parameters.Add(cmd.CreateParameter("SendCount", DbType.Int32, invitation.SendCount));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, invitation.UpdatedAt));

                // False when no row has this No.
                return cmd.ExecuteNonQuery() == 1;
            }, "Update");
        }

        /// <summary>
        /// Soft delete: sets Status to Deleted and stamps UpdatedAt with the current UTC time, so
        /// the row stays in the table but the Find methods skip it.
        /// </summary>
        public bool Delete(int no)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "UPDATE Invitations SET Status=@Status, UpdatedAt=@UpdatedAt WHERE No=@No";
                cmd.Parameters.Add(cmd.CreateParameter("No", DbType.Int32, no));
                cmd.Parameters.Add(cmd.CreateParameter("Status", DbType.Int32, (int)InvitedStatus.Deleted));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, DateTime.UtcNow));

                // Returns false if no row matched No. A row that is already deleted still matches
                // and gives true.
                return cmd.ExecuteNonQuery() == 1;
            }, "Delete");
        }
    }
}
