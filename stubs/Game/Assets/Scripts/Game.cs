// Stand-in for the game's root object (Assets.Scripts.Game): made once at start-up and kept across scenes.
using UnityEngine;

namespace Assets.Scripts
{
    public partial class Game : MonoBehaviour
    {
        public static Game Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
