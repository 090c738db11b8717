/*
 * Runs the search engines against the stub for one address and checks the counts each adds to
 * InfoEntry, the decrypted results file and how a retried page ends.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Links.engines;
using NUnit.Framework;

namespace Links.Tests
{
    public class ParallelDownloaderTests
    {
        [Test]
        public void EveryEngineGathersTheLinksOfAnAddressIcerocketIncluded()
        {
            using (new StubWeb(5))
            {
                var info = new InfoEntry();
                // Number 3 selects parsed/linksresults3.txt, which is read back below, and the
                // limit is 100.
                var downloader = new ParallelDownloader(new UrlEntry("shop.example", 3), new Proxy(new Settings(1, 30, 3, 100, false)), 1, info, 100);

                downloader.processUrl();

                Assert.AreEqual(18, info.Icerocket);
                Assert.AreEqual(18, info.Exalead);
                Assert.AreEqual(6, info.Alexa);
                // 13 is the number of initial Google query pages, each expected to contribute 18
                // links.
                Assert.AreEqual(13 * 18, info.Google);
                CollectionAssert.AreEquivalent(StubWeb.Expected("shop.example"), StubWeb.Results(3));
            }
        }

        [Test]
        public void AlexaSearchesTheDomainOfASecureAddress()
        {
            using (new StubWeb(5))
            {
                var info = new InfoEntry();
                // An https address must still reach Alexa and give the same 6 links as the plain
                // address does.
                new Alexa(new UrlEntry("https://shop.example"), new Proxy(new Settings(1, 30, 3, 100, false)), info, new HashSet<string>(), 100).start();

                Assert.AreEqual(6, info.Alexa);
            }
        }

        [Test]
        public void IcerocketGivesUpAPageThatNeverComesBackWhole()
        {
            using (new StubWeb(5))
            {
                var info = new InfoEntry();
                var icerock = new SiteSpider.Icerock(new UrlEntry("news.example"), new Proxy(new Settings(1, 30, 3, 100, false)), info, new HashSet<string>(), 100);
                // Replacing urls leaves a single Google search page that the stub never returns
                // whole; start must end within 60 s after 26 counted retries.
                icerock.urls = new List<SearchURL> { new SearchURL("http://www.google.com/search?q=news.example") };

                Assert.IsTrue(Task.Run(() => icerock.start()).Wait(60000));
                Assert.AreEqual(26, info.Retries);
            }
        }
    }
}
