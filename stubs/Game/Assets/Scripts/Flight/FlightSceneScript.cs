// Stand-in for the game's flight scene (FlightSceneScript, FlightScenePlayer, PauseManager): the scene's root script,
// the local player and the pause state (Escape toggles it, and a paused game stops game time).
using Assets.Scripts.Craft;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript : MonoBehaviour
    {
        public static FlightSceneScript Instance { get; private set; }

        public FlightScenePlayer LocalPlayer { get; internal set; }

        private void Awake() { Instance = this; }

        private void Update()
        {
            if (Keyboard.current[Key.Escape].wasPressedThisFrame) PauseManager.SetPaused(!PauseManager.Paused);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            PauseManager.SetPaused(false);
        }
    }

    public partial class FlightScenePlayer : MonoBehaviour
    {
        public AircraftScript Aircraft { get; internal set; }

        // The player rides in the craft's cockpit; the craft has moved in the physics step before this.
        private void Update() { FollowCraft(); }

        internal void FollowCraft()
        {
            if (Aircraft != null && Aircraft.MainCockpit != null)
                transform.SetPositionAndRotation(Aircraft.MainCockpit.transform.position, Aircraft.MainCockpit.transform.rotation);
        }
    }

    public static class PauseManager
    {
        public static bool Paused { get; private set; }

        internal static void SetPaused(bool paused)
        {
            Paused = paused;
            Time.timeScale = paused ? 0f : 1f;
        }
    }
}
