// Stand-in for the EvvaLix NiP server: starts NiPServer on the given port and security mode and serves until stopped.
using System;
using System.Threading;

namespace EvvaLix.NiP.Stub
{
    class Program
    {
        static void Main(string[] args)
        {
            var server = new NiPServer(args.Length > 0 ? int.Parse(args[0]) : 8090, args.Length > 1 ? args[1] : NiPServer.DefaultMode);
            Console.WriteLine("NiP server stand-in listening on " + server.Url + " in mode " + server.Mode);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
