using System.Collections.Generic;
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
                var downloader = new ParallelDownloader(new UrlEntry("shop.example", 3), new Proxy(new Settings(1, 30, 3, 100, false)), 1, info, 100);

                downloader.processUrl();

                Assert.AreEqual(18, info.Icerocket);
                Assert.AreEqual(18, info.Exalead);
                Assert.AreEqual(6, info.Alexa);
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
                new Alexa(new UrlEntry("https://shop.example"), new Proxy(new Settings(1, 30, 3, 100, false)), info, new HashSet<string>(), 100).start();

                Assert.AreEqual(6, info.Alexa);
            }
        }
    }
}
