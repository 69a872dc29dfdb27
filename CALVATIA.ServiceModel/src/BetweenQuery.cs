#if NET || NETFRAMEWORK

using System.Collections.Generic;
using System.Data;

namespace CALVATIA.ServiceModel
{
    /// <summary>
    /// Represents a query of the range.
    /// </summary>
    public class BetweenQuery : FieldQueryBase
    {
        protected BetweenQuery() { }


        /// <summary>
        /// The DbType follows the CLR type of the first value.
        /// </summary>
        public BetweenQuery(string fieldName, object value1, object value2) : this(fieldName, value1, value2, value1.GetType().ToDbType()) { }

        public BetweenQuery(string fieldName, object value1, object value2, DbType dbType, bool isNot = false) : base(fieldName)
        {
            this.Value1 = value1;
            this.Value2 = value2;
            this.IsNot = isNot;
            this.DbType = dbType;
        }

        public override SqlOperator SqlOperator => SqlOperator.Between;

        /// <summary>
        /// Gets the type of the target. 
        /// </summary>
        public DbType DbType { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the NOT BETWEEN and BETWEEN. 
        /// </summary>
        public bool IsNot { get; }

        /// <summary> Gets the value of the first range. </summary>
        public object Value1 { get; }

        /// <summary> Gets the value of the second range. </summary>
        public object Value2 { get; }


        /// <summary> Create a WHERE clause for DbPhysicalQuery. </summary>
        public override string ToString()
        {
            var parameterName = FieldName?.Replace(".", "");
            if (this.IsNot)
            {
                return $"{this.FieldName.SqlEscape()} NOT BETWEEN @{parameterName}1 AND @{parameterName}2";
            }
            else
            {
                return $"{this.FieldName.SqlEscape()} BETWEEN @{parameterName}1 AND @{parameterName}2";
            }
        }

        public override IEnumerable<QueryParameter> GetParameters()
        {
            yield return new QueryParameter(FieldName + "1", DbType, Value1);
            yield return new QueryParameter(FieldName + "2", DbType, Value2);
        }



        public override string ToStringWithExplicitValue()
        {
            if (this.IsNot) return $"{this.FieldName.SqlEscape()} NOT BETWEEN '{Value1.SqlLiteral()}' AND '{Value2.SqlLiteral()}'";
            else return $"{this.FieldName.SqlEscape()} BETWEEN '{Value1.SqlLiteral()}' AND '{Value2.SqlLiteral()}'";
        }
    }
}

#endif
