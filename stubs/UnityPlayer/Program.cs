// Stand-in for the Unity player executable: `playable|profile [game arguments]`; typed commands
// are read from standard input as they come, and at its end the game runs on until it quits.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "playable" && args[0] != "profile"))
            {
                Console.Error.WriteLine("usage: UnityPlayer playable|profile [game arguments]");
                return 2;
            }
            var host = new PlayerHost(args[0]);
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (host.ExitCode == null)
            {
                if (lines.TryTake(out string line, Timeout.Infinite))
                {
                    try
                    {
                        host.Command(line);
                    }
                    catch (FormatException exception)
                    {
                        Console.Error.WriteLine(exception.Message);
                    }
                }
                else
                {
                    host.RunFrames(int.MaxValue);
                }
            }
            return host.ExitCode.Value;
        }
    }
}
