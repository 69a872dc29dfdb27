// Stand-in for LightNode.Server.ReturnStatusCodeException (LightNode): thrown by an operation to
// answer with that HTTP status code and no body.
using System;
using System.Net;

namespace LightNode.Server
{
    public class ReturnStatusCodeException : Exception
    {
        public ReturnStatusCodeException(HttpStatusCode statusCode) : this((int)statusCode)
        {
        }

        public ReturnStatusCodeException(int statusCode) : base("Status code " + statusCode)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
