/*
 * Stand-in for the web service the clients call ("BRIRETOWeb"). Usage:
 *   dotnet run --project stubs/PortalServer -- stubs/PortalServer/portal-data.json --urls http://127.0.0.1:5080
 * The first argument is the data file that seeds the in-memory state; the rest go to ASP.NET.
 */
using System;
using System.Linq;

namespace PortalServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || args[0].StartsWith("--", StringComparison.Ordinal))
            {
                Console.Error.WriteLine("Usage: PortalServer <data-file.json> [--urls http://127.0.0.1:5080]");
                return 2;
            }

            var app = PortalServerApp.Build(args[0], args.Skip(1).ToArray());
            app.Run();
            return 0;
        }
    }
}
