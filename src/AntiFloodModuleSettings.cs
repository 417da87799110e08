/*
 * Loads anti-flood configuration from a JSON file under App_Data and answers whitelist and
 * throttle-rule lookups. Get deserializes the file on the first call and caches the result in a
 * static field, and GetAsync wraps that same instance. The URL lookups test each entry as a
 * regular expression, in list order.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace AntiFloodSettings
{
    public class AntiFloodModuleSettings
    {
        private const string SETTINGS_PATH = "~/App_Data/AntiFloodSettings.json";

        /// <summary>
        /// Stays null until the first Get; after that, edits to the file are not reread in the same
        /// application domain.
        /// </summary>
        private static AntiFloodModuleSettings settings = null;

        public bool Enabled { get; set; }

        public bool EnableLogging { get; set; }

        public string LogPath { get; set; }

        public List<string> WhiteIPs { get; set; } = new List<string>();

        public List<string> WhiteUrls { get; set; } = new List<string>();

        public List<ThrottleUrl> BlackUrls { get; set; } = new List<ThrottleUrl>();

        public static AntiFloodModuleSettings Get(HttpServerUtility server)
        {
            if (settings == null)
            {
                settings = JsonConvert.DeserializeObject<AntiFloodModuleSettings>(File.ReadAllText(server.MapPath(SETTINGS_PATH)));
            }

            return settings;
        }

        public static Task<AntiFloodModuleSettings> GetAsync(HttpServerUtility server)
        {
            return Task.FromResult(Get(server));
        }

        public bool IsWhiteIP(string ip)
        {
            return WhiteIPs.Contains(ip);
        }

        public bool IsWhiteUrl(string url)
        {
            return WhiteUrls.Any(pattern => Regex.IsMatch(url, pattern));
        }

        public ThrottleUrl IsBlackUrl(string url, HttpContext context)
        {
            // Returns the first rule, in list order, whose pattern matches anywhere in url, or
            // null when none does.
            return BlackUrls.FirstOrDefault(rule => Regex.IsMatch(url, rule.Url));
        }
    }
}
