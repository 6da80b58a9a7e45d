// Stand-in for the game's aircraft carrier (AircraftCarrierScript): marks a hull as a carrier.
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Sea
{
    public partial class AircraftCarrierScript : MonoBehaviour { }
}
