// Stand-in for the game's network state (Assets.Scripts.Multiplayer): the game hosts its own flight, so a single-player
// flight is a started server with only the local connection; remote players join through StandIn.FlightWorld.
using System.Collections.Generic;
using System.Linq;
using FishNet.Managing;

namespace Assets.Scripts.Multiplayer
{
    public class NetworkPlayerScript
    {
        public NetworkPlayerScript(string name, bool npc) { Name = name; IsNPC = npc; }
        public string Name { get; }
        public bool IsNPC { get; }
    }

    public class NetworkGameManager
    {
        internal readonly List<NetworkPlayerScript> Remote = new List<NetworkPlayerScript>();

        public NetworkManager NetworkManager { get; } = new NetworkManager();

        public IReadOnlyList<NetworkPlayerScript> RemotePlayers => NetworkManager.IsServerStarted ? Remote.ToList() : new List<NetworkPlayerScript>();
    }
}
