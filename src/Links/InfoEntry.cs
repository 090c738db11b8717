/*
 * Per-address counters shared by all engines of one download: links found per engine, the total,
 * retries, and the address and proxy text.
 */
namespace Links
{
    public class InfoEntry
    {
        public int ThreadID { get; set; }
        public string URL { get; set; }
        public int Google { get; set; }
        public int Exalead { get; set; }
        public int Alexa { get; set; }
        public int Icerocket { get; set; }
        public int Total { get; set; }
        public int Retries { get; set; }
        public string Proxy { get; set; }
    }
}
