/*
 * Gathers start locations for one map from the game's runway and airport XML data and from
 * cloud-registered locations. Any read failure is passed to the optional warn callback, and
 * gathering carries on with the remaining sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Assets.Scripts.Flight.StartLocations;
using Assets.Scripts.Settings;
namespace Valdaren.Shared
{
internal static class StartLocations
{
    public static List<StartLocationData> ForMap(string mapId, Action<string> warn = null)
    {
        var game = Assets.Scripts.Game.Instance;
        var found = new List<StartLocationData>();
        foreach (var type in new[] { StartLocationType.Runway, StartLocationType.Airport })
        {
            try
            {
                var xml = game.ResourceLoader.LoadText($"Data/StartingLocations_{type}", true);
                foreach (var map in XDocument.Parse(xml).Elements("StartingLocations").Elements("Map"))
                {
                    var group = new MapStartingLocations(map, type);
                    if (group.MapId == mapId) found.AddRange(group.StartingLocations);
                }
            }
            catch (Exception e) { warn?.Invoke($"Couldn't read {type} start locations: {e.Message}"); }
        }
        try
        {
            var cloud = game.Settings?.Cloud?.Locations?.GetAvailableLocations(mapId);
            var additional = cloud?.StartingLocations;
            if (additional != null) found.AddRange(additional);
        }
        catch (Exception e) { warn?.Invoke("Couldn't read registered start locations: " + e.Message); }
        // Drops nulls and keeps the first entry for each Id, so entries from the XML data win over
        // registered ones.
        return found.Where(l => l != null).GroupBy(l => l.Id).Select(g => g.First()).ToList();
    }
    public static int RegisteredCount(string mapId)
    {
        // Returns 0 when any link in the chain is null and −1 when it throws.
        try { return Assets.Scripts.Game.Instance?.Settings?.Cloud?.Locations?.GetAvailableLocations(mapId)?.StartingLocations?.Count ?? 0; }
        catch { return -1; }
    }
}
}
