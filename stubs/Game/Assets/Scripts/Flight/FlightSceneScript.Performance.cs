// Stand-in for a flight scene player's locality and craft-loaded event (010 Performance).
using System.Runtime.CompilerServices;
using Assets.Scripts.Craft;

namespace Assets.Scripts.Flight
{
    public partial class FlightScenePlayer
    {
        public bool IsLocal => IsPrimaryLocal;

        // Called when this player's craft has loaded into the scene.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RaiseAircraftLoadedEvent(AircraftScript aircraftScript)
        {
            Aircraft = aircraftScript;
        }
    }
}
