/*
 * Maps database records to SharePassword entities keyed by a string access key, ordering by
 * AccessKey ascending by default.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System.Collections.Generic;
using System.Data;

namespace CALVATIA.DSP
{
  public class SharePasswordModel : EntityDbModel<SharePassword, string>
  {
    private OrderBy[] _defaultOrderBys = new[] { new OrderBy("AccessKey", SortOrder.ASC), };
    /// <summary>
    /// Caches each column's ordinal the first time it is looked up, so later records reuse it; this
    /// assumes every record has the same column layout.
    /// </summary>
    private Dictionary<string, int> _indexies = new Dictionary<string, int>();

    protected SharePasswordModel() { }

    public SharePasswordModel(IDbConnection dbConnection, string prefix)
      : base(dbConnection, prefix) { }

    protected override OrderBy[] DefaultOrderBys { get { return _defaultOrderBys; } }

    protected override SharePassword ToEntity(IDataRecord record)
    {
      // A null record gives a null entity rather than an exception.
      if (record == null)
        return null;

      if (!_indexies.ContainsKey("AccessKey"))
        _indexies.Add("AccessKey", record.GetOrdinal("AccessKey"));
      var entity = new SharePassword(record.GetString(_indexies["AccessKey"]));

      if (!_indexies.ContainsKey("Value"))
        _indexies.Add("Value", record.GetOrdinal("Value"));
      entity.Value = record.GetString(_indexies["Value"]);

      return entity;
    }
  }
}
