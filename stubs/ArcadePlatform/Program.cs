// Stand-in for the Arcade platform service's console: serves the loopback routes and reads the
// account holder's typed commands (confirm CODE, award UNITS, status) from standard input.
using System;
using System.Threading;

namespace ArcadePlatform
{
    public static class Program
    {
        public static void Main()
        {
            var server = new ArcadePlatformServer(TimeSpan.FromMinutes(5));
            server.Start();
            Console.WriteLine("Arcade platform stand-in on " + ArcadePlatformServer.Prefix);
            Console.WriteLine("commands: confirm CODE | award UNITS | status");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                string argument = words.Length > 1 ? words[1] : string.Empty;
                switch (words[0])
                {
                    case "confirm":
                        Console.WriteLine(server.Confirm(argument));
                        break;
                    case "award":
                        Console.WriteLine(long.TryParse(argument, out long units) ? server.Award(units) : "award needs a whole number of units");
                        break;
                    case "status":
                        Console.WriteLine(server.Status());
                        break;
                    default:
                        Console.WriteLine("unknown command: " + words[0]);
                        break;
                }
            }
            // At the end of input the service keeps serving until the process is stopped.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
