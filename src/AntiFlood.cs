/*
 * Logs and rate-limits incoming requests in the ASP.NET pipeline. When settings enable it, every
 * request is first logged and then checked against the white and black lists. Blacklisted requests
 * are counted in the runtime cache under a key built from the client IP, session cookie, URL and
 * selected form values. Once that count passes the rule's limit within its time window, the
 * request ends with 403 and sub-status 502. All log writes, including exceptions from the check,
 * go through one shared writer that rolls over by date and is serialized by a lazily created
 * static lock.
 */
using AntiFloodSettings;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;

namespace AntiFloodModule
{
    public class AntiFlood : IHttpModule
    {
        private const string TOSTRING_HEX = "x0";
        private const string URL_CACHE_KEY = "AFUrlKey";
        private const string LOG_EXT = ".log";
        private const string DATE_FORMAT = "yyyy-MM-dd";
        private const string LOG_PREFIX = "af";
        private const string DATE_TIME_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
        private const string SPACE = " ";
        private const string TOO_MANY_REQUESTS = "Forbidden: Too many requests from the same" +
             " client IP; Dynamic IP Restriction Concurrent request rate limit reached.";

        private const string GET = "GET";
        private const string POST = "POST";
        private const string SESSIONID = "SESSIONID";

        private const string SESSIONCOOKIEID = "ASP.NET_SessionId";

        /// <summary>
        /// Shared by every module instance and replaced when the local date changes, so each day
        /// writes to its own file.
        /// </summary>
        private static StreamWriter requestLogger = null;
        /// <summary>
        /// MinValue never equals today, so the first call to GetLogger always opens a writer.
        /// </summary>
        private static DateTime loggerDate = DateTime.MinValue;
        /// <summary>
        /// Created on first use by GetLocker; it serializes both line writes and writer swaps.
        /// </summary>
        private static object locker = null;
        public void Dispose()
        {
           
        }

        public void Init(HttpApplication context)
        {
            // Settings are read once per application instance; when disabled, the handler is never
            // attached and neither logging nor throttling occurs.
            var settings = AntiFloodModuleSettings.Get(HttpContext.Current.Server);

            if (settings.Enabled)
            {
                context.BeginRequest += Context_BeginRequest;
            }
        }

        private StreamWriter GetLogger(HttpContext context)
        {
            // Swaps a static field, so it relies on WriteLog holding the lock.
            if (requestLogger == null || loggerDate != DateTime.Now.Date)
            {
                loggerDate = DateTime.Now.Date;
                var settings = AntiFloodModuleSettings.Get(context.Server);
                // The file name is the prefix, the date as year-month-day and the extension,
                // placed under LogPath and mapped to a physical path.
                string filePath = context.Server.MapPath(settings.LogPath + LOG_PREFIX + DateTime.Now.ToString(DATE_FORMAT) + LOG_EXT);

                DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(filePath));

                if (!directory.Exists)
                {
                    directory.Create();
                }

                // Closes the previous day's file before the field is overwritten.
                requestLogger?.Dispose();
                // Appends when the file already exists, otherwise creates it, writing UTF-16 text.
                requestLogger = new StreamWriter(filePath, File.Exists(filePath), Encoding.Unicode);
            }

            return requestLogger;
        }

        private void Context_BeginRequest(object sender, EventArgs e)
        {
            try
            {
                var context = HttpContext.Current;
                string clientIPAddress = GetClientIP(context);
                string url = GetUrlInfo(context);
                // Logging happens before the whitelist check, so whitelisted requests are logged
                // too.
                string logInfo = DateTime.Now.ToString(DATE_TIME_FORMAT) + SPACE + clientIPAddress + SPACE + GetLogUrlInfo(context);
                LogRequest(context, logInfo);

                var settings = AntiFloodModuleSettings.Get(context.Server);

                if (settings == null || settings.IsWhiteIP(clientIPAddress) || settings.IsWhiteUrl(url))
                {
                    return;
                }

                // Returns the matching throttle rule, or null when the URL is not throttled.
                ThrottleUrl throttleUrl = settings.IsBlackUrl(url, context);

                if (throttleUrl != null)
                {
                    // Prefixing the IP gives each client its own counter for the same URL.
                    url = clientIPAddress + SPACE + url;

                    string postValues = throttleUrl.GetPostValues(context.Request.Form);

                    if (!string.IsNullOrEmpty(postValues))
                    {
                        url += SPACE + POST + SPACE + postValues;
                    }

                    string key = throttleUrl.GetKey(url);
                    // The key from the rule is reduced to a hex hash behind a fixed prefix.
                    string cacheKey = URL_CACHE_KEY + key.GetHashCode().ToString(TOSTRING_HEX);
                    var cache = HttpRuntime.Cache;
                    var counter = new int[1];
                    // Add returns the existing item when the key is present, or null after
                    // inserting; the fallback then selects the newly stored array. Expiration is
                    // absolute, so the window starts at the first counted request.
                    var cachedValue = cache.Add(
                        cacheKey,
                        counter,
                        null,
                        DateTime.Now.Add(throttleUrl.Throttle.Time),
                        Cache.NoSlidingExpiration,
                        CacheItemPriority.AboveNormal,
                        null) as int[] ?? counter;

                    // Concurrent requests share the same array, hence the atomic increment; with
                    // Count 10, the 11th request inside the window is blocked.
                    if (Interlocked.Increment(ref cachedValue[0]) > throttleUrl.Throttle.Count)
                    {
                        BlockRequest(403, 502, TOO_MANY_REQUESTS);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed and always written, whatever EnableLogging says.
                WriteLog(HttpContext.Current, ex.ToString());
            }
        }

        private static string GetUrlInfo(HttpContext context)
        {
            var sessionCookie = GetSessionCookie(context);

            // The raw session id is part of the throttling key.
            return (sessionCookie == string.Empty ? string.Empty : SESSIONID + SPACE + sessionCookie + SPACE) +
                GET + SPACE + context.Request.RawUrl;
        }

        private static string GetLogUrlInfo(HttpContext context)
        {
            var sessionCookie = GetSessionCookie(context);

            // The log shows only a hash of the session id, not its value.
            return (string.IsNullOrEmpty(sessionCookie) ? string.Empty : SESSIONID + SPACE + sessionCookie.GetHashCode().ToString(TOSTRING_HEX) + SPACE) +
                GET + SPACE + context.Request.RawUrl;
        }

        private static string GetSessionCookie(HttpContext context)
        {
            var cookie = context?.Request?.Cookies[SESSIONCOOKIEID];

            // An absent cookie yields an empty string, which GetUrlInfo compares against.
            return cookie != null ? cookie.Value : string.Empty;
        }

        private void Context_EndRequest(object sender, EventArgs e)
        {
        }

        private void BlockRequest(int status, int subStatus, string description)
        {
            HttpContext.Current.Response.StatusCode = status;
            HttpContext.Current.Response.SubStatusCode = subStatus;
            HttpContext.Current.Response.StatusDescription = description;
            // Skips the remaining pipeline events up to EndRequest, so the handler does not run.
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        private async Task LogRequestAsync(HttpContext context, string log)
        {
            // Same check as LogRequest, but it awaits the settings.
            var settings = await AntiFloodModuleSettings.GetAsync(context.Server);

            if (!settings.EnableLogging)
            {
                return;
            }

            WriteLog(context, log);
        }

        private void LogRequest(HttpContext context, string log)
        {
            var settings = AntiFloodModuleSettings.Get(context.Server);

            if (!settings.EnableLogging)
            {
                return;
            }

            WriteLog(context, log);
        }

        private object GetLocker()
        {
            if (locker == null)
            {
                // If two threads race, only one new object is stored; the other is discarded, and
                // both return the stored one.
                Interlocked.CompareExchange(ref locker, new object(), null);
            }

            return locker;
        }

        private void WriteLog(HttpContext context, string log)
        {
            lock (GetLocker())
            {
                var logger = GetLogger(context);

                logger.WriteLine(log);
                // Flushing after each line makes entries visible in the file at once.
                logger.Flush();
            }
        }

        private string GetClientIP(HttpContext context)
        {
            // The forwarded header is consulted only when UserHostAddress is empty, and then only
            // its first comma-separated entry is used.
            string userHostAddress = context.Request.UserHostAddress;

            if (!string.IsNullOrEmpty(userHostAddress))
            {
                return userHostAddress;
            }
            
            string forwardedFor = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            
            if (!string.IsNullOrEmpty(forwardedFor))
            {
                string[] ips = forwardedFor.Split(',');
                
                if (ips.Length > 0)
                {
                    return ips[0];
                }
            }

            return context.Request.ServerVariables["REMOTE_ADDR"];
        }
    }
}
