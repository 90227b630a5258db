// Starts the quote server stand-in (see QuoteServer.cs) and feeds it the lines of its standard input.
using System;
using System.Threading;

namespace Stubs
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 2049;
            QuoteServer server = new QuoteServer(port);
            server.Start();
            Console.WriteLine("Quote server stand-in on ws://localhost:" + port);
            string line;
            while ((line = Console.ReadLine()) != null) server.Feed(line);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
