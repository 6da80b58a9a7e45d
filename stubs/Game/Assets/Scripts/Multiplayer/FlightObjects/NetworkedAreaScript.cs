// Stand-in for the game's NetworkedAreaScript: a networked area (an airport's shared state), known by type only.
using FishNet.Object;

namespace Assets.Scripts.Multiplayer.FlightObjects
{
    public class NetworkedAreaScript : NetworkBehaviour, INetworkedArea { }
}
