#if NET || NETFRAMEWORK

using System.Collections.Generic;
using System.Linq;


namespace CALVATIA.ServiceModel
{
    /// <summary>
    /// Represents a logical operator describes the essential conditions must be met. (OR)
    /// </summary>
    public class OrQuery : QueryBase
    {

        private List<QueryBase> _list;

        protected OrQuery() { }

        public OrQuery(params QueryBase[] queries)
        {
            _list = new List<QueryBase>();
            _list.AddRange(queries);
        }

        public override SqlOperator SqlOperator => SqlOperator.Or;
        /// <summary>
        /// An expression list of representation criteria.
        /// </summary>
        public IList<QueryBase> QueryList => _list ?? (_list = new List<QueryBase>());


        /// <summary>
        /// Create a WHERE clause for DbPhysicalQuery.
        /// </summary>
        public override string ToString()
        {
            if (QueryList.Count == 0) { return ""; }
            if (QueryList.Count == 1) { return QueryList[0].ToString(); }
            return "(" + string.Join(" OR ", QueryList.Select(q => q.ToString())) + ")";
        }

        public override IEnumerable<QueryParameter> GetParameters()
        {
            foreach (var query in _list)
            {
                foreach (var param in query.GetParameters())
                {
                    yield return param;
                }
            }
        }

        public override string ToStringWithExplicitValue()
        {
            if (QueryList.Count == 0) { return ""; }
            if (QueryList.Count == 1) { return QueryList[0].ToStringWithExplicitValue(); }
            return "(" + string.Join(" OR ", QueryList.Select(q => q.ToStringWithExplicitValue())) + ")";
        }
    }
}

#endif
