// Starts the payment gateway stand-in (see GatewayServer) until the process is stopped.
using System;
using System.Threading;

namespace Stubs.Gateway
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:8400/";
            using var server = new GatewayServer(url, args.Length > 1 ? decimal.Parse(args[1]) : 3);
            Console.WriteLine($"Payment gateway stand-in listening on {url}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
