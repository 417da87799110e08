/*
 * Tests ThrottleUrl's post-value and key strings and the order in which IsBlackUrl picks rules,
 * without hosting a site.
 */
using AntiFloodSettings;
using System.Collections.Specialized;
using Xunit;

namespace AntiFloodTests
{
    public class RuleTests
    {
        private readonly ThrottleUrl rule = new ThrottleUrl { Url = "GET /login", PostFields = { "user", "code", "pass" } };

        [Fact]
        public void GetPostValuesJoinsTheRulesFieldsThatTheFormHolds()
        {
            var form = new NameValueCollection { { "pass", "b" }, { "other", "c" }, { "user", "a" } };

            Assert.Equal("user=a&pass=b", rule.GetPostValues(form));
            // A rule with no PostFields yields an empty string.
            Assert.Equal(string.Empty, new ThrottleUrl().GetPostValues(form));
        }

        [Fact]
        public void GetKeyIsOneForAClientSessionAndPostWhateverTheQuery()
        {
            var key = rule.GetKey("1.1.1.1 SESSIONID s GET /login?a=1 POST user=a");

            Assert.Equal(key, rule.GetKey("1.1.1.1 SESSIONID s GET /login?b=2 POST user=a"));
            Assert.NotEqual(key, rule.GetKey("2.2.2.2 SESSIONID s GET /login?a=1 POST user=a"));
            Assert.NotEqual(key, rule.GetKey("1.1.1.1 SESSIONID t GET /login?a=1 POST user=a"));
            Assert.NotEqual(key, rule.GetKey("1.1.1.1 SESSIONID s GET /login?a=1 POST user=b"));
            // Only the first GET is replaced, so a GET inside a post value keeps a and b apart.
            Assert.NotEqual(rule.GetKey("1.1.1.1 GET /login POST user=GET a"), rule.GetKey("1.1.1.1 GET /login POST user=GET b"));
        }

        [Fact]
        public void IsBlackUrlGivesTheFirstRuleThatMatches()
        {
            // The second pattern GET /log also matches GET /login?a=1, so getting the first rule
            // back shows that list order wins.
            var settings = new AntiFloodModuleSettings { BlackUrls = { rule, new ThrottleUrl { Url = "GET /log" } } };

            Assert.Same(rule, settings.IsBlackUrl("GET /login?a=1", null));
            Assert.Null(settings.IsBlackUrl("GET /other", null));
        }
    }
}
