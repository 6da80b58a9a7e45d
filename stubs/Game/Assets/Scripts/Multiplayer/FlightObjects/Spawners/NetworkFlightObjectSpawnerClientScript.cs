// Stand-in for the game's NetworkFlightObjectSpawnerClientScript: a client's spawner of networked flight objects,
// known by type only.
using FishNet.Object;

namespace Assets.Scripts.Multiplayer.FlightObjects.Spawners
{
    public class NetworkFlightObjectSpawnerClientScript : NetworkBehaviour { }
}
