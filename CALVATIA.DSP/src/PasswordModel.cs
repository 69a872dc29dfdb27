/*
 * Maps a record's Id and Value columns to a Password entity, and gives the EntityDbModel base an
 * ascending sort on Id as its default ordering.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System.Data;

namespace CALVATIA.DSP
{
    public class PasswordModel : EntityDbModel<Password, string>
    {
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("Id", SortOrder.ASC) };

        protected PasswordModel() { }
        public PasswordModel(IDbConnection dbConnection, string prefix) : base(dbConnection, prefix) { }

        protected override OrderBy[] DefaultOrderBys { get { return _defaultOrderBys; } }

        protected override Password ToEntity(IDataRecord record)
        {
            if (record == null) return null;

            // Returns null for a null record. Unlike the other models, ordinals are looked up by
            // name on every call rather than cached.
            return new Password(record.GetString(record.GetOrdinal("Id")))
            {
                Value = record.GetString(record.GetOrdinal("Value")),
            };
        }
    }
}
