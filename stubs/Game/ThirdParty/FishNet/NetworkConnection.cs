// Stand-in for FishNet's NetworkConnection: a client connection, local (the host's own) or remote.
namespace FishNet.Connection
{
    public class NetworkConnection
    {
        internal NetworkConnection(bool isLocalClient) { IsLocalClient = isLocalClient; }

        public bool IsLocalClient { get; }
    }
}
