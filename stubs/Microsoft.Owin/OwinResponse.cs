// Stand-in for Katana's OwinResponse (Microsoft.Owin): response members kept in the OWIN environment.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Owin
{
    public class OwinResponse
    {
        public OwinResponse(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        public IDictionary<string, object> Environment { get; }

        public int StatusCode
        {
            get
            {
                object value;
                return Environment.TryGetValue(OwinKeys.ResponseStatusCode, out value) && value is int ? (int)value : 200;
            }
            set { Environment[OwinKeys.ResponseStatusCode] = value; }
        }

        public IDictionary<string, string[]> Headers => (IDictionary<string, string[]>)Environment[OwinKeys.ResponseHeaders];

        public Stream Body => (Stream)Environment[OwinKeys.ResponseBody];

        public void SetHeader(string name, string value)
        {
            Headers[name] = new[] { value };
        }

        public void AppendHeader(string name, string value)
        {
            string[] values;
            if (Headers.TryGetValue(name, out values) && values != null)
            {
                var list = new List<string>(values) { value };
                Headers[name] = list.ToArray();
            }
            else
            {
                Headers[name] = new[] { value };
            }
        }
    }
}
