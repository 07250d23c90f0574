// Starts one of the stand-in servers of this folder on 127.0.0.1 until Enter is pressed.
using System;
using System.Threading;

namespace Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            StubServer server;
            if (args.Length == 4 && args[0] == "graph") server = new GraphApi(int.Parse(args[1]), args[2], args[3]);
            else if (args.Length == 2 && args[0] == "license") server = new LicenseApi(int.Parse(args[1]));
            else if (args.Length == 2 && args[0] == "download") server = new DownloadApi(int.Parse(args[1]));
            else
            {
                Console.WriteLine("usage: Stubs graph <port> <data folder> <access token> | license <port> | download <port>");
                return 2;
            }
            server.Start();
            Console.WriteLine(args[0] + " stand-in listening on " + server.BaseUrl);
            if (Console.In.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
