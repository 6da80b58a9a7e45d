// Stand-in for the game's ship sink handling (SinkableShipScript): whether the ship is going down.
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Sea
{
    public class SinkableShipScript : MonoBehaviour
    {
        public bool Sinking { get; set; }
    }
}
