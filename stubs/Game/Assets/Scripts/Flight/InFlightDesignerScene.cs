// Stand-in for the game's in-flight designer (Assets.Scripts.Flight.InFlightDesignerScene): whether it is open over
// the flight. The stand-in game never opens it.
namespace Assets.Scripts.Flight
{
    public class InFlightDesignerScene
    {
        public bool Active { get; internal set; }
    }
}
