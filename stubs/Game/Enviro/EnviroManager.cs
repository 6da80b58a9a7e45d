// Stand-in for the Enviro sky system the game ships: one manager in the flight scene, whose sky follows the time of
// day once everything has moved each frame.
using StandIn;
using UnityEngine;

namespace Enviro
{
    public class EnviroManager : MonoBehaviour
    {
        private static EnviroManager _instance;

        public static EnviroManager instance => _instance;

        public EnviroSkyModule Sky { get; } = new EnviroSkyModule();

        private void Awake() { _instance = this; }

        private void LateUpdate() { Sky.UpdateModule(FlightWorld.TimeOfDay); }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }
}
