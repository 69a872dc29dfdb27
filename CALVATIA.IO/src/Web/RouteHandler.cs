/*
 * Resolves a request path against a node tree with Router and runs the matched node's handler with
 * the values collected along the way.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace CALVATIA.IO.Web
{
    public class RouteHandler
    {
        public RouteHandler()
        {
        }

        public async Task Run(RouteContext context)
        {
            var router = new Router();
            // Only the first path segment is matched here, against the root's named directories.
            var cls = router.FindClassNode(context.RootNode, context.UrlPath);
            if (cls != null)
            {
                var node = cls;
                var args = new List<object>();
                var next = context.UrlPath.Next();
                if (next != null)
                {
                    // The remaining segments are walked from cls, filling args in path order; a
                    // one-segment path runs cls's own handler with no arguments.
                    node = router.FindChildNode(args, cls, next);
                }

                if (node != null)
                {
                    if (node.ProcessHandler != null)
                    {
                        await node.ProcessHandler.Run(context.Environment, args.ToArray());
                        return;
                    }
                }
            }

            // Reached when no node matches or the matched node has no handler.
            Console.WriteLine("null");
        }
        private static readonly object[] EmptyArgs = new object[0];
    }
}
