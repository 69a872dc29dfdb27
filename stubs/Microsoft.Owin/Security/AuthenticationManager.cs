// Stand-in for Katana's IAuthenticationManager and AuthenticationMode (Microsoft.Owin.Security):
// SignIn/SignOut leave a grant in the OWIN environment, which the authentication middleware
// (here: cookie authentication) applies to the response when the rest of the pipeline has run.
using System.Collections.Generic;
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    public enum AuthenticationMode
    {
        /// <summary>The middleware sets Request.User from its cookie on every request.</summary>
        Active
    }

    public interface IAuthenticationManager
    {
        void SignIn(params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
    }

    internal sealed class AuthenticationManager : IAuthenticationManager
    {
        readonly IDictionary<string, object> _environment;

        public AuthenticationManager(IDictionary<string, object> environment)
        {
            _environment = environment;
        }

        public void SignIn(params ClaimsIdentity[] identities)
        {
            _environment.Remove(OwinKeys.SignOut);
            _environment[OwinKeys.SignIn] = identities;
        }

        public void SignOut(params string[] authenticationTypes)
        {
            _environment.Remove(OwinKeys.SignIn);
            _environment[OwinKeys.SignOut] = authenticationTypes;
        }
    }
}
