// Stand-in for the game's root object (Assets.Scripts.Game): its network state, single player.
using Assets.Scripts.Multiplayer;

namespace Assets.Scripts
{
    public partial class Game
    {
        public NetworkGameManager NetworkGameManager { get; } = new NetworkGameManager();
    }
}
