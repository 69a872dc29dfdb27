// Stand-in for Katana's header dictionary, ReadableStringCollection and FormCollection
// (Microsoft.Owin), written from the callers: headers are case-insensitive and a missing header reads
// as null (CALVATIA.DSP.Web Product.cs checks headers["Content-Type"] == null); form["Id"] gives the value text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Owin
{
    /// <summary>Case-insensitive header names; the indexer gives null for a header that is not there.</summary>
    public class HeaderDictionary : Dictionary<string, string[]>, IDictionary<string, string[]>
    {
        public HeaderDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public new string[] this[string key]
        {
            get
            {
                string[] values;
                return TryGetValue(key, out values) ? values : null;
            }
            set { base[key] = value; }
        }

        string[] IDictionary<string, string[]>.this[string key]
        {
            get { return this[key]; }
            set { this[key] = value; }
        }
    }

    /// <summary>Name/values pairs with case-insensitive names, e.g. a query string or a form.</summary>
    public class ReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        readonly Dictionary<string, List<string>> _values;

        public ReadableStringCollection(IDictionary<string, List<string>> values)
        {
            _values = new Dictionary<string, List<string>>(values, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>All values of the name joined with ",", or null when it is absent.</summary>
        public string this[string key]
        {
            get
            {
                var values = GetValues(key);
                return values == null ? null : string.Join(",", values);
            }
        }

        public IList<string> GetValues(string key)
        {
            List<string> values;
            return _values.TryGetValue(key, out values) ? values : null;
        }

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator()
        {
            return _values.Select(x => new KeyValuePair<string, string[]>(x.Key, x.Value.ToArray())).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Parses "a=1&amp;b=x+y&amp;a=2" ('+' is a space, %XX escapes decoded as UTF-8).</summary>
        public static ReadableStringCollection ParseUrlEncoded(string text)
        {
            var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = Decode(eq < 0 ? pair : pair.Substring(0, eq));
                string value = eq < 0 ? "" : Decode(pair.Substring(eq + 1));
                List<string> list;
                if (!values.TryGetValue(name, out list))
                    values[name] = list = new List<string>();
                list.Add(value);
            }
            return new ReadableStringCollection(values);
        }

        static string Decode(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }
    }

    public class FormCollection : ReadableStringCollection
    {
        public FormCollection(ReadableStringCollection values)
            : base(values.ToDictionary(x => x.Key, x => x.Value.ToList()))
        {
        }
    }
}
