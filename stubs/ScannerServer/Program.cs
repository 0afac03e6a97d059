// Stand-in for the content-scanner server that the scanning engine client (JalviBex.Scip.Client) talks to:
// the command line start. Usage: mono ScannerServer.exe [address] [port]   (default 127.0.0.1 18971)
using System;
using System.Threading;

namespace ScannerServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 18971;
            using (ContentScannerServer server = new ContentScannerServer(address, port, Console.Out))
            {
                server.Start();
                Console.WriteLine("content scanner listening on {0}:{1}, Ctrl+C stops it", address, server.Port);
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
