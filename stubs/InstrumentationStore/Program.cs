// Stand-in for the remote instrumentation store as a program: hosts the stores and prints what arrives.
using System;

namespace InstrumentationStore
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            var host = StoreHost.Start(port);
            host.Events.Received += e => Console.WriteLine("Event: {0}", e);
            host.Audits.Received += a => Console.WriteLine("Audit: {0}", a);
            host.Statistics.Received += s => Console.WriteLine("Statistic: {0}", s);
            Console.WriteLine("Instrumentation store on port {0}. Press Enter to stop.", port);
            Console.ReadLine();
        }
    }
}
