#if NET || NETFRAMEWORK

using System.Collections.Generic;
using System.Data;

namespace CALVATIA.ServiceModel
{
    /// <summary>
    /// Represents a criterion of comparison.
    /// </summary>
    public class FieldQuery : FieldQueryBase
    {
        protected FieldQuery() { }
        public FieldQuery(string fieldName, SqlOperator sqlOperator, object value, DbType dbType) : base(fieldName, sqlOperator)
        {
            Value = value;
            DbType = dbType;
        }

        /// <summary>
        /// The DbType follows the CLR type of the value.
        /// </summary>
        public FieldQuery(string fieldName, SqlOperator sqlOperator, object value) : this(fieldName, sqlOperator, value, value.GetType().ToDbType()) { }

        public FieldQuery(string fieldName, SqlOperator sqlOperator, object value, DbType dbType, int number) : base(fieldName, sqlOperator)
        {
            Value = value;
            DbType = dbType;
            Number = number;
        }


        //public properties
        /// <summary>
        /// Gets the value of a comparison target.
        /// </summary>
        public object Value { get; }
        /// <summary>
        /// Gets the type of the target.
        /// </summary>
        public DbType DbType { get; }

        /// <summary>
        /// Number.
        /// </summary>
        public int Number { get; }

        public string ParameterName
        {
            get
            {
                if (string.IsNullOrEmpty(FieldName)) { return ""; }
                return "@" + FieldName.Replace(".", "") + ((Number > 0) ? $"{Number}" : "");
            }
        }


        /// <summary>
        /// Create a WHERE clause for DbPhysicalQuery.
        /// </summary>
        public override string ToString()
        {
            switch (SqlOperator)
            {
                case SqlOperator.Flags:
                    return $"{FieldName.SqlEscape()} & {ParameterName} <> 0";
                case SqlOperator.Equal:
                    return $"{FieldName.SqlEscape()} = {ParameterName}";
                case SqlOperator.NotEqual:
                    return $"{FieldName.SqlEscape()} <> {ParameterName}";
                case SqlOperator.GreaterThan:
                    return $"{FieldName.SqlEscape()} > {ParameterName}";
                case SqlOperator.GreaterThanOrEqual:
                    return $"{FieldName.SqlEscape()} >= {ParameterName}";
                case SqlOperator.LessThan:
                    return $"{FieldName.SqlEscape()} < {ParameterName}";
                case SqlOperator.LessThanOrEqual:
                    return $"{FieldName.SqlEscape()} <= {ParameterName}";
                case SqlOperator.Like:
                case SqlOperator.StartWith:
                    return $"{FieldName.SqlEscape()} LIKE {ParameterName}";
                default:
                    throw new System.NotSupportedException("ComparisonOperator");
            }
        }


        public override IEnumerable<QueryParameter> GetParameters()
        {
            // StartWith matches the value followed by anything.
            yield return new QueryParameter((FieldName) + ((Number > 0) ? $"{Number}" : ""), DbType, SqlOperator == SqlOperator.StartWith ? Value + "%" : Value);
        }



        public override string ToStringWithExplicitValue()
        {
            switch (SqlOperator)
            {
                case SqlOperator.Flags:
                    return $"{FieldName.SqlEscape()} & '{Value.SqlLiteral()}' <> 0";
                case SqlOperator.Equal:
                    return $"{FieldName.SqlEscape()} = '{Value.SqlLiteral()}'";
                case SqlOperator.NotEqual:
                    return $"{FieldName.SqlEscape()} <> '{Value.SqlLiteral()}'";
                case SqlOperator.GreaterThan:
                    return $"{FieldName.SqlEscape()} > '{Value.SqlLiteral()}'";
                case SqlOperator.GreaterThanOrEqual:
                    return $"{FieldName.SqlEscape()} >= '{Value.SqlLiteral()}'";
                case SqlOperator.LessThan:
                    return $"{FieldName.SqlEscape()} < '{Value.SqlLiteral()}'";
                case SqlOperator.LessThanOrEqual:
                    return $"{FieldName.SqlEscape()} <= '{Value.SqlLiteral()}'";
                case SqlOperator.Like:
                    return $"{FieldName.SqlEscape()} LIKE '{Value.SqlLiteral()}'";
                case SqlOperator.StartWith:
                    return $"{FieldName.SqlEscape()} LIKE '{Value.SqlLiteral()}%'";
                default:
                    throw new System.NotSupportedException("ComparisonOperator");
            }
        }
    }
}

#endif
