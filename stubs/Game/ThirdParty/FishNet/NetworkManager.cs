// Stand-in for FishNet's NetworkManager: the server state; the game hosts even in single player.
namespace FishNet.Managing
{
    public class NetworkManager
    {
        public bool IsServerStarted { get; internal set; } = true;
        public Server.ServerManager ServerManager { get; } = new Server.ServerManager();
    }
}
