// Stand-in for the game's network session: the FishNet manager (single player runs as a host with its own local
// client) and the other players in the session.
using System.Collections.Generic;
using FishNet.Managing;
using UnityEngine;

namespace Assets.Scripts.Multiplayer
{
    public class NetworkGameManager
    {
        public NetworkManager NetworkManager { get; } = new NetworkManager();
        public List<NetworkPlayerScript> RemotePlayers { get; } = new List<NetworkPlayerScript>();
    }

    // A player's network side.
    public class NetworkPlayerScript : MonoBehaviour
    {
        public bool IsNPC { get; internal set; }
    }
}
