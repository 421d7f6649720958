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

                int substringBeginPos = 0;

                // host
                int pathBeginPos = remain.IndexOf('/');
                int queryBeginPos = remain.IndexOf('?');
                int fragmentBeginPos = remain.IndexOf('#');

                int authorityEndPos = pathBeginPos != -1 ? pathBeginPos
                    : (queryBeginPos != -1 ? queryBeginPos : (fragmentBeginPos != -1 ? fragmentBeginPos : remain.Length));
                string substring = remain.Substring(substringBeginPos, authorityEndPos);
                string[] tmpArr1 = substring.Split('@');
                string authority = null;
                if (tmpArr1.Count() == 1)
                {
                    authority = tmpArr1[0];
                }
                else if (tmpArr1.Count() == 2)
                {
                    authority = tmpArr1[1];
                }
                if (!string.IsNullOrEmpty(authority))
                {
                    var tmpArr2 = authority.Split(':');
                    if (tmpArr2.Count() == 2)
                    {
                        Host = UrlDecode(tmpArr2[0]);
                        Port = Convert.ToInt32(tmpArr2[1]);
                    }
                    else
                    {
                        Host = UrlDecode(tmpArr2[0]);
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

                    Path = remain.Substring(pathBeginPos, length);
                    // the path... we need to process each component separately.
                    var path = Path.Split('/')
                        .Select(item => string.Format("{0}", UrlDecode(item)))
                        .ToArray();
                    Path = string.Join("/", path);
                }

                // query
                if (queryBeginPos != -1)
                {
                    int length = remain.Length - queryBeginPos - 1;
                    if (fragmentBeginPos != -1)
                    {
                        length = fragmentBeginPos - queryBeginPos - 1;
                    }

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
                var tmp = path.Split('/')
                    .Select(item => string.Format("{0}", UrlEncode(item)))
                    .ToArray();
                urlString += string.Join("/", tmp);
            }

            var q = Queries;
            if (q != null)
            {
                var params1 = q.AllKeys
                    .SelectMany(key => q.GetValues(key), (key, value) => new { key, value })
                    .Select(item => string.Format("{0}={1}", UrlEncode(item.key), UrlEncode(item.value)))
                    .ToArray();
                string q_ = "?" + string.Join("&", params1);
                urlString += q_;
            }

            return urlString;
        }


        private string ToQueryString(NameValueCollection queries)
        {
            if (queries == null)
                return string.Empty;

            var params1 = queries.AllKeys
                    .SelectMany(key => queries.GetValues(key), (key, value) => new { key, value })
                    .Select(item => string.Format("{0}={1}", UrlEncode(item.key), UrlEncode(item.value)))
                    .ToArray();
            return string.Join("&", params1);
        }

        // MS advised to use Uri.EscapeDataString
        // https://msdn.microsoft.com/en-us/library/hh367887.aspx
        private static string UrlEncode(string s)
        {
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
