// Stand-in for FishNet's network manager (FishNet.Managing, FishNet.Managing.Server, FishNet.Connection): the server
// runs while a flight is loaded, with the local connection and one connection per joined remote player.
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight;
using FishNet.Connection;
using FishNet.Managing.Server;

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public NetworkConnection(int clientId, bool local) { ClientId = clientId; IsLocalClient = local; }
        public int ClientId { get; }
        public bool IsLocalClient { get; }
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
    }
}

namespace FishNet.Managing
{
    public class NetworkManager
    {
        readonly ServerManager _server = new ServerManager();

        public bool IsServerStarted => FlightSceneScript.Instance != null;
        public bool IsClientStarted => IsServerStarted;

        public ServerManager ServerManager
        {
            get
            {
                _server.Clients.Clear();
                if (!IsServerStarted) return _server;
                _server.Clients[0] = new NetworkConnection(0, true);
                int remotes = Game.Instance.NetworkGameManager.Remote.Count;
                for (int i = 1; i <= remotes; i++) _server.Clients[i] = new NetworkConnection(i, false);
                return _server;
            }
        }
    }
}
