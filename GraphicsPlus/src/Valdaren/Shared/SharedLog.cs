using System.Collections.Generic;
using BepInEx.Logging;

namespace Valdaren.Shared;

/// <summary>
/// Logging helper from the shared source project, so every plugin compiles its own
/// internal copy. The one rule it enforces: a message that can repeat every frame is
/// logged once, never every frame.
/// </summary>
internal static class SharedLog
{
    private static BepInEx.Logging.ManualLogSource _source;

    /// <summary>
    /// The plugin's log source: created lazily from the plugin's own assembly name, or
    /// assigned outright at startup.
    /// </summary>
    public static BepInEx.Logging.ManualLogSource Source
    {
        get => _source ?? (_source = BepInEx.Logging.Logger.CreateLogSource(typeof(SharedLog).Assembly.GetName().Name));
        set => _source = value;
    }

    /// <summary>
    /// Keys stay for the whole session and are never removed, so a key must name a place rather
    /// than carry per-call detail. A null key is stored as the empty key, so all null keys share
    /// one entry.
    /// </summary>
    private static readonly HashSet<string> Logged = new();

    /// <summary>True the first time a key shows up, false after that. For call sites that
    /// need more than a message.</summary>
    public static bool First(string key) => Logged.Add(key ?? "");

    /// <summary>
    /// Logs the message once per distinct key for the session; repeats are dropped
    /// silently. Use it for anything reachable every frame.
    /// </summary>
    public static void Once(string key, string message, BepInEx.Logging.LogLevel level = BepInEx.Logging.LogLevel.Warning)
    {
        if (!First(key))
        {
            return;
        }
        // The key is already recorded, so a message whose write throws is lost and is not retried.
        try { Source.Log(level, message); } catch { }
    }

    /// <summary>Dedup key for an exception: where and what it is, not the now-unique detail.</summary>
    public static string KeyFor(string key, System.Exception e) =>
        e == null ? key : key + ":" + e.GetType().FullName + ":" + e.TargetSite?.Name;
}
