/*
 * Describes a throttled URL pattern and builds strings that identify its callers.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;

namespace AntiFloodSettings
{
    public class ThrottleUrl
    {
        private const string GET_URL = "GET [^ ]*";
        private const string EQUALS = "=";
        private const string AND = "&";

        private static readonly Regex getUrl = new Regex(GET_URL);

        public string Url { get; set; }

        public List<string> PostFields { get; set; } = new List<string>();

        public Throttle Throttle { get; set; }

        public string GetPostValues(NameValueCollection form)
        {
            // Keeps PostFields order and skips absent fields: fields user, code, pass over form
            // pass=b, user=a give user=a&pass=b.
            return string.Join(AND, PostFields.Where(field => form[field] != null).Select(field => field + EQUALS + form[field]));
        }

        public string GetKey(string url)
        {
            // Replaces only the first GET token with Url, so different queries share one key while
            // any later GET text stays.
            return getUrl.Replace(url, match => Url, 1);
        }
    }
}
