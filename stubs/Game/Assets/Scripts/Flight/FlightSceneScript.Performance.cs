// Stand-in for the flight scene's player list and a player's network side and craft-loaded event (010 Performance).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts.Craft;
using Assets.Scripts.Multiplayer;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript
    {
        public List<FlightScenePlayer> AllPlayers { get; } = new List<FlightScenePlayer>();
    }

    public partial class FlightScenePlayer
    {
        public bool IsLocal { get; internal set; } = true;
        public NetworkPlayerScript NetworkPlayer { get; internal set; }

        // Called when this player's craft has loaded into the scene.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RaiseAircraftLoadedEvent(AircraftScript aircraftScript)
        {
            Aircraft = aircraftScript;
        }
    }
}
