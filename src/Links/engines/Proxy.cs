/*
 * Supplies proxies for page fetches, taken from a downloaded list or from a private file depending
 * on Settings.privateProxy. Working proxies reported through currentWorkingProxy go into the alive
 * map, which getAvailableProxy checks first for downloaded lists. Otherwise it picks a random live
 * entry below the per-proxy link quota. When no candidate remains, callers wait in half-second
 * steps while the list is reloaded in the background; updateProxyList locks the instance, so
 * reloads run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HtmlAgilityPack;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Threading;

namespace Links.engines
{
    public class Proxy
    {
        private Settings settings;

        private List<ProxyEntry> proxies = new List<ProxyEntry>();
        private Dictionary<string,ProxyEntry> alive = new Dictionary<string,ProxyEntry>();

        private Random rand = new Random();

        /// <summary>
        /// Counts empty-pool waits across all callers; once it passes 100, a reload is triggered.
        /// </summary>
        private int deadLockVal = 0;
        /// <summary>
        /// Counts lookups that found no candidate; every tenth one starts a reload.
        /// </summary>
        private int emptyListCount = 0;

        /// <summary>
        /// A proxy is skipped once its processedLinksCount reaches this value. The private list
        /// raises it so high that the quota has no practical effect.
        /// </summary>
        private int urlsQuotaPerProxy = 20;

        private Task proxyUpdater = null;
        private RegistryKey regHandler = Registry.CurrentUser.CreateSubKey(@"Software\BriviRio\SeoDecompiler\");

        public ProxyEntry currentWorkingProxy
        {
            // Keyed by proxy address, so reporting the same proxy again replaces its earlier
            // entry.
            set { lock (alive) alive[value.url] = value; }
        }

        public Proxy(Settings settings)
        {
            this.settings = settings;
            if(!settings.privateProxy)
                updateProxyList();
            else
                loadPrivateProxyList();
        }
        private void updateProxyList()
        {
            lock (this)
            {
                StringBuilder sb = new StringBuilder();
                byte[] buff = new byte[8192];
                HttpWebResponse resp = null;

                //Check if ws alive
                bool again = false;
                DateTime d = DateTime.Now;
                // The flag is reset to 0 at the start of each reload and set to 1 only when three
                // minutes of failures make the application exit.
                regHandler.SetValue("proxyfailed", 0);
                do
                {
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)
                            WebRequest.Create("http://tools.brivirio.com/proxy-list.php");
                        request.Timeout = 5000;
                        resp = (HttpWebResponse)request.GetResponse();
                        again = false;
                    }
                    catch (Exception)
                    { Thread.Sleep(1000);
                        // Minutes is only the minutes part of the elapsed time, which is enough
                        // while failures last under an hour.
                        if ((DateTime.Now - d).Minutes >= 3)
                        {
                            regHandler.SetValue("proxyfailed", 1);
                            System.Windows.Forms.Application.Exit();
                            return;
                        }
                        again = true;
                    }
                } while(again);

                Stream stream = resp.GetResponseStream();
                
                string tmpString = null;
                int count = 0;
                do
                {
                    count = stream.Read(buff, 0, buff.Length);
                    if (count != 0)
                    {
                        tmpString = Encoding.ASCII.GetString(buff, 0, count);
                        sb.Append(tmpString);
                    }
                }
                while (count > 0); // any more data to read?
                resp.Close();
                // The response is read as list items. Removing "<li>" and splitting on "</li>"
                // leaves one piece per item. The loop then ignores the last piece, which follows
                // the final closing tag, and drops the first character of each other piece.
                sb.Replace("<li>", "");
                string[] strings = sb.ToString().Split(new string[] { "</li>" }, StringSplitOptions.RemoveEmptyEntries);
                int length = strings.Count();
                List<ProxyEntry> list = new List<ProxyEntry>(length);

                for (int i = 0; i < length - 1; ++i)
                {
                    ProxyEntry proxyEntity = new ProxyEntry(strings[i].Substring(1));
                    list.Add(proxyEntity);
                }
                // The list is replaced as a whole, so callers already filtering the old list keep
                // reading that one.
                this.proxies = list;
            }
        }
        private void loadPrivateProxyList()
        {
            StreamReader reader = new StreamReader(System.Windows.Forms.Application.StartupPath + "\\privateproxy.txt");
            // The greedy groups split at the last two hyphens, so "host:8080-user-pass" gives
            // address "host:8080", username "user" and password "pass". Lines without two hyphens
            // are skipped.
            Regex pattern = new Regex(@"(.*)-(.*)-(.*)");
            this.urlsQuotaPerProxy = 1000000000;
            // Splitting on '\r' and then removing '\n' handles CRLF line endings; quote marks are
            // stripped as well.
            foreach (string proxy in reader.ReadToEnd().Split(new char[]{'\r'}))
            {
                string url = proxy. Replace("\n","").Replace("\"","");
                Match m = pattern.Match(url);
                if (m.Success)
                {
                    ProxyEntry p = new ProxyEntry(m.Groups[1].Value);
                    p.username = m.Groups[2].Value;
                    p.password = m.Groups[3].Value;
                    this.proxies.Add(p);
                }
            }
            reader.Close();
            
        }
        public ProxyEntry getAvailableProxy(int id)
        {
            // Each request on a private list is paced by a 600 ms pause.
            if (settings.privateProxy)
                Thread.Sleep(600);

            if (!settings.privateProxy)
                if (alive.Count != 0)
                {
                    ProxyEntry pe;
                    // Fetches on other addresses' tasks add to alive while this one reads it.
                    lock (alive)
                        pe = alive.Where(c => c.Value.processedLinksCount < urlsQuotaPerProxy && c.Value.isAlive && !c.Value.isBusy).FirstOrDefault().Value;
                    if (pe != null) return pe;
               }

            ProxyEntry[] ret = (from c in proxies where c.isAlive && c.processedLinksCount < urlsQuotaPerProxy select c).ToArray();
            if (ret.Length == 0)
            {
                Interlocked.Increment(ref emptyListCount);
                if (emptyListCount == 10)
                {
                    Task.Factory.StartNew(() => updateProxyList());
                    emptyListCount = 0;
                }
            }
            while (ret.Count() == 0)
            {
                if (deadLockVal > 100)
                {
                    deadLockVal = 0;
                    bool _lockTaken = false;
                    try
                    {
                        Monitor.Enter(this, ref _lockTaken);
                        if (proxyUpdater != null)
                        {
                            // A new reload starts only when none is tracked or the tracked one is
                            // not running.
                            if (proxyUpdater.Status != TaskStatus.Running) this.proxyUpdater = Task.Factory.StartNew(() => updateProxyList());
                        }
                        else
                            this.proxyUpdater = Task.Factory.StartNew(() => updateProxyList());
                    }
                    finally
                    {
                        if (_lockTaken) Monitor.Exit(this);
                    }
                }
                Interlocked.Increment(ref deadLockVal);
                
                ret = (from c in proxies where c.isAlive && c.processedLinksCount < urlsQuotaPerProxy select c).ToArray();
                Thread.Sleep(500);
            }
            // Picks uniformly at random among live proxies under quota.
            return ret[rand.Next(ret.Count())];
        }
  }
}
