// Stand-in for the game's network player: one per player in the network game.
using FishNet.Object;

namespace Assets.Scripts.Multiplayer
{
    public partial class NetworkPlayerScript : NetworkBehaviour
    {
        public bool IsNPC { get; internal set; }
        // The player's name, as their flight scene player shows it.
        public string Name => FlightScenePlayer?.Name;
        public Flight.FlightScenePlayer FlightScenePlayer => GetComponent<Flight.FlightScenePlayer>();
    }
}
