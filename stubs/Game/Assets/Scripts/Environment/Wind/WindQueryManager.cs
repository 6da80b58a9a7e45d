// Stand-in for the game's wind queries (Assets.Scripts.Environment.Wind.WindQueryManager): the flight scene's
// instance and its thermal settings.
using UnityEngine;

namespace Assets.Scripts.Environment.Wind
{
    public class WindQueryManager : MonoBehaviour
    {
        public static WindQueryManager Instance { get; private set; }

        public ThermalSettings ThermalSettings { get; } = new ThermalSettings();

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
