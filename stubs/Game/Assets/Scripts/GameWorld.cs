// Stand-in for the game's GameWorld: the flight scene's world root, its sea level (also in scene coordinates), its floating origin (its offset
// grows as the origin moves; the game calls OnFloatingOriginChanged after moving it) and
// the status message shown on screen.
using UnityEngine;

namespace Assets.Scripts
{
    public partial class GameWorld : MonoBehaviour
    {
        public static GameWorld Instance { get; private set; }

        public Vector3 FloatingOriginOffset { get; private set; }
        public float? SeaLevel { get; internal set; } = 0f;
        // The sea level in scene coordinates: the world's, less the floating origin's shift.
        public float FloatingOriginSeaLevel => SeaLevel.GetValueOrDefault() - FloatingOriginOffset.y;

        public string StatusMessage { get; private set; }
        public float StatusMessageUntil { get; private set; }

        public void ShowStatusMessage(string message, float duration)
        {
            StatusMessage = message;
            StatusMessageUntil = Time.time + duration;
        }

        private void Awake() { Instance = this; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnFloatingOriginChanged() { }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
