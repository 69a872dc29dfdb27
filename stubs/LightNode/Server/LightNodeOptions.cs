// Stand-in for LightNode.Server.LightNodeOptions and its option types (LightNode), with the members the
// project's Startup classes set.
using System;
using LightNode.Core;

namespace LightNode.Server
{
    [Flags]
    public enum AcceptVerbs
    {
        Get = 1,
        Post = 2,
        Put = 4,
        Delete = 8,
        Patch = 16
    }

    /// <summary>What happens when an operation throws something other than ReturnStatusCodeException.</summary>
    public enum ErrorHandlingPolicy
    {
        /// <summary>Answer 500 with no body.</summary>
        ReturnInternalServerError,
        /// <summary>Let the exception go on to the middleware before (and the host, which answers 500).</summary>
        ThrowException
    }

    /// <summary>What happens when no contract or operation matches the path.</summary>
    public enum OperationMissingHandlingPolicy
    {
        /// <summary>Answer 404 (405 when the operation exists but not for this HTTP method).</summary>
        ReturnErrorStatusCode
    }

    /// <summary>
    /// How a formatted result reaches the response body. The host stand-in buffers every response
    /// body, so both write the result into that buffer.
    /// </summary>
    public enum StreamWriteOption
    {
        NotWriteAndNotDispose,
        BufferAndAsynchronousWrite
    }

    public class LightNodeOptions
    {
        /// <param name="specifiedFormatters">Further formatters by extension; the project gives none.</param>
        public LightNodeOptions(AcceptVerbs defaultAcceptVerb, IContentFormatter defaultFormatter, params IContentFormatter[] specifiedFormatters)
        {
            DefaultAcceptVerb = defaultAcceptVerb;
            DefaultFormatter = defaultFormatter;
        }

        public AcceptVerbs DefaultAcceptVerb { get; }
        public IContentFormatter DefaultFormatter { get; }

        public ErrorHandlingPolicy ErrorHandlingPolicy { get; set; }
        public OperationMissingHandlingPolicy OperationMissingHandlingPolicy { get; set; }
        /// <summary>A string parameter missing from the request is null rather than a 400.</summary>
        public bool ParameterStringImplicitNullAsDefault { get; set; }
        /// <summary>An enum parameter may be given by member name (any case) as well as by number.</summary>
        public bool ParameterEnumAllowsFieldNameParse { get; set; }
        /// <summary>A path that matches no operation goes on to the next middleware.</summary>
        public bool UseOtherMiddleware { get; set; }
        public StreamWriteOption StreamWriteOption { get; set; }
    }
}
