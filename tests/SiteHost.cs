/*
 * Builds a throwaway ASP.NET application in a random temp folder, with the repository's
 * web.config, the given settings JSON and the needed assemblies, then hosts it in its own
 * application domain. SiteHost derives from MarshalByRefObject so tests can call Get across that
 * domain boundary, and each Start therefore also begins with a fresh settings cache. Get feeds a
 * fake request through HttpRuntime and returns its status code.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace AntiFloodTests
{
    public class SiteHost : MarshalByRefObject
    {
        /// <summary>
        /// AntiFloodTests.dll is copied too, since the host creates SiteHost inside the new site.
        /// </summary>
        private static readonly string[] BIN_FILES = { "AntiFlood.dll", "Newtonsoft.Json.dll", "AntiFloodTests.dll" };

        public static SiteHost Start(string settings, out string site)
        {
            site = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            Directory.CreateDirectory(Path.Combine(site, "App_Data"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../site/web.config"), Path.Combine(site, "web.config"));
            File.WriteAllText(Path.Combine(site, "App_Data", "AntiFloodSettings.json"), settings);

            foreach (var file in BIN_FILES)
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(site, "bin", file));
            }

            return (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);
        }

        public int Get(string ip, string page, string query)
        {
            var request = new Request(ip, page, query);
            HttpRuntime.ProcessRequest(request);
            // ProcessRequest can return before the pipeline finishes; EndOfRequest sets Done.
            request.Done.WaitOne();

            return request.Status;
        }

        private class Request : SimpleWorkerRequest
        {
            private readonly string ip;

            public readonly ManualResetEvent Done = new ManualResetEvent(false);

            public int Status;

            public Request(string ip, string page, string query) : base(page, query, TextWriter.Null)
            {
                this.ip = ip;
            }

            public override string GetRemoteAddress()
            {
                return ip;
            }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                Status = statusCode;
            }

            public override void EndOfRequest()
            {
                Done.Set();
            }
        }
    }
}
