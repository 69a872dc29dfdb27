using System;
using System.Collections.Generic;

namespace CALVATIA.IO.Web
{
    /// <summary>
    /// Provides information about the context.
    /// </summary>
    public class RouteContext
    {
        /// <summary>
        /// This constructor for inherit.
        /// </summary>
        protected RouteContext()
        {
        }
        /// <summary>
        /// Initializes an instance of the <see cref="RouteContext"/>.
        /// </summary>
        /// <param name="environment">OWINのEnvinronmentです。.</param>
        /// <param name="rootNode">ルートノード。</param>
        /// <param name="url">URL.</param>
        /// <param name="method">HttpMethod</param>
        public RouteContext(IDictionary<string, object> environment, INode rootNode, string url, string method)
        {
            this.Environment = environment;
            this.RootNode = rootNode;
            // The request method string is turned into verbs once, at construction; method and url
            // must not be null.
            this.UrlPath = new UrlPath(method.ToHttpVerbs(), url);
        }

        /// <summary>
        /// The OWIN environment dictionary passed in, unchanged.
        /// </summary>
        public IDictionary<string, object> Environment { get; }

        public INode RootNode { get; }
        public UrlPath UrlPath { get; }
    }
}
