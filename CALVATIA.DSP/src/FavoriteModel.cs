/*
 * Converts rows into Favorite entities, each linking a StudyInstanceUID to an Account, and by
 * default orders them by their int No ascending. Column ordinals are looked up on the first record
 * and cached for the instance.
 */
using System.Collections.Generic;
using System.Data;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALVATIA.DSP
{
    public class FavoriteModel : EntityDbModel<Favorite, int>
    {
        protected FavoriteModel() : base() { }
        public FavoriteModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }

        /// <summary>
        /// Ascending No, so entries come back in key order.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("No", SortOrder.ASC) };
        protected override OrderBy[] DefaultOrderBys => _defaultOrderBys;

        private readonly Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected override Favorite ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            // No is the constructor argument and must be read before any property is set.
            if (!_indexies.ContainsKey("No")) { _indexies.Add("No", record.GetOrdinal("No")); }
            var entity = new Favorite(
                record.GetInt32(_indexies["No"])
            );

            if (!_indexies.ContainsKey("StudyInstanceUID")) { _indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID")); }
            // Both the study identifier and the account use GetString, which throws on a database
            // null.
            entity.StudyInstanceUID = record.GetString(_indexies["StudyInstanceUID"]);

            if (!_indexies.ContainsKey("Account")) { _indexies.Add("Account", record.GetOrdinal("Account")); }
            entity.Account = record.GetString(_indexies["Account"]);

            if (!_indexies.ContainsKey("CreatedAt")) { _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt")); }
            // CreatedAt is read with GetDateTime and then passed through ToKindUtc.
            entity.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();

            return entity;
        }
    }
}
