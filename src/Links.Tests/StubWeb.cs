/*
 * Starts the python stub server for a test and kills it in Dispose, so each test wraps it in
 * using. The constructor sets the process-wide default web proxy, which requests without their own
 * proxy go through, and creates the parsed folder where results files are written. Expected and
 * Results let tests compare the stub's link data with what the program wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Links.Tests
{
    /// <summary>
    /// Runs stubs/web.py on free ports and points the list request at it, as http_proxy does for
    /// the program; reads back the results files.
    /// </summary>
    class StubWeb : IDisposable
    {
        /// <summary>
        /// The directory that holds stubs/web.py, found once by searching upward from the test
        /// assembly's folder.
        /// </summary>
        public static readonly string Root = FindRoot();

        private Process process;
        public int[] ProxyPorts;

        public StubWeb(int proxies, string user = "", string password = "", int port = 0)
        {
            // Port 0 lets the stub choose its own port; user and password are passed only when a
            // user is given.
            string args = "\"" + Path.Combine(Root, "stubs", "web.py") + "\" --port " + port + " --proxies " + proxies;
            if (user != "")
                args += " --user " + user + " --password " + password;

            process = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true });
            // The stub's first output line holds space-separated ports, for example "5001 5002
            // 5003" for two proxies. The first port takes requests through the default proxy and
            // the rest are the proxies.
            int[] ports = process.StandardOutput.ReadLine().Split(' ').Select(int.Parse).ToArray();

            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ports[0]);
            ProxyPorts = ports.Skip(1).ToArray();
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "parsed"));
        }

        public void Dispose()
        {
            // Kill stops the stub without waiting for the process to exit.
            process.Kill();
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one directory at a time; TrimEnd removes a trailing separator so
            // GetDirectoryName yields the parent rather than the same folder.
            while (!File.Exists(Path.Combine(dir, "stubs", "web.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        /// <summary>
        /// The pages of stubs/links.txt that link to the address, and their hosts.
        /// </summary>
        public static HashSet<string> Expected(string address)
        {
            var expected = new HashSet<string>();
            foreach (string[] line in File.ReadAllLines(Path.Combine(Root, "stubs", "links.txt")).Select(l => l.Split(' ')))
            {
                string target = line[1].Replace("http://", "").Replace("www.", "");
                if (target == address || target.StartsWith(address + "/"))
                {
                    expected.Add(line[0]);
                    expected.Add(new Uri(line[0]).Host);
                }
            }
            return expected;
        }

        /// <summary>
        /// The decrypted lines of parsed/linksresultsN.txt.
        /// </summary>
        public static string[] Results(int number)
        {
            string file = Path.Combine(Application.StartupPath, "parsed", "linksresults" + number + ".txt");
            // Each line is base64 text decrypted with AES under a fixed key and IV, using the Aes
            // defaults of CBC mode and PKCS7 padding.
            return File.ReadAllLines(file).Select(line =>
            {
                using (var aes = Aes.Create())
                using (var decryptor = aes.CreateDecryptor(Encoding.UTF8.GetBytes("YOUR_16_BYTE_KEY"), Encoding.UTF8.GetBytes("1234567890123456")))
                {
                    byte[] cipher = Convert.FromBase64String(line);
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }).ToArray();
        }
    }
}
