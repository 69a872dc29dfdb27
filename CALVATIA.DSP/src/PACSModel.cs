/*
 * Reads and writes rows of the PACS table over the connection given to the DbModel base, and turns
 * each result record into a PACS entity through ToEntity. Each query runs inside DbExecute with a
 * callback that sets the SQL text and named parameters, and the lookups differ only in their WHERE
 * filters on Id, Account, Region and Status. Writes report true only when exactly one row is
 * affected. The column-ordinal cache in _indexies is filled by the first record read and shared by
 * all later queries on the same instance, so it relies on every SELECT * returning the PACS
 * columns in one fixed layout.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALVATIA.DSP
{
    public class PACSModel : DbModel
    {
        /// <summary>
        /// Maps column name to ordinal. Each entry is added the first time ToEntity meets that
        /// column and is reused afterwards, so the lookup by name happens once per instance rather
        /// than once per row.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected PACSModel() { }
        public PACSModel(IDbConnection dbConnection) : base(dbConnection) { }

        /// <summary>
        /// Returns null for a null record; otherwise fills each property from its column. Id, Name,
        /// Account and Region are read with GetString directly, while Description, Country and
        /// Settings go through GetValueOrDefault, so only those three are expected to allow missing
        /// values.
        /// </summary>
        protected PACS ToEntity(IDataRecord record)
        {
            if (record == null) return null;

            var entity = new PACS();

            // Example: if the first record has Id at ordinal 0, the key Id maps to 0, and every
            // later record from any query on this instance is read at ordinal 0 without calling
            // GetOrdinal again.
            if (!_indexies.ContainsKey("Id")) _indexies.Add("Id", record.GetOrdinal("Id"));
            entity.Id = record.GetString(_indexies["Id"]);
            if (!_indexies.ContainsKey("Name")) _indexies.Add("Name", record.GetOrdinal("Name"));
            entity.Name = record.GetString(_indexies["Name"]);
            if (!_indexies.ContainsKey("Description")) _indexies.Add("Description", record.GetOrdinal("Description"));
            entity.Description = record.GetValueOrDefault<string>(_indexies["Description"]);
            if (!_indexies.ContainsKey("Country")) _indexies.Add("Country", record.GetOrdinal("Country"));
            entity.Country = record.GetValueOrDefault<string>(_indexies["Country"]);
            if (!_indexies.ContainsKey("Settings")) _indexies.Add("Settings", record.GetOrdinal("Settings"));
            entity.Settings = record.GetValueOrDefault<string>(_indexies["Settings"]);
            if (!_indexies.ContainsKey("Account")) _indexies.Add("Account", record.GetOrdinal("Account"));
            entity.Account = record.GetString(_indexies["Account"]);
            if (!_indexies.ContainsKey("Region")) _indexies.Add("Region", record.GetOrdinal("Region"));
            entity.Region = record.GetString(_indexies["Region"]);
            if (!_indexies.ContainsKey("CreatedAt")) _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            // Both timestamps are read as DateTime and passed through ToKindUtc before being
            // stored on the entity. UpdateStatus and the IIS updates below write DateTime.UtcNow
            // into UpdatedAt.
            entity.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();
            if (!_indexies.ContainsKey("UpdatedAt")) _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();
            if (!_indexies.ContainsKey("Status")) _indexies.Add("Status", record.GetOrdinal("Status"));
            // The stored integers are cast straight to PACSStatus and IISStatus. A C# enum cast
            // does no range check, so a value with no named member is kept as that number rather
            // than rejected.
            entity.Status = (PACSStatus)record.GetInt32(_indexies["Status"]);
			if (!_indexies.ContainsKey("IISAStatus")) _indexies.Add("IISAStatus", record.GetOrdinal("IISAStatus"));
			entity.IISAStatus = (IISStatus)record.GetInt32(_indexies["IISAStatus"]);
			if (!_indexies.ContainsKey("IISBStatus")) _indexies.Add("IISBStatus", record.GetOrdinal("IISBStatus"));
			entity.IISBStatus = (IISStatus)record.GetInt32(_indexies["IISBStatus"]);

			return entity;
        }

        /// <summary>
        /// Returns every row regardless of status, sorted by the Region column.
        /// </summary>
        public IEnumerable<PACS> All()
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM PACS ORDER BY Region";
                return cmd.EnumerateRecords(ToEntity);
            }, nameof(All));
        }

        /// <summary>
        /// Matches on Id and returns the first mapped entity, or null when no row has that Id.
        /// </summary>
        public PACS Find(string id)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM PACS WHERE Id=@Id";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, id));
                return cmd.EnumerateRecords(ToEntity).FirstOrDefault();
            }, nameof(Find));
        }

        /// <summary>
        /// Returns the account's rows except those whose Status equals PACSStatus.Deleted.
        /// FindAllFromAccount below is the variant that keeps deleted rows.
        /// </summary>
        public IEnumerable<PACS> FindFromAccount(string account)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM PACS WHERE Account=@Account AND Status<>@Status";
                cmd.Parameters.Add(cmd.CreateParameter("Account", DbType.String, account));
                cmd.Parameters.Add(cmd.CreateParameter("Status", DbType.Int32, (int)PACSStatus.Deleted));
                return cmd.EnumerateRecords(ToEntity);
            }, nameof(FindFromAccount));
        }

        /// <summary>
        /// Uses the same Account filter as FindFromAccount but has no status filter, so deleted
        /// rows are included.
        /// </summary>
        public IEnumerable<PACS> FindAllFromAccount(string account)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM PACS WHERE Account=@Account";
                cmd.Parameters.Add(cmd.CreateParameter("Account", DbType.String, account));
                return cmd.EnumerateRecords(ToEntity);
            }, nameof(FindAllFromAccount));
        }

        /// <summary>
        /// Filters by region.Id and matches only the Enabled and DeleteRequested statuses. The
        /// region argument must not be null, because its Id is read while the command is built.
        /// </summary>
        public IEnumerable<PACS> FindEnableOrCreateRequestedOrDisconnect(Region region)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM PACS WHERE Region=@Region AND (Status=@Status1 OR Status=@Status2)";
                cmd.Parameters.Add(cmd.CreateParameter("Status1", DbType.Int32, (int)PACSStatus.Enabled));
                cmd.Parameters.Add(cmd.CreateParameter("Status2", DbType.Int32, (int)PACSStatus.DeleteRequested));
                cmd.Parameters.Add(cmd.CreateParameter("Region", DbType.String, region.Id));
                return cmd.EnumerateRecords(ToEntity);
            }, nameof(FindEnableOrCreateRequestedOrDisconnect));
        }

		/// <summary>
		/// Filters by region.Id and matches the Disabled, Deleted, CreateRequested and
		/// EnableRequested statuses. None of these names is among the two statuses matched by
		/// FindEnableOrCreateRequestedOrDisconnect.
		/// </summary>
		public IEnumerable<PACS> FindDisabledOrDeleteRequestedOrDeleted(Region region)
		{
			return DbExecute(cmd =>
			{
				cmd.CommandText = "SELECT * FROM PACS WHERE Region=@Region AND (Status=@Status1 OR Status=@Status2 OR Status=@Status3 OR Status=@Status4)";
				cmd.Parameters.Add(cmd.CreateParameter("Status1", DbType.Int32, (int)PACSStatus.Disabled));
				cmd.Parameters.Add(cmd.CreateParameter("Status2", DbType.Int32, (int)PACSStatus.Deleted));
				cmd.Parameters.Add(cmd.CreateParameter("Status3", DbType.Int32, (int)PACSStatus.CreateRequested));
				cmd.Parameters.Add(cmd.CreateParameter("Status4", DbType.Int32, (int)PACSStatus.EnableRequested));
				cmd.Parameters.Add(cmd.CreateParameter("Region", DbType.String, region.Id));
				return cmd.EnumerateRecords(ToEntity);
			}, nameof(FindDisabledOrDeleteRequestedOrDeleted));
		}

		/// <summary>
		/// Returns every row for region.Id, whatever its status.
		/// </summary>
		public IEnumerable<PACS> FindFromRegion(Region region)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM PACS WHERE Region=@Region";
                cmd.Parameters.Add(cmd.CreateParameter("Region", DbType.String, region.Id));
                return cmd.EnumerateRecords(ToEntity);
            }, nameof(FindFromRegion));
        }

        /// <summary>
        /// Inserts all twelve columns from the entity, including the CreatedAt and UpdatedAt the
        /// caller supplies. Returns true only when exactly one row was inserted.
        /// </summary>
        public bool Add(PACS pacs)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "INSERT INTO PACS (Id, Name, Settings, Description, Country, Account, Region, Status, CreatedAt, UpdatedAt, IISAStatus, IISBStatus) VALUES (@Id, @Name, @Settings, @Description, @Country, @Account, @Region, @Status, @CreatedAt, @UpdatedAt, @IISAStatus, @IISBStatus)";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, pacs.Id));
                cmd.Parameters.Add(cmd.CreateParameter("Name", DbType.String, pacs.Name));
                cmd.Parameters.Add(cmd.CreateParameter("Settings", DbType.String, pacs.Settings));
                cmd.Parameters.Add(cmd.CreateParameter("Description", DbType.String, pacs.Description));
                cmd.Parameters.Add(cmd.CreateParameter("Country", DbType.String, pacs.Country));
                cmd.Parameters.Add(cmd.CreateParameter("Account", DbType.String, pacs.Account));
                cmd.Parameters.Add(cmd.CreateParameter("Region", DbType.String, pacs.Region));
                cmd.Parameters.Add(cmd.CreateParameter("Status", DbType.Int32, pacs.Status));
                cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, pacs.CreatedAt));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, pacs.UpdatedAt));
				cmd.Parameters.Add(cmd.CreateParameter("IISAStatus", DbType.Int32, pacs.IISAStatus));
				cmd.Parameters.Add(cmd.CreateParameter("IISBStatus", DbType.Int32, pacs.IISBStatus));
				return cmd.ExecuteNonQuery() == 1;
            }, nameof(Add));
        }

        /// <summary>
        /// Changes only Name, Settings, Description, Country and UpdatedAt on the row matching Id.
        /// Account, Region, Status, CreatedAt and both IIS statuses stay as stored. UpdatedAt is
        /// taken from the entity, so the caller must set it, and the result is false unless exactly
        /// one row matched.
        /// </summary>
        public bool Update(PACS pacs)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "UPDATE PACS SET Name=@Name, Settings=@Settings, Description=@Description, Country=@Country, UpdatedAt=@UpdatedAt WHERE Id=@Id";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, pacs.Id));
                cmd.Parameters.Add(cmd.CreateParameter("Name", DbType.String, pacs.Name));
                cmd.Parameters.Add(cmd.CreateParameter("Settings", DbType.String, pacs.Settings));
                cmd.Parameters.Add(cmd.CreateParameter("Description", DbType.String, pacs.Description));
                cmd.Parameters.Add(cmd.CreateParameter("Country", DbType.String, pacs.Country));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, pacs.UpdatedAt));
				return cmd.ExecuteNonQuery() == 1;
            }, nameof(Update));
        }

        /// <summary>
        /// Sets the main status and also resets both IISAStatus and IISBStatus to IISStatus.None,
        /// so each status change clears any IIS state recorded for the row. UpdatedAt is stamped
        /// with the current UTC time rather than taken from an entity.
        /// </summary>
        public bool UpdateStatus(string pacs, PACSStatus status)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "UPDATE PACS SET Status=@Status, UpdatedAt=@UpdatedAt, IISAStatus=@IISAStatus, IISBStatus=@IISBStatus WHERE Id=@Id";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, pacs));
                cmd.Parameters.Add(cmd.CreateParameter("Status", DbType.Int32, status));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, DateTime.UtcNow));
				cmd.Parameters.Add(cmd.CreateParameter("IISAStatus", DbType.Int32, IISStatus.None));
				cmd.Parameters.Add(cmd.CreateParameter("IISBStatus", DbType.Int32, IISStatus.None));
				return cmd.ExecuteNonQuery() == 1;
            }, nameof(UpdateStatus));
        }

		/// <summary>
		/// Writes the same value to both IISAStatus and IISBStatus in one statement.
		/// UpdateIISAStatus and UpdateIISBStatus each set one side alone.
		/// </summary>
		public bool UpdateIISStatus(string pacs, IISStatus status)
		{
            return DbExecute(cmd =>
            {
                cmd.CommandText = "UPDATE PACS SET IISAStatus=@IISAStatus, IISBStatus=@IISBStatus, UpdatedAt=@UpdatedAt WHERE Id=@Id";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, pacs));
                cmd.Parameters.Add(cmd.CreateParameter("IISAStatus", DbType.Int32, status));
                cmd.Parameters.Add(cmd.CreateParameter("IISBStatus", DbType.Int32, status));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, DateTime.UtcNow));
				return cmd.ExecuteNonQuery() == 1;
            }, nameof(UpdateIISStatus));
        }

		/// <summary>
		/// Changes only IISAStatus and UpdatedAt, leaving IISBStatus and the main Status as they
		/// are.
		/// </summary>
		public bool UpdateIISAStatus(string pacs, IISStatus status)
		{
            return DbExecute(cmd =>
            {
                cmd.CommandText = "UPDATE PACS SET IISAStatus=@IISAStatus, UpdatedAt=@UpdatedAt WHERE Id=@Id";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, pacs));
                cmd.Parameters.Add(cmd.CreateParameter("IISAStatus", DbType.Int32, status));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, DateTime.UtcNow));
				return cmd.ExecuteNonQuery() == 1;
            }, nameof(UpdateIISAStatus));
        }

		/// <summary>
		/// Changes only IISBStatus and UpdatedAt, leaving IISAStatus and the main Status untouched.
		/// </summary>
		public bool UpdateIISBStatus(string pacs, IISStatus status)
		{
            return DbExecute(cmd =>
            {
                cmd.CommandText = "UPDATE PACS SET IISBStatus=@IISBStatus, UpdatedAt=@UpdatedAt WHERE Id=@Id";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, pacs));
                cmd.Parameters.Add(cmd.CreateParameter("IISBStatus", DbType.Int32, status));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, DateTime.UtcNow));
				return cmd.ExecuteNonQuery() == 1;
            }, nameof(UpdateIISBStatus));
        }
    }
}
