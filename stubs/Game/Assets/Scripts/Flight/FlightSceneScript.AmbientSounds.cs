// Stand-in for the flight scene's environment and wind (FlightSceneScript.Environment, .WindManager).
using Assets.Scripts.Environment;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript
    {
        public IEnvironment Environment { get; } = new StandIn.Sky();
        public WindManager WindManager => _wind ?? (_wind = new WindManager(Environment));

        WindManager _wind;
    }
}
