// Stand-in for the game's network game: a flight scene hosts one (single player is a host that nobody has joined),
// with its FishNet network manager and the players that joined from other machines.
using System.Collections.Generic;
using System.Linq;
using FishNet.Managing;
using UnityEngine;

namespace Assets.Scripts.Multiplayer
{
    public class NetworkGameManager : MonoBehaviour
    {
        readonly List<NetworkPlayerScript> _remote = new List<NetworkPlayerScript>();

        public NetworkManager NetworkManager { get; private set; }
        public IReadOnlyList<NetworkPlayerScript> RemotePlayers => _remote;
        public NetworkPlayerScript LocalPlayer => Flight.FlightSceneScript.Instance?.LocalPlayer?.NetworkPlayer;

        private void Awake() { NetworkManager = gameObject.AddComponent<NetworkManager>(); }

        // Starts the server with this machine's own client on it.
        internal void Host()
        {
            NetworkManager.ServerManager.Started = true;
            NetworkManager.ServerManager.Connect(true);
        }

        // A player on another machine connects and loads in; an NPC is run by the server and has no connection.
        internal void Join(NetworkPlayerScript player)
        {
            if (!player.IsNPC) NetworkManager.ServerManager.Connect(false);
            player.PlayerId = NetworkManager.ServerManager.Clients.Keys.Max();
            _remote.Add(player);
        }

        // A player on another machine leaves.
        internal void Leave(NetworkPlayerScript player)
        {
            if (_remote.Remove(player) && !player.IsNPC) NetworkManager.ServerManager.Disconnect();
        }
    }
}
