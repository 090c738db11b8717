/*
 * Collects the addresses of pages that link to the target from numbered Icerocket search result
 * pages, fetched through the shared Proxy helper. The constructor queues result pages 0 to 99 in
 * urls through getPageLinks. start then works through them and adds each page's main links to the
 * set shared with the other engines. Pages move from "free" to "downloading" to "finished" with
 * per-page retry counts. A no-results message or the shared link limit ends the run, and progress
 * goes to a per-address registry value and to InfoEntry.Icerocket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Microsoft.Win32;
using System.Threading;
using System.Security.Cryptography;
using Links;
using Links.engines;

namespace SiteSpider
{
    class Icerock : Engine
    {
        private UrlEntry url { get; set; }
        private Proxy proxy { get; set; }

        public int urlsLimit { get; set; }
        /// <summary>
        /// Holds a single "link:" query page, filled by initSearchUrls and handed out only by
        /// getFreeSearchUrl.
        /// </summary>
        private List<SearchURL> searchUrls = new List<SearchURL>();

        private int max_atemps_to_retrieve = 25;
        private RegistryKey regHandler;

        private Random r = new Random();

        public HashSet<string> all_links = new HashSet<string>();
        public List<SearchURL> urls = new List<SearchURL>();

        private InfoEntry info;

        public Icerock(UrlEntry url, Proxy proxy, InfoEntry info,  HashSet<string> urls, int limit)
        {
            this.info = info;
            this.urlsLimit = limit;
            this.url = url;
            this.all_links = urls;
            this.proxy = proxy;
            this.status = "ready";
            this.regHandler = Registry.CurrentUser.CreateSubKey(@"Software\BriviRio\SeoDecompiler\");
            initSearchUrls();
            getPageLinks();
        }
        private void initSearchUrls()
        {
            searchUrls = new List<SearchURL>();
            searchUrls.Add(new SearchURL(@"http://www.icerocket.com/search?p=1&q=link:" + url.url));
        }
        public override void start()
        {
            urls = urls.Distinct().ToList();
            // With no queued pages, the engine is marked finished without fetching anything.
            if (urls.Count == 0)
            {
                status = "finished";
                return;
            }
            downloadUrls();
            status = "finished";

        }
        private void downloadUrls()
        {
            SearchURL url = getFreeURL();
            while (url != null)
            {
                if (url.status == "finished")
                {
                    url = getFreeURL();
                    continue;
                }
                if (url.retries > max_atemps_to_retrieve)
                {
                    url.status = "finished";
                    url = getFreeURL();
                    continue;
                }
                // Checked before each fetch as well as after, so an engine started after the
                // shared set passed the limit fetches nothing.
                if (all_links.Count > urlsLimit) return;
                string html = HTML.getHtml(new UrlEntry(url.url), proxy, info);
                // Unlike Alexa, this expects "</html>" with no trailing newline, and a failed
                // fetch is retried at once without a pause.
                if (!html.StartsWith(@"<!DOCTYPE") || !html.EndsWith("</html>"))
                {
                    info.Retries++;
                    url.retries++;
                    continue;
                }
                string[] links = getLinksIcerocket(html);
                // A page with no links counts as a retry. If the page shows the no-results
                // message, the whole run stops instead of trying later pages.
                if (links.Count() == 0)
                {
                    info.Retries++;
                    url.retries++;
                    if (isNoSearchResults(html)) return;
                    continue;
                }
                foreach (string url_in_page in links)
                {
                    all_links.Add(url_in_page);
                }
                regHandler.SetValue("downloadResults" + this.url.number, all_links.Count);
                info.Icerocket += links.Count();
                if (all_links.Count > urlsLimit) return;
                Thread.Sleep(r.Next(500, 1000));
                url.status = "finished";
                url = getFreeURL();
            }
        }
        private bool isNoSearchResults(string html)
        {
            string[] patterns = { @"We didn't find any posts containing" };
            foreach (string pattern in patterns)
            {
                Regex r = new Regex(pattern);
                Match m = r.Match(html);
                if (m.Success) return true;
            }
            return false;
        }
        private SearchURL getFreeURL()
        {
            SearchURL url = urls.Where(c => c.status == "free").FirstOrDefault();
            
            if (url != null) url.status = "downloading";
            else
            {
                url = urls.Where(c => c.status == "downloading").FirstOrDefault();
                if(url!=null)
                if (url.retries > max_atemps_to_retrieve) return null;
            }
            return url;
        }
        public SearchURL getFreeSearchUrl()
        {
            SearchURL url = null;
            
            // The constructor queues 100 pages, so this returns null unless urls has been cut
            // below 9 entries.
            if (urls.Count >= 9)
                return null;
            url = searchUrls.Where(c => c.status == "free").FirstOrDefault();
            
            if (url != null) url.status = "downloading";
            else
            {
                url = searchUrls.Where(c => c.status == "downloading").FirstOrDefault();
                if (url != null)
                if (url.retries > max_atemps_to_retrieve) return null;
            }
            return url;
        }
        public override void getPageLinks()
        {
            // Replaces -PAGE- with 0 to 99. Unlike the single query in initSearchUrls, this query
            // has no "link:" prefix.
            string pattern = "http://www.icerocket.com/search?p=-PAGE-&q=" + Uri.EscapeUriString(this.url.url);
            for (int i = 0; i < 100; ++i)
            {
                urls.Add(new SearchURL(pattern.Replace("-PAGE-", i.ToString())));
            }
        }
        private string[] getLinksIcerocket(string html)
        {
            List<string> links = new List<string>();
            // Captures the href of anchors whose markup starts exactly with class="main_link"
            // followed by href. Other attribute orders or quote styles do not match.
            string link_pattern = @"<a class=""main_link"" href=""([^""]+)""";
            Regex r = new Regex(link_pattern);
            MatchCollection matches = r.Matches(html);
            foreach (Match m in matches)
            {
                links.Add(m.Groups[1].Value); 
            }
            return links.ToArray();
        }
    }
}
