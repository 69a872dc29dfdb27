#if NET || NETFRAMEWORK

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALVATIA.ServiceModel
{
    /// <summary>
    /// Represents a query that includes.
    /// </summary>
    public class InQuery : FieldQueryBase
    {
        //public class constructors
        protected InQuery() { }

        public InQuery(string fieldName, string[] values, DbType dbType, bool isNot = false) : base(fieldName)
        {
            this.Values = values;
            this.IsNot = isNot;
            this.DbType = dbType;
        }


        public InQuery(string fieldName, long[] values, DbType dbType, bool isNot = false) : base(fieldName)
        {
            var objectValues = new object[values.Length];
            for (var i = 0; i < objectValues.Length; i++)
            {
                objectValues[i] = values[i];
            }

            this.Values = objectValues;
            this.IsNot = isNot;
            this.DbType = dbType;
        }


        public override SqlOperator SqlOperator => SqlOperator.In;

        /// <summary>
        /// Gets the type of the target.
        /// </summary>
        public DbType DbType { get; }
        /// <summary>
        /// Whether a value to be excluded from the import <c>True</c>; otherwise, <c>False</c>.
        /// </summary>
        public bool IsNot { get; }
        /// <summary>
        /// Gets the value of the subset of the objects.
        /// </summary>
        public object[] Values { get; }
        

        /// <summary>
        /// Create a WHERE clause for DbPhysicalQuery.
        /// </summary>
        public override string ToString()
        {
            if (Values == null || Values.Length == 0) { return ""; }

            var parameterNames = new string[Values.Length];
            for (int i = 0; i < Values.Length; i++)
            {
                parameterNames[i] = "@" + FieldName?.Replace(".", "") + i;
            }
            var inPart = $" IN ({string.Join(",", parameterNames)})";


            if (IsNot) return $"{FieldName.SqlEscape()} NOT {inPart}";
            else return $"{FieldName.SqlEscape()}{inPart}";
        }

        public override IEnumerable<QueryParameter> GetParameters()
        {
            if (Values == null || Values.Length == 0) { yield break; }
            for (int i = 0; i < Values.Length; i++)
            {
                yield return new QueryParameter(FieldName + i, DbType, Values[i]);
            }
        }

        public override string ToStringWithExplicitValue()
        {
            if (Values == null || Values.Length == 0) { return ""; }

            var inPart = $" IN ({string.Join(",", Values.Select(v => $"'{v.SqlLiteral()}'"))})";


            if (this.IsNot) return $"{this.FieldName.SqlEscape()} NOT {inPart}";
            else return $"{this.FieldName.SqlEscape()}{inPart}";
        }
    }
}

#endif
