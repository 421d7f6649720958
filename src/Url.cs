/*
 * Splits a URL string into scheme, host, port, path and query, and rebuilds a percent-encoded
 * string from those parts. The query is held either as raw text or as a NameValueCollection:
 * setting one clears the other, and each getter derives its value from the other on demand. Path
 * segments are decoded and encoded one at a time so slashes stay separators. Parse and escape
 * failures are logged and leave fields partly set or strings unchanged.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace LorraRex
{
    public class Url
    {
        public string Scheme { get; set; }

        public string User { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// Once computed from the collection the text is cached, so later edits inside the same
        /// collection object do not show here unless Queries is assigned again.
        /// </summary>
        public string Query
        {
            get
            {
                if (string.IsNullOrEmpty(queryString) && queries != null)
                {
                    queryString = ToQueryString(queries);
                }
                return queryString;
            }
            set
            {
                queryString = value;
                queries = null;
            }
        }

        public NameValueCollection Queries
        {
            get
            {
                if (queries == null && !string.IsNullOrEmpty(queryString))
                {
                    queries = HttpUtility.ParseQueryString(queryString);
                }
                return queries;
            }
            set
            {
                this.queries = value;
                this.queryString = string.Empty;
            }
        }


        public Url()
        {
            // -1 marks no port, and ToString writes a port only when it differs from -1.
            this.Port = -1;
        }

        public Url(string urlString) : this()
        {
            try
            {
                int schemeSeparatorPos = urlString.IndexOf(':');

                // scheme 
                Scheme = urlString.Substring(0, schemeSeparatorPos);

                string remain = urlString.Substring(schemeSeparatorPos + 3);

                // host
                int pathBeginPos = remain.IndexOf('/');
                int queryBeginPos = remain.IndexOf('?');
                int fragmentBeginPos = remain.IndexOf('#');

                // The authority ends at the first slash if there is one, else at '?', else at '#',
                // else at the end of the text.
                int authorityEndPos = pathBeginPos != -1 ? pathBeginPos
                    : (queryBeginPos != -1 ? queryBeginPos : (fragmentBeginPos != -1 ? fragmentBeginPos : remain.Length));
                string[] userInfoAndAuthority = remain.Substring(0, authorityEndPos).Split('@');
                string authority = null;
                // With one '@' the user part before it is skipped; with more than one, no
                // authority is taken and Host stays unset.
                if (userInfoAndAuthority.Count() == 1)
                {
                    authority = userInfoAndAuthority[0];
                }
                else if (userInfoAndAuthority.Count() == 2)
                {
                    authority = userInfoAndAuthority[1];
                }
                if (!string.IsNullOrEmpty(authority))
                {
                    var hostAndPort = authority.Split(':');
                    if (hostAndPort.Count() == 2)
                    {
                        Host = UrlDecode(hostAndPort[0]);
                        // A port that is not a number throws here, and the catch below leaves the
                        // remaining fields unset.
                        Port = Convert.ToInt32(hostAndPort[1]);
                    }
                    else
                    {
                        Host = UrlDecode(hostAndPort[0]);
                    }
                }

                // path
                if (pathBeginPos != -1)
                {
                    int length = remain.Length - pathBeginPos;
                    if (queryBeginPos != -1)
                    {
                        length = queryBeginPos - pathBeginPos;
                    }
                    else if (fragmentBeginPos != -1)
                    {
                        length = fragmentBeginPos - pathBeginPos;
                    }

                    // The path runs up to the query or, without one, the fragment, and keeps its
                    // leading slash.
                    Path = remain.Substring(pathBeginPos, length);
                    // the path... we need to process each component separately.
                    var components = Path.Split('/')
                        .Select(item => UrlDecode(item))
                        .ToArray();
                    Path = string.Join("/", components);
                }

                // query
                if (queryBeginPos != -1)
                {
                    int length = remain.Length - queryBeginPos - 1;
                    if (fragmentBeginPos != -1)
                    {
                        length = fragmentBeginPos - queryBeginPos - 1;
                    }

                    // ParseQueryString decodes keys and values; assigning through Queries clears
                    // any raw query text.
                    var decodedQuery = HttpUtility.ParseQueryString(remain.Substring(queryBeginPos + 1, length));
                    Queries = decodedQuery;
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Problem parsing url string {0} due to {1}", urlString, ex.Message);
            }
        }



        public override string ToString()
        {
            // Without a scheme or host nothing is built and an empty string is returned.
            if (string.IsNullOrEmpty(Scheme) || string.IsNullOrEmpty(Host))
                return string.Empty;

            string urlString = Scheme + "://" + UrlEncode(Host);
            if (Port != -1)
            {
                urlString += ":" + Port;
            }

            // the path... we need to process each component separately.
            if (!string.IsNullOrEmpty(Path))
            {
                var path = Path;
                if (!path.StartsWith("/"))
                    path = "/" + path;
                var components = path.Split('/')
                    .Select(item => UrlEncode(item))
                    .ToArray();
                urlString += string.Join("/", components);
            }

            var q = Queries;
            // A non-null but empty collection still adds a lone '?'.
            if (q != null)
            {
                urlString += "?" + ToQueryString(q);
            }

            return urlString;
        }


        private string ToQueryString(NameValueCollection queries)
        {
            if (queries == null)
                return string.Empty;

            // Each value of a key becomes its own pair, so a key with two values yields two
            // key=value entries joined by '&'.
            var parameters = queries.AllKeys
                    .SelectMany(key => queries.GetValues(key), (key, value) => new { key, value })
                    .Select(item => string.Format("{0}={1}", UrlEncode(item.key), UrlEncode(item.value)))
                    .ToArray();
            return string.Join("&", parameters);
        }

        // MS advised to use Uri.EscapeDataString
        // https://msdn.microsoft.com/en-us/library/hh367887.aspx
        private static string UrlEncode(string s)
        {
            // On failure, for example a null string, the input is logged and returned unescaped.
            try
            {
                return Uri.EscapeDataString(s);
            }
            catch (Exception ex)
            {
                logger.Warn("Problem escaping string {0} due to {1}", s, ex.Message);
            }
            return s;
        }


        private static string UrlDecode(string s)
        {
            // On failure, for example a null string, the input is logged and returned as given.
            try
            {
                return Uri.UnescapeDataString(s);
            }
            catch (Exception ex)
            {
                logger.Warn("Problem unescaping string {0} due to {1}", s, ex.Message);
            }
            return s;
        }


        private string queryString;
        private NameValueCollection queries;

        private static NLog.Logger logger = NLog.LogManager.GetLogger(nameof(Url));
    }
}
