// Stand-in for the game's scene state (Assets.Scripts.Scenes.SceneManager): which of its scenes is loaded, read from
// the engine's active scene.
using Assets.Scripts.Flight;

namespace Assets.Scripts.Scenes
{
    public class SceneManager
    {
        static string Active => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

        public bool InMenuScene => Active == StandIn.FlightWorld.MenuScene;
        public bool InFlightScene => Active == StandIn.FlightWorld.FlightScene;
        public bool InFlightDesigner => InFlightScene && FlightSceneScript.Instance != null && FlightSceneScript.Instance.Designer.Active;
        // A load asked for in this frame happens at its end.
        public bool SceneTransitionInProgress => UnityEngine.SceneManagement.SceneManager.LoadPending;
    }
}
