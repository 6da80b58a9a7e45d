// Stand-in for the game's GameWorld: the flight scene's world root and its floating origin. The stand-in world keeps
// its origin where it is (the offset stays zero); the game calls OnFloatingOriginChanged after moving it.
using UnityEngine;

namespace Assets.Scripts
{
    public class GameWorld : MonoBehaviour
    {
        public static GameWorld Instance { get; private set; }

        public Vector3 FloatingOriginOffset { get; private set; }
        public float? SeaLevel { get; internal set; } = 0f;

        private void Awake() { Instance = this; }

        private void OnFloatingOriginChanged() { }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
