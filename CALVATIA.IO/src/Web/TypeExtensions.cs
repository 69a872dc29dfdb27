/*
 * Tells whether a type is one of the fixed set a handler parameter may have.
 */
using System;
using System.Linq;

namespace CALVATIA.IO.Web
{
    public static class TypeExtensions
    {
        public static bool CanUse(this Type type)
        {
            return ParameterTypes.Contains(type);
        }

        /// <summary>
        /// Matching is by exact type, so a nullable int or an enum type is not in the set.
        /// </summary>
        private static readonly Type[] ParameterTypes = new Type[]
        {
            typeof(UrlPath),
            typeof(string),
            typeof(bool),
            typeof(int), typeof(uint),
            typeof(short), typeof(ushort),
            typeof(long), typeof(ulong),
            typeof(float),
            typeof(double), typeof(decimal),
            typeof(DateTime),
            typeof(Guid),
        };
    }
}
