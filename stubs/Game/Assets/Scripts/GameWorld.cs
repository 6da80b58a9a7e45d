// Stand-in for the game's world of the flight scene: the sea level in scene coordinates (no floating origin shift
// in the stand-in, so the sea is at y = 0).
using UnityEngine;

namespace Assets.Scripts
{
    public class GameWorld : MonoBehaviour
    {
        public static GameWorld Instance { get; private set; }

        public float FloatingOriginSeaLevel { get; internal set; }

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
