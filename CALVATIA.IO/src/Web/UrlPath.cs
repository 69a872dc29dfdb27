using System;

namespace CALVATIA.IO.Web
{
    public class UrlPath
    {
        /// <summary>
        /// Url stays null here, so Current and Next throw until Url is set.
        /// </summary>
        public UrlPath()
        {

        }

        public UrlPath(string url) : this(default(HttpVerbs), url)
        {
        }

        public UrlPath(HttpVerbs httpVerbs) : this(httpVerbs, null)
        {
        }

        public UrlPath(HttpVerbs httpVerbs, string url)
        {
            Url = url;
            HttpVerbs = httpVerbs;
        }

        public bool IsEmpty => Url == null || Url.Length == 0;
        public HttpVerbs HttpVerbs { get; set; }
        public string Url { get; set; }

        public string Current()
        {
            var path = RemoveAddress(Url);
            path = RemoveQueryAndHash(path).TrimStart('/');
            int idx = path.IndexOf('/');
            if (idx > -1)
            {
                path = path.Substring(0, idx);
            }
            // '+' becomes a space before percent-decoding, so "a+b%2B" yields "a b+".
            return Uri.UnescapeDataString(path.Replace('+', ' '));
        }

        public UrlPath Next()
        {
            var path = RemoveAddress(Url);
            path = RemoveQueryAndHash(path).TrimStart('/');
            int idx = path.IndexOf('/');
            if (idx > -1)
            {
                // The rest keeps its leading slash, e.g. "/users/a%20b", which the next call trims
                // again; the query and fragment are already gone.
                return new UrlPath(HttpVerbs, path.Substring(idx));
            }
            // Null means the current segment is the last one.
            return null;
        }

        /// <summary>
        /// 루트 주소를 제외한 경로 반환
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string RemoveAddress(string url)
        {
            if (url == null)
            {
                throw new NullReferenceException("Url");
            }

            if (url.Length == 0)
            {
                return "";
            }

            string no_ad = "";
            // Only http, https, ws and wss prefixes are stripped, compared ignoring case; any
            // other text is treated as a path already.
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                no_ad = url.Substring("http://".Length);
            }
            else if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                no_ad = url.Substring("https://".Length);
            }
            else if (url.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
            {
                no_ad = url.Substring("ws://".Length);
            }
            else if (url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            {
                no_ad = url.Substring("wss://".Length);
            }

            if (no_ad.Length > 0)
            {
                int index = no_ad.IndexOf('/');
                if (index < 0)
                {
                    throw new AddressNotFoundException(url);
                }
                no_ad = no_ad.Substring(index);
            }
            else
            {
                no_ad = url;
            }

            if (no_ad.Length == 0)
            {
                return "";
            }
            return no_ad;
        }

        /// <summary>
        /// 경로에서 물음표나 해쉬로 시작하는 부분을 삭제하여 반환
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string RemoveQueryAndHash(string url)
        {
            if (url == null)
            {
                throw new NullReferenceException("Url");
            }

            if (url.Length == 0)
            {
                return "";
            }

            string ret = url;

            // The query is cut before the fragment, so "a?x#y" and "a#y?x" both end as "a".
            int i = ret.IndexOf('?');
            if (i > -1)
            {
                ret = ret.Substring(0, i);
            }

            i = ret.IndexOf('#');
            if (i > -1)
            {
                ret = ret.Substring(0, i);
            }

            if (ret.Length == 0)
            {
                return "";
            }
            // Trailing slashes are removed so "/a/b/" splits like "/a/b", and Next returns null at
            // its last segment.
            return ret.TrimEnd('/');
        }

        public bool IsLast()
        {
            return Next() == null;
        }


        /// <summary>
        /// Always empty; Current and Next discard the query text.
        /// </summary>
        public string Query => "";

        public override string ToString()
        {
            return Url;
        }
    }
}
