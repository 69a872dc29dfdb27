/*
 * Turns assignment rows into Assignment entities for the EntityDbModel base, which gets the mapper
 * through the ToEntity override and a default sort through DefaultOrderBys. Each column's position
 * is looked up by name on the first row mapped and cached, so later rows are read by position
 * only.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;

namespace CALVATIA.DSP
{
    public class AssignmentModel : CALVATIA.ServiceModel.EntityDbModel<Assignment, Int32>
    {
        /// <summary>
        /// One sort key, No descending, so a row with No 9 is listed before a row with No 3.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("No", SortOrder.DESC) };
        /// <summary>
        /// Ordinal cache shared by every ToEntity call on this instance. Entries are never
        /// refreshed, so each result set this instance maps must keep every column at the position
        /// seen the first time.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected AssignmentModel()
        { }

        public AssignmentModel(IDbConnection dbConnection, String prefix)
            : base(dbConnection, prefix)
        { }

        protected override OrderBy[] DefaultOrderBys
            => _defaultOrderBys;

        protected override Assignment ToEntity(IDataRecord record)
        {
            // A null record yields a null entity instead of an exception.
            if (record == null) return null;

            // On the first call GetOrdinal resolves the name, and it throws if the column is
            // absent. If No is column 0, then 0 is stored and reused for every later row.
            if (!_indexies.ContainsKey("No")) _indexies.Add("No", record.GetOrdinal("No"));
            var assignment = new Assignment(record.GetInt32(_indexies["No"]));

            if (!_indexies.ContainsKey("Order")) _indexies.Add("Order", record.GetOrdinal("Order"));
            assignment.Order = record.GetInt32(_indexies["Order"]);

            if (!_indexies.ContainsKey("Account")) _indexies.Add("Account", record.GetOrdinal("Account"));
            // Account and AssignedTo use the typed GetString, so a NULL in either column makes the
            // read throw.
            assignment.Account = record.GetString(_indexies["Account"]);

            if (!_indexies.ContainsKey("AssignedTo")) _indexies.Add("AssignedTo", record.GetOrdinal("AssignedTo"));
            assignment.AssignedTo = record.GetString(_indexies["AssignedTo"]);

            if (!_indexies.ContainsKey("Comments")) _indexies.Add("Comments", record.GetOrdinal("Comments"));
            assignment.Comments = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["Comments"]);

            if (!_indexies.ContainsKey("ExpiresAt")) _indexies.Add("ExpiresAt", record.GetOrdinal("ExpiresAt"));
            // The null-conditional leaves ExpiresAt null when no date comes back and passes only a
            // real date through ToKindUtc. ReadAt and UnassignedAt work the same way.
            assignment.ExpiresAt = (((IDataRecord)record).GetValueOrDefault<DateTime?>(_indexies["ExpiresAt"]))?.ToKindUtc();

            if (!_indexies.ContainsKey("ReadAt")) _indexies.Add("ReadAt", record.GetOrdinal("ReadAt"));
            assignment.ReadAt = (((IDataRecord)record).GetValueOrDefault<DateTime?>(_indexies["ReadAt"]))?.ToKindUtc();

            if (!_indexies.ContainsKey("UnassignedAt")) _indexies.Add("UnassignedAt", record.GetOrdinal("UnassignedAt"));
            assignment.UnassignedAt = (((IDataRecord)record).GetValueOrDefault<DateTime?>(_indexies["UnassignedAt"]))?.ToKindUtc();

            if (!_indexies.ContainsKey("UnassignedBy")) _indexies.Add("UnassignedBy", record.GetOrdinal("UnassignedBy"));
            assignment.UnassignedBy = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["UnassignedBy"]);

            if (!_indexies.ContainsKey("CreatedAt")) _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            assignment.CreatedAt = (record.GetDateTime(_indexies["CreatedAt"])).ToKindUtc();

            return assignment;
        }
    }
}
