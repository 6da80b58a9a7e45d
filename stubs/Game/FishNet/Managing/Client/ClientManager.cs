// Stand-in for FishNet's ClientManager: this machine's own connection to the server.
using System.Linq;
using FishNet.Connection;
using FishNet.Managing.Server;

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        readonly ServerManager _server;

        internal ClientManager(ServerManager server) { _server = server; }

        public NetworkConnection Connection => _server.Clients.Values.FirstOrDefault(c => c.IsLocalClient);
    }
}
