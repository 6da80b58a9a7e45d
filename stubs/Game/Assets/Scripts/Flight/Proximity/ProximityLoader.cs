// Stand-in for the game's proximity loader (ProximityLoader): the scene's streaming root; it tells listeners about each
// object a ProximityLoadedObject loads.
using System;
using UnityEngine;

namespace Assets.Scripts.Flight.Proximity
{
    public partial class ProximityLoader : MonoBehaviour
    {
        public static ProximityLoader Instance { get; private set; }

        public event Action<GameObject> ObjectProximityLoaded;

        internal void Loaded(GameObject loaded) { ObjectProximityLoaded?.Invoke(loaded); }

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
