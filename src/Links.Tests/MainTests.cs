/*
 * Runs Main end to end on addresses written to a temporary file, with the stub serving proxies and
 * search pages. It checks Main's records, the decrypted results files and a registry value. Run
 * mirrors MainForm: Main is built and started on a worker task while the test thread pumps the
 * window's messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;

namespace Links.Tests
{
    public class MainTests
    {
        /// <summary>
        /// Starts a Main on the addresses with its label on a shown window, as MainForm does, and
        /// pumps the window's messages until the label counts every address.
        /// </summary>
        private static Main Run(string[] addresses)
        {
            var label = new ToolStripLabel();
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, addresses);
            var form = new Form();
            var strip = new ToolStrip();
            strip.Items.Add(label);
            form.Controls.Add(strip);
            form.Show();
            // With this set, changing the label from any thread but the window's throws, so Main
            // has to route its updates through the window.
            Control.CheckForIllegalCrossThreadCalls = true;
            Main main = null;

            // main is assigned inside the task and read only after the label reports every address
            // done.
            Task.Factory.StartNew(() =>
            {
                main = new Main(file, new Settings(1, 30, 3, 100, false), label, new DataGridView());
                main.start();
            });
            // For two addresses this reads "2 of 2 are processed."; the loop pumps messages every
            // 100 ms for at most 1800 rounds, about three minutes, so calls marshalled from the
            // task can run.
            string done = addresses.Length + " of " + addresses.Length + " are processed.";
            for (int i = 0; i < 1800 && label.Text != done; i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }

            Assert.AreEqual(done, label.Text);
            return main;
        }

        [Test]
        public void StartProcessesEveryAddressAsTheWindowRunsIt()
        {
            using (new StubWeb(5))
            {
                Main main = Run(new[] { "news.example", "lonely.example" });

                // news.example has linking pages in the stub data, so its total and results file 0
                // match Expected. lonely.example has none, so record 1 totals 0, results file 1 is
                // empty and downloadlinks1 reads 0.
                Assert.AreEqual("news.example", main.infoRecords[0].URL);
                Assert.AreEqual(StubWeb.Expected("news.example").Count, main.infoRecords[0].Total);
                Assert.AreEqual(0, main.infoRecords[1].Total);
                CollectionAssert.AreEquivalent(StubWeb.Expected("news.example"), StubWeb.Results(0));
                CollectionAssert.IsEmpty(StubWeb.Results(1));
                Assert.AreEqual(0, Registry.CurrentUser.OpenSubKey(@"Software\BriviRio\SeoDecompiler").GetValue("downloadlinks1"));
            }
        }

        [Test]
        public void AddressesPastTheThirtiethAreProcessedToo()
        {
            using (new StubWeb(30))
            {
                // 31 addresses give indexes 0 through 30; record 30 must hold lonely30.example, so
                // addresses past index 29 are reached.
                Main main = Run(Enumerable.Range(0, 31).Select(i => "lonely" + i + ".example").ToArray());

                Assert.AreEqual("lonely30.example", main.infoRecords[30].URL);
            }
        }
    }
}
