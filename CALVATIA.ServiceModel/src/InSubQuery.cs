/*
 * Renders SQL IN, NOT IN and EXISTS conditions whose right side is a subquery. InSubQuery builds
 * the SELECT from a field, a table and an optional nested QueryBase, using that query's ToString
 * as the WHERE text and forwarding its parameters so the outer query binds them. InSubTextQuery
 * and ExistsSubTextQuery take ready-made subquery text plus the parameters it references instead.
 * All three return a fixed placeholder from ToStringWithExplicitValue.
 */
using System.Collections.Generic;
using System.Data;

namespace CALVATIA.ServiceModel
{
    public class InSubQuery : FieldQueryBase
    {
        protected InSubQuery()
        {
        }

        public InSubQuery(string subQueryField, string subQueryTable, QueryBase subQuery, string fieldName, bool isNot=false) : base(fieldName)
        {
            SubQueryField = subQueryField;
            SubQueryTable = subQueryTable;
            SubQuery = subQuery;
            IsNot = isNot;
        }

        public override SqlOperator SqlOperator => SqlOperator.In;
        public DbType DbType { get; }
        public bool IsNot { get; }
        public string SubQueryField { get; }
        public string SubQueryTable { get; }
        public QueryBase SubQuery { get; }

        public override string ToString()
        {
            // With no field or table there is no usable subquery, so the condition renders empty
            // and GetParameters yields nothing either.
            if (string.IsNullOrEmpty(SubQueryField) || string.IsNullOrEmpty(SubQueryTable)) return "";
            // For example, field Id, table Orders and no nested query give the escaped field name
            // followed by IN(SELECT Id FROM Orders).
            string subQuery = $"(SELECT {SubQueryField} FROM {SubQueryTable}";
            if (SubQuery == null)
            {
                subQuery += ")";
            }
            else
            {
                subQuery += $" WHERE {SubQuery})";
            }

            if (IsNot)
            {
                return $"{FieldName.SqlEscape()} NOT IN{subQuery}";
            }
            return $"{FieldName.SqlEscape()} IN{subQuery}";
        }

        public override IEnumerable<QueryParameter> GetParameters()
        {
            if (string.IsNullOrEmpty(SubQueryField)) yield break;
            if (string.IsNullOrEmpty(SubQueryTable)) yield break;
            // A missing nested query means there is no WHERE clause, so there are no parameters to
            // forward.
            if (SubQuery == null) yield break;

            foreach (var paramater in SubQuery.GetParameters())
            {
                yield return paramater;
            }
        }

        public override string ToStringWithExplicitValue()
        {
            return "[SUB-QUERY]";
        }
    }

    public class InSubTextQuery : FieldQueryBase
    {
        protected InSubTextQuery()
        {
        }

        /// <summary>
        /// SubQuery is appended right after IN with nothing added, so it must carry its own
        /// parentheses.
        /// </summary>
        public InSubTextQuery(string fieldName, string subQuery, bool isNot=false, params QueryParameter[] queryParameters) : base(fieldName)
        {
            SubQuery = subQuery;
            QueryParameters = queryParameters;
            IsNot = isNot;
        }

        public string SubQuery { get; set; }
        public QueryParameter[] QueryParameters { get; set; }
        public bool IsNot { get; }
        /// <summary>
        /// Returns the array as given; omitting the params arguments yields an empty array.
        /// </summary>
        public override IEnumerable<QueryParameter> GetParameters() => QueryParameters;

        public override string ToString()
        {
            if (IsNot)
            {
                return $"{FieldName.SqlEscape()} NOT IN{SubQuery}";
            }

            return $"{FieldName.SqlEscape()} IN{SubQuery}";
        }

        public override string ToStringWithExplicitValue()
        {
            return "[SUB-QUERY]";
        }
    }

    public class ExistsSubTextQuery : FieldQueryBase
    {
        protected ExistsSubTextQuery()
        {
        }

        /// <summary>
        /// No field name is passed to the base, since the rendered EXISTS condition uses only the
        /// subquery text.
        /// </summary>
        public ExistsSubTextQuery(string subQuery, bool isNot=false, params QueryParameter[] queryParameters)
        {
            SubQuery = subQuery;
            QueryParameters = queryParameters;
            IsNot = isNot;
        }
        public string SubQuery { get; set; }
        public QueryParameter[] QueryParameters { get; set; }
        public bool IsNot { get; }
        public override IEnumerable<QueryParameter> GetParameters() => QueryParameters;

        public override string ToString()
        {
            if (IsNot)
            {
                // Output starts with a space and, like the IN forms, adds no parentheses around
                // SubQuery.
                return $" NOT EXISTS{SubQuery}";
            }
            return $" EXISTS{SubQuery}";
        }

        public override string ToStringWithExplicitValue() => " [SUB-QUERY]";
    }
}
