/*
 * Lets other mods read the plugin's placed traffic: the caller passes a list and the running
 * plugin fills it with one tuple per item.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AirTraffic;

// Lets other mods list the traffic this plugin has placed.
public static class TrafficRegistry
{
    public const int Version = 1;

    public static void Fill(List<(string Id, string Category, Vector3 Position, float Length, float Width, float Height)> into)
    {
        if (into == null) return;
        // With no plugin instance the list is left untouched, and any exception is logged once
        // instead of reaching the caller.
        try { Plugin.Instance?.FillRegistry(into); }
        catch (System.Exception e) { Plugin.LogOnce("registry", $"Couldn't list traffic for other mods: {e.Message}"); }
    }
}
