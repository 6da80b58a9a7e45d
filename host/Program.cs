// The host's entry: dotnet run --project host -- <scenario file> [game folder]
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: host <scenario file> [game folder]");
                return 2;
            }
            // Without a second argument, the game goes to artifacts/game, which Layout deletes and
            // rebuilds on every run.
            var host = new GameHost(args.Length > 1 ? args[1] : Path.Combine(GameHost.RepoRoot, "artifacts", "game"));
            host.Layout();
            host.Start();
            int failures = 0;
            foreach (string line in File.ReadAllLines(args[0]))
            {
                // A failing line is reported and counted, and the run goes on. Any failure makes
                // the exit code 1.
                try { host.Execute(line); }
                catch (Exception e)
                {
                    failures++;
                    Console.WriteLine("! " + line.Trim() + ": " + e.Message);
                }
            }
            return failures == 0 ? 0 : 1;
        }
    }
}
