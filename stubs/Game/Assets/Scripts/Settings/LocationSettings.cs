// Stand-in for the game's registered start locations (Settings.Cloud.Locations): locations added per map at run time,
// kept for the game's lifetime.
using System.Collections.Generic;
using Assets.Scripts.Flight.StartLocations;

namespace Assets.Scripts.Settings
{
    public class LocationSettings
    {
        readonly Dictionary<string, MapStartingLocations> _maps = new Dictionary<string, MapStartingLocations>();

        // The map's registered locations, or null when none were registered.
        public MapStartingLocations GetAvailableLocations(string mapId)
            => _maps.TryGetValue(mapId, out MapStartingLocations map) ? map : null;

        public void RegisterDefaultLocation(string mapId, StartLocationData location)
        {
            if (!_maps.TryGetValue(mapId, out MapStartingLocations map)) _maps[mapId] = map = new MapStartingLocations(mapId);
            map.StartingLocations.Add(location);
        }
    }
}
