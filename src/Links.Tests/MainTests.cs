using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;

namespace Links.Tests
{
    public class MainTests
    {
        [Test]
        public void StartProcessesEveryAddressAsTheWindowRunsIt()
        {
            using (new StubWeb(5))
            {
                string file = Path.GetTempFileName();
                File.WriteAllLines(file, new[] { "news.example", "lonely.example" });
                var label = new ToolStripLabel();
                Main main = null;

                Task.Factory.StartNew(() =>
                {
                    main = new Main(file, new Settings(1, 30, 3, 100, false), label, new DataGridView());
                    main.start();
                });
                for (int i = 0; i < 1800 && label.Text != "2 of 2 are processed."; i++)
                    Thread.Sleep(100);

                Assert.AreEqual("2 of 2 are processed.", label.Text);
                Assert.AreEqual("news.example", main.infoRecords[0].URL);
                Assert.AreEqual(StubWeb.Expected("news.example").Count, main.infoRecords[0].Total);
                Assert.AreEqual(0, main.infoRecords[1].Total);
                CollectionAssert.AreEquivalent(StubWeb.Expected("news.example"), StubWeb.Results(0));
                CollectionAssert.IsEmpty(StubWeb.Results(1));
                Assert.AreEqual(0, Registry.CurrentUser.OpenSubKey(@"Software\BriviRio\SeoDecompiler").GetValue("downloadlinks1"));
            }
        }
    }
}
