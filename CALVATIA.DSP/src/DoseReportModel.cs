/*
 * Converts dose report rows into DoseReport entities keyed by an int No, and by default lists them
 * by SeriesNumber ascending. ToEntity first reads No for the constructor and then fills the dose
 * figures and study and series identifiers. Column ordinals are cached per instance after the
 * first record.
 */
using System.Collections.Generic;
using System.Data;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALVATIA.DSP
{
    public class DoseReportModel : EntityDbModel<DoseReport, int>
    {
        protected DoseReportModel() : base() { }
        public DoseReportModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }

        /// <summary>
        /// Orders ascending by SeriesNumber, so series 1, 2, 3 come back in that order.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("SeriesNumber", SortOrder.ASC) };
        protected override OrderBy[] DefaultOrderBys => _defaultOrderBys;

        /// <summary>
        /// Maps a column name to its ordinal, filled lazily on first use, so all records read by
        /// one instance must share a column layout.
        /// </summary>
        private readonly Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected override DoseReport ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            // No has to be read before the entity exists because it is the constructor argument.
            // All other columns are assigned afterwards.
            if (!_indexies.ContainsKey("No")) { _indexies.Add("No", record.GetOrdinal("No")); }
            var entity = new DoseReport(
                record.GetInt32(_indexies["No"])
            );

            if (!_indexies.ContainsKey("CTDIvol")) { _indexies.Add("CTDIvol", record.GetOrdinal("CTDIvol")); }
            // CTDIvol and DLP are read with GetDouble, so a null in either column throws instead
            // of giving a default.
            entity.CTDIvol = record.GetDouble(_indexies["CTDIvol"]);

            if (!_indexies.ContainsKey("DLP")) { _indexies.Add("DLP", record.GetOrdinal("DLP")); }
            entity.DLP = record.GetDouble(_indexies["DLP"]);

            if (!_indexies.ContainsKey("StudyInstanceUID")) { _indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID")); }
            entity.StudyInstanceUID = record.GetString(_indexies["StudyInstanceUID"]);

            if (!_indexies.ContainsKey("SeriesInstanceUID")) { _indexies.Add("SeriesInstanceUID", record.GetOrdinal("SeriesInstanceUID")); }
            entity.SeriesInstanceUID = record.GetValueOrDefault<string>(_indexies["SeriesInstanceUID"]);

            if (!_indexies.ContainsKey("SeriesNumber")) { _indexies.Add("SeriesNumber", record.GetOrdinal("SeriesNumber")); }
            // SeriesNumber is read as int?, so the row's series number can stay empty. This is
            // also the column of the default sort.
            entity.SeriesNumber = record.GetValueOrDefault<int?>(_indexies["SeriesNumber"]);

            return entity;
        }
    }
}
