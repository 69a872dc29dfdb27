/*
 * Reads patient rows into Patient entities and finds patients through conditions that are tested
 * against instance rows. ToEntity maps one data record and caches column ordinals. Search builds
 * SQL that selects patients whose PatientID occurs among matching instance rows, adds paging,
 * binds the query's parameters and runs the select through ToEntity. It then reuses the same
 * command to count the matches. Without an explicit order, the newest UpdatedAt comes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP {
    public class PatientModel : EntityDbModel<Patient, string> {
        private OrderBy[] _defaultOrderBys = new OrderBy[] {
            new OrderBy("UpdatedAt", SortOrder.DESC),
        };
        /// <summary>
        /// Caches column ordinals by name after their first lookup, so every record handed to
        /// ToEntity must share the first record's column layout.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>();

        protected PatientModel() {}

        public PatientModel(IDbConnection dbConnection, string prefix)
            : base(dbConnection, prefix) {}

        protected override OrderBy[] DefaultOrderBys {
            get { return _defaultOrderBys; }
        }

        /// <summary>
        /// Returns null for a null record. The text columns and the three related counts go through
        /// GetValueOrDefault. UpdatedAt and FileSize use GetDateTime and GetInt64, which throw on a
        /// database null, so those columns must hold values. UpdatedAt is also passed through
        /// ToKindUtc.
        /// </summary>
        protected override Patient ToEntity(IDataRecord record) {
            if (record == null)
                return null;

            var entity = new Patient();
            if (!_indexies.ContainsKey("SpecificCharacterSet"))
                _indexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet"));
            entity.SpecificCharacterSet = record.GetValueOrDefault<string>(_indexies["SpecificCharacterSet"]);
            if (!_indexies.ContainsKey("PatientID"))
                _indexies.Add("PatientID", record.GetOrdinal("PatientID"));
            entity.PatientID = record.GetValueOrDefault<string>(_indexies["PatientID"]);
            if (!_indexies.ContainsKey("PatientName"))
                _indexies.Add("PatientName", record.GetOrdinal("PatientName"));
            entity.PatientName = record.GetValueOrDefault<string>(_indexies["PatientName"]);
            if (!_indexies.ContainsKey("PatientComments"))
                _indexies.Add("PatientComments", record.GetOrdinal("PatientComments"));
            entity.PatientComments = record.GetValueOrDefault<string>(_indexies["PatientComments"]);
            if (!_indexies.ContainsKey("PatientBirthDate"))
                _indexies.Add("PatientBirthDate", record.GetOrdinal("PatientBirthDate"));
            entity.PatientBirthDate = record.GetValueOrDefault<string>(_indexies["PatientBirthDate"]);
            if (!_indexies.ContainsKey("PatientSex"))
                _indexies.Add("PatientSex", record.GetOrdinal("PatientSex"));
            entity.PatientSex = record.GetValueOrDefault<string>(_indexies["PatientSex"]);
            if (!_indexies.ContainsKey("NumberOfPatientRelatedStudies"))
                _indexies.Add("NumberOfPatientRelatedStudies", record.GetOrdinal("NumberOfPatientRelatedStudies"));
            entity.NumberOfPatientRelatedStudies = record.GetValueOrDefault<int>(_indexies["NumberOfPatientRelatedStudies"]);
            if (!_indexies.ContainsKey("NumberOfPatientRelatedSeries"))
                _indexies.Add("NumberOfPatientRelatedSeries", record.GetOrdinal("NumberOfPatientRelatedSeries"));
            entity.NumberOfPatientRelatedSeries = record.GetValueOrDefault<int>(_indexies["NumberOfPatientRelatedSeries"]);
            if (!_indexies.ContainsKey("NumberOfPatientRelatedInstances"))
                _indexies.Add("NumberOfPatientRelatedInstances", record.GetOrdinal("NumberOfPatientRelatedInstances"));
            entity.NumberOfPatientRelatedInstances = record.GetValueOrDefault<int>(_indexies["NumberOfPatientRelatedInstances"]);
            if (!_indexies.ContainsKey("UpdatedAt"))
                _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();
            if (!_indexies.ContainsKey("FileSize"))
                _indexies.Add("FileSize", record.GetOrdinal("FileSize"));
            entity.FileSize = record.GetInt64(_indexies["FileSize"]);
            return entity;
        }

        public override SearchedItems<Patient> Search(int offset, int limit, QueryBase query, params OrderBy[] orderBys) {
            return DbExecute((cmd) => {
                var q = query.ToString();
                // An empty query string returns an empty result with count 0 and runs no SQL, so a
                // patient search needs at least one condition.
                if (string.IsNullOrEmpty(q))
                    return new SearchedItems<Patient>(new Patient[] {}, 0, offset);

                var region = GetPluralizedName("Instance", Prefix);
                // The subquery filters the pluralized Instance table with the query text, and
                // GROUP BY yields each PatientID once, so a patient with many matching instances
                // appears once.
                var where = @" WHERE PatientID IN (SELECT PatientID FROM " + region + " WHERE " + q + " GROUP BY PatientID)";

                var orderby = "";
                // ORDER BY is always emitted, taking the caller's orders when any are given and
                // DefaultOrderBys otherwise; SQL Server's OFFSET/FETCH syntax requires it.
                if (orderBys != null && orderBys.Length > 0)
                    orderby = @" ORDER BY " + string.Join(",", orderBys.Select(o => o.ToString()));
                else
                    orderby = @" ORDER BY " + string.Join(",", DefaultOrderBys.Select(o => o.ToString()));

                var sql = @"SELECT * FROM " + GetPluralizedName() + where + orderby;
                // A limit of -1 means no limit. With offset 0 and limit -1, no paging clause is
                // added. Offset 20 with limit -1 adds only OFFSET 20 ROWS. Offset 0 with limit 10
                // adds OFFSET 0 ROWS FETCH NEXT 10 ROWS ONLY.
                if (offset > 0 || limit > -1) {
                    sql += @" OFFSET @offset ROWS";
                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));
                    if (limit > -1) {
                        sql += @" FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }
                cmd.CommandText = sql;

                // Query parameters are added after the paging ones and are skipped when a
                // parameter of the same @ name already exists, so a query parameter named offset
                // or limit does not replace the paging value.
                foreach (var queryParam in query.GetParameters()) {
                    if (cmd.Parameters.IndexOf("@" + queryParam.Name) == -1)
                        cmd.Parameters.Add(cmd.CreateParameter(queryParam.Name, queryParam.DbType, queryParam.Value));
                }

                var entities = new SearchedItems<Patient>(cmd.EnumerateRecords<Patient>(ToEntity).ToArray());

                // Count
                cmd.CommandText = (@"SELECT COUNT(*) FROM (SELECT PatientID FROM " + region + @" WHERE " + q + " GROUP BY PatientID) x");
                var count = cmd.ExecuteScalar();

                entities.Count = count == null ? 0 : (int)count;
                entities.Offset = offset;
                // Limit holds the number of items actually returned, for example 7 when limit 10
                // was asked for but only 7 rows remained after the offset.
                entities.Limit = entities.Items.Length;

                return entities;
            });
        }
    }
}
