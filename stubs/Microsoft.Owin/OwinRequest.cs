// Stand-in for Katana's OwinRequest (Microsoft.Owin): request members read from the OWIN environment,
// and ReadFormAsync for application/x-www-form-urlencoded bodies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public class OwinRequest
    {
        public OwinRequest(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        public IDictionary<string, object> Environment { get; }

        T Get<T>(string key)
        {
            object value;
            return Environment.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }

        public string Method => Get<string>(OwinKeys.RequestMethod);
        public string Scheme => Get<string>(OwinKeys.RequestScheme);
        public bool IsSecure => string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase);
        public PathString PathBase => new PathString(Get<string>(OwinKeys.RequestPathBase));
        public PathString Path => new PathString(Get<string>(OwinKeys.RequestPath));
        /// <summary>The raw (still escaped) query string, without '?'.</summary>
        public string QueryString => Get<string>(OwinKeys.RequestQueryString) ?? "";
        public ReadableStringCollection Query => ReadableStringCollection.ParseUrlEncoded(QueryString);
        public IDictionary<string, string[]> Headers => Get<IDictionary<string, string[]>>(OwinKeys.RequestHeaders);
        public Stream Body => Get<Stream>(OwinKeys.RequestBody);
        public string RemoteIpAddress => Get<string>(OwinKeys.RemoteIpAddress);

        public IPrincipal User
        {
            get { return Get<IPrincipal>(OwinKeys.User); }
            set { Environment[OwinKeys.User] = value; }
        }

        /// <summary>The first value of a header, or null.</summary>
        public string GetHeader(string name)
        {
            var headers = Headers;
            string[] values;
            return headers != null && headers.TryGetValue(name, out values) && values != null && values.Length > 0 ? values[0] : null;
        }

        public bool IsFormUrlEncoded
        {
            get
            {
                var contentType = GetHeader("Content-Type");
                return contentType != null && contentType.TrimStart().StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Reads an application/x-www-form-urlencoded body once (later calls get the same form); other
        /// bodies give an empty form. A seekable body is rewound so later readers see all of it.
        /// </summary>
        public async Task<FormCollection> ReadFormAsync()
        {
            object cached;
            if (Environment.TryGetValue(OwinKeys.FormCollection, out cached) && cached is FormCollection)
                return (FormCollection)cached;

            string text = "";
            var body = Body;
            // Katana reads the body whatever its content type and leaves it read to the end; this
            // stub reads only a form-encoded body and rewinds it when it can seek.
            if (IsFormUrlEncoded)
            {
                var reader = new StreamReader(body, Encoding.UTF8, false, 4096, true);
                text = await reader.ReadToEndAsync().ConfigureAwait(false);
                if (body.CanSeek)
                    body.Position = 0;
            }
            var form = new FormCollection(ReadableStringCollection.ParseUrlEncoded(text));
            Environment[OwinKeys.FormCollection] = form;
            return form;
        }
    }
}
