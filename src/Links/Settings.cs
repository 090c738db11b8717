/*
 * Run options: threads per address, timeout, retry count, link limit, and whether Proxy loads a
 * private file instead of the downloaded list.
 */
namespace Links
{
    public struct Settings
    {
        public int threadsPerURL;
        public int timeout;
        public int retriesNumber;
        public int limit;
        public bool privateProxy;
        public Settings(int threadsNumber, int timeout, int retriesNumber, int limit, bool privateProxy)
        {
            this.retriesNumber = retriesNumber;
            this.threadsPerURL = threadsNumber;
            this.timeout = timeout;
            this.limit = limit;
            this.privateProxy = privateProxy;
        }
    }
}
