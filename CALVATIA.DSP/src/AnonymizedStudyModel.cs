/*
 * Converts database rows into AnonymizedStudy entities, which use a string key, for the
 * EntityDbModel base class. The class gives the base a default ordering of CreatedAt, newest
 * first. ToEntity maps each column onto a property. Column ordinals are looked up on the first
 * record and kept for the life of the instance, so later records read through the same instance
 * skip the name lookup.
 */
using System.Collections.Generic;
using System.Data;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
    public class AnonymizedStudyModel : EntityDbModel<AnonymizedStudy, string>
    {
        protected AnonymizedStudyModel() : base() { }
        public AnonymizedStudyModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }

        /// <summary>
        /// Sorts by CreatedAt descending, so the most recently created studies come first.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("CreatedAt", SortOrder.DESC) };
        protected override OrderBy[] DefaultOrderBys => _defaultOrderBys;

        /// <summary>
        /// Maps a column name to its ordinal, filled lazily by ToEntity. The cache assumes that
        /// every record passed to one instance has the same column order.
        /// </summary>
        private readonly Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected override AnonymizedStudy ToEntity(IDataRecord record)
        {
            // A null record gives a null entity instead of throwing.
            if (record == null)
            {
                return null;
            }

            var entity = new AnonymizedStudy();

            if (!_indexies.ContainsKey("Id")) { _indexies.Add("Id", record.GetOrdinal("Id")); }
            // Id, StudyInstanceUID and PatientID are read with GetString, which throws on a
            // database null, so rows are expected to have these three columns filled.
            entity.Id = record.GetString(_indexies["Id"]);

            if (!_indexies.ContainsKey("StudyInstanceUID")) { _indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID")); }
            entity.StudyInstanceUID = record.GetString(_indexies["StudyInstanceUID"]);

            if (!_indexies.ContainsKey("PatientID")) { _indexies.Add("PatientID", record.GetOrdinal("PatientID")); }
            entity.PatientID = record.GetString(_indexies["PatientID"]);

            if (!_indexies.ContainsKey("PatientBirthDate")) { _indexies.Add("PatientBirthDate", record.GetOrdinal("PatientBirthDate")); }
            // The birth date and study date are read as strings through GetValueOrDefault rather
            // than GetString, unlike the three identifier columns above.
            entity.PatientBirthDate = record.GetValueOrDefault<string>(_indexies["PatientBirthDate"]);

            if (!_indexies.ContainsKey("StudyDate")) { _indexies.Add("StudyDate", record.GetOrdinal("StudyDate")); }
            entity.StudyDate = record.GetValueOrDefault<string>(_indexies["StudyDate"]);

            if (!_indexies.ContainsKey("CreatedAt")) { _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt")); }
            entity.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();

            return entity;
        }
    }
}
