// The host's side of the stand-in report and update server (stubs/Server) and of the engine's player log.
using System;
using System.IO;
using BepInEx.Logging;
using StandIn.Server;

namespace Host
{
    public partial class GameHost
    {
        // Started by "server start"; it keeps running across restarts of the game.
        public ReportServer Server { get; private set; }

        // server start: the server on 127.0.0.1, with the Valdaren Mod Menu's report and manifest settings pointing at it.
        // server answer <429|400|413|500|ok>: what it answers to reports from now on.
        void ServerCommand(string[] args)
        {
            switch (args[0])
            {
                case "start":
                    if (Server == null)
                    {
                        Server = new ReportServer(Path.Combine(RepoRoot, "stubs", "Server", "updates"), GameRoot + "-server");
                        Server.Logged += line => Console.WriteLine("server: " + line);
                    }
                    Console.WriteLine("server: listening on " + Server.BaseUrl);
                    Config("jalteria.sp2.brasator", "Reports", "ServerUrl", Server.ReportUrl);
                    Config("jalteria.sp2.brasator", "Updates", "ManifestUrl", Server.ManifestUrl);
                    break;
                case "answer":
                    (Server ?? throw new InvalidOperationException("no server started")).Answer = args[1] == "ok" ? 0 : int.Parse(args[1]);
                    break;
                default: throw new ArgumentException("unknown server command " + args[0]);
            }
        }
    }

    // The engine's player log in the user data folder: at each start the last one becomes Player-prev.log, and BepInEx's
    // log lines go into the new one, as BepInEx sends them to the engine's log.
    static class PlayerLog
    {
        static string _path;

        public static string Start(string folder)
        {
            Logger.LogWritten -= Write;
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, "Player.log");
            if (File.Exists(_path)) File.Move(_path, Path.Combine(folder, "Player-prev.log"), true);
            File.WriteAllText(_path, "");
            Logger.LogWritten += Write;
            return _path;
        }

        static void Write(LogLevel level, string source, string message)
            => File.AppendAllText(_path, "[" + level.ToString().PadRight(7) + ":" + source.PadLeft(10) + "] " + message + "\n");
    }
}
