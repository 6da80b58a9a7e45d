// Stand-in for FishNet's NetworkConnection: one client's connection to the server.
namespace FishNet.Connection
{
    public class NetworkConnection
    {
        internal NetworkConnection(bool localClient) { IsLocalClient = localClient; }

        public bool IsLocalClient { get; }
    }
}
