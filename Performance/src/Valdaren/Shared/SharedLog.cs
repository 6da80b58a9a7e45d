using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Valdaren.Shared
{
    /// <summary>
    /// Routes this DLL's log calls through one BepInEx log source, named after the assembly unless
    /// another source is assigned.
    /// </summary>
    internal static class SharedLog
    {
        private static ManualLogSource _source;
        public static ManualLogSource Source
        {
            // Created on first read, so assigning a source before any logging means no second
            // source is ever made.
            get => _source ?? (_source = Logger.CreateLogSource(typeof(SharedLog).Assembly.GetName().Name));
            set => _source = value;
        }

        /// <summary>
        /// True the first time a key is ever seen, false on every later call with the same key.
        /// </summary>
        public static bool First(string key) => Logged.Add(key ?? "");

        /// <summary>
        /// First occurrence of a key logs at the given level (default WARNING); later ones are silent. The
        /// whole call is wrapped, so a log problem can't become a game problem.
        /// </summary>
        public static void Once(string key, string message, LogLevel level = LogLevel.Warning)
        {
            // The key is recorded before logging is tried, so a message whose logging throws is
            // never retried either.
            if (!First(key)) return;
            try { Source.Log(level, message); }
            catch { /* logging is best-effort: the game outranks a log line */ }
        }

        /// <summary>Per-exception-type key, so genuinely different faults in one area each still log once each.</summary>
        public static string KeyFor(string key, Exception e) => e == null ? key : key + ":" + e.GetType().FullName + ":" + e.TargetSite?.Name;

        /// <summary>
        /// Never cleared: a key that has logged once stays silent for the rest of the process. A
        /// null key shares the empty-string entry.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
    }
}
