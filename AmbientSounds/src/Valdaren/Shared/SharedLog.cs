/*
 * A BepInEx logging helper that writes each keyed message only the first time its key is seen in
 * the process.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
namespace Valdaren.Shared
{
internal static class SharedLog
{
    private static ManualLogSource _source;
    private static readonly HashSet<string> Logged = new HashSet<string>();
    public static ManualLogSource Source
    {
        // Lazily creates a source named after this assembly unless one was assigned.
        get { return _source ?? (_source = Logger.CreateLogSource(typeof(SharedLog).Assembly.GetName().Name)); }
        set { _source = value; }
    }
    public static bool First(string key) { return Logged.Add(key ?? ""); }
    public static void Once(string key, string message, LogLevel level = LogLevel.Warning)
    {
        if (!First(key)) return;
        try { Source.Log(level, message); } catch { }
    }
    public static string KeyFor(string key, Exception e)
    {
        // Adding the exception type and throwing method logs different failures under the same key
        // separately.
        return e == null ? key : key + ":" + e.GetType().FullName + ":" + e.TargetSite?.Name;
    }
}
}
