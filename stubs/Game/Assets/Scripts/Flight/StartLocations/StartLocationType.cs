// Stand-in for the game's kinds of start location (StartLocationType).
namespace Assets.Scripts.Flight.StartLocations
{
    public enum StartLocationType { Runway, Airport }
}
