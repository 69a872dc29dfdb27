/*
 * Maps rows of auto-delete results from a database reader into AutoDeleteResult entities, on top
 * of the generic EntityDbModel that owns the connection and prefix. ToEntity runs once per record.
 * On each column's first use it resolves that column's ordinal by name and caches it in a
 * dictionary, so later records skip the name lookup. DefaultOrderBys gives the model a
 * newest-first sort on CreatedAt.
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
    /// The int type argument matches the key read from the No column and passed to the
    /// AutoDeleteResult constructor.
    /// </summary>
    public class AutoDeleteResultModel: EntityDbModel<AutoDeleteResult, int>
    {
        #region Properties

        /// <summary>
        /// Sorting CreatedAt descending puts the most recently created result first.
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
        /// This is a column-name to ordinal cache that lives as long as this model instance. It
        /// assumes every reader passed to ToEntity has the same column layout, because an ordinal
        /// cached from one query is reused for all later ones.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>();

        /// <summary>
        /// Each column follows the same two steps: resolve and cache the ordinal if it is missing,
        /// then read the value at that ordinal into the matching entity property.
        /// </summary>
        protected override AutoDeleteResult ToEntity(IDataRecord record)
        {
            // A null record gives a null entity rather than an exception, so callers must handle a
            // null result.
            if (record == null)
            {
                return null;
            }

            // Only the first record pays for GetOrdinal. For example, if No sits at ordinal 0,
            // every later call reads index 0 straight from the dictionary.
            if (!this._indexies.ContainsKey("No"))
            {
                this._indexies.Add("No", record.GetOrdinal("No"));
            }

            // No is read with GetInt32 and no null handling, so the query must return a non-null
            // integer key.
            var result = new AutoDeleteResult(record.GetInt32(this._indexies["No"]));

            if (!this._indexies.ContainsKey("CreatedAt"))
            {
                this._indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            }

            // CreatedAt, Settings and TimeZone use typed getters directly, so these columns are
            // expected never to be NULL.
            result.CreatedAt = record.GetDateTime(this._indexies["CreatedAt"]).ToKindUtc();

            if (!this._indexies.ContainsKey("DeletedAt"))
            {
                this._indexies.Add("DeletedAt", record.GetOrdinal("DeletedAt"));
            }

            // The completion timestamps, the counts, the sizes and Error go through
            // GetValueOrDefault into nullable properties, so a result row can be stored before
            // these values are known.
            result.DeletedAt = record.GetValueOrDefault<DateTime?>(this._indexies["DeletedAt"]).ToKindUtc();

            if (!this._indexies.ContainsKey("DeletedStudies"))
            {
                this._indexies.Add("DeletedStudies", record.GetOrdinal("DeletedStudies"));
            }

            result.DeletedStudies = record.GetValueOrDefault<int?>(this._indexies["DeletedStudies"]);

            if (!this._indexies.ContainsKey("RemovedStudies"))
            {
                this._indexies.Add("RemovedStudies", record.GetOrdinal("RemovedStudies"));
            }

            result.RemovedStudies = record.GetValueOrDefault<int?>(this._indexies["RemovedStudies"]);

            if (!this._indexies.ContainsKey("DeletedSize"))
            {
                this._indexies.Add("DeletedSize", record.GetOrdinal("DeletedSize"));
            }

            // The size columns are read as long, while the study and threshold counts are int.
            result.DeletedSize = record.GetValueOrDefault<long?>(this._indexies["DeletedSize"]);

            if (!this._indexies.ContainsKey("RemovedSize"))
            {
                this._indexies.Add("RemovedSize", record.GetOrdinal("RemovedSize"));
            }

            result.RemovedSize = record.GetValueOrDefault<long?>(this._indexies["RemovedSize"]);

            if (!this._indexies.ContainsKey("OverCapacity"))
            {
                this._indexies.Add("OverCapacity", record.GetOrdinal("OverCapacity"));
            }

            result.OverCapacity = record.GetValueOrDefault<int?>(this._indexies["OverCapacity"]);

            if (!this._indexies.ContainsKey("OverLifetime"))
            {
                this._indexies.Add("OverLifetime", record.GetOrdinal("OverLifetime"));
            }

            result.OverLifetime = record.GetValueOrDefault<int?>(this._indexies["OverLifetime"]);

            if (!this._indexies.ContainsKey("OverNumberOfStudies"))
            {
                this._indexies.Add("OverNumberOfStudies", record.GetOrdinal("OverNumberOfStudies"));
            }

            result.OverNumberOfStudies = record.GetValueOrDefault<int?>(this._indexies["OverNumberOfStudies"]);

            if (!this._indexies.ContainsKey("RemovedAt"))
            {
                this._indexies.Add("RemovedAt", record.GetOrdinal("RemovedAt"));
            }

            result.RemovedAt = record.GetValueOrDefault<DateTime?>(this._indexies["RemovedAt"]).ToKindUtc();

            if (!this._indexies.ContainsKey("Settings"))
            {
                this._indexies.Add("Settings", record.GetOrdinal("Settings"));
            }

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

            result.Error = record.GetValueOrDefault<string>(this._indexies["Error"]);

            return result;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The parameterless constructor is protected, so outside code must supply a connection and
        /// prefix.
        /// </summary>
        protected AutoDeleteResultModel()
        {
        }

        /// <summary>
        /// The connection and prefix are passed unchanged to EntityDbModel.
        /// </summary>
        public AutoDeleteResultModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix)
        {
        }

        #endregion
    }
}
