// Stand-in for the flight scene's network script, the members 011 Sea Traffic needs: whether this machine runs the
// server, the server, and explosions made on this machine only (kept in order; the stand-in draws nothing).
using System.Collections.Generic;
using Assets.Scripts.Flight.Explosions;
using FishNet;
using FishNet.Managing.Server;

namespace Assets.Scripts.Multiplayer
{
    public partial class FlightSceneNetworkScript
    {
        public bool IsServerStarted => ServerManager != null && ServerManager.Started;
        public ServerManager ServerManager => InstanceFinder.ServerManager;

        public List<CreateExplosionInfo> Explosions { get; } = new List<CreateExplosionInfo>();

        public void CreateExplosionLocal(CreateExplosionInfo info) { Explosions.Add(info); }
    }
}
