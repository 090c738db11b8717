/*
 * Tests HTML.getHtml and Proxy against the python stub that StubWeb starts. The cases cover
 * switching proxies after twenty pages, asking for the proxy list again until its server appears,
 * sending credentials to a private proxy and dropping a proxy that refuses connections. Private
 * proxy lists go to privateproxy.txt beside the executable before Proxy is built, and the TearDown
 * removes that file after every test.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Links.engines;
using NUnit.Framework;

namespace Links.Tests
{
    public class HTMLTests
    {
        private const string Page = "http://www.google.com/search?q='news.example'";

        /// <summary>
        /// Writes each line, in the address-user-password form the tests use, to privateproxy.txt
        /// with CRLF endings. It then builds a Proxy whose last Settings argument is true, so the
        /// file has to exist before that constructor runs.
        /// </summary>
        private static Proxy PrivateProxy(params string[] lines)
        {
            File.WriteAllText(Path.Combine(Application.StartupPath, "privateproxy.txt"), string.Join("\r\n", lines) + "\r\n");
            return new Proxy(new Settings(1, 30, 3, 100, true));
        }

        /// <summary>
        /// A port that nothing listens on.
        /// </summary>
        private static int FreePort()
        {
            // Port 0 lets the system choose an unused loopback port; stopping the listener right
            // after reading the port leaves it closed, so connections to it are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs after each test; File.Delete does nothing when the file is absent, so tests that
        /// never wrote the list pass through here too.
        /// </summary>
        [TearDown]
        public void RemovePrivateList()
        {
            File.Delete(Path.Combine(Application.StartupPath, "privateproxy.txt"));
        }

        [Test]
        public void APublicProxyIsPassedOverAfterTwentyPages()
        {
            using (new StubWeb(2))
            {
                var proxy = new Proxy(new Settings(1, 30, 3, 100, false));
                var info = new InfoEntry();
                // Makes 21 fetches through one shared Proxy and InfoEntry; getHtml sets info.Proxy
                // before its request, so each element records the proxy used for that page.
                var used = Enumerable.Range(0, 21).Select(i =>
                {
                    StringAssert.StartsWith("<!doctype html>", HTML.getHtml(new UrlEntry(Page), proxy, info));
                    return info.Proxy;
                }).ToList();

                // The first 20 pages must share one proxy and the 21st must use a different one.
                Assert.AreEqual(1, used.Take(20).Distinct().Count());
                Assert.AreNotEqual(used[0], used[20]);
            }
        }

        [Test]
        public void TheProxyListIsAskedForAgainUntilItsServerAnswers()
        {
            int port = FreePort();
            // Points the list request at a port nothing listens on, so the list request made while
            // the Proxy is built fails until the stub starts on that port two seconds later.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            var loading = Task.Run(() => new Proxy(new Settings(1, 30, 3, 100, false)));
            Thread.Sleep(2000);

            using (var web = new StubWeb(1, port: port))
            {
                // The stub opens that same port; the Proxy must finish loading within 30 s and
                // offer the stub's first proxy port first.
                Assert.IsTrue(loading.Wait(30000));
                Assert.AreEqual("127.0.0.1:" + web.ProxyPorts[0], loading.Result.getAvailableProxy(0).url);
            }
        }

        [Test]
        public void APrivateProxyGetsItsUserAndPassword()
        {
            using (var web = new StubWeb(1, "user", "secret"))
            {
                var info = new InfoEntry();
                string proxy = "127.0.0.1:" + web.ProxyPorts[0];

                // With matching credentials the page arrives and info.Proxy names that proxy; with
                // a wrong password getHtml catches the failure and returns an empty string.
                StringAssert.StartsWith("<!doctype html>", HTML.getHtml(new UrlEntry(Page), PrivateProxy(proxy + "-user-secret"), info));
                Assert.AreEqual(proxy, info.Proxy);
                Assert.AreEqual("", HTML.getHtml(new UrlEntry(Page), PrivateProxy(proxy + "-user-wrong"), info));
            }
        }

        [Test]
        public void AProxyThatRefusesConnectionsIsDropped()
        {
            // The dead proxy is listed first; getHtml marks a proxy not alive when its request
            // fails.
            string dead = "127.0.0.1:" + FreePort();

            using (var web = new StubWeb(1))
            {
                var proxy = PrivateProxy(dead + "-a-b", "127.0.0.1:" + web.ProxyPorts[0] + "-a-b");
                var info = new InfoEntry();
                var pages = Enumerable.Range(0, 8).Select(i => HTML.getHtml(new UrlEntry(Page), proxy, info)).ToList();

                // At most the fetch through the dead proxy may come back empty; the last page and
                // info.Proxy must come from the live one.
                Assert.LessOrEqual(pages.Count(page => page == ""), 1);
                StringAssert.StartsWith("<!doctype html>", pages.Last());
                Assert.AreEqual("127.0.0.1:" + web.ProxyPorts[0], info.Proxy);
            }
        }
    }
}
