// Stand-in for FishNet's ServerManager: the clients connected to the server, by client id.
using System.Collections.Generic;
using FishNet.Connection;

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        internal bool Started;

        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();

        internal void Connect(bool localClient) { Clients.Add(Clients.Count, new NetworkConnection(localClient)); }
    }
}
