// Stand-in for FishNet's NetworkManager, the member 011 Sea Traffic needs: the client manager beside the server's.
using FishNet.Managing.Client;

namespace FishNet.Managing
{
    public partial class NetworkManager
    {
        ClientManager _client;

        public ClientManager ClientManager => _client ?? (_client = new ClientManager(ServerManager));
    }
}
