// Stand-in for FishNet's ServerManager: the connected clients by id, the host's own local client among them.
using System.Collections.Generic;
using FishNet.Connection;

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>
        {
            [0] = new NetworkConnection(true),
        };
    }
}
