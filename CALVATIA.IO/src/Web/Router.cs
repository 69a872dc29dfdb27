/*
 * Matches URL segments against an INode tree. FindClassNode checks only the first segment against
 * the root's named directories. FindChildNode then consumes one segment per call, preferring a
 * literal directory name over parameter nodes and adding each matched name or converted value to
 * args. A node matches only if its HttpVerbs contain the request's.
 */
using System;
using System.Collections.Generic;

namespace CALVATIA.IO.Web
{
    public class Router
    {
        public Router()
        {
        }

        public INode FindClassNode(INode node, UrlPath requestPath)
        {
            var first = requestPath.Current();
            if (node.Directories.ContainsKey(first))
            {
                var d = node.Directories[first];
                if (HttpVerbsExtensions.Contains(d.HttpVerbs, requestPath.HttpVerbs))
                {
                    return d;
                }
            }
            return null;
        }

        public INode FindChildNode(ICollection<object> args, INode node, UrlPath requestPath)
        {
            if (requestPath.IsEmpty)
            {
                return null;
            }
            var first = requestPath.Current();
            if (node.Directories.ContainsKey(first))
            {
                var d = node.Directories[first];
                if (HttpVerbsExtensions.Contains(d.HttpVerbs, requestPath.HttpVerbs))
                {
                    // Literal names are kept as arguments too, so matching "users" then a
                    // parameter segment "42" leaves args as "users" followed by whatever GetValue
                    // returns for "42".
                    args.Add(first);
                    var next = requestPath.Next();
                    if (next != null)
                    {
                        // Once a directory name matches, parameters at this level are not tried,
                        // even if the deeper walk returns null.
                        return FindChildNode(args, node.Directories[first], next);
                    }
                    return d;
                }
            }

            // Parameters are tried in collection order, and the first one whose verbs and
            // predicate accept the segment wins.
            foreach (var p in node.Parameters)
            {
                if (HttpVerbsExtensions.Contains(p.HttpVerbs, requestPath.HttpVerbs) && p.Predicate(first))
                {
                    args.Add(p.GetValue(first));
                    var next = requestPath.Next();
                    return next != null ? FindChildNode(args, p, next) : p;
                }
            }
            return null;
        }
    }
}
