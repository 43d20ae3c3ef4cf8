// Stands in for the metrics service, which can't be had here: it takes the batches a client posts
// and prints each event it accepts.
using System.Threading;

namespace Mode.Metrics.Ingest
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var server = new IngestServer(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
