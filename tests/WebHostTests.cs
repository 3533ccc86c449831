/*
 * Tests that need the ASP.NET runtime. A class fixture copies the example site's web.config and
 * Default.aspx, together with the test run's DLLs, into a new temporary folder, and hosts it with
 * ApplicationHost, which returns a proxy to a SiteDomain created inside the hosted domain. Test
 * bodies are passed to SiteDomain.Run so that they execute where the site's HttpRuntime and cache
 * live. The cache test creates its own current HttpContext. The flood test pushes SiteRequest
 * objects through HttpRuntime until the site stops answering 200, then reads the block log that
 * the site wrote under FileManager.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Library.Core.CacheManager;
using Xunit;

namespace Library.Core.Tests
{
    /// <summary>
    /// A copy of example/ in a temporary folder, with this test's DLLs in its bin/, hosted in an
    /// ASP.NET application domain. Run hands a static lambda to that domain and runs it there.
    /// </summary>
    public class ExampleSiteHost : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name gives each fixture its own site folder.
        /// </summary>
        public readonly string SitePath = Path.Combine(Path.GetTempPath(), "library-core-site-" + Guid.NewGuid().ToString("N"));
        public readonly SiteDomain Domain;

        public ExampleSiteHost()
        {
            string example = Path.Combine(RepositoryRoot.Path, "example");
            Directory.CreateDirectory(Path.Combine(SitePath, "bin"));
            // FileManager is created up front because the flood test reads BlockIP.txt from it.
            Directory.CreateDirectory(Path.Combine(SitePath, "FileManager"));
            foreach (string file in new[] { "web.config", "Default.aspx" })
                File.Copy(Path.Combine(example, file), Path.Combine(SitePath, file));
            // CreateApplicationHost needs the assembly holding SiteDomain in the site's bin
            // folder, and the library's DLLs must be there too for the hosted code to load.
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(dll, Path.Combine(SitePath, "bin", Path.GetFileName(dll)));
            Domain = (SiteDomain)ApplicationHost.CreateApplicationHost(typeof(SiteDomain), "/", SitePath);
        }

        public void Dispose()
        {
            // Only the folder is deleted; the hosted domain itself is not unloaded here.
            Directory.Delete(SitePath, true);
        }
    }

    public class SiteDomain : MarshalByRefObject
    {
        public void Run(Action action)
        {
            // The caller holds a proxy, so this call crosses from the test domain and runs the
            // delegate inside the site's domain.
            action();
        }

        public override object InitializeLifetimeService()
        {
            // A null lifetime service gives the remoting object an unlimited lease, so the proxy
            // stays usable for the whole test class instead of expiring after the default lease.
            return null;
        }
    }

    /// <summary>A request to the hosted site that keeps its status and body and tells when it ends.</summary>
    public class SiteRequest : SimpleWorkerRequest
    {
        /// <summary>
        /// ProcessRequest can return before the request has finished. EndOfRequest sets this event,
        /// and Send waits on it for up to 60 seconds before reading the status and body.
        /// </summary>
        readonly ManualResetEvent _ended = new ManualResetEvent(false);
        readonly StringWriter _body;
        /// <summary>
        /// Stays 0 if the runtime never calls SendStatus.
        /// </summary>
        int _status;

        /// <summary>
        /// Requests the page with an empty query string; the base class writes the response body
        /// into the given writer.
        /// </summary>
        SiteRequest(string page, StringWriter body) : base(page, "", body)
        {
            _body = body;
        }

        public static int Send(string page, out string body)
        {
            SiteRequest request = new SiteRequest(page, new StringWriter());
            HttpRuntime.ProcessRequest(request);
            request._ended.WaitOne(TimeSpan.FromSeconds(60));
            body = request._body.ToString();
            return request._status;
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            _status = statusCode;
        }

        public override void EndOfRequest()
        {
            _ended.Set();
        }
    }

    public class WebHostTests : IClassFixture<ExampleSiteHost>
    {
        readonly ExampleSiteHost _site;

        public WebHostTests(ExampleSiteHost site)
        {
            _site = site;
        }

        static void InRequest()
        {
            // Gives the cache calls a current HttpContext, built over a request whose output is
            // discarded.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("Default.aspx", "", TextWriter.Null));
        }

        [Fact]
        public void CacheSetsGetsRemovesAndResets()
        {
            _site.Domain.Run(() =>
            {
                InRequest();
                // "page.user.3" contains "user." but does not start with it, and
                // ResetPrefix("user.") must still remove it along with user.2, while "menu" stays;
                // Reset then clears everything.
                library_DataCache.SetCache("user.1", "Ann");
                library_DataCache.SetCache("user.2", "Bob", 5);
                library_DataCache.SetCache("page.user.3", "Cy");
                library_DataCache.SetCache_ReLoad("menu", "top", 1);
                Assert.Equal("Ann", library_DataCache.GetCache("user.1"));
                Assert.Equal("Bob", library_DataCache.GetCache("user.2"));
                Assert.Equal("top", library_DataCache.GetCache("menu"));

                library_DataCache.RemoveCache("user.1");
                Assert.Null(library_DataCache.GetCache("user.1"));

                library_DataCache.ResetPrefix("user.");
                Assert.Null(library_DataCache.GetCache("user.2"));
                Assert.Null(library_DataCache.GetCache("page.user.3"));
                Assert.Equal("top", library_DataCache.GetCache("menu"));

                library_DataCache.Reset();
                Assert.Null(library_DataCache.GetCache("menu"));

                // The 0.01 argument must be short enough that the entry has expired by the end of
                // the 1.5-second sleep, unlike "menu" with 1, which was still readable.
                library_DataCache.SetCache_ReLoad("news", "today", 0.01);
                Thread.Sleep(1500);
                Assert.Null(library_DataCache.GetCache("news"));
            });
        }

        [Fact]
        public void FloodingAddressIsBlockedWithThe403PageAndLogged()
        {
            _site.Domain.Run(() =>
            {
                string body;
                // The first request succeeds, and the page renders a language option whose value
                // is "vie".
                Assert.Equal(200, SiteRequest.Send("Default.aspx", out body));
                Assert.Contains("<option value=\"vie\">", body);
                int served = 1;
                // Sends requests until one is not 200 or 300 have been answered. The test passes
                // only if blocking starts after 110 to 299 successful requests and the refused
                // response's body names the loopback address.
                while (served < 300 && SiteRequest.Send("Default.aspx", out body) == 200)
                    served++;
                Assert.InRange(served, 110, 299);
                Assert.Contains("127.0.0.1", body);
                // A further request is refused with 403, so the block persists after it starts.
                Assert.Equal(403, SiteRequest.Send("Default.aspx", out body));
            });
            // Read after Run has returned, from the test domain, through the shared site folder;
            // the site logs the address after the "IP Dos :" prefix.
            string log = File.ReadAllText(Path.Combine(_site.SitePath, "FileManager", "BlockIP.txt"));
            Assert.Contains("IP Dos :127.0.0.1", log);
        }
    }
}
