/*
 * Runs four search engines for one address across a pool of tasks, then writes the combined result
 * set to a file as encrypted lines. The constructor gives every engine the same link set, Proxy
 * and InfoEntry, so their finds build up in one place. processUrl starts threadNumber tasks, waits
 * for all of them to end, then writes one Base64 line per collected link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using Links.engines;

namespace Links
{
    class ParallelDownloader
    {
        private int threadNumber;
        private UrlEntry url;
        private Proxy proxy;

        private List<Task> threads = new List<Task>();

        /// <summary>
        /// Shared by reference with every engine; as a set it drops duplicate links.
        /// </summary>
        public HashSet<string> urls = new HashSet<string>();

        public List<Engine> engines = new List<Engine>();

        private Random r = new Random();

        private InfoEntry info;
        private int limit;
        public ParallelDownloader(UrlEntry url, Proxy proxy, int threadsCount, InfoEntry info,int limit)
        {
            info.URL = url.url;
            this.threadNumber = threadsCount;
            this.url = url;
            this.proxy = proxy;
            this.info = info;
            this.limit = limit;
            this.engines.Add(new Google(url, proxy, info, urls, limit));
            this.engines.Add(new Exalead(url, proxy, info, urls, limit));
            this.engines.Add(new Alexa(url, proxy, info, urls, limit));
            this.engines.Add(new SiteSpider.Icerock(url, proxy, info, urls, limit));
        }
        public void processUrl()
        {
            for (int i = 0; i < threadNumber; ++i)
            {
                // Each task keeps starting the first engine still marked "ready". Alexa and
                // Icerock set "finished" only when start returns, so several tasks can be inside
                // one engine at once, and they share its page queue.
                threads.Add(Task.Factory.StartNew(() => download()));
            }
            Task.WaitAll(threads.ToArray());
            // The file is named by the address number and placed in a "parsed" folder under the
            // start-up directory, which must already exist.
            StreamWriter writer = new StreamWriter(Application.StartupPath + "\\parsed\\linksresults" + url.number + ".txt");
            List<string> urlresults = urls.Distinct().ToList();
            info.Total = urls.Count;
            foreach (string search_url in urlresults)
            {
                writer.WriteLine(Encrypt(search_url));
            }
            writer.Close();
        }
        private void download()
        {
            var readyEngines = engines.Where(c => c.status == "ready").ToList();
            while (readyEngines.Count != 0)
            {
                Engine engine = readyEngines.First();
                engine.start();
                readyEngines = engines.Where(c => c.status == "ready").ToList();
            }
            Console.WriteLine(url.url+" Thread out");
        }

        /// <summary>
        /// Encrypts a string with AES in CBC mode, using a 128-bit block and a key and IV taken as
        /// UTF-8 bytes, and returns the ciphertext as Base64. Cryptographic or access errors return
        /// null. Any other exception leaves encoded unset, so null is returned then too.
        /// </summary>
        public static string Encrypt(string message)
        {
            string IV = "1234567890123456";
            string key = "YOUR_16_BYTE_KEY";
            byte[] vKey = System.Text.UTF8Encoding.UTF8.GetBytes(key);
            byte[] IVKey = System.Text.UTF8Encoding.UTF8.GetBytes(IV);

            string encoded = null;

            RijndaelManaged crypto = new RijndaelManaged();
            crypto.Key = vKey;
            crypto.BlockSize = 128;
            crypto.IV = IVKey;
            crypto.Mode = CipherMode.CBC;

            try
            {
                MemoryStream ms = new MemoryStream();
                // Closing the writer and the crypto stream flushes the final padded block, so
                // ms.ToArray must come after both.
                using (CryptoStream encStream = new CryptoStream(ms, crypto.CreateEncryptor(vKey, IVKey), CryptoStreamMode.Write))
                {
                    using (StreamWriter sw = new StreamWriter(encStream))
                    {
                        sw.Write(message);
                        sw.Close();
                    }
                    encStream.Close();
                }
                byte[] buff = ms.ToArray();
                encoded = Convert.ToBase64String(buff);
                ms.Close();
            }
            catch (CryptographicException cE)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", cE.Message);
                return null;
            }
            catch (UnauthorizedAccessException uAE)
            {
                Console.WriteLine("A file error occurred: {0}", uAE.Message);
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred: {0}", e.Message);
            }
            finally
            {
                // Clear releases the algorithm object's key material whether or not encryption
                // succeeded.
                crypto.Clear();
            }
            return encoded;
        }
    }
}
