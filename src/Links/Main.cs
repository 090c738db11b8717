/*
 * Loads addresses from a text file and starts one task per address; each task claims the next
 * unclaimed address and runs a ParallelDownloader for it. Progress appears as a processed count in
 * a toolbar label and is mirrored into registry values. Per-address counters live in a fixed array
 * of InfoEntry records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using Links.Properties;
using System.Threading.Tasks;

namespace Links
{
    class Main
    {
        Random rand=new Random();

        int totalUrlsCount;
        List<Task> tasks;
        Dictionary<string, bool> linksProcessed;
        string urlsFileName;
        object increaseLabelLocker = new Object();

        ToolStripLabel status;

        Settings settings;
        RegistryKey regHandler;

        Links.engines.Proxy proxy;


        public InfoEntry[] infoRecords;
        DataGridView dataGridView;


        private List<UrlEntry> urls = new List<UrlEntry>();


        /// <summary>
        /// Constructing a Main already starts all the work, through readInputFile followed by init.
        /// </summary>
        public Main(String filename,Settings settings,ToolStripLabel status, DataGridView info)
        {
            this.proxy = new Links.engines.Proxy(settings);

            this.status = status;
            this.settings = settings;

            
            dataGridView = info;
            regHandler = Registry.CurrentUser.CreateSubKey("Software\\BriviRio\\SeoDecompiler\\");

            readInputFile(filename);

            // processUrl indexes these records by an address's number: thirty of them, or one per
            // address when there are more.
            infoRecords = new InfoEntry[Math.Max(30, urls.Count)];

            for (int i = 0; i < infoRecords.Count(); i++)
            {
                infoRecords[i] = new InfoEntry();
                infoRecords[i].ThreadID = i+1;
            }

            init();

        }

        public void start()
        {
            waitForAnyTask();
        }
        private void readInputFile(String filename)
        {
            StreamReader sr = new StreamReader(filename);

            String line = "";
            int i = 0;

            tasks = new List<Task>();

            while (!sr.EndOfStream)
            {
                line = sr.ReadLine();
                // Double quotes are stripped, and every line, including an empty one, becomes an
                // entry numbered from 0 in file order.
                line = line.Replace("\"", "");

                UrlEntry url = new UrlEntry(line, i++);

                urls.Add(url);
            }
            sr.Close();

            urlsFileName = filename;
        }

        private void init()
        {
            linksProcessed = new Dictionary<string, bool>();

            this.startThreads();
            totalUrlsCount = urls.Count();
        }

        private void startThreads()
        {
            try
            {
                // Holding the lock while tasks are created makes each task wait in threadMethod
                // until the whole list is built.
                lock (this)
                {
                    foreach (var url in urls)
                    {
                        // A task is not tied to this entry; it claims whichever entry is free when
                        // it runs, so one task per entry covers them all.
                        tasks.Add(Task.Factory.StartNew(() => threadMethod()));
                    }
                }
            }
            catch (Exception) { }
        }

        private void threadMethod()
        {
            IEnumerable<UrlEntry> res;
            UrlEntry url = null;
            int count;

            // Claiming under the lock keeps two tasks off the same entry, since the chosen one is
            // set to processing before release.
            lock (this)
            {
                res=urls.Where(c => c.status == "free");
                count = res.Count();

                if (count != 0)
                {
                    url = res.First();
                    url.status = "processing";
                }
            }

            if (url != null)
            {
                this.processUrl(url, url.number);
            }
            
             
        }

private void processUrl(UrlEntry url, int id)
{
    infoRecords[id].ThreadID = id;
    // Value is 1 while this address is processed and 0 afterwards.
    regHandler.SetValue("downloadlinks" + url.number, 1);

    ParallelDownloader pd = new ParallelDownloader(url, this.proxy, this.settings.threadsPerURL, this.infoRecords[id], this.settings.limit);
            
    pd.processUrl();

    this.updateProgress(url.url);

    regHandler.SetValue("downloadlinks" + url.number, 0);
}

        private void updateProgress(string url)
        {
            int linksProcessedCount;

            lock (increaseLabelLocker)
            {
                // Keyed by address, so a repeated address is counted once; every tenth count is
                // also written to seolink1.
                linksProcessed[url] = true;
                linksProcessedCount = linksProcessed.Count;

                status.Owner.BeginInvoke((Action)(() => status.Text = linksProcessedCount+" of "+totalUrlsCount+" are processed."));

                if (linksProcessedCount % 10 == 0)
                    regHandler.SetValue("seolink1", linksProcessedCount);
            }
        }


        private void waitForAnyTask()
        {

            // Task.WaitAny returns as soon as the first task completes, not when all have.
            Task.WaitAny(tasks.ToArray());
        }
    }
}
