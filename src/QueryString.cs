/*
 * Parses and rebuilds URL query strings as a name-to-value map, URL-decoding on Parse and encoding
 * on ToString; Split first separates the query from a request path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Quatezo.Emulator
{
    public class QueryString
    {
        readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        public bool Contains(string parameterName)
        {
            return _parameters.ContainsKey(parameterName);
        }

        public string this[string parameterName]
        {
            // Absent names give null, while a name given without '=' holds an empty string.
            get { return _parameters.TryGetValue(parameterName, out var value) ? value : null; }
            private set { _parameters[parameterName] = value; }
        }

        public static QueryString Parse(string str)
        {
            var result = new QueryString();
            // Empty segments are dropped, so "a=1&&b" yields two parameters.
            var parameters = str.Split(new[] { '&' }, System.StringSplitOptions.RemoveEmptyEntries);

            foreach (var parameter in parameters)
            {
                // Only the first '=' splits, so "a=b=c" maps a to "b=c"; a repeated name keeps its
                // last value.
                var n = parameter.IndexOf('=');
                if (n >= 0)
                {
                    result[HttpUtility.UrlDecode(parameter.Substring(0, n))] = HttpUtility.UrlDecode(parameter.Substring(n + 1));
                }
                else
                {
                    result[HttpUtility.UrlDecode(parameter)] = "";
                }
            }

            return result;
        }

        internal static void Split(ref string path, out string queryString)
        {
            // "/x?a=1" becomes path "/x" and query "a=1"; without '?' the path is unchanged and
            // the query is empty.
            var n = path.IndexOf('?');
            if (n >= 0)
            {
                queryString = path.Substring(n + 1);
                path        = path.Substring(0, n);
            }
            else
            {
                queryString = "";
            }
        }

        public override string ToString()
        {
            // Value-less parameters come back as "name=".
            return string.Join("&", 
                _parameters.Select(p => 
                    HttpUtility.UrlEncode(p.Key) + "=" + HttpUtility.UrlEncode(p.Value)));
        }
    }
}
