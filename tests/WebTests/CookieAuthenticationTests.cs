using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Owin;
using Xunit;

namespace WebTests
{
    public class LoginStartup
    {
        // Cookie options and login middleware in the shape of DICOMApp's Startup, with a fixed
        // password check in place of the database.
        public void Configuration(IAppBuilder app)
        {
            var options = new Microsoft.Owin.Security.Cookies.CookieAuthenticationOptions
            {
                AuthenticationType = "Cookies",
                AuthenticationMode = Microsoft.Owin.Security.AuthenticationMode.Active,
                CookieSecure = Microsoft.Owin.Security.Cookies.CookieSecureOption.SameAsRequest,
                CookieHttpOnly = true,
                SlidingExpiration = true,
                ExpireTimeSpan = System.TimeSpan.FromDays(30.0),
                CookieName = "token"
            };
            app.UseCookieAuthentication(options);
            app.Use(async (context, next) =>
            {
                string method = context.Request.Method.ToLower();
                bool isAuthenticated = context.Request.User != null && context.Request.User.Identity != null && context.Request.User.Identity.IsAuthenticated;
                if (context.Request.Path.Value.ToLower().Contains("/login"))
                {
                    if (method == "post")
                    {
                        var form = await context.Request.ReadFormAsync();
                        if (form["Password"] != "password")
                        {
                            context.Response.StatusCode = 401;
                            return;
                        }
                        var d = new ClaimsIdentity(options.AuthenticationType);
                        d.AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", form["Id"].ToLower()));
                        context.Authentication.SignIn(d);
                    }
                    else if (method == "delete" && isAuthenticated)
                    {
                        context.Authentication.SignOut(options.AuthenticationType);
                    }
                }
                else if (!isAuthenticated)
                {
                    context.Response.StatusCode = 401;
                }
                else
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(context.Request.User.Identity.Name);
                    await context.Response.Body.WriteAsync(bytes, 0, bytes.Length);
                }
            });
        }
    }

    public class CookieAuthenticationTests
    {
        [Fact]
        public async Task SignInCookieAuthenticatesUntilSignOut()
        {
            using (var server = TestServer.Start<LoginStartup>())
            using (var client = server.CreateClient())
            {
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/x")).StatusCode);
                var login = await client.PostAsync("login", new FormUrlEncodedContent(new Dictionary<string, string> { { "Id", "Admin" }, { "Password", "password" } }));
                Assert.Equal(HttpStatusCode.OK, login.StatusCode);

                Assert.Equal("admin", await client.GetStringAsync("api/x"));

                await client.DeleteAsync("login");
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/x")).StatusCode);
            }
        }
    }
}
