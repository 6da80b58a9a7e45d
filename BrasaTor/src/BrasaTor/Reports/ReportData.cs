/*
 * Plain data carriers: ReportData is filled by ReportCollector and read by ReportBuilder's
 * document, text and packing code; PluginEntry describes one plugin; ReportForm holds the player's
 * input.
 */
using System;
using System.Collections.Generic;

namespace BrasaTor.Reports
{
    internal sealed class ReportData
    {
        public const int ProtocolVersion = 1;

        public string Client, GameVersion, BepInExVersion, UnityVersion, Os, Wine;
        /// <summary>
        /// Null means unknown, and ToJson then leaves the property out.
        /// </summary>
        public bool? Proton, Multiplayer, Host;
        public int? Humans;
        public string Scene, Location;
        public int? CraftParts;
        public List<PluginEntry> Mods = new List<PluginEntry>();
        public List<PluginEntry> OtherPlugins = new List<PluginEntry>();
        /// <summary>
        /// Keys compare case-insensitively and stay sorted, so settings files come out in name
        /// order.
        /// </summary>
        public SortedDictionary<string, string> Settings = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool Crash;
        public string CrashTime;
        public string Errors = "";
        public string Tail = "";
        public int TotalLines;
        public bool Truncated;
        public int ErrorBlocks;
        public string SuspectedMod;
    }

    internal sealed class PluginEntry
    {
        public string Guid;
        public string Name;
        public string Version;
        public string Folder;
        /// <summary>
        /// Strings that GuessMod looks for, each followed by a dot, in error text.
        /// </summary>
        public List<string> MatchKeys = new List<string>();
    }

    // One collected bug-report form: the description and which mod the player thinks it's about.
    internal sealed class ReportForm
    {
        public string Description = "";
        /// <summary>
        /// Starts as Unsure, the same value that is sent when no mod is chosen.
        /// </summary>
        public string Mod = ReportBuilder.Unsure;
    }
}
