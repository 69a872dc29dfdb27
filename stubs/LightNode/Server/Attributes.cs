// Stand-in for LightNode's verb attributes (LightNode.Server: [Get], [Post], [Put], [Delete], [Patch]):
// an operation carrying any of them accepts only those HTTP methods; one without them accepts the
// methods of LightNodeOptions.
using System;

namespace LightNode.Server
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public abstract class HttpVerbAttribute : Attribute
    {
        protected HttpVerbAttribute(AcceptVerbs verbs)
        {
            AcceptVerbs = verbs;
        }

        public AcceptVerbs AcceptVerbs { get; }
    }

    public sealed class GetAttribute : HttpVerbAttribute
    {
        public GetAttribute() : base(AcceptVerbs.Get) { }
    }

    public sealed class PostAttribute : HttpVerbAttribute
    {
        public PostAttribute() : base(AcceptVerbs.Post) { }
    }

    public sealed class PutAttribute : HttpVerbAttribute
    {
        public PutAttribute() : base(AcceptVerbs.Put) { }
    }

    public sealed class DeleteAttribute : HttpVerbAttribute
    {
        public DeleteAttribute() : base(AcceptVerbs.Delete) { }
    }

    public sealed class PatchAttribute : HttpVerbAttribute
    {
        public PatchAttribute() : base(AcceptVerbs.Patch) { }
    }
}
