// Stand-in for the game's world of the flight scene (Assets.Scripts.GameWorld): sea level and the floating origin,
// which the stand-in world never shifts.
using UnityEngine;

namespace Assets.Scripts
{
    public class GameWorld : MonoBehaviour
    {
        public static GameWorld Instance { get; private set; }

        public Vector3 FloatingOriginOffset { get; } = Vector3.zero;
        public float? SeaLevel { get; } = 0f;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
