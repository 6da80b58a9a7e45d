// Stand-in for the game's scene manager (Assets.Scripts.Scenes.SceneManager): which of the game's scenes is shown.
namespace Assets.Scripts.Scenes
{
    public class SceneManager
    {
        public bool InFlightScene => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == StandIn.FlightWorld.FlightScene;
    }
}
