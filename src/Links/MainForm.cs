using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Links
{
    public partial class MainForm : Form
    {
        private string fileName;
        private Settings settings;
        private Main main;

        public MainForm(string fileName, Settings settings)
        {
            InitializeComponent();

            this.fileName = fileName;
            this.settings = settings;
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // Main's constructor fetches the proxy list, which may take minutes and end the program
            // through Application.Exit, so Main runs off the UI thread and sets the label through it.
            Task.Factory.StartNew(() =>
            {
                main = new Main(fileName, settings, statusLabel, dataGridView);
                main.start();
            });
            refreshTimer.Start();
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            if (main == null)
                return;

            if (dataGridView.DataSource == null)
                dataGridView.DataSource = main.infoRecords;

            dataGridView.Refresh();
        }
    }
}
