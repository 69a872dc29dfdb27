/*
 * Marker attributes read by RouteBuilder: one turns a parameter into a named directory segment,
 * the other drops a class or method from routing.
 */
using System;
using System.Runtime.CompilerServices;

namespace CALVATIA.IO.Web
{
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    public class DirectoryPathAttribute : Attribute
    {
        public DirectoryPathAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class IgnoreRouteAttribute : Attribute
    {
        public IgnoreRouteAttribute()
        {
        }
    }
}
