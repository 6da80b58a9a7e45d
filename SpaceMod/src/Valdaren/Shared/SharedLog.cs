using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Valdaren.Shared;

/// <summary>
/// One pattern for the logging most valdaren mods reinvented: a shared warning settable at startup, and log-once-per-key
/// so a failing part (an option that will not bind, a patch that will not apply, a frame that throws) logs once with
/// its name instead of flooding the log or vanishing. Works without the menu's enums, so safe to keep per-file.
/// </summary>
internal static class SharedLog
{
    private static ManualLogSource? _source;

    /// <summary>
    /// The warning source of the mod using these files. Set it once at startup (<c>SharedLog.Source = Log;</c>);
    /// until then the first caller's assembly name is used so logging never NREs.
    /// </summary>
    public static ManualLogSource Source
    {
        // If Source was never set, the first use creates a source named after the assembly these
        // files are compiled into.
        get => _source ??= Logger.CreateLogSource(typeof(SharedLog).Assembly.GetName().Name);
        set => _source = value;
    }

    /// <summary>True the first time a key is seen (and kept), false every time after.</summary>
    public static bool First(string key) => _logged.Add(key ?? "");

    /// <summary>Writes once per distinct key. The text can include how to silence it.</summary>
    public static void Once(string key, string message, LogLevel level = LogLevel.Warning)
    {
        // The key is marked before writing, so a write that throws is not retried and the key
        // stays spent.
        if (!First(key)) return;
        try { Source.Log(level, message); } catch { /* logging must not break anything */ }
    }

    /// <summary>
    /// A key for a per-part failure that rethrows on every retry: the part, the exception type and the method it
    /// happened in, so the first failure of each kind is logged once with a name you can find.
    /// </summary>
    public static string KeyFor(string key, Exception? e) =>
        e == null ? key : key + ":" + e.GetType().FullName + ":" + e.TargetSite?.Name;

    /// <summary>
    /// Keys are never removed, so each key logs at most once per process. A null key shares the
    /// slot of the empty string.
    /// </summary>
    private static readonly HashSet<string> _logged = new();
}
