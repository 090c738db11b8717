/*
 * Collects sites that link to the target address by walking numbered Alexa "linksin" result pages,
 * fetching each through the shared Proxy helper. The constructor builds the page queue in urls
 * from the link limit, and start works through it, adding every extracted name to the link set it
 * was given. That set is the same one the other engines of a ParallelDownloader fill. Pages move
 * from "free" to "downloading" to "finished", and progress goes to a per-address registry value
 * and to the shared InfoEntry counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using Microsoft.Win32;
using System.Threading;
using System.Security.Cryptography;
using Links.engines;

namespace Links
{
    class Alexa : Engine
    {
        private UrlEntry url { get; set; }
        private KeyValuePair<string, string>[] searchUrls { get; set; }

        /// <summary>
        /// A page whose retry count passes this value is marked finished and skipped.
        /// </summary>
        private int max_atemps_to_retrieve = 25;
        private RegistryKey regHandler;

        private Random r = new Random();

        /// <summary>
        /// The constructor replaces this with the caller's set, so every addition lands in the
        /// caller's collection.
        /// </summary>
        public HashSet<string> all_links = new HashSet<string>();
        public List<SearchURL> urls = new List<SearchURL>();

        private InfoEntry info;
        private Proxy proxy { get; set; }

        public int urlsLimit;

        public Alexa(UrlEntry url, Proxy proxy, InfoEntry info, HashSet<string> urls, int limit)
        {
            this.info = info;
            this.urlsLimit = limit;
            this.url = url;
            this.all_links = urls;
            this.proxy = proxy;
            this.status = "ready";
            // Opens or creates a current-user registry key where the running link count is
            // published under a name built from the address number.
            this.regHandler = Registry.CurrentUser.CreateSubKey(@"Software\BriviRio\SeoDecompiler\");
            getSearchUrls();
        }
        public override void start()
        {
            // Status becomes "finished" only after downloadUrls returns, so while it runs the
            // engine still reads "ready" to other tasks.
            downloadUrls();
            status = "finished";
        }
        public override void getPageLinks()
        {

        }
        private void downloadUrls()
        {
            // The loop ends when getFreeURL returns null, or earlier through one of the returns
            // below.
            SearchURL url = getFreeURL();
            while (url != null)
            {
                if (url.retries > max_atemps_to_retrieve)
                {
                    url.status = "finished";
                    url = getFreeURL();
                    continue;
                }
                string html = HTML.getHtml(new UrlEntry(url.url), proxy, info);
                // A response that does not start with a doctype and end with "</html>\n" counts as
                // a failed fetch. The same page is retried after a random 500–999 ms pause,
                // because continue keeps url.
                if (!html.StartsWith(@"<!DOCTYPE") || !html.EndsWith("</html>\n"))
                {
                    info.Retries++;
                    url.retries++;
                    Thread.Sleep(r.Next(500, 1000));
                    continue;
                }
                string[] links = getLinksWeb(html);
                // The first page that yields no links ends the whole run, and that page stays
                // marked "downloading".
                if (links.Count() == 0) return;
                foreach (string url_in_page in links)
                {
                    all_links.Add(url_in_page);
                }
                regHandler.SetValue("downloadResults" + this.url.number, all_links.Count);
                info.Alexa += links.Count();
                // Stops once the shared set holds more than the limit, even if pages remain
                // queued.
                if (all_links.Count > urlsLimit) 
                {
                    return;
                }
                url.status = "finished";
                Thread.Sleep(500);
                url = getFreeURL();
            }
        }
        private SearchURL getFreeURL()
        {
            SearchURL url = urls.Where(c => c.status == "free").FirstOrDefault();
            if (url != null)
            {
                url.status = "downloading";
            }
            else
            {
                // When no page is free, the first page still marked "downloading" is handed out
                // again, so tasks sharing this engine can fetch the same page. Null comes back
                // once that page has used up its retries.
                url = urls.Where(c => c.status == "downloading").FirstOrDefault();
                if (url != null)
                    if (url.retries > max_atemps_to_retrieve) return null;
            }
            return url;
        }
        private void getSearchUrls()
        {
            string url = this.url.url;
            if (url.StartsWith("http://")) url = url.Substring("http://".Length);
            if (url.StartsWith("https://")) url = url.Substring("https://".Length);
            if (url.StartsWith("www.")) url = url.Substring("www.".Length);

            string pattern = @"http://www.alexa.com/site/linksin;-PAGE-/" + Uri.EscapeUriString(url);
            // Queues one page per 20 links of limit. A limit of 100 gives pages 0 to 4, and a
            // limit under 20 queues none, so start ends at once.
            for (int i = 0; i < urlsLimit/20; ++i)
            {
                urls.Add(new SearchURL(pattern.Replace("-PAGE-", i.ToString())));
            }
        }
        private string[] getLinksWeb(string html)
        {
            HtmlDocument doc = new HtmlDocument();
            List<string> links = new List<string>();
            try
            {
                doc.LoadHtml(html);
                // Any exception while parsing or selecting, including a null node set, is
                // swallowed and the method returns whatever links it gathered, possibly none.
                var nodes = doc.DocumentNode.SelectNodes("//div[@class='site-listing']//p").ToList();
                if (nodes.Count != 0)
                {
                    foreach (HtmlNode node in nodes)
                    {
                        links.Add(node.InnerText.Replace("\n", "").Trim());
                    }
                }
            }
            catch (Exception)
            {
            }
            return links.ToArray();
        }
    }
}
