// Stand-in for a network printer: runs SnmpAgent on UDP 161 and its web page (PrinterWebPage) on
// TCP 80 of a loopback address until Ctrl+C.
// Usage: PrinterAgent <address> <table-file> [port]
using System;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrinterAgent
{
    /// <summary>
    /// Reads the address, table file and optional port, starts the SNMP agent and web page there,
    /// then waits; cancelling SIGINT or SIGTERM lets Main return and dispose both.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args.Length > 3 || !IPAddress.TryParse(args[0], out var address))
            {
                Console.Error.WriteLine("Usage: PrinterAgent <address, e.g. 127.0.0.2> <table-file> [port, default 161]");
                return 2;
            }
            int port = args.Length == 3 ? int.Parse(args[2], CultureInfo.InvariantCulture) : SnmpAgent.DefaultPort;

            using var agent = new SnmpAgent(address, args[1], port);
            agent.Log = message => Console.WriteLine(message);
            agent.Start();
            using var page = new PrinterWebPage(agent);
            page.Log = message => Console.WriteLine(message);
            page.Start();
            Console.WriteLine($"SNMP agent listening on {address}:{agent.Port}/udp, community \"{SnmpAgent.Community}\", {agent.Table.Count} OIDs from {args[1]}.");
            Console.WriteLine($"Web page on http://{address}:{PrinterWebPage.Port}/. Ctrl+C stops both.");

            var stopped = new ManualResetEventSlim();
            void OnSignal(PosixSignalContext context) { context.Cancel = true; stopped.Set(); }
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
            stopped.Wait();
            Console.WriteLine("Stopped.");
            return 0;
        }
    }
}
