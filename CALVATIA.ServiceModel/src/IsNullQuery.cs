#if NET || NETFRAMEWORK
using System.Collections.Generic;

namespace CALVATIA.ServiceModel
{
    /// <summary>
    /// Represents a null checking criteria.
    /// </summary>
    public class IsNullQuery : FieldQueryBase
    {
        protected IsNullQuery() { }

        public IsNullQuery(string fieldName, bool isNot = false) : base(fieldName)
        {
            this.IsNot = isNot;
        }


        public override SqlOperator SqlOperator => SqlOperator.IsNull;

        /// <summary>
        /// Gets or sets a value indicating whether the IS NULL and IS NOT NULL.
        /// </summary>
        public bool IsNot { get; }

        /// <summary>
        /// Create a WHERE clause for DbPhysicalQuery.
        /// </summary>
        public override string ToString()
        {
            if (this.IsNot) return $"{this.FieldName.SqlEscape()} IS NOT NULL";
            else return $"{this.FieldName.SqlEscape()} IS NULL";
        }

        public override IEnumerable<QueryParameter> GetParameters()
        {
            yield break;
        }

        public override string ToStringWithExplicitValue()
        {
            if (this.IsNot) return $"{this.FieldName.SqlEscape()} IS NOT NULL";
            else return $"{this.FieldName.SqlEscape()} IS NULL";
        }
    }
}

#endif
