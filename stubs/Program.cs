// Starts the two stand-ins of this folder: the back-office's HTTP API and the video server.
using System;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono Stubs.exe DATA_FILE HTTP_PORT TCP_PORT");
                Environment.Exit(2);
            }
            new BackOffice(args[0], int.Parse(args[1])).Start();
            new VideoServer(int.Parse(args[2])).Start();
            Console.WriteLine("back-office on http port " + args[1] + " with " + args[0] + ", video server on tcp port " + args[2]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
