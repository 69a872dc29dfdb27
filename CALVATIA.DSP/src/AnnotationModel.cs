/*
 * Builds Annotation entities from database rows, keyed by the integer No column and ordered by
 * UpdatedAt ascending by default. ToEntity looks up each column's ordinal once and stores it in
 * the instance's dictionary. It then copies every column into the new entity and marks the
 * timestamps as UTC through the DateTime extensions. The ordinal cache lasts for the model's
 * lifetime, so every query run through one instance must return its columns in the same order.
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
    public class AnnotationModel: EntityDbModel<Annotation, int>
    {
        #region Properties

        private OrderBy[] _defaultOrderBys = { new OrderBy("UpdatedAt", SortOrder.ASC) };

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
        /// Maps each column name to its ordinal after the first GetOrdinal call. Entries are never
        /// removed or refreshed.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>();

        protected override Annotation ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!this._indexies.ContainsKey("No"))
            {
                this._indexies.Add("No", record.GetOrdinal("No"));
            }

            // No, ReferenceNo and the SOPInstanceUID, SeriesInstanceUID, StudyInstanceUID,
            // PatientID, Writer and ViewID columns are read with GetInt32 or GetString directly,
            // so each must be non-null. Only Data and DeletedAt go through GetValueOrDefault.
            var result = new Annotation(record.GetInt32(this._indexies["No"]));

            if (!this._indexies.ContainsKey("ReferenceNo"))
            {
                this._indexies.Add("ReferenceNo", record.GetOrdinal("ReferenceNo"));
            }

            result.ReferenceNo = record.GetInt32(this._indexies["ReferenceNo"]);

            if (!this._indexies.ContainsKey("SOPInstanceUID"))
            {
                this._indexies.Add("SOPInstanceUID", record.GetOrdinal("SOPInstanceUID"));
            }

            result.SOPInstanceUID = record.GetString(this._indexies["SOPInstanceUID"]);

            if (!this._indexies.ContainsKey("SeriesInstanceUID"))
            {
                this._indexies.Add("SeriesInstanceUID", record.GetOrdinal("SeriesInstanceUID"));
            }

            result.SeriesInstanceUID = record.GetString(this._indexies["SeriesInstanceUID"]);

            if (!this._indexies.ContainsKey("StudyInstanceUID"))
            {
                this._indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID"));
            }

            result.StudyInstanceUID = record.GetString(this._indexies["StudyInstanceUID"]);

            if (!this._indexies.ContainsKey("PatientID"))
            {
                this._indexies.Add("PatientID", record.GetOrdinal("PatientID"));
            }

            result.PatientID = record.GetString(this._indexies["PatientID"]);

            if (!this._indexies.ContainsKey("Writer"))
            {
                this._indexies.Add("Writer", record.GetOrdinal("Writer"));
            }

            result.Writer = record.GetString(this._indexies["Writer"]);

            if (!this._indexies.ContainsKey("ViewID"))
            {
                this._indexies.Add("ViewID", record.GetOrdinal("ViewID"));
            }

            result.ViewID = record.GetString(this._indexies["ViewID"]);

            if (!this._indexies.ContainsKey("Data"))
            {
                this._indexies.Add("Data", record.GetOrdinal("Data"));
            }

            result.Data = record.GetValueOrDefault<string>(this._indexies["Data"]);

            if (!this._indexies.ContainsKey("UpdatedAt"))
            {
                this._indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            }

            // ToKindUtc relabels the Kind without shifting the ticks, so a stored 09:00 comes back
            // as 09:00 UTC. The stored value must therefore already be in UTC for the result to be
            // correct.
            result.UpdatedAt = record.GetDateTime(this._indexies["UpdatedAt"]).ToKindUtc();

            if (!this._indexies.ContainsKey("DeletedAt"))
            {
                this._indexies.Add("DeletedAt", record.GetOrdinal("DeletedAt"));
            }

            // The nullable overload passes a null DeletedAt through as null and relabels a present
            // value as UTC.
            result.DeletedAt = record.GetValueOrDefault<DateTime?>(this._indexies["DeletedAt"]).ToKindUtc();

            return result;
        }

        #endregion

        #region Constructors

        protected AnnotationModel()
        {
        }

        public AnnotationModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix)
        {
        }

        #endregion
    }
}
