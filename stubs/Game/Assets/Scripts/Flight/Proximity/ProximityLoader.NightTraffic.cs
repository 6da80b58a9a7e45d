// Stand-in for the game's proximity loader (continued): a loaded object found by its name, null while it isn't loaded.
using UnityEngine;

namespace Assets.Scripts.Flight.Proximity
{
    public partial class ProximityLoader
    {
        public GameObject GetProximityLoadedGameObject(string name)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>())
                if (t != transform && t.name == name) return t.gameObject;
            return null;
        }
    }
}
