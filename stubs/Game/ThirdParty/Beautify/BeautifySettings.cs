// Stand-in for the Beautify asset's scene settings: the light Beautify draws its sun flare from.
using UnityEngine;

namespace Beautify.Universal
{
    public class BeautifySettings : MonoBehaviour
    {
        public static BeautifySettings instance { get; private set; }

        public Transform sun;

        private void Awake() { instance = this; }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
