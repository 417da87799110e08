/*
 * Runs whole requests through a hosted test site to check that throttled URLs are blocked,
 * whitelisted callers pass, and logging and the Enabled switch behave as set. The test site holds
 * no pages, so 404 means a request got through and 403 means it was blocked.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace AntiFloodTests
{
    public class JobTests
    {
        private const string IP = "10.0.0.1";
        /// <summary>
        /// A format string: doubled braces are literal, and {0} and {1} fill Enabled and
        /// EnableLogging.
        /// </summary>
        private const string SETTINGS = "{{Enabled:{0},EnableLogging:{1},LogPath:'~/App_Data/Logs/',WhiteIPs:['10.0.0.9'],WhiteUrls:['free']," +
            "BlackUrls:[{{Url:'GET /login',Throttle:{{Time:'00:01:00',Count:2}}}},{{Url:'GET /slow',Throttle:{{Time:'00:00:01',Count:2}}}}]}}";

        private static SiteHost Start(string enabled, string enableLogging, out string site)
        {
            return SiteHost.Start(string.Format(SETTINGS, enabled, enableLogging), out site);
        }

        [Fact]
        public void ThrottledUrlIsBlockedPastItsCountWhateverItsQuery()
        {
            var host = Start("true", "true", out _);

            Assert.Equal(404, host.Get(IP, "login", "a=1"));
            Assert.Equal(404, host.Get(IP, "login", "a=2"));
            Assert.Equal(403, host.Get(IP, "login", string.Empty));
            Assert.Equal(404, host.Get(IP, "other", string.Empty));

            // With a one-second window and count 2, requests at 0, 0.6, 1.2 and 1.8 seconds never
            // put three in one second.
            for (var i = 0; i < 4; i++)
            {
                Assert.Equal(404, host.Get(IP, "slow", string.Empty));
                Thread.Sleep(600);
            }
        }

        [Fact]
        public void WhiteIPAndWhiteUrlAreNeverBlocked()
        {
            var host = Start("true", "true", out _);

            for (var i = 0; i < 3; i++)
            {
                Assert.Equal(404, host.Get("10.0.0.9", "login", string.Empty));
                // The query free matches the WhiteUrls pattern, so the whitelist check sees the
                // query too.
                Assert.Equal(404, host.Get(IP, "login", "free"));
            }
        }

        [Fact]
        public void EachRequestIsLoggedUnlessLoggingIsOff()
        {
            var host = Start("true", "true", out var site);
            host.Get(IP, "other", "a=1");
            var log = Path.Combine(site, "App_Data", "Logs", "af" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");

            Assert.Contains(IP + " GET /other?a=1", File.ReadAllText(log));

            // A fresh Start makes a new temporary site, so the missing Logs folder belongs to the
            // host with logging off.
            Start("true", "false", out site).Get(IP, "other", string.Empty);

            Assert.False(Directory.Exists(Path.Combine(site, "App_Data", "Logs")));
        }

        [Fact]
        public void NothingIsBlockedOrLoggedWhenDisabled()
        {
            var host = Start("false", "true", out var site);

            for (var i = 0; i < 3; i++)
            {
                Assert.Equal(404, host.Get(IP, "login", string.Empty));
            }

            Assert.False(Directory.Exists(Path.Combine(site, "App_Data", "Logs")));
        }
    }
}
