#if NET || NETFRAMEWORK
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace CALVATIA.ServiceModel
{
    /// <summary>
    /// Represents the base of the criteria.
    /// </summary>
    public abstract class QueryBase
    {
        public abstract IEnumerable<QueryParameter> GetParameters();

        public abstract string ToStringWithExplicitValue();

        protected QueryBase() { }
        protected QueryBase(SqlOperator sqlOperator) => SqlOperator = sqlOperator;

        /// <summary>
        /// Gets or sets the criteria of the comparison operator questions.
        /// </summary>
        public virtual SqlOperator SqlOperator { get; }



    }
}

#endif
