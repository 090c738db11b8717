using System;
using System.IO;
using System.Net;
using System.Text;
using Links.engines;

namespace Links
{
    /// <summary>
    /// Fetches one page through a proxy of the pool and keeps the pool's fields true: isBusy while
    /// the request runs, processedLinksCount and the working list after a page came back, isAlive
    /// false after a failure.
    /// </summary>
    class HTML
    {
        public static string getHtml(UrlEntry url, Proxy proxy, InfoEntry info)
        {
            ProxyEntry entry = proxy.getAvailableProxy(url.number);
            info.Proxy = entry.url;
            entry.isBusy = true;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.url);
                request.Proxy = new WebProxy(entry.url);

                if (entry.username != "")
                    request.Proxy.Credentials = new NetworkCredential(entry.username, entry.password);

                string html;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    html = reader.ReadToEnd();
                }

                entry.processedLinksCount++;
                proxy.currentWorkingProxy = entry;
                return html;
            }
            catch (Exception)
            {
                entry.isAlive = false;
                return "";
            }
            finally
            {
                entry.isBusy = false;
            }
        }
    }
}
