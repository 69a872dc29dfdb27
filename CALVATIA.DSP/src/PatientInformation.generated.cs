/*
 * Reads patient information rows, keyed by the integer No column, into PatientInformation entities
 * and queries them. ToEntity maps one record and caches column ordinals. FindFromID lists every
 * row for one PatientID, and Search pages through rows that match a query. Both order by UpdatedAt
 * descending unless Search is given other orders, and both run inside DbExecute and feed each
 * record through ToEntity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP {
    public class PatientInformationModel : EntityDbModel<PatientInformation, int> {
        private OrderBy[] _defaultOrderBys = new OrderBy[] {
            new OrderBy("UpdatedAt", SortOrder.DESC),
        };
        /// <summary>
        /// Caches column ordinals by name after their first lookup, so all result sets must share
        /// one column layout; the initial capacity of 16 covers the eight columns read.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string ,int>(16);

        protected PatientInformationModel() {}

        public PatientInformationModel(IDbConnection dbConnection, string prefix)
            : base(dbConnection, prefix) {}

        protected override OrderBy[] DefaultOrderBys {
            get { return _defaultOrderBys; }
        }

        protected override PatientInformation ToEntity(IDataRecord record) {
            if (record == null)
                return null;

            if (!_indexies.ContainsKey("No"))
                _indexies.Add("No", record.GetOrdinal("No"));
            // No is read first with GetInt32 and passed to the constructor as the entity key, so
            // it must not be null. UpdatedAt is read with GetDateTime, which also needs a value,
            // and is then converted by ToKindUtc.
            var entity = new PatientInformation(record.GetInt32(_indexies["No"]));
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
            if (!_indexies.ContainsKey("UpdatedAt"))
                _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            entity.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();
            return entity;
        }

        public virtual IEnumerable<PatientInformation> FindFromID(string id) {
            // A null id throws ArgumentNullException before any database work. Otherwise the
            // method returns an array of the matching rows, which is empty when none match, always
            // in default order and without paging.
            if (id == null)
                throw new ArgumentNullException("id");

            return DbExecute((cmd) => {
                var sql = @"SELECT * FROM " + GetPluralizedName("PatientInformation", Prefix) + " WHERE PatientID = @PatientID";
                var orderby = @" ORDER BY " + string.Join(",", DefaultOrderBys.Select(o => o.ToString()));
                cmd.CommandText = sql +  orderby;
                cmd.Parameters.Add(cmd.CreateParameter("PatientID", DbType.String, id));

                var list = new List<PatientInformation>();
                // Every record is copied into the list before the delegate returns, so the result
                // is fully read inside DbExecute.
                foreach (var entity in cmd.EnumerateRecords<PatientInformation>(ToEntity))
                    list.Add(entity);

                return list.ToArray();
            });
        }

        public override SearchedItems<PatientInformation> Search(int offset, int limit, QueryBase query, params OrderBy[] orderBys) {
            return DbExecute((cmd) => {
                var q = query.ToString();
                var region = GetPluralizedName("PatientInformation", Prefix);
                var where = @" WHERE " + q;
                // Unlike the patient search, an empty query is not rejected: the WHERE clause is
                // dropped, and every row is returned and counted.
                if (string.IsNullOrEmpty(q))
                    where = "";

                var orderby = "";
                if (orderBys != null && orderBys.Length > 0)
                    orderby = @" ORDER BY " + string.Join(",", orderBys.Select(o => o.ToString()));
                else
                    orderby = @" ORDER BY " + string.Join(",", DefaultOrderBys.Select(o => o.ToString()));

                var sql = @"SELECT * FROM " + region + where + orderby;
                // The paging rule matches the patient search: a limit of -1 means no limit. Offset
                // 0 with limit 5 gives OFFSET 0 ROWS FETCH NEXT 5 ROWS ONLY, and offset 0 with
                // limit -1 adds nothing.
                if (offset > 0 || limit > -1) {
                    sql += @" OFFSET @offset ROWS";
                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));
                    if (limit > -1) {
                        sql += @" FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }
                cmd.CommandText = sql;

                // A query parameter whose @ name is already on the command, such as offset or
                // limit, is skipped rather than added twice.
                foreach (var queryParam in query.GetParameters()) {
                    if (cmd.Parameters.IndexOf("@" + queryParam.Name) == -1)
                        cmd.Parameters.Add(cmd.CreateParameter(queryParam.Name, queryParam.DbType, queryParam.Value));
                }

                var entities = new SearchedItems<PatientInformation>(cmd.EnumerateRecords<PatientInformation>(ToEntity).ToArray());

                // Count
                cmd.CommandText = (@"SELECT COUNT(*) FROM " + region + where);
                var count = cmd.ExecuteScalar();

                entities.Count = count == null ? 0 : (int)count;
                entities.Offset = offset;
                entities.Limit = entities.Items.Length;

                return entities;
            });
        }
    }
}
