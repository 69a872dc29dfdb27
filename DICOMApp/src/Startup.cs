/*
 * Builds the OWIN pipeline for the web viewer. It serves static files from the resources folder,
 * handles cookie sign-in, gates unauthenticated requests, prepares each request's environment and
 * logs API calls, then hands /api to LightNode. Requests pass through these stages in the order
 * Configuration registers them. Login posts are checked by ValidateUserCredentials, which runs
 * inside Run so that failures are logged and yield false. Logins, logouts and each /api call are
 * recorded as change events through a new Model.
 */
using CALVATIA.DICOMApp;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Web;
using CALVATIA.Owin.FileSystems;
using LightNode.Formatter;
using LightNode.Server;
using Owin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DICOMApp
{
    public class Startup
    {
        /// <summary>
        /// Cache for ClassName, filled on the first read.
        /// </summary>
        string _name = null;
        IWebServerLogger Logger
        {
            get
            {
                return CALVATIA.DICOMApp.DICOMAppEventSource.WebServerLogger;
            }
        }
        /// <summary>
        /// A new value on each process start, shared by all Startup instances.
        /// </summary>
        public static string Id = System.Guid.NewGuid().ToString();

        /// <summary>
        /// "/api/{contract}/" of each contract that derives from ApiContractBase but not from SignedApiContract.
        /// </summary>
        static readonly string[] UnsignedContracts = typeof(Accounts).Assembly.GetTypes()
            .Where(t => typeof(ApiContractBase).IsAssignableFrom(t) && !typeof(SignedApiContract).IsAssignableFrom(t))
            .Select(t => "/api/" + t.Name.ToLower() + "/").ToArray();

        /// <summary>
        /// Registration order is request order. Existing static files are served before the gate,
        /// so they need no login, and the cookie middleware runs before the gate so that
        /// Request.User is set there.
        /// </summary>
        public void Configuration(IAppBuilder app)
        {
            // Files come from an in-memory file system over the resources folder, read through
            // ZipDirectoryEnumerator.
            var option = new Microsoft.Owin.StaticFiles.FileServerOptions
            {
                FileSystem = new MemoryFileSystem(new ZipDirectoryEnumerator(Path.Combine(SettingsManager.Instance.StartupPath, "resources"), "ZIP_PASSWORD_PLACEHOLDER")),
                EnableDefaultFiles = true
            };
            // A folder request serves only index.html, because the middleware's other default
            // names are cleared first.
            option.DefaultFilesOptions.DefaultFileNames.Clear();
            option.DefaultFilesOptions.DefaultFileNames.Add("index.html");
            // Files whose extensions have no known content type are still served instead of
            // answered 404.
            option.StaticFileOptions.ServeUnknownFileTypes = true;
            app.UseFileServer(option);

            var cao = new Microsoft.Owin.Security.Cookies.CookieAuthenticationOptions();
            cao.AuthenticationType = "Cookies";
            // Active mode makes the cookie middleware read the token cookie on every request and
            // set Request.User from it.
            cao.AuthenticationMode = Microsoft.Owin.Security.AuthenticationMode.Active;
            // The cookie gets the Secure flag only when the request arrived over HTTPS.
            cao.CookieSecure = Microsoft.Owin.Security.Cookies.CookieSecureOption.SameAsRequest;
            cao.CookieHttpOnly = true;
            // With sliding expiration, the 30-day lifetime is renewed as the cookie keeps being
            // used.
            cao.SlidingExpiration = true;
            cao.ExpireTimeSpan = TimeSpan.FromDays(30.0);
            cao.CookieName = "token";
            var options = cao;

            app.UseCookieAuthentication(options);

            app.Use(async (context, next) =>
            {
                // Method and path are compared lower-cased, so /LOGIN matches as well.
                string method = context.Request.Method.ToLower();
                bool isAuthenticated = context.Request.User != null && context.Request.User.Identity != null && context.Request.User.Identity.IsAuthenticated;

                // Any path containing /login is handled here, whatever surrounds it. POST and
                // DELETE end the request in this middleware, while other methods continue down the
                // pipeline.
                if (context.Request.Path.Value.ToLower().Contains("/login"))
                {
                    if (method == "post")
                    {
                        // Credentials come from the form fields Id and Password.
                        var form = await context.Request.ReadFormAsync();
                        ApiCredential credential = new ApiCredential();
                        credential.Id = form["Id"];
                        credential.Password = form["Password"];
                        if (!await ValidateUserCredentials(credential, context.Request.RemoteIpAddress))
                        {
                            // Wrong, missing, locked-out and failing credentials all get the same
                            // 401.
                            context.Response.StatusCode = 401;
                        }
                        else
                        {
                            var d = new ClaimsIdentity(options.AuthenticationType);
                            // The lower-cased Id goes into the standard name claim. It becomes
                            // Identity.Name on later requests and so the Account value set below.
                            d.AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", credential.Id.ToLower()));
                            // SignIn makes the cookie middleware write the token cookie on this
                            // response.
                            context.Authentication.SignIn(d);
                            context.Response.StatusCode = 200;
                            AddChangeEvent("Login", credential.Id.ToLower(), context.Request.RemoteIpAddress, "");
                        }
                    }
                    else if (method == "delete")
                    {
                        if (isAuthenticated)
                        {
                            // Sign-out clears the token cookie; a request that was not signed in
                            // gets 401 instead.
                            context.Authentication.SignOut(options.AuthenticationType);
                            context.Response.StatusCode = 200;
                            AddChangeEvent("Logout", context.Request.User.Identity.Name, context.Request.RemoteIpAddress, "");
                        }
                        else
                        {
                            context.Response.StatusCode = 401;
                        }
                    }
                    else
                    {
                        await next.Invoke();
                    }
                }
                else
                {
                    // Unsigned contracts are matched by containment, so /api/<contract>/ anywhere
                    // in the lower-cased path lets an anonymous request through.
                    if (!isAuthenticated && UnsignedContracts.Any(c => context.Request.Path.Value.ToLower().Contains(c)))
                    {
                        // The contracts that are not signed (e.g. Uploader, which connectors call
                        // with their Id and UploaderKey) are called without a login and do their
                        // own checks.
                        await next.Invoke();
                    }
                    else if (!isAuthenticated)
                    {
                        // Any other request without a signed-in user stops here with 401.
                        context.Response.StatusCode = 401;
                    }
                    else
                    {
                        // The API event below reads the signed-in name from the Account key.
                        context.Environment.Add("Account", context.Request.User.Identity.Name);
                        await next.Invoke();
                    }
                }
            });

            app.Use(async (context, next) =>
            {
                // Each request gets its own Model, which is removed from the environment once the
                // rest of the pipeline has finished.
                context.Environment.Add("ModelHandler", new CALVATIA.DICOMApp.Model());
                // Read by the web contracts: no connection key (every call is admitted), the
                // caller's address and the Host header.
                context.Environment.Add("ConnectionKey", "");
                context.Environment.Add("IP", context.Request.RemoteIpAddress);
                context.Environment.Add("Host", context.Request.GetHeader("Host"));
                // Every API call is an "API" event; the contracts add the request body to it.
                var apiEvent = default(Event);
                if (context.Request.Path.Value.ToLower().Contains("/api/"))
                {
                    // Account exists only for signed-in requests, so anonymous unsigned-contract
                    // calls are logged with an empty account.
                    string account = context.Environment.ContainsKey("Account") ? context.Environment["Account"].ToString() : "";
                    // For GET on /api/x/y with query a=1, Content starts as "GET /api/x/y?a=1"
                    // followed by a newline.
                    apiEvent = new Event { Name = "API", Account = account, IPAddress = context.Request.RemoteIpAddress, Content = context.Request.Method + " " + context.Request.Path.Value + (context.Request.QueryString == "" ? "" : "?" + context.Request.QueryString) + System.Environment.NewLine, CreatedAt = DateTime.UtcNow };
                    context.Environment.Add("APIEvent", apiEvent);
                }

                await next.Invoke();

                if (apiEvent != null)
                {
                    // The event is stored after the API has run, so anything the contracts
                    // appended to it is included.
                    AddChangeEvent(apiEvent);
                }

                context.Environment.Remove("ModelHandler");
                if (context.Environment.ContainsKey("Status"))
                {
                    // A Status value left in the environment by a contract replaces the response
                    // status code. It must be a boxed int, or the cast throws.
                    context.Environment["owin.ResponseStatusCode"] = (int)context.Environment["Status"];
                };
            });

            app.Map("/api", x =>
            {
                // All five verbs are allowed for every operation.
                var policy = AcceptVerbs.Get | AcceptVerbs.Post | AcceptVerbs.Put | AcceptVerbs.Delete | AcceptVerbs.Patch;
                // Responses are gzip-compressed JSON written by Jil with ISO 8601 dates. Errors
                // become 500, and unknown operations get an error status. UseOtherMiddleware false
                // makes this branch the end of the pipeline for /api. Contracts are discovered in
                // the assembly that holds Accounts.
                x.UseLightNode(
                    new LightNodeOptions(policy, new GZipJilContentFormatter(Jil.Options.ISO8601, "application/json", "json"))
                    {
                        ErrorHandlingPolicy = ErrorHandlingPolicy.ReturnInternalServerError,
                        OperationMissingHandlingPolicy = OperationMissingHandlingPolicy.ReturnErrorStatusCode,
                        ParameterStringImplicitNullAsDefault = true,
                        ParameterEnumAllowsFieldNameParse = true,
                        UseOtherMiddleware = false,
                        StreamWriteOption = StreamWriteOption.NotWriteAndNotDispose
                    },
                    typeof(Accounts).Assembly
                );
            });
        }

        void AddChangeEvent(string name, string account, string ip, string content)
        {
            // Events are stamped with the UTC time of this call.
            AddChangeEvent(new Event { Name = name, Account = account, IPAddress = ip, Content = content, CreatedAt = DateTime.UtcNow });
        }

        void AddChangeEvent(Event ev)
        {
            // A fresh Model is created for each event.
            new CALVATIA.DICOMApp.Model().AddChangeEvent(ev);
        }

        /// <summary>
        /// A locked address is refused; every other failure is recorded against the address
        /// (LoginErrors), which locks it once the auth config's threshold is reached.
        /// </summary>
        Task<bool> ValidateUserCredentials(ApiCredential apiCredential, string ip)
        {
            // The Model is created on the calling thread, but every check runs inside Run on the
            // thread pool.
            var api = new CALVATIA.DICOMApp.Model();
            return Run(() =>
            {
                // Missing input returns false without recording a login error.
                if (apiCredential == null || string.IsNullOrEmpty(apiCredential.Id) || string.IsNullOrEmpty(apiCredential.Password))
                {
                    return false;
                }
                // A locked address is refused before any lookup, and the attempt is not recorded.
                if (api.FindAuthLock(ip) != null)
                {
                    return false;
                }
                // "%" + access key: a guest of an unexpired share, with the share's password.
                if (apiCredential.Id.Length > 1 && apiCredential.Id[0] == '%')
                {
                    // The access key is the Id without its leading %. Expiry comes from a study
                    // share, or from a patient share only when no study share has that key.
                    string accessKey = apiCredential.Id.Substring(1);
                    DateTime? expiresAt = api.FindShareStudyFromAccessKey(accessKey)?.ExpiresAt ?? api.FindSharePatientFromAccessKey(accessKey)?.ExpiresAt;
                    var sharePassword = api.FindSharePassword(accessKey);
                    using (SHA512 sHA = SHA512.Create())
                    {
                        // A null expiry makes the comparison false. The password is hashed with
                        // SHA-512 over its UTF-8 bytes and formatted by BitConverter as upper-case
                        // hex pairs joined by dashes, so bytes 0x0A 0xFF give 0A-FF. The stored
                        // value must use that form.
                        if (expiresAt >= DateTime.UtcNow && sharePassword != null && sharePassword.Value == BitConverter.ToString(sHA.ComputeHash(Encoding.UTF8.GetBytes(apiCredential.Password))))
                        {
                            return true;
                        }
                    }
                    // A failed guest login is recorded against the full Id, including the %
                    // prefix.
                    api.AddLoginError(ip, apiCredential.Id);
                    return false;
                }
                var account = api.FindAccount(apiCredential.Id);
                if (account == null)
                {
                    // An unknown account is recorded under the Id as typed, while a wrong password
                    // is recorded under the stored account Id.
                    api.AddLoginError(ip, apiCredential.Id);
                    return false;
                }

                var password = api.FindPassword(account.Id);

                using (SHA512 sHA = SHA512.Create())
                {
                    // The same SHA-512 dashed-hex form is compared here.
                    if (password.Value == BitConverter.ToString(sHA.ComputeHash(Encoding.UTF8.GetBytes(apiCredential.Password))))
                    {
                        return true;
                    }
                }
                api.AddLoginError(ip, account.Id);
                return false;
            }, api, "ValidateUserCredentials");
        }

        /// <summary>
        /// memberName defaults to the caller's name through CallerMemberName, though
        /// ValidateUserCredentials passes it explicitly.
        /// </summary>
        Task<T> Run<T>(Func<T> func, IApiHandler handler, [CallerMemberName] string memberName = "")
        {
            return Task.Run<T>(() =>
            {
                var s = Stopwatch.StartNew();
                try
                {
                    // Start and Stop bracket each call, and Stop reports the elapsed milliseconds
                    // and whether the call failed.
                    handler.WebServerLogger.Start(handler.Id, ClassName, memberName);
                    T r = func.Invoke();
                    s.Stop();
                    handler.WebServerLogger.Stop(handler.Id, ClassName, memberName, false, s.Elapsed.TotalMilliseconds);
                    return r;
                }
                catch (Exception ex)
                {
                    s.Stop();
                    string message = "An error occurred while processing.";
                    handler.WebServerLogger.Error(handler.Id, ClassName, memberName, message, ex);
                    handler.WebServerLogger.Stop(handler.Id, ClassName, memberName, true, s.Elapsed.TotalMilliseconds);
                    // Any exception is logged and swallowed, so callers receive default(T), which
                    // is false for the login check.
                    return default(T);
                }
            });
        }

        string ClassName
        {
            get
            {
                // GetType returns the runtime type, so a derived class logs under its own full
                // name.
                if (_name == null)
                {
                    _name = this.GetType().FullName;
                }
                return _name;
            }
        }
    }
}
