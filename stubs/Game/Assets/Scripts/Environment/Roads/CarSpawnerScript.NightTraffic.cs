// Stand-in for the game's road traffic spawner (continued): the road network it puts its cars on.
namespace Assets.Scripts.Environment.Roads
{
    public partial class CarSpawnerScript
    {
        public RoadNetworkWaypoints Waypoints { get; internal set; }
    }
}
