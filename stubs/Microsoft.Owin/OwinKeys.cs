// Stand-in for the OWIN environment key names used by Katana (Microsoft.Owin) and read by the
// project's contracts (owin.RequestHeaders, owin.RequestBody, owin.ResponseStatusCode, ...).
namespace Microsoft.Owin
{
    internal static class OwinKeys
    {
        public const string RequestMethod = "owin.RequestMethod";
        public const string RequestScheme = "owin.RequestScheme";
        public const string RequestPathBase = "owin.RequestPathBase";
        public const string RequestPath = "owin.RequestPath";
        public const string RequestQueryString = "owin.RequestQueryString";
        public const string RequestHeaders = "owin.RequestHeaders";
        public const string RequestBody = "owin.RequestBody";
        public const string ResponseStatusCode = "owin.ResponseStatusCode";
        public const string ResponseHeaders = "owin.ResponseHeaders";
        public const string ResponseBody = "owin.ResponseBody";
        public const string RemoteIpAddress = "server.RemoteIpAddress";
        public const string User = "server.User";
        // Kept by the stand-ins themselves.
        public const string FormCollection = "Microsoft.Owin.Form#collection";
        public const string SignIn = "security.SignIn";
        public const string SignOut = "security.SignOut";
    }
}
