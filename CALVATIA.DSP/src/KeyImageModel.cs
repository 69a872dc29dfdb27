/*
 * Builds KeyImage entities from database rows for the EntityDbModel base, with a default ascending
 * sort on OrderNo. Column ordinals are resolved by name once and then kept in a per-instance
 * cache, so each later row is read by position. Query is the only column read through
 * GetValueOrDefault; every other column uses a typed getter and must hold a value of that type.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;

namespace CALVATIA.DSP
{
    public class KeyImageModel : CALVATIA.ServiceModel.EntityDbModel<CALVATIA.DSP.Entities.KeyImage, Int32>
    {
        /// <summary>
        /// Ascending OrderNo, so an image with OrderNo 1 comes before one with OrderNo 2.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("OrderNo", SortOrder.ASC) };
        /// <summary>
        /// Name-to-ordinal cache filled lazily by ToEntity and never cleared, so the column layout
        /// must not change between result sets mapped by the same instance.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected KeyImageModel()
        { }

        public KeyImageModel(IDbConnection dbConnection, String prefix)
            : base(dbConnection, prefix)
        { }

        protected override OrderBy[] DefaultOrderBys
            => _defaultOrderBys;

        protected override CALVATIA.DSP.Entities.KeyImage ToEntity(IDataRecord record)
        {
            if (record == null) return null;

            if (!_indexies.ContainsKey("No")) _indexies.Add("No", record.GetOrdinal("No"));
            // The key No goes to the constructor; the other fields are set afterwards.
            var keyImage = new Entities.KeyImage(record.GetInt32(_indexies["No"]));

            if (!_indexies.ContainsKey("Document")) _indexies.Add("Document", record.GetOrdinal("Document"));
            // GetGuid requires a GUID-typed value, and a NULL Document makes the read throw.
            keyImage.Document = record.GetGuid(_indexies["Document"]);

            if (!_indexies.ContainsKey("StudyInstanceUID")) _indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID"));
            keyImage.StudyInstanceUID = record.GetString(_indexies["StudyInstanceUID"]);

            if (!_indexies.ContainsKey("SeriesInstanceUID")) _indexies.Add("SeriesInstanceUID", record.GetOrdinal("SeriesInstanceUID"));
            keyImage.SeriesInstanceUID = record.GetString(_indexies["SeriesInstanceUID"]);

            if (!_indexies.ContainsKey("SOPInstanceUID")) _indexies.Add("SOPInstanceUID", record.GetOrdinal("SOPInstanceUID"));
            keyImage.SOPInstanceUID = record.GetString(_indexies["SOPInstanceUID"]);

            if (!_indexies.ContainsKey("OrderNo")) _indexies.Add("OrderNo", record.GetOrdinal("OrderNo"));
            keyImage.OrderNo = record.GetInt32(_indexies["OrderNo"]);

            if (!_indexies.ContainsKey("Zoom")) _indexies.Add("Zoom", record.GetOrdinal("Zoom"));
            // Zoom is read as a double. Top, Left and FrameNumber that follow are required
            // integers, so NULL in any of them throws.
            keyImage.Zoom = record.GetDouble(_indexies["Zoom"]);

            if (!_indexies.ContainsKey("Top")) _indexies.Add("Top", record.GetOrdinal("Top"));
            keyImage.Top = record.GetInt32(_indexies["Top"]);

            if (!_indexies.ContainsKey("Left")) _indexies.Add("Left", record.GetOrdinal("Left"));
            keyImage.Left = record.GetInt32(_indexies["Left"]);

            if (!_indexies.ContainsKey("FrameNumber")) _indexies.Add("FrameNumber", record.GetOrdinal("FrameNumber"));
            keyImage.FrameNumber = record.GetInt32(_indexies["FrameNumber"]);

            if (!_indexies.ContainsKey("UpdatedAt")) _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            // UpdatedAt is required, and ToKindUtc is applied to the value read.
            keyImage.UpdatedAt = (record.GetDateTime(_indexies["UpdatedAt"])).ToKindUtc();

            if (!_indexies.ContainsKey("Query")) _indexies.Add("Query", record.GetOrdinal("Query"));
            // The one nullable column in this mapping, read through GetValueOrDefault instead of
            // GetString.
            keyImage.Query = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["Query"]);

            return keyImage;
        }
    }
}
