// Stand-in for the game's proximity loader (ProximityLoader): the root of the objects the scene loads near the viewer.
using UnityEngine;

namespace Assets.Scripts.Flight.Proximity
{
    public partial class ProximityLoader : MonoBehaviour
    {
        public static ProximityLoader Instance { get; private set; }

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
