/*
 * Queries Google and Exalead for pages that link to or mention one address, and gathers the
 * distinct result links into a set it shares with the caller. Each engine's constructor builds its
 * first search requests and immediately runs getPageLinks. For Google, getPageLinks fetches those
 * query pages and queues the further result pages it finds. For Exalead, it only queues numbered
 * result pages. A later call to start fetches the queued pages through downloadUrls, which keeps
 * asking getFreeURL for the next entry, using status strings that move from free to downloading to
 * finished.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Linq;

namespace Links
{
    namespace engines
    {
        /// <summary>
        /// Common shape of an engine: status is "ready" after construction and "finished" when
        /// start returns, while each subclass's constructor already runs getPageLinks.
        /// </summary>
        public abstract class Engine
        {            
           
            public string status;

            public abstract void start();

            public abstract void getPageLinks();
        }
    }

    /// <summary>
    /// Gathers link results for one address from several Google domains; the constructor blocks
    /// until the first pass of requests in getPageLinks has ended.
    /// </summary>
    class Google: Links.engines.Engine
    {
        RegistryKey regHandler;
        InfoEntry info;

        private UrlEntry url { get; set; }

        private Links.engines.Proxy proxy { get; set; }

        /// <summary>
        /// Initial query pages, consumed by getPageLinks, while follow-up result pages go into urls
        /// for start.
        /// </summary>
        private List<SearchURL> searchUrls = new List<SearchURL>();

        /// <summary>
        /// Once all_links holds more than this many entries, downloadUrls stops early.
        /// </summary>
        public int urlsLimit;

        /// <summary>
        /// An entry is marked finished once its retries pass this value, so it gets at most 26
        /// fetch attempts, made with retries 0 through 25.
        /// </summary>
        int max_atemps_to_retrieve = 25;
        Random r = new Random();

        /// <summary>
        /// The constructor replaces this with the caller's set, so found links land there and a
        /// repeated link string is stored once.
        /// </summary>
        public HashSet<String> all_links = new HashSet<string>();

        /// <summary>
        /// Follow-up result pages found through pagination links; start deduplicates and downloads
        /// them.
        /// </summary>
        public List<SearchURL> urls = new List<SearchURL>();

        public Google(UrlEntry url, Links.engines.Proxy proxy, InfoEntry info, HashSet<String> urls, int limit)
        {
            this.info = info;
            this.urlsLimit = limit;

            this.url = url;
            this.all_links = urls;
            this.proxy = proxy;

            this.status = "ready";

            // CreateSubKey opens the key under the current user, or creates it if absent;
            // downloadUrls writes progress values through it.
            regHandler = Registry.CurrentUser.CreateSubKey("Software\\BriviRio\\SeoDecompiler\\");

            initSearchUrls();

            // This must run after initSearchUrls because it draws its work from searchUrls; it
            // fills urls for a later start.
            getPageLinks();
        }

        private void initSearchUrls()
        {
            searchUrls = new List<SearchURL>();
            // The first query searches the address as quoted text with num=100; the rest use the
            // link: operator on several country domains with varying region parameters.
            searchUrls.Add(new SearchURL("http://www.google.com/search?prmd=iv&filter=0&num=100&q='" + this.url.url + "'", null));

            searchUrls.Add(new SearchURL("http://www.google.com/search?prmd=iv&num=100&tbs=blg:1&q=link:'" + this.url.url + "'", null));
            searchUrls.Add(new SearchURL("http://www.google.com/search?prmd=iv&num=100&tbs=dsc:1&q=link:'" + this.url.url + "'", null));

            searchUrls.Add(new SearchURL("http://www.google.de/search?num=100&tbs=dsc:1&q=link:'" + this.url.url + "'&lr=DE&gl=DE&cr=DE", null));
            searchUrls.Add(new SearchURL("http://www.google.it/search?num=100&tbs=dsc:1&q=link:'" + this.url.url + "'&lr=IT&gl=IT&cr=IT", null));
            searchUrls.Add(new SearchURL("http://www.google.es/search?num=100&tbs=dsc:1&q=link:'" + this.url.url + "'&lr=ES&gl=ES&cr=ES", null));
            searchUrls.Add(new SearchURL("http://www.google.fr/search?num=100&tbs=dsc:1&q=link:'" + this.url.url + "'&lr=FR&gl=FR&cr=FR", null));

            searchUrls.Add(new SearchURL("http://www.google.de/search?num=100&tbs=dsc:1&q=link:'" + this.url.url + "'&countryDE&cr=countryDE", null));
            searchUrls.Add(new SearchURL("http://www.google.it/search?num=100&tbs=dsc:1&q=link:'" + this.url.url + "'&countryIT&cr=countryIT", null));
            searchUrls.Add(new SearchURL("http://www.google.es/search?num=100&tbs=dsc:1&q=link:'" + this.url.url + "'&countryES&cr=countryES", null));
            searchUrls.Add(new SearchURL("http://www.google.fr/search?num=100&tbs=dsc:1&q=link:'" + this.url.url + "'&countryFR&cr=countryFR", null));

            searchUrls.Add(new SearchURL("http://www.google.hk/search?num=100&tbs=dsc:1&q=link:'" + this.url.url + "'&countryHK&cr=countryHK", null));
            searchUrls.Add(new SearchURL("http://www.google.ru/search?num=100&tbs=dsc:1&q=link:'" + this.url.url + "'&countryRU&cr=countryRU", null));
        }

        public override void start()
        {
            // Distinct uses reference equality, since SearchURL defines no Equals, so two entries
            // holding the same url string both remain.
            urls = urls.Distinct().ToList();

            // With no follow-up pages queued, start finishes without making any request.
            if (urls.Count() == 0)
            {
                this.status = "finished";
                return;
            }

            this.downloadUrls();
            this.status = "finished";
        }

        private void downloadUrls()
        {
            // getFreeURL marks the entry downloading; the loop keeps working on that same entry
            // until it is finished or given up.
            SearchURL url = this.getFreeURL();

            while (url != null)
            {
                if (url.status == "finished")
                {
                    url = this.getFreeURL();
                    continue;
                }

                if (url.retries > max_atemps_to_retrieve)
                {
                    url.status = "finished";
                    url = this.getFreeURL();
                    continue;
                }

                // The page is fetched through the shared proxy and InfoEntry; the UrlEntry
                // numbered 0 only wraps the address for this call.
                string html = HTML.getHtml(new UrlEntry(url.url,0), this.proxy, this.info);

                // An empty response counts as a failed attempt, and the same entry is fetched
                // again on the next pass with no pause.
                if (html == "")
                {
                    info.Retries++;
                    url.retries++;
                    continue;
                }

                string[] links = this.getLinksWeb(html);

                // A page without result links is treated like a failed fetch.
                if (links.Count() == 0)
                {
                    info.Retries++;
                    url.retries++;
                    continue;
                }

                foreach (string link in links)
                {
                    all_links.Add(link);
                }

                // Stores the running size of the shared set under downloadResults plus the
                // address's number, for example downloadResults3 for the fourth input line.
                regHandler.SetValue("downloadResults" + this.url.number, this.all_links.Count);

                // Adds the page's raw link count, repeats included, so info.Google can exceed the
                // set's size.
                info.Google += links.Count();

                // Returning here leaves the current entry downloading and skips the pause; with a
                // limit of 200, the page that lifts the set from 190 to 290 links ends the run.
                if (this.all_links.Count > this.urlsLimit)
                {
                    return;
                }

                url.status = "finished";

                Thread.Sleep(500);

                url = this.getFreeURL();

            }

        }

        /// <summary>
        /// Returns the first free entry of urls after switching it to downloading, or else the
        /// first entry already downloading so it can be retried; null when none is left or that
        /// entry has more than max_atemps_to_retrieve retries.
        /// </summary>
        private SearchURL getFreeURL()
        {
            SearchURL url = this.urls.Where(c => c.status == "free").FirstOrDefault();

            if (url != null)
            {
                url.status = "downloading";

                return url;
            }
            else
            {
                url = this.urls.Where(c => c.status == "downloading").FirstOrDefault();

                if (url != null)
                    if (url.retries > max_atemps_to_retrieve)
                        return null;

            }

            return url;
        }

        /// <summary>
        /// Same selection as getFreeURL, but over the initial query pages in searchUrls.
        /// </summary>
        public SearchURL getFreeSearchUrl()
        {
            SearchURL url = this.searchUrls.Where(c => c.status == "free").FirstOrDefault();

            if (url != null)
            {
                url.status = "downloading";

                return url;
            }
            else
            {
                url = this.searchUrls.Where(c => c.status == "downloading").FirstOrDefault();

                if (url != null)
                    if (url.retries > max_atemps_to_retrieve)
                        return null;

            }

            return url;
        }

        /// <summary>
        /// Fetches each initial query page, adds its result links to the shared set and queues its
        /// pagination links into urls; the loop ends when getFreeSearchUrl returns null.
        /// </summary>
        public override void getPageLinks()
        {
            SearchURL url = getFreeSearchUrl();

            while (url != null)
            {
                if (url.status == "finished")
                {
                    url = this.getFreeSearchUrl();
                    continue;
                }

                if (url.retries > max_atemps_to_retrieve)
                {
                    url.status = "finished";
                    url = this.getFreeSearchUrl();
                    continue;
                }

                string html = HTML.getHtml(new UrlEntry(url.url, 0), this.proxy, this.info);

                // Only a response starting with a lowercase doctype and ending with the closing
                // html tag counts as a whole page; anything else, an empty string included, is
                // retried.
                if (!html.StartsWith("<!doctype") || !html.EndsWith("</html>"))
                {
                    info.Retries++;
                    url.retries++;
                    continue;
                }

                // A page stating there are no results ends that query without counting a retry.
                if (isNoSearchResults(html))
                {
                    url.status = "finished";
                    url = this.getFreeSearchUrl();
                    continue;
                }

                string[] links = this.getLinksWeb(html);

                if (links.Count() == 0)
                {
                    info.Retries++;
                    url.retries++;
                    continue;
                }

                foreach (string link in links)
                {
                    all_links.Add(link);
                }


                // Links from this first pass are counted here but, unlike in downloadUrls, neither
                // written to the registry nor checked against urlsLimit.
                info.Google += links.Count();


                HtmlDocument hdoc = new HtmlDocument();
                hdoc.LoadHtml(html);

                List<HtmlNode> nextPages;
                
                // Any exception in this block continues the loop with the same entry, still
                // downloading and with its retries unchanged.
                try
                {
                    // Anchors whose class is exactly "fl" are taken as links to more result pages;
                    // SelectNodes returns null when no anchor has a class, which means none.
                    nextPages = (hdoc.DocumentNode.SelectNodes("//a[@class]") ?? new HtmlNodeCollection(null)).Where(c => c.Attributes["class"].Value == "fl").ToList();

                    if (nextPages.Count() != 0)
                    {
                        Regex r = new Regex(@"(http://www.google\..*?)/");
                        var m = r.Match(url.url);

                        foreach (HtmlNode node in nextPages.Where(c => c.GetAttributeValue("href", "").StartsWith("/search")))
                        {
                            // DeEntitize turns entities such as &amp; in the href back into plain
                            // characters before the page is queued.
                            urls.Add(new SearchURL(m.Groups[1].Value + HtmlEntity.DeEntitize(node.Attributes["href"].Value), null));
                        }
                    }
                }
                catch (Exception) { continue; }

                url.status = "finished";

                Thread.Sleep(500);

                url = this.getFreeSearchUrl();
            }

        }


        /// <summary>
        /// Looks for known no-result phrases in English, German, Italian, Spanish and French; each
        /// phrase serves as a regex pattern, which matches literally because none holds a regex
        /// metacharacter.
        /// </summary>
        private bool isNoSearchResults(string html)
        {
            string[] checks = new string[] {"did not match any documents","übereinstimmenden Dokumente gefunden",
                                             "non ha prodotto risultati in nessun documento", "no obtuvo ningún resultado",
                                             " aux termes de recherche spécifiés"};
            Regex r;
            Match m;

            foreach (string check in checks)
            {
                r = new Regex(check);
                m = r.Match(html);

                if (m.Success)
                    return true;
            }

            return false;
        }

        private string[] getLinksWeb(string html)
        {
            HtmlDocument hdoc = new HtmlDocument();

            List<string> links = new List<string>();

            Regex reg = new Regex("/url\\?q=(.*?)\\&");

            // Any exception, such as no matching h3 nodes or an anchor without href, returns the
            // links gathered up to that point.
            try
            {

                hdoc.LoadHtml(html);

                List<HtmlNode> linksNodes = hdoc.DocumentNode.SelectNodes("//h3[@class='r']//a").ToList();

                if (linksNodes.Count() != 0)
                {

                    foreach (HtmlNode node in linksNodes)
                    {
                        string link = node.Attributes["href"].Value;

                        var m = reg.Match(link);
                        if (m.Success)
                        {
                            links.Add(m.Groups[1].Value);
                        }
                        else
                            links.Add(link);
                    }
                }
            }
            catch (Exception) { return links.ToArray(); }

            return links.ToArray();
        }
    }

    /// <summary>
    /// One input address with its state; Main claims entries whose status is free, and number names
    /// registry values and indexes infoRecords.
    /// </summary>
    public class UrlEntry
    {
        public int resultCode;
        public string url;
        public string status { get; set; }
        public int retries;
        public string GoogleNextUrl="";
        public int number;
        public int downloadedUrls;

        public List<String> retrievedUrls;

        public UrlEntry(string url, int number = 0)
        {
            this.url = url;
            this.number = number;

            resultCode = -3;
            this.retries = 0;
            this.downloadedUrls = 0;
            this.status = "free";

            retrievedUrls = new List<string>();
        }
    }

    /// <summary>
    /// One search page to fetch; status goes from free to downloading to finished, and retries
    /// counts its failed fetches.
    /// </summary>
    public class SearchURL
    {

        public string url;

        public string status { get; set; }
        public int retries { get; set; }

        /// <summary>
        /// Both engines construct every SearchURL with null here.
        /// </summary>
        public Links.engines.GetLinksDelegate parserMethod;

        public SearchURL(string url, Links.engines.GetLinksDelegate parserMethod = null)
        {
            this.parserMethod = parserMethod;
            this.url = url;
            this.status = "free";
            this.retries = 0;
        }
    }

    /// <summary>
    /// Gathers result links for one address from Exalead; its constructor makes no request and only
    /// queues numbered result pages.
    /// </summary>
    class Exalead : Links.engines.Engine
    {
        RegistryKey regHandler;
        InfoEntry info;

        private UrlEntry url { get; set; }
        private Links.engines.Proxy proxy { get; set; }
        private List<SearchURL> searchUrls = new List<SearchURL>();

        public int urlsLimit;

        int max_atemps_to_retrieve =25;
        Random r = new Random();

        public HashSet<String> all_links = new HashSet<string>();

        public List<SearchURL> urls = new List<SearchURL>();

        public Exalead(UrlEntry url, Links.engines.Proxy proxy, InfoEntry info, HashSet<String> urls, int limit)
        {
            this.info = info;
            this.urlsLimit = limit;

            this.url = url;
            this.all_links = urls;
            this.proxy = proxy;

            this.status = "ready";

            regHandler = Registry.CurrentUser.CreateSubKey("Software\\BriviRio\\SeoDecompiler\\");

            initSearchUrls();

            getPageLinks();
        }

        private void initSearchUrls()
        {
            searchUrls = new List<SearchURL>();
            searchUrls.Add(new SearchURL("http://www.exalead.com/search/web/results/?q=" + this.url.url + "&elements_per_page=15", null));

        }

        public override void start()
        {
            urls = urls.Distinct().ToList();

            if (urls.Count() == 0)
            {
                this.status = "finished";
                return;
            }

            this.downloadUrls();
            this.status = "finished";
        }

        private void downloadUrls()
        {
            
            SearchURL url = this.getFreeURL();

            while (url != null)
            {
                if (url.status == "finished")
                {
                    url = this.getFreeURL();
                    continue;
                }

                if (url.retries > max_atemps_to_retrieve)
                {
                    url.status = "finished";
                    url = this.getFreeURL();
                    continue;
                }

                string html = HTML.getHtml(new UrlEntry(url.url, 0), this.proxy, this.info);

                // The response must begin with four newlines and an uppercase doctype and end with
                // the closing html tag plus one newline; anything else is retried.
                if (!html.StartsWith("\n\n\n\n<!DOCTYPE") || !html.EndsWith("</html>\n"))
                {
                    info.Retries++;
                    url.retries++;
                    continue;
                }

                string[] links = this.getLinksExalead(html);

                if (links.Count() == 0)
                {
                    info.Retries++;
                    url.retries++;

                    // After counting the failed attempt, a no-result page ends the whole download,
                    // leaving later pages unfetched.
                    if (isNoSearchResults(html))
                    {
                        return;
                    }

                    continue;
                }        

                foreach (string link in links)
                {
                    all_links.Add(link);
                }

                regHandler.SetValue("downloadResults" + this.url.number, this.all_links.Count);

                // Raw per-page count, repeats included, as for Google.
                info.Exalead += links.Count();

                if (this.all_links.Count > this.urlsLimit)
                {
                    return;
                }
                
                url.status = "finished";

                // Random.Next excludes its upper bound, so the pause lasts 500 to 999 ms.
                Thread.Sleep(r.Next(500, 1000));

                url = this.getFreeURL();
            }

        }

        /// <summary>
        /// Same selection rule as Google's getFreeURL.
        /// </summary>
        private SearchURL getFreeURL()
        {
            SearchURL url = this.urls.Where(c => c.status == "free").FirstOrDefault();

            if (url != null)
            {
                url.status = "downloading";

                return url;
            }
            else
            {
                url = this.urls.Where(c => c.status == "downloading").FirstOrDefault();

                if (url != null)                
                    if (url.retries > max_atemps_to_retrieve)
                        return null;
                    
            }

            return url;
        }

        /// <summary>
        /// Queues one page per 15 results up to urlsLimit: a limit of 40 gives start_index 0, 15
        /// and 30, while a limit of zero queues nothing, so start finishes at once.
        /// </summary>
        public override void getPageLinks()
        {
            // EscapeUriString escapes characters such as spaces in the address before it enters q.
            string pageUrl = "http://www.exalead.com/search/web/results/?q=" + Uri.EscapeUriString(this.url.url) + "&elements_per_page=15&start_index=-INDEX-";

            for (int i = 0; i < this.urlsLimit; i+=15)
            {
                urls.Add(new SearchURL(pageUrl.Replace("-INDEX-", i.ToString()),null));
            }
        }

        /// <summary>
        /// Matches only anchors written exactly as class="url" directly followed by a double-quoted
        /// href; the captured href is returned unchanged.
        /// </summary>
        private string[] getLinksExalead(string html)
        {
            List<string> links = new List<string>();

            Regex reg = new Regex("<a class=\"url\" href=\"([^\"]+)\"");

            MatchCollection coll = reg.Matches(html);


            foreach (Match m in coll)
            {
                links.Add(m.Groups[1].Value);
            }


            return links.ToArray();
        }

        /// <summary>
        /// Returns the href of the anchor with id topNextUrl, or an empty string when the page has
        /// none.
        /// </summary>
        private string get_next_page_url(string html)
        {
            string nextUrl = "";
            Regex r = new Regex("<a href=\"([^\"]+)\" id=\"topNextUrl\">");
            Match m = r.Match(html);

            if (m.Success)
            {
                nextUrl = m.Groups[1].Value;
            }
            else
                nextUrl = "";

            return nextUrl;
        }

        /// <summary>
        /// Same literal phrase check as Google's, with Exalead's texts.
        /// </summary>
        private bool isNoSearchResults(string html)
        {
            string[] checks = new string[] {"No document matched your search","We don't serve more"};
            Regex r;
            Match m;

            foreach (string check in checks)
            {
                r = new Regex(check);
                m = r.Match(html);

                if (m.Success)
                    return true;
            }

            return false;
        }
    }
}
