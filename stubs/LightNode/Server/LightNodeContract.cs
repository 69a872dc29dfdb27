// Stand-in for LightNode.Server.LightNodeContract (LightNode): the base of API contract classes. Every
// public instance method of a public subclass is an operation at /{Contract}/{Operation}; a new
// instance serves each request, with Environment set to the request's OWIN environment.
using System.Collections.Generic;

namespace LightNode.Server
{
    public abstract class LightNodeContract
    {
        public IDictionary<string, object> Environment { get; internal set; }
    }
}
