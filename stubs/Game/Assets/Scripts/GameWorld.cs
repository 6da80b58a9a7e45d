// Stand-in for the game's world of the flight scene (GameWorld): the stand-in world has no floating origin, so scene
// positions are absolute, and the sea lies at y = 0.
using UnityEngine;

namespace Assets.Scripts
{
    public class GameWorld : MonoBehaviour
    {
        public static GameWorld Instance { get; private set; }

        public Vector3 FloatingOriginOffset => Vector3.zero;
        public float SeaLevel => 0f;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
