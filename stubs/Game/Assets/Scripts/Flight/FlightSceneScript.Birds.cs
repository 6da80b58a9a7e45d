// Stand-in for the game's flight scene (FlightSceneScript): its environment, in-flight designer and wind.
using Assets.Scripts.Environment;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript
    {
        public IEnvironment Environment { get; } = new StandIn.WorldEnvironment();
        public InFlightDesignerScene Designer { get; } = new InFlightDesignerScene();
        public WindManager WindManager { get; } = new WindManager();
    }
}
