/*
 * Converts rows into Institution entities keyed by an int No, with a default ascending order on
 * No. Apart from No, every column is read through GetValueOrDefault, so a contact or display field
 * can be empty in the row. Column ordinals are cached per instance after the first record, which
 * ties each instance to a single column layout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using Newtonsoft.Json.Linq;

namespace CALVATIA.DSP
{
    public class InstitutionModel : EntityDbModel<Institution, int>
    {
        protected InstitutionModel() : base() { }
        public InstitutionModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }

        /// <summary>
        /// Sorts by No ascending, the same default as FavoriteModel.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("No", SortOrder.ASC) };
        protected override OrderBy[] DefaultOrderBys => _defaultOrderBys;

        /// <summary>
        /// Column name to ordinal cache shared by all ToEntity calls on this instance.
        /// </summary>
        private readonly Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected override Institution ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            // No is required for the constructor. It is the only column here read with a strict
            // getter, GetInt32.
            if (!_indexies.ContainsKey("No")) { _indexies.Add("No", record.GetOrdinal("No")); }
            var entity = new Institution(
                record.GetInt32(_indexies["No"])
            );

            if (!_indexies.ContainsKey("Name")) { _indexies.Add("Name", record.GetOrdinal("Name")); }
            // Name, Website, Phone, Fax, Email and Address are all optional strings read through
            // GetValueOrDefault.
            entity.Name = record.GetValueOrDefault<string>(_indexies["Name"]);

            if (!_indexies.ContainsKey("Website")) { _indexies.Add("Website", record.GetOrdinal("Website")); }
            entity.Website = record.GetValueOrDefault<string>(_indexies["Website"]);

            if (!_indexies.ContainsKey("Phone")) { _indexies.Add("Phone", record.GetOrdinal("Phone")); }
            entity.Phone = record.GetValueOrDefault<string>(_indexies["Phone"]);

            if (!_indexies.ContainsKey("Fax")) { _indexies.Add("Fax", record.GetOrdinal("Fax")); }
            entity.Fax = record.GetValueOrDefault<string>(_indexies["Fax"]);

            if (!_indexies.ContainsKey("Email")) { _indexies.Add("Email", record.GetOrdinal("Email")); }
            entity.Email = record.GetValueOrDefault<string>(_indexies["Email"]);

            if (!_indexies.ContainsKey("Address")) { _indexies.Add("Address", record.GetOrdinal("Address")); }
            entity.Address = record.GetValueOrDefault<string>(_indexies["Address"]);

            if (!_indexies.ContainsKey("Logo")) { _indexies.Add("Logo", record.GetOrdinal("Logo")); }
            // Logo is read as a nullable Guid rather than a string, so the column must hold a
            // value that can be read as a Guid.
            entity.Logo = record.GetValueOrDefault<Guid?>(_indexies["Logo"]);

            if (!_indexies.ContainsKey("Target")) { _indexies.Add("Target", record.GetOrdinal("Target")); }
            // Target is another optional string, read like the contact fields.
            entity.Target = record.GetValueOrDefault<string>(_indexies["Target"]);

            return entity;
        }
    }
}
