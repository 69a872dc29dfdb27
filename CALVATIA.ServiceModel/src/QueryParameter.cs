/*
 * Holds a parameter's name, database type and value; the name is the bare field name, with "@"
 * added when the command parameter is built.
 */
using System.Data;

namespace CALVATIA.ServiceModel
{
    public class QueryParameter
    {
        public QueryParameter() { }

        public QueryParameter(string name, DbType dbType, object value)
        {
            Name = name;
            Value = value;
            DbType = dbType;
        }

        public string Name { get; }
        public object Value { get; }
        public DbType DbType { get; }
    }
}
