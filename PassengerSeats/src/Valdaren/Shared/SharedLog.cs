using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Valdaren.Shared
{
    /// <summary>A mod's own log source, with once-only messages on top of the bare
    /// BepInEx API.
    ///
    /// Each mod holds its own copy of this file and sets <see cref="Source"/> first
    /// thing in its plugin's Awake, so its lines carry its own name.</summary>
    internal static class SharedLog
    {
        /// <summary>
        /// Null until assigned or first read.
        /// </summary>
        static ManualLogSource _source;

        /// <summary>The mod's log source. Created on first use under the assembly's
        /// name, so a mod that forgets to assign it still gets a sensibly named one.</summary>
        public static ManualLogSource Source
        {
            get { return _source ?? (_source = Logger.CreateLogSource(typeof(SharedLog).Assembly.GetName().Name)); }
            set { _source = value; }
        }

        /// <summary>True exactly once per distinct key for the life of the process.
        /// For guarding a log line that would otherwise repeat every physics step
        /// or every frame.</summary>
        public static bool First(string key)
        {
            // HashSet.Add is false for a key already seen; a null key shares the slot of the empty
            // key.
            return Logged.Add(key ?? "");
        }

        /// <summary>Logs a message at most once per key. This never throws: a failure
        /// to log cannot take the caller's loop down.</summary>
        public static void Once(string key, string message, LogLevel level = LogLevel.Warning)
        {
            // The key is spent before the write, so a write that fails is never retried.
            if (!First(key))
            {
                return;
            }
            try
            {
                Source.Log(level, message);
            }
            catch
            {
            }
        }

        /// <summary>A key for a Once that reports an exception: one line per distinct
        /// failure site, no matter how often it fires.</summary>
        public static string KeyFor(string key, Exception e)
        {
            // Example: key "tick" and an InvalidOperationException thrown in Apply give
            // "tick:System.InvalidOperationException:Apply"; with no TargetSite the last part is
            // empty.
            return e == null
                ? key
                : key + ":" + e.GetType().FullName + ":" + e.TargetSite?.Name;
        }

        /// <summary>
        /// Never cleared, so it grows by one entry per distinct key.
        /// </summary>
        static readonly HashSet<string> Logged = new HashSet<string>();
    }
}
