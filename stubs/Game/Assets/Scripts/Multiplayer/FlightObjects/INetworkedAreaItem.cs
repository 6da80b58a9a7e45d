// Stand-in for the game's multiplayer interface INetworkedAreaItem (the parts only test types against it).
namespace Assets.Scripts.Multiplayer.FlightObjects
{
    public interface INetworkedAreaItem { }
}
