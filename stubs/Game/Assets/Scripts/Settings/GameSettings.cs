// Stand-in for the game's settings (Assets.Scripts.Settings): the cloud settings' start locations registered per map.
using System.Collections.Generic;
using Assets.Scripts.Flight.StartLocations;

namespace Assets.Scripts.Settings
{
    public class GameSettings
    {
        public CloudSettings Cloud { get; } = new CloudSettings();
    }

    public class CloudSettings
    {
        public LocationSettings Locations { get; } = new LocationSettings();
    }

    public class LocationSettings
    {
        readonly Dictionary<string, MapStartingLocations> _maps = new Dictionary<string, MapStartingLocations>();

        public MapStartingLocations GetAvailableLocations(string mapId)
        {
            if (!_maps.TryGetValue(mapId, out MapStartingLocations map)) _maps[mapId] = map = new MapStartingLocations(mapId);
            return map;
        }
    }
}
