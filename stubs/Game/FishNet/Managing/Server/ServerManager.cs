// Stand-in for FishNet's ServerManager: the clients connected to the server, by client id.
using System.Collections.Generic;
using FishNet.Connection;

namespace FishNet.Managing.Server
{
    public partial class ServerManager
    {
        public bool Started { get; internal set; }

        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();

        int _nextId;

        internal void Connect(bool localClient) { Clients.Add(_nextId++, new NetworkConnection(localClient)); }

        // One client that isn't this machine's own goes.
        internal void Disconnect()
        {
            foreach (int id in new List<int>(Clients.Keys))
                if (!Clients[id].IsLocalClient) { Clients.Remove(id); return; }
        }
    }
}
