// Stand-in for the game's AI manager (Assets.Scripts.Flight.AI.AiManagerScript): whether the game spawns its own
// random AI traffic; the stand-in game spawns none, the switch is kept as set.
using UnityEngine;

namespace Assets.Scripts.Flight.AI
{
    public class AiManagerScript : MonoBehaviour
    {
        public static AiManagerScript Instance { get; private set; }

        public bool DisableAiSpawning { get; set; }

        private void Awake() { Instance = this; }

        private void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
