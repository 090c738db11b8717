/*
 * Holds a proxy address with optional credentials and state flags. A new entry starts alive, not
 * busy, with no processed links and empty credentials.
 */
namespace Links
{
    public class ProxyEntry
    {
        public string url;
        public bool isAlive;
        public int processedLinksCount;

        public string password;
        public string username;

        public bool isBusy;

        public ProxyEntry(string proxyUrl)
        {
            url = proxyUrl;
            isAlive = true;
            processedLinksCount = 0;
            password = "";
            username = "";
            isBusy = false;
        }
    }
}
