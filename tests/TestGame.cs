// Starts the game as the host does, in a fresh game folder, and keeps what the log printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class TestGame : IDisposable
    {
        public readonly GameHost Host;
        public readonly List<string> Log = new List<string>();

        // before: a chance to write files into the game folder (a .cfg, a data file) before the game starts.
        // folder: a fixed game folder name, for parts that keep a path across runs (laid out fresh each time).
        // parts: only these assemblies' folders are installed (e.g. "SeaTraffic"); none named: every part.
        public TestGame(Action<string> before = null, string folder = null, params string[] parts)
        {
            Host = new GameHost(Path.Combine(Path.GetTempPath(), "valdaren-tests", folder ?? Guid.NewGuid().ToString("N")));
            Host.Layout(parts);
            before?.Invoke(Host.GameRoot);
            Logger.LogWritten += OnLog;
            Host.Start();
        }

        void OnLog(LogLevel level, string source, string message) => Log.Add("[" + level + ":" + source + "] " + message);

        public void Do(params string[] commands) { foreach (string c in commands) Host.Execute(c); }

        // Runs the game a second at a time until done holds, for at most the seconds given: for what the parts leave
        // to chance, whose draws depend on every part running.
        public bool RunUntil(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 1f) Host.Execute("run 1");
            return done();
        }

        public string Status(string guid, string row)
            => GameHost.Status(Chainloader.PluginInfos[guid]).FirstOrDefault(r => r.Name == row).Value;

        public static T Find<T>(string name) where T : Component
            => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == name);

        public static T[] All<T>() where T : Component => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        public void Dispose()
        {
            Logger.LogWritten -= OnLog;
            StandIn.Engine.Reset();
            new HarmonyLib.Harmony("tests").UnpatchAll();
            try { Directory.Delete(Host.GameRoot, true); } catch (IOException) { }
        }
    }
}
