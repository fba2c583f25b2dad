// The stand-in host (not the game's code): the console program that boots the stand-in world with the mod,
// then reads input lines from a file (the first argument) or standard input and runs each of them.
using System;
using System.IO;

namespace NjordHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string runFolder = Environment.GetEnvironmentVariable("NJORD_RUN");
            if (string.IsNullOrEmpty(runFolder)) runFolder = Path.Combine(Directory.GetCurrentDirectory(), "run");
            if (args.Length > 0 && !File.Exists(args[0]))
            {
                System.Console.Error.WriteLine("No such input file: " + args[0]);
                return 1;
            }
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;

            World.Boot(runFolder);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                World.Output("> " + line);
                World.Run(line);
                if (line == "/quit") break;
            }
            World.Shutdown();
            return 0;
        }
    }
}
