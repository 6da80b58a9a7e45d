// Stand-in for the game's start locations of one map (MapStartingLocations).
using System.Collections.Generic;
using Assets.Scripts.Flight.StartLocations;

namespace Assets.Scripts.Settings
{
    public class MapStartingLocations
    {
        internal MapStartingLocations(string mapId) { MapId = mapId; }

        public string MapId { get; }
        public List<StartLocationData> StartingLocations { get; } = new List<StartLocationData>();
    }
}
