// Stand-in for the game's network player (NetworkPlayerScript), the member 005 Passenger Seats reads: the player's id in
// the network game, its connection's (the host's own player is 0).
namespace Assets.Scripts.Multiplayer
{
    public partial class NetworkPlayerScript
    {
        public int PlayerId { get; internal set; }
    }
}
