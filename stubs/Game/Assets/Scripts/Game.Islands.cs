// Stand-in for the game's current map and its settings (Game.CurrentMap, Game.Settings), written from the parts' calls.
using Assets.Scripts.Settings;
using StandIn;

namespace Assets.Scripts
{
    public partial class Game
    {
        GameMap _map;

        // The map of the flight scene loaded last (DefaultMap before any).
        public GameMap CurrentMap => _map != null && _map.MapId == FlightWorld.Map ? _map : _map = new GameMap(FlightWorld.Map);

        public GameSettings Settings { get; } = new GameSettings();
    }

    public class GameMap
    {
        internal GameMap(string mapId) { MapId = mapId; }

        public string MapId { get; }
    }
}
