/*
 * Maps rows of trash-delete results from a database reader into TrashDeleteResult entities through
 * the generic EntityDbModel. ToEntity caches each column's ordinal in a per-instance dictionary
 * the first time it sees that column, then reads the value for every record. Default ordering is
 * newest CreatedAt first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using SortOrder = CALVATIA.ServiceModel.SortOrder;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP
{
    /// <summary>
    /// The int type argument matches the No column, which ToEntity reads as the entity key.
    /// </summary>
    public class TrashDeleteResultModel: EntityDbModel<TrashDeleteResult, int>
    {
        #region Properties

        /// <summary>
        /// CreatedAt descending returns the latest runs first.
        /// </summary>
        private OrderBy[] _defaultOrderBys = { new OrderBy("CreatedAt", SortOrder.DESC) };

        protected override OrderBy[] DefaultOrderBys
        {
            get
            {
                return this._defaultOrderBys;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The cache maps column names to ordinals for the lifetime of this instance. Readers
        /// handled by one instance must therefore share a column order, or stale ordinals will
        /// point at the wrong columns.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>();

        /// <summary>
        /// A null record returns null. Otherwise every column is resolved once by name, then read
        /// by cached index into the matching property.
        /// </summary>
        protected override TrashDeleteResult ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!this._indexies.ContainsKey("No"))
            {
                this._indexies.Add("No", record.GetOrdinal("No"));
            }

            // No must be a non-null int, because GetInt32 is used without a null check.
            var result = new TrashDeleteResult(record.GetInt32(this._indexies["No"]));

            if (!this._indexies.ContainsKey("CreatedAt"))
            {
                this._indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            }

            // CreatedAt is read with the plain getter, unlike the nullable DeletedAt and
            // CanceledAt, so it must always be present.
            result.CreatedAt = record.GetDateTime(this._indexies["CreatedAt"]).ToKindUtc();

            if (!this._indexies.ContainsKey("DeletedAt"))
            {
                this._indexies.Add("DeletedAt", record.GetOrdinal("DeletedAt"));
            }

            result.DeletedAt = record.GetValueOrDefault<DateTime?>(this._indexies["DeletedAt"]).ToKindUtc();

            if (!this._indexies.ContainsKey("DeletedStudies"))
            {
                this._indexies.Add("DeletedStudies", record.GetOrdinal("DeletedStudies"));
            }

            result.DeletedStudies = record.GetValueOrDefault<int?>(this._indexies["DeletedStudies"]);

            if (!this._indexies.ContainsKey("DeletedSize"))
            {
                this._indexies.Add("DeletedSize", record.GetOrdinal("DeletedSize"));
            }

            result.DeletedSize = record.GetValueOrDefault<long?>(this._indexies["DeletedSize"]);

            if (!this._indexies.ContainsKey("ExpiredTrashStudies"))
            {
                this._indexies.Add("ExpiredTrashStudies", record.GetOrdinal("ExpiredTrashStudies"));
            }

            // ExpiredTrashStudies is nullable like DeletedStudies and DeletedSize, so a row stays
            // readable before the deletion counts are filled in.
            result.ExpiredTrashStudies = record.GetValueOrDefault<int?>(this._indexies["ExpiredTrashStudies"]);

            if (!this._indexies.ContainsKey("Settings"))
            {
                this._indexies.Add("Settings", record.GetOrdinal("Settings"));
            }

            // Settings and TimeZone are read with GetString, which expects non-null text.
            result.Settings = record.GetString(this._indexies["Settings"]);

            if (!this._indexies.ContainsKey("TimeZone"))
            {
                this._indexies.Add("TimeZone", record.GetOrdinal("TimeZone"));
            }

            result.TimeZone = record.GetString(this._indexies["TimeZone"]);

            if (!this._indexies.ContainsKey("CanceledAt"))
            {
                this._indexies.Add("CanceledAt", record.GetOrdinal("CanceledAt"));
            }

            result.CanceledAt = record.GetValueOrDefault<DateTime?>(this._indexies["CanceledAt"]).ToKindUtc();

            if (!this._indexies.ContainsKey("Error"))
            {
                this._indexies.Add("Error", record.GetOrdinal("Error"));
            }

            // Error is nullable and stays empty for runs that did not fail.
            result.Error = record.GetValueOrDefault<string>(this._indexies["Error"]);

            return result;
        }

        #endregion

        #region Constructors

        protected TrashDeleteResultModel()
        {
        }

        /// <summary>
        /// The connection and prefix go straight to EntityDbModel, and the protected parameterless
        /// constructor stays closed to outside callers.
        /// </summary>
        public TrashDeleteResultModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix)
        {
        }

        #endregion
    }
}
