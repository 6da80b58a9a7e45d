using Assets.Scripts.Flight;
using FishNet.Object;
using Valdaren.Shared;

namespace AirTraffic
{
    /// Whether this session counts as single-player: we run the flight scene (as server, host or offline)
    /// and no more than one human is flying in it.
    internal static class Session
    {
        public static bool IsHost
        {
            get
            {
                var net = FlightSceneScript.Instance?.FlightSceneNetwork;
                // With no network object the scene is offline, and an offline game counts as host.
                return net == null || net.IsServerStarted;
            }
        }

        public static bool IsHuman(FlightScenePlayer p) => Valdaren.Shared.Session.IsHuman(p);
        public static int HumanPlayers(FlightSceneScript scene) => Valdaren.Shared.Session.HumanPlayers(scene);

        /// <summary>
        /// Both conditions must hold: a hosted session with a second human is no longer
        /// single-player.
        /// </summary>
        public static bool ComputeSinglePlayer(FlightSceneScript scene) =>
            IsHost && HumanPlayers(scene) <= 1;
    }
}
