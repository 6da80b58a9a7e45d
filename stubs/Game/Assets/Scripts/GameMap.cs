// Stand-in for the game's current map (Game.CurrentMap): the map the flight scene shows, as the host chose it.
namespace Assets.Scripts
{
    public class GameMap
    {
        public string MapId => StandIn.FlightWorld.Map;
    }
}
