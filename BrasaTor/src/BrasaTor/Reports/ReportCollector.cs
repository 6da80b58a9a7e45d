/*
 * Gathers a bug report in two stages. Start runs on the caller's thread: it reads the plugin list
 * and versions, then either the live session context or the crash's time, and builds the Scrubber
 * from the account, player and machine names known at that moment. It then hands a Task the same
 * ReportData object; that task reads the log, guesses the suspected mod, reads the mods' config
 * files and scrubs everything. Because the task keeps writing into that object, its fields are
 * complete only once the task has finished. The task also teaches the shared Scrubber the names it
 * finds, so that scrubber holds its full set of names only after the task is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Valdaren.Shared;
using Assets.Scripts;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.StartLocations;
using Assets.Scripts.Multiplayer;
using Jundroo.SocialPlatforms;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrasaTor.Reports
{
    // Collects a bug report on the main thread — a dozen game and Unity objects that must not be
    // touched from a worker — while a background Task reads and scrubs the log, so the caller's
    // frame isn't held up by file and regex work.

    internal static class ReportCollector
    {
        /// <summary>
        /// Plugins whose GUID starts with this count as Valdaren mods, and only config files whose
        /// names start with it are read.
        /// </summary>
        public const string ValdarenGuidPrefix = "jalteria.sp2.";

        /// <summary>
        /// The running task plus the scrubber and mod list that it uses, so the caller can keep
        /// working with the same objects.
        /// </summary>
        internal sealed class Collection
        {
            public Task<ReportData> Task;
            public Scrubber Scrubber;
            /// <summary>
            /// A separate list holding the same PluginEntry objects as data.Mods.
            /// </summary>
            public List<PluginEntry> Mods;
        }

        // ntdll's wine_get_version: only present under Wine/Proton.
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate IntPtr WineGetVersionFn();

        /// <summary>
        /// GetModuleHandleW returns the handle of a module that is already loaded and never loads
        /// one itself.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "GetModuleHandleW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string moduleName);

        /// <summary>
        /// GetProcAddress only takes an ANSI export name and has no wide variant, hence Ansi with
        /// ExactSpelling.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        /// <summary>
        /// BepInEx's own log; it is read for ordinary reports, while a crash report reads the log
        /// path stored in the CrashInfo.
        /// </summary>
        public static string LogPath
        {
            get { return Path.Combine(Paths.BepInExRootPath, "LogOutput.log"); }
        }

        // crash: when set, the report is about that crash — its own log is read whole and the
        // live game context is skipped.
        public static Collection Start(CrashInfo crash = null)
        {
            var data = new ReportData { Client = "BrasaTor " + Plugin.VersionText };
            var configFiles = new List<string>();

            // This must run before the task starts, because it fills configFiles, which the task
            // reads.
            ReadPlugins(data, configFiles);
            ReadVersions(data);
            if (crash == null) ReadContext(data);
            else
            {
                // With Crash set, ToText prints the crash line and its time instead of the session
                // line.
                data.Crash = true;
                data.CrashTime = crash.TimeText;
            }

            // Every name list is built here, before Task.Run, so the game objects behind them are
            // read on the calling thread.
            var scrubber = new Scrubber(UserNames(), MyNames(), OtherPlayers(), SafeMachineName());
            var mods = data.Mods.ToList();
            string logPath = crash != null ? crash.LogPath : LogPath;

            var task = Task.Run(() =>
            {
                // A crash log is read in Unity mode, which also looks for the crash stack. These
                // limits are the same values as ReportBuilder's defaults.
                LogExtract log = ReportBuilder.ReadLog(logPath, ReportBuilder.TailLines, 1000000, 1500000, crash != null);
                data.Errors = log.Errors;
                data.Tail = log.Tail;
                data.TotalLines = log.TotalLines;
                data.ErrorBlocks = log.ErrorBlocks;
                data.Truncated = log.Truncated;
                // For a live log, a version found in the log's header replaces the one from
                // ReadVersions. A crash report keeps the version of the BepInEx that is running
                // now.
                if (crash == null) data.BepInExVersion = log.BepInExVersion ?? data.BepInExVersion;
                // For a crash, the stack is checked first, then only the error blocks ending
                // within 300 lines before the crash.
                data.SuspectedMod = crash != null
                    ? ReportBuilder.GuessCrashMod(log, mods)
                    : ReportBuilder.GuessMod(log.Blocks, mods);

                // Files are keyed by file name in a case-insensitive dictionary, so two paths with
                // the same file name keep only the last one. A file that can't be read is stored
                // as a note naming the exception type.
                foreach (string path in configFiles)
                {
                    try
                    {
                        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                        using (var reader = new StreamReader(stream))
                            data.Settings[Path.GetFileName(path)] = reader.ReadToEnd();
                    }
                    catch (Exception e) { data.Settings[Path.GetFileName(path)] = "(couldn't read: " + e.GetType().Name + ")"; }
                }

                // This runs last because ScrubData learns user folders from the settings before
                // scrubbing the log, so the settings must already be in.
                ReportBuilder.ScrubData(data, scrubber);
                return data;
            });

            return new Collection { Task = task, Scrubber = scrubber, Mods = mods };
        }

        /// <summary>
        /// Plugins are taken in ordinal GUID order. Each one is wrapped in its own try, so a plugin
        /// that throws is logged once as a warning and the rest are still read. Non-Valdaren
        /// plugins keep only their metadata GUID, name and version. Valdaren mods also get their
        /// assembly's version, their install folder and the match keys that GuessMod searches error
        /// text for.
        /// </summary>
        private static void ReadPlugins(ReportData data, List<string> configFiles)
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values
                .OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal))
            {
                try
                {
                    var entry = new PluginEntry
                    {
                        Guid = info.Metadata.GUID,
                        Name = info.Metadata.Name,
                        Version = info.Metadata.Version?.ToString()
                    };

                    if (!info.Metadata.GUID.StartsWith(ValdarenGuidPrefix, StringComparison.Ordinal))
                    {
                        data.OtherPlugins.Add(entry);
                        continue;
                    }

                    Type type = info.Instance != null ? info.Instance.GetType() : null;
                    Assembly assembly = type?.Assembly;
                    // The assembly's own version wins, and the metadata version is used only when
                    // that returns null.
                    entry.Version = AssemblyVersion(assembly) ?? entry.Version;
                    entry.Folder = Folder(info.Location, assembly);
                    // With no instance, this adds null; GuessMod skips null and empty keys.
                    entry.MatchKeys.Add(assembly?.GetName().Name);
                    if (!string.IsNullOrEmpty(type?.Namespace) && type.Namespace != assembly?.GetName().Name)
                        entry.MatchKeys.Add(type.Namespace);
                    data.Mods.Add(entry);

                    string configPath = info.Instance?.Config?.ConfigFilePath;
                    if (!string.IsNullOrEmpty(configPath) && File.Exists(configPath))
                    {
                        string fileName = Path.GetFileName(configPath);
                        // Only a .cfg named with the Valdaren prefix is kept, and each path is
                        // added once.
                        if (fileName.StartsWith(ValdarenGuidPrefix, StringComparison.OrdinalIgnoreCase)
                            && fileName.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)
                            && !configFiles.Contains(configPath))
                            configFiles.Add(configPath);
                    }
                }
                catch (Exception e)
                {
                    SharedLog.Once("report-plugin:" + info.Metadata.GUID,
                        "Report: couldn't read plugin " + info.Metadata.GUID + ": " + e.Message, LogLevel.Warning);
                }
            }
        }

        // The version as its author wrote it, +commit suffix dropped; without an informational
        // version, the assembly version to three parts.
        internal static string AssemblyVersion(Assembly assembly)
        {
            if (assembly == null) return null;
            try
            {
                string informational = System.Attribute
                    .GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute))
                    is AssemblyInformationalVersionAttribute info ? info.InformationalVersion : null;
                if (!string.IsNullOrEmpty(informational))
                {
                    int plus = informational.IndexOf('+');
                    return plus > 0 ? informational.Substring(0, plus) : informational;
                }
                return assembly.GetName().Version?.ToString(3);
            }
            catch { return null; }
        }

        // The install folder under BepInEx's plugins folder; a plugin sitting directly in
        // plugins is named by its assembly instead.
        private static string Folder(string location, Assembly assembly)
        {
            // For example, plugins/Foo/Foo.dll gives "Foo", and plugins/A/B/x.dll gives only "B".
            // For plugins/Foo.dll the directory equals the plugins path after trailing separators
            // are trimmed and case is ignored, so the assembly name is used. The same fallback
            // applies on any exception, or "unknown" without an assembly.
            try
            {
                string dir = Path.GetDirectoryName(location ?? "");
                string plugins = Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/');
                if (!string.IsNullOrEmpty(dir)
                    && !string.Equals(Path.GetFullPath(dir).TrimEnd('\\', '/'), plugins, StringComparison.OrdinalIgnoreCase))
                    return Path.GetFileName(dir);
            }
            catch { }
            return assembly?.GetName().Name ?? "unknown";
        }

        /// <summary>
        /// Each read sits in its own Try, so a failing one leaves its field null, and ToJson then
        /// leaves that property out. Proton is always set, to true or false.
        /// </summary>
        private static void ReadVersions(ReportData data)
        {
            Try(() => data.GameVersion = Game.Version.ToString());
            Try(() => data.BepInExVersion = typeof(Chainloader).Assembly.GetName().Version.ToString());
            Try(() => data.UnityVersion = Application.unityVersion);
            Try(() => data.Os = SystemInfo.operatingSystem);
            string wine = WineVersion();
            data.Proton = wine != null;
            data.Wine = wine;
        }

        /// <summary>
        /// Only Windows builds are checked. The version comes from ntdll's wine_get_version export.
        /// If there is no export, or anything throws, the result is null, and ReadVersions records
        /// that as not Proton. A null string from the function becomes "unknown".
        /// </summary>
        private static string WineVersion()
        {
            try
            {
                if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor)
                    return null;
                IntPtr ntdll = GetModuleHandle("ntdll.dll");
                if (ntdll == IntPtr.Zero) return null;
                IntPtr export = GetProcAddress(ntdll, "wine_get_version");
                if (export == IntPtr.Zero) return null;
                var fn = (WineGetVersionFn)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(
                    export, typeof(WineGetVersionFn));
                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(fn()) ?? "unknown";
            }
            catch { return null; }
        }

        /// <summary>
        /// Scene, multiplayer and host are read even outside a flight. Without a flight scene the
        /// method returns early, leaving humans, parts and location null.
        /// </summary>
        private static void ReadContext(ReportData data)
        {
            Try(() => data.Scene = SceneManager.GetActiveScene().name);
            Try(() => data.Multiplayer = SinglePlayerGuard.PossiblyOnline());
            Try(() => data.Host = Session.IsHost);

            FlightSceneScript scene = FlightSceneScript.Instance;
            if (scene == null) return;
            Try(() => data.Humans = Session.HumanPlayers(scene));
            Try(() =>
            {
                List<PartData> parts = scene.LocalPlayer?.Aircraft?.Parts;
                if (parts != null) data.CraftParts = parts.Count;
            });
            Try(() => data.Location = NearestPlace(scene));
        }

        // The nearest fixed ground start location to the local craft (or the camera without
        // one), measured horizontally; its distance is added when it's 2 km or more away.
        private static string NearestPlace(FlightSceneScript scene)
        {
            IReadOnlyList<StartLocationData> locations = scene.StartLocationManager?.Locations;
            var gameWorld = GameWorld.Instance;
            if (locations == null || gameWorld == null) return null;
            Transform craftOrCamera = scene.LocalPlayer?.Aircraft != null ? scene.LocalPlayer.Aircraft.transform : Camera.main?.transform;
            if (craftOrCamera == null) return null;

            // The world's floating-origin offset is added to the transform's position before it is
            // compared with the start locations.
            Vector3 position = craftOrCamera.position + gameWorld.FloatingOriginOffset;
            StartLocationData nearest = null;
            float best = float.MaxValue;
            foreach (StartLocationData location in locations)
            {
                if (location == null || location.LocationType != StartLocationType.Ground || location.IsDynamicLocation) continue;
                Vector3 delta = location.Position - position;
                // Height is ignored, so the distance is measured across the ground only.
                delta.y = 0f;
                float distance = delta.magnitude;
                if (distance < best) { best = distance; nearest = location; }
            }
            if (nearest == null) return null;

            // AreaName is preferred, and DisplayName is the fallback.
            string name = !string.IsNullOrWhiteSpace(nearest.AreaName) ? nearest.AreaName.Trim() : nearest.DisplayName?.Trim();
            if (string.IsNullOrEmpty(name)) return null;
            float km = best / 1000f;
            // For example, 1,500 m gives just the name. 2,600 m gives "Name (3 km away)", because
            // {1:0} rounds 2.6 up.
            return km < 2f ? name : string.Format("{0} ({1:0} km away)", name, km);
        }

        // The OS account name, which turns up in paths written to the log.
        private static IEnumerable<string> UserNames()
        {
            var names = new List<string>();
            Try(() => names.Add(Environment.UserName));
            return names;
        }

        /// <summary>
        /// Returns null on failure; the Scrubber ignores a null or empty name.
        /// </summary>
        private static string SafeMachineName()
        {
            try { return Environment.MachineName; }
            catch { return null; }
        }

        // The social platform's display name, the game's user name and the local player's name.
        private static IEnumerable<string> MyNames()
        {
            var names = new List<string>();
            Try(() =>
            {
                // Both properties are looked up by reflection, so if either is missing the result
                // is null and nothing is added.
                object active = typeof(SocialExt).GetProperty("Active", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                string display = active?.GetType().GetProperty("LocalUserDisplayName")?.GetValue(active) as string;
                if (!string.IsNullOrEmpty(display)) names.Add(display);
            });
            Try(() => names.Add(Game.Instance.Settings.App.UserName));
            Try(() => names.Add(FlightSceneScript.Instance?.LocalPlayer?.Name));
            // Blank names are dropped here. The Scrubber also drops names shorter than three
            // characters and generic ones.
            return names.Where(n => !string.IsNullOrWhiteSpace(n));
        }

        // The other human players in the flight and the remote players of a network game.
        private static IEnumerable<string> OtherPlayers()
        {
            var names = new List<string>();
            Try(() =>
            {
                FlightSceneScript scene = FlightSceneScript.Instance;
                IReadOnlyList<FlightScenePlayer> players = scene?.AllPlayers;
                if (players == null) return;
                // The local player and non-human players are skipped. Each name is read in its own
                // Try, so one failing player doesn't lose the rest.
                foreach (FlightScenePlayer player in players)
                    if (player != null && player != scene.LocalPlayer && Session.IsHuman(player))
                        Try(() => names.Add(player.Name));
            });
            Try(() =>
            {
                IReadOnlyList<NetworkPlayerScript> remote = Game.Instance?.NetworkGameManager?.RemotePlayers;
                if (remote == null) return;
                for (int i = 0; i < remote.Count; i++)
                {
                    NetworkPlayerScript player = remote[i];
                    if (player != null && !player.IsNPC) Try(() => names.Add(player.Name));
                }
            });
            // Distinct here is case-sensitive, but the Scrubber also drops case-insensitive
            // duplicates.
            return names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct();
        }

        /// <summary>
        /// Swallows every exception, so a step that fails leaves whatever it was setting unchanged,
        /// usually null.
        /// </summary>
        private static void Try(Action action)
        {
            try { action(); } catch (Exception) { }
        }
    }
}
