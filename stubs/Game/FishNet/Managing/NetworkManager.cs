// Stand-in for FishNet's NetworkManager: whether this machine runs the server, and the server's state.
using FishNet.Managing.Server;
using UnityEngine;

namespace FishNet.Managing
{
    public partial class NetworkManager : MonoBehaviour
    {
        public ServerManager ServerManager { get; } = new ServerManager();
        public bool IsServerStarted => ServerManager.Started;
        // The host is a client of its own server.
        public bool IsClientStarted => ServerManager.Started;
    }
}
