// Stand-in for the game's network object of a craft: owned by the machine that simulates the craft.
using FishNet.Object;

namespace Assets.Scripts.Multiplayer
{
    public partial class NetworkAircraftScript : NetworkBehaviour { }
}
