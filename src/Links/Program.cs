/*
 * Entry point that parses the command-line settings and runs MainForm on the addresses file.
 */
using System;
using System.Windows.Forms;

namespace Links
{
    static class Program
    {
        /// <summary>
        /// Arguments: ADDRESSES_FILE THREADS_PER_URL TIMEOUT RETRIES LIMIT PRIVATE_PROXY.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // int.Parse and bool.Parse throw on a missing or malformed argument; args[5] must read
            // true or false, in any letter case.
            Settings settings = new Settings(int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), bool.Parse(args[5]));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args[0], settings));
        }
    }
}
