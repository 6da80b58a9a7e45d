using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Valdaren.Shared
{
    /// <summary>
    /// The plugin's log source, plus the family's once-and-then-stay-quiet
    /// logging helpers. Each plugin compiles its own copy of this class.
    /// </summary>
    internal static class SharedLog
    {
        private static ManualLogSource _source;

        /// <summary>
        /// The log source this plugin writes to, created on first use and
        /// named after the assembly. It can also be set, so a plugin may
        /// hand in a source of its own.
        /// </summary>
        public static ManualLogSource Source
        {
            get
            {
                if (_source == null)
                {
                    // Made only on the first read, so a plugin that sets its own source before
                    // then never creates this one.
                    _source = Logger.CreateLogSource(typeof(SharedLog).Assembly.GetName().Name);
                }
                return _source;
            }
            set => _source = value;
        }

        /// <summary>
        /// Nothing here ever removes a key, so each key logs at most once for the life of the
        /// process. A null key is stored as an empty one, so the two share one slot.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// True the first time a key is seen, and false after that. Callers log
        /// only when this is true, so a hot path (run every frame or every tick)
        /// stays quiet after the first time. Use it directly when the warning
        /// needs details that only exist at the place the problem happened.
        /// </summary>
        public static bool First(string key) => Logged.Add(key ?? "");

        /// <summary>
        /// Log a message at most once per key — the first time it is seen — and never again. For
        /// things that break once, so the log is not flooded every frame.
        /// </summary>
        public static void Once(string key, string message, LogLevel level = LogLevel.Warning)
        {
            if (!First(key))
            {
                return;
            }
            // A failed write is swallowed so that a warning path cannot itself throw into its
            // caller.
            try { Source.Log(level, message); } catch { }
        }

        /// <summary>
        /// Derive a per-error key from one exception, so that a different kind
        /// of fault at the same place is still logged once of its own.
        /// </summary>
        public static string KeyFor(string key, Exception e) =>
            e == null ? key : $"{key}:{e.GetType().FullName}:{e.TargetSite?.Name}";
    }
}
