using System;
using System.Data;

namespace CALVATIA.ServiceModel
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Maps the CLR type of an entity property or key to the DbType its parameter is sent as.
        /// Nullable types map like their underlying type and enums like their underlying integer.
        /// Unsigned types go to the next wider signed type, which every provider accepts.
        /// </summary>
        public static DbType ToDbType(this Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum) { type = Enum.GetUnderlyingType(type); }

            if (type == typeof(string)) return DbType.String;
            if (type == typeof(int)) return DbType.Int32;
            if (type == typeof(long)) return DbType.Int64;
            if (type == typeof(short)) return DbType.Int16;
            if (type == typeof(byte)) return DbType.Byte;
            if (type == typeof(ushort)) return DbType.Int32;
            if (type == typeof(uint)) return DbType.Int64;
            if (type == typeof(bool)) return DbType.Boolean;
            if (type == typeof(DateTime)) return DbType.DateTime;
            if (type == typeof(double)) return DbType.Double;
            if (type == typeof(float)) return DbType.Single;
            if (type == typeof(decimal)) return DbType.Decimal;
            if (type == typeof(Guid)) return DbType.Guid;
            if (type == typeof(byte[])) return DbType.Binary;
            return DbType.Object;
        }

        /// <summary>
        /// The T of the IUniqueEntity&lt;T&gt; the type implements, or null when it implements none.
        /// </summary>
        public static Type GetIUniqueEntityGenericArgument(this Type type)
        {
            foreach (Type entityInterface in type.GetInterfaces())
            {
                if (entityInterface.IsGenericType && entityInterface.GetGenericTypeDefinition() == typeof(IUniqueEntity<>))
                {
                    return entityInterface.GetGenericArguments()[0];
                }
            }
            return null;
        }
    }
}
