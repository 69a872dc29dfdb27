/*
 * Reads and writes rows of the Regions table through DbExecute callbacks on the DbModel base, and
 * maps each record to a Region entity with ToEntity. Column ordinals are cached in _indexies on
 * the first record and reused for every later record and query on the instance, which relies on
 * SELECT * always returning the same column layout. Inserts and updates report true only when
 * exactly one row is affected.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALVATIA.DSP
{
    public class RegionModel : DbModel
    {
        /// <summary>
        /// Maps column name to ordinal and is filled lazily by ToEntity. It is shared by Find and
        /// All, since both select every column of Regions.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected RegionModel() { }
        public RegionModel(IDbConnection dbConnection) : base(dbConnection) { }

        /// <summary>
        /// Returns null for a null record. Only Settings is read through GetValueOrDefault: Id,
        /// Name and Domain use GetString, and Status and ReverseProxyCount are read as Int32, so
        /// those columns are expected to hold values.
        /// </summary>
        protected Region ToEntity(IDataRecord record)
        {
            if (record == null) return null;

            var entity = new Region();

            if (!_indexies.ContainsKey("Id")) _indexies.Add("Id", record.GetOrdinal("Id"));
            entity.Id = record.GetString(_indexies["Id"]);
            if (!_indexies.ContainsKey("Name")) _indexies.Add("Name", record.GetOrdinal("Name"));
            entity.Name = record.GetString(_indexies["Name"]);
            if (!_indexies.ContainsKey("Domain")) _indexies.Add("Domain", record.GetOrdinal("Domain"));
            entity.Domain = record.GetString(_indexies["Domain"]);
            if (!_indexies.ContainsKey("Settings")) _indexies.Add("Settings", record.GetOrdinal("Settings"));
            entity.Settings = record.GetValueOrDefault<string>(_indexies["Settings"]);
            if (!_indexies.ContainsKey("CreatedAt")) _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            entity.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();
            if (!_indexies.ContainsKey("UpdatedAt")) _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();
            if (!_indexies.ContainsKey("Status")) _indexies.Add("Status", record.GetOrdinal("Status"));
            // The integer is cast to RegionStatus without a range check, so a value with no named
            // member is kept as its number.
            entity.Status = (RegionStatus)record.GetInt32(_indexies["Status"]);
            if (!_indexies.ContainsKey("ReverseProxyCount")) _indexies.Add("ReverseProxyCount", record.GetOrdinal("ReverseProxyCount"));
            entity.ReverseProxyCount = record.GetInt32(_indexies["ReverseProxyCount"]);

            return entity;
        }
        
        /// <summary>
        /// Returns the row with the given Id, or null if none matches.
        /// </summary>
        public Region Find(string id)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM Regions WHERE Id=@Id";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, id));
                return cmd.EnumerateRecords(ToEntity).FirstOrDefault();
            }, nameof(Find));
        }

        /// <summary>
        /// There is no ORDER BY and no status filter, so every region comes back in whatever order
        /// the database returns.
        /// </summary>
        public IEnumerable<Region> All()
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT * FROM Regions";
                return cmd.EnumerateRecords(ToEntity);
            }, nameof(All));
        }

        /// <summary>
        /// Inserts all eight columns from the entity, taking CreatedAt and UpdatedAt from it rather
        /// than from the clock. Returns true only when exactly one row was inserted.
        /// </summary>
        public bool Add(Region region)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "INSERT INTO Regions (Id, Name, Settings, Status, Domain, CreatedAt, UpdatedAt, ReverseProxyCount) VALUES (@Id, @Name, @Settings, @Status, @Domain, @CreatedAt, @UpdatedAt, @ReverseProxyCount)";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, region.Id));
                cmd.Parameters.Add(cmd.CreateParameter("Name", DbType.String, region.Name));
                cmd.Parameters.Add(cmd.CreateParameter("Settings", DbType.String, region.Settings));
                cmd.Parameters.Add(cmd.CreateParameter("Domain", DbType.String, region.Domain));
                cmd.Parameters.Add(cmd.CreateParameter("Status", DbType.Int32, region.Status));
                cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, region.CreatedAt));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, region.UpdatedAt));
                cmd.Parameters.Add(cmd.CreateParameter("ReverseProxyCount", DbType.Int32, region.ReverseProxyCount));
                return cmd.ExecuteNonQuery() == 1;
            }, nameof(Add));
        }

        /// <summary>
        /// Unlike the PACS update, this rewrites Status and ReverseProxyCount along with Name,
        /// Settings and Domain. Of the columns Add inserts, only Id and CreatedAt are left
        /// unchanged. UpdatedAt is taken from the entity, and the result is false unless exactly
        /// one row matched Id.
        /// </summary>
        public bool Update(Region region)
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "UPDATE Regions SET Name=@Name, Settings=@Settings, Domain=@Domain, Status=@Status, UpdatedAt=@UpdatedAt, ReverseProxyCount=@ReverseProxyCount WHERE Id=@Id";
                cmd.Parameters.Add(cmd.CreateParameter("Id", DbType.String, region.Id));
                cmd.Parameters.Add(cmd.CreateParameter("Name", DbType.String, region.Name));
                cmd.Parameters.Add(cmd.CreateParameter("Domain", DbType.String, region.Domain));
                cmd.Parameters.Add(cmd.CreateParameter("Settings", DbType.String, region.Settings));
                cmd.Parameters.Add(cmd.CreateParameter("Status", DbType.Int32, region.Status));
                cmd.Parameters.Add(cmd.CreateParameter("UpdatedAt", DbType.DateTime, region.UpdatedAt));
                cmd.Parameters.Add(cmd.CreateParameter("ReverseProxyCount", DbType.Int32, region.ReverseProxyCount));
				return cmd.ExecuteNonQuery() == 1;
            }, nameof(Update));
        }
    }
}
