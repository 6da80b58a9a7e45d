// Stand-in for the game's NetworkedAreaItemScript: a networked item of an area (a prop), known by type only.
using FishNet.Object;

namespace Assets.Scripts.Multiplayer.FlightObjects
{
    public class NetworkedAreaItemScript : NetworkBehaviour, INetworkedAreaItem { }
}
