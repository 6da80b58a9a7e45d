// Stand-in for the game's flight scene (FlightSceneScript), the members 005 Passenger Seats needs: the scene's network
// script, its players by network id, the unloading event (raised as the scene goes, before its objects do) and spawning
// a craft for the local player to fly.
using System;
using System.Linq;
using Assets.Scripts.Craft;
using Assets.Scripts.Multiplayer;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript
    {
        public event EventHandler FlightSceneUnloading;

        public FlightSceneNetworkScript FlightSceneNetwork
            => GetComponent<FlightSceneNetworkScript>() ?? gameObject.AddComponent<FlightSceneNetworkScript>();

        // Null when no player in the flight has that id.
        public FlightScenePlayer GetPlayer(int playerId)
            => AllPlayers.FirstOrDefault(p => p.NetworkPlayer != null && p.NetworkPlayer.PlayerId == playerId);

        public AircraftScript SpawnAircraft(string craftName) => StandIn.FlightWorld.SpawnCraft(craftName);
    }
}
