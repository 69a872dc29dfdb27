// Stand-in for Katana's cookie authentication (Microsoft.Owin.Security.Cookies): the options the
// project sets and app.UseCookieAuthentication. A signed-in ClaimsIdentity is kept in a cookie named
// by the options, protected with HMAC-SHA256 under a random key made once per process (so sign-ins
// do not outlive the process). A valid, unexpired cookie sets Request.User.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;

namespace Microsoft.Owin.Security.Cookies
{
    /// <summary>
    /// Katana also offers Always and Never; this stub has only SameAsRequest.
    /// </summary>
    public enum CookieSecureOption
    {
        /// <summary>Secure flag only when the request came over https.</summary>
        SameAsRequest
    }

    /// <summary>
    /// Members keep type defaults here; Katana defaults to a 14-day lifetime, sliding expiration
    /// and HttpOnly.
    /// </summary>
    public class CookieAuthenticationOptions
    {
        public string AuthenticationType { get; set; }
        public AuthenticationMode AuthenticationMode { get; set; }
        public string CookieName { get; set; }
        public CookieSecureOption CookieSecure { get; set; }
        public bool CookieHttpOnly { get; set; }
        public bool SlidingExpiration { get; set; }
        public TimeSpan ExpireTimeSpan { get; set; }
    }

    internal static class CookieTicket
    {
        static readonly byte[] Key = NewKey();

        static byte[] NewKey()
        {
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            return key;
        }

        public static string Protect(ClaimsIdentity identity, DateTime issuedUtc, DateTime expiresUtc)
        {
            byte[] payload;
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
                {
                    w.Write(identity.AuthenticationType ?? "");
                    w.Write(issuedUtc.Ticks);
                    w.Write(expiresUtc.Ticks);
                    // Only claim types and values are kept; Katana's ticket format also keeps
                    // issuers and value types.
                    var claims = identity.Claims.ToList();
                    w.Write(claims.Count);
                    foreach (var claim in claims)
                    {
                        w.Write(claim.Type);
                        w.Write(claim.Value);
                    }
                }
                payload = ms.ToArray();
            }
            byte[] mac;
            using (var hmac = new HMACSHA256(Key))
                mac = hmac.ComputeHash(payload);
            return ToBase64Url(payload.Concat(mac).ToArray());
        }

        /// <summary>The identity with its times, or null when the value was not made here or is damaged.</summary>
        public static ClaimsIdentity Unprotect(string value, out DateTime issuedUtc, out DateTime expiresUtc)
        {
            issuedUtc = expiresUtc = DateTime.MinValue;
            try
            {
                var data = FromBase64Url(value);
                if (data.Length <= 32) return null;
                var payload = data.Take(data.Length - 32).ToArray();
                byte[] mac;
                using (var hmac = new HMACSHA256(Key))
                    mac = hmac.ComputeHash(payload);
                int diff = 0;
                for (int i = 0; i < 32; i++)
                    diff |= mac[i] ^ data[payload.Length + i];
                if (diff != 0) return null;

                using (var r = new BinaryReader(new MemoryStream(payload), Encoding.UTF8))
                {
                    var type = r.ReadString();
                    issuedUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
                    expiresUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
                    int count = r.ReadInt32();
                    var claims = new List<Claim>();
                    for (int i = 0; i < count; i++)
                        claims.Add(new Claim(r.ReadString(), r.ReadString()));
                    return new ClaimsIdentity(claims, type);
                }
            }
            catch (FormatException)
            {
                return null;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        static string ToBase64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            return app.Use(async (context, next) =>
            {
                DateTime issued, expires;
                var identity = ReadCookie(context, options, out issued, out expires);
                // Set for every AuthenticationMode; Katana does this only in Active mode.
                if (identity != null)
                    context.Request.User = new ClaimsPrincipal(identity);

                await next().ConfigureAwait(false);

                object grant;
                var now = DateTime.UtcNow;
                if (context.Environment.TryGetValue(OwinKeys.SignIn, out grant))
                {
                    var signIn = ((ClaimsIdentity[])grant).FirstOrDefault(x => x.AuthenticationType == options.AuthenticationType);
                    if (signIn != null)
                        WriteCookie(context, options, CookieTicket.Protect(signIn, now, now + options.ExpireTimeSpan), now + options.ExpireTimeSpan);
                }
                else if (context.Environment.TryGetValue(OwinKeys.SignOut, out grant))
                {
                    if (((string[])grant).Contains(options.AuthenticationType))
                        WriteCookie(context, options, "", new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                }
                else if (identity != null && options.SlidingExpiration && now - issued > TimeSpan.FromTicks((expires - issued).Ticks / 2))
                {
                    // More than half of the lifetime has gone: issue the cookie again with a full lifetime.
                    WriteCookie(context, options, CookieTicket.Protect(identity, now, now + options.ExpireTimeSpan), now + options.ExpireTimeSpan);
                }
            });
        }

        static ClaimsIdentity ReadCookie(IOwinContext context, CookieAuthenticationOptions options, out DateTime issued, out DateTime expires)
        {
            issued = expires = DateTime.MinValue;
            var header = context.Request.GetHeader("Cookie");
            if (header == null) return null;
            foreach (var part in header.Split(';'))
            {
                var eq = part.IndexOf('=');
                if (eq < 0 || part.Substring(0, eq).Trim() != options.CookieName) continue;
                var identity = CookieTicket.Unprotect(part.Substring(eq + 1).Trim(), out issued, out expires);
                if (identity != null && identity.AuthenticationType == options.AuthenticationType && expires > DateTime.UtcNow)
                    return identity;
            }
            return null;
        }

        static void WriteCookie(IOwinContext context, CookieAuthenticationOptions options, string value, DateTime expiresUtc)
        {
            var cookie = new StringBuilder();
            cookie.Append(options.CookieName).Append('=').Append(value);
            cookie.Append("; path=/");
            cookie.Append("; expires=").Append(expiresUtc.ToString("R"));
            if (context.Request.IsSecure)
                cookie.Append("; secure");
            if (options.CookieHttpOnly)
                cookie.Append("; HttpOnly");
            context.Response.AppendHeader("Set-Cookie", cookie.ToString());
        }
    }
}
