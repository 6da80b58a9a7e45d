// Stand-in for the game's world (Assets.Scripts.GameWorld): the flight scene's sea level, its floating origin (the
// stand-in world never shifts it) and the status message shown on screen.
using UnityEngine;

namespace Assets.Scripts
{
    public class GameWorld : MonoBehaviour
    {
        public static GameWorld Instance { get; private set; }

        public float SeaLevel { get; internal set; }
        // Absolute = scene position + FloatingOriginOffset.
        public Vector3 FloatingOriginOffset { get; internal set; }
        public string StatusMessage { get; private set; }
        public float StatusMessageUntil { get; private set; }

        public void ShowStatusMessage(string message, float duration)
        {
            StatusMessage = message;
            StatusMessageUntil = Time.time + duration;
        }

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
