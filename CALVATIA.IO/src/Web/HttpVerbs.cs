/*
 * HTTP methods as flags, one bit each, so one route can accept several.
 */
using System;

namespace CALVATIA.IO.Web
{
    [Flags]
    public enum HttpVerbs : int
    {
        /// <summary>
        /// All is 31, with every defined bit set.
        /// </summary>
        Get = 1, Post = 2, Put = 4, Patch = 8, Delete = 16, All = Get | Post | Put | Patch | Delete      
    }
}
