// Stand-in for the game's root object (Assets.Scripts.Game): its network game, while a flight scene hosts one.
using Assets.Scripts.Multiplayer;

namespace Assets.Scripts
{
    public partial class Game
    {
        public NetworkGameManager NetworkGameManager { get; internal set; }
    }
}
