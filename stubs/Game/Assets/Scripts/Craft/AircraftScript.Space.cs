// Stand-in for the game's craft (AircraftScript): the air it flies in, its network object and whose craft it is.
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Simulation;
using Assets.Scripts.Multiplayer;

namespace Assets.Scripts.Craft
{
    public partial class AircraftScript
    {
        public AtmosphereSample AtmosphereSample => Atmosphere.SampleAltitude(Altitude);
        public NetworkAircraftScript NetworkAircraft => GetComponent<NetworkAircraftScript>();
        public bool IsPrimaryLocalPlayer => FlightSceneScript.Instance != null && FlightSceneScript.Instance.LocalPlayer != null
            && FlightSceneScript.Instance.LocalPlayer.Aircraft == this;
    }
}
