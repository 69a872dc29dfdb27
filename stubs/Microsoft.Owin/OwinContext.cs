// Stand-in for Katana's IOwinContext / OwinContext (Microsoft.Owin): a typed view over the OWIN
// environment dictionary, with the Request, Response, Authentication and Environment members the
// project's middleware uses.
using System.Collections.Generic;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        OwinRequest Request { get; }
        OwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
        IDictionary<string, object> Environment { get; }
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
            Authentication = new AuthenticationManager(environment);
        }

        public OwinRequest Request { get; }
        public OwinResponse Response { get; }
        public IAuthenticationManager Authentication { get; }
        public IDictionary<string, object> Environment { get; }
    }
}
