using System;
using System.Collections.Generic;

namespace Valdaren.Shared;

/// <summary>A shared log source plus once-per-key logging, so repeating warnings stay one line.</summary>
internal static class SharedLog
{
    /// <summary>Your mod's log source. Set it to your <c>ManualLogSource</c>
    /// (<c>Logger.CreateLogSource("YourMod")</c>) right after loading these files, and
    /// everything routes through it. Only code that runs before that falls back to a
    /// log source created here.</summary>
    public static BepInEx.Logging.ManualLogSource Source
    {
        // A source named after this assembly is created lazily only when none was set; assigning
        // later replaces it for every subsequent log.
        get => _source ??= BepInEx.Logging.Logger.CreateLogSource(typeof(SharedLog).Assembly.GetName().Name);
        set => _source = value;
    }

    private static BepInEx.Logging.ManualLogSource? _source;

    /// <summary>
    /// Never cleared, so a key logs once for the life of the process; a null key shares the empty
    /// key's slot.
    /// </summary>
    private static readonly HashSet<string> Logged = new();

    /// <summary>Returns true exactly once per key (ever), for throttling repeating warnings.</summary>
    public static bool First(string key) => Logged.Add(key ?? "");

    /// <summary>Logs the message once per key (ever).
    /// Written to the <see cref="Source"/>; a failure to log is swallowed.</summary>
    public static void Once(string key, string message, BepInEx.Logging.LogLevel level = BepInEx.Logging.LogLevel.Warning)
    {
        if (!First(key)) return;
        // The key is already marked, so a write that throws is not retried.
        try { Source.Log(level, message); } catch { }
    }

    /// <summary>Builds a key from a source plus the exception type and the throwing method, so
    /// different failures get their own line while repeats stay one line apiece.</summary>
    public static string KeyFor(string key, Exception? e)
        => e == null ? key : $"{key}:{e.GetType().FullName}:{e.TargetSite?.Name}";
}
