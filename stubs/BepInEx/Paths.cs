// Stand-in for BepInEx's Paths (the game and loader folders), written from the parts' calls.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }

        /// <summary>Called by the host first: sets the game folder, creates the loader's folders and starts a fresh LogOutput.log.</summary>
        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            foreach (var dir in new[] { ConfigPath, PluginPath, CachePath })
                Directory.CreateDirectory(dir);
            Logging.Logger.StartLogFile(Path.Combine(BepInExRootPath, "LogOutput.log"));
            Logging.Logger.Loader.LogMessage("BepInEx " + typeof(Paths).Assembly.GetName().Version.ToString(3) + " - " + Path.GetFileName(GameRootPath));
        }
    }
}
