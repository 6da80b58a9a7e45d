// Stand-in for the game's network players (Assets.Scripts.Multiplayer.NetworkGameManager): in single player, the one
// local player.
namespace Assets.Scripts.Multiplayer
{
    public class NetworkGameManager
    {
        public NetworkPlayerScript LocalPlayer { get; } = new NetworkPlayerScript();
    }
}
