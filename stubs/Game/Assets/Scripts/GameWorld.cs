// Stand-in for the game's world (Assets.Scripts.GameWorld): the sea level and the floating origin's shift (the
// stand-in world never shifts).
using UnityEngine;

namespace Assets.Scripts
{
    public class GameWorld : MonoBehaviour
    {
        public static GameWorld Instance { get; private set; }

        public float? SeaLevel { get; internal set; } = 0f;
        public Vector3 FloatingOriginOffset => Vector3.zero;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
