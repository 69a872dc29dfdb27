/*
 * Reads a column as T, returning default for a negative index, a database NULL or an unsupported
 * type instead of throwing.
 */
using System;
using System.Data;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;

namespace CALVATIA.ServiceModel
{
    public static class IDataRecordExtensions
    {
        public static T GetValueOrDefault<T>(this IDataRecord record, int index)
        {
            // A negative index returns default(T) without touching the record.
            if (index < 0) { return default(T); }
            if (record.IsDBNull(index)) { return default(T); }

            var type = typeof(T);
            // Nullable types are unwrapped, so for int? a column holding 5 goes to the Int32 case
            // and the boxed 5 unboxes into int?.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                type = Nullable.GetUnderlyingType(type);
            }

            // Dispatch is by full type name; each case calls the typed getter, which expects the
            // stored column type to match.
            switch (type.ToString())
            {
                case "System.Int32":
                    return (T)(object)record.GetInt32(index);
                case "System.String":
                    return (T)(object)record.GetString(index);
                case "System.DateTime":
                    return (T)(object)record.GetDateTime(index);
                case "System.Boolean":
                    return (T)(object)record.GetBoolean(index);
                case "System.Guid":
                    return (T)(object)record.GetGuid(index);
                case "System.Int16":
                    return (T)(object)record.GetInt16(index);
                case "System.Int64":
                    return (T)(object)record.GetInt64(index);
                case "System.Byte":
                    return (T)(object)record.GetByte(index);
                case "System.Decimal":
                    return (T)(object)record.GetDecimal(index);
                case "System.Single":
                    return (T)(object)record.GetFloat(index);
                case "System.Double":
                    return (T)(object)record.GetDouble(index);
                // Byte arrays are read as an object through GetValue and then cast.
                case "System.Byte[]":
                    return (T)record.GetValue(index);
                // Any other type yields default(T); an enum T, for example, reads as its default
                // value.
                default:
                    return default(T);
            }
        }
    }
}
