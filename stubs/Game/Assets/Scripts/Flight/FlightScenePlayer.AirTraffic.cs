// Stand-in for FlightScenePlayer.IsLocal: the player this machine flies.
namespace Assets.Scripts.Flight
{
    public partial class FlightScenePlayer
    {
        public bool IsLocal => FlightSceneScript.Instance != null && FlightSceneScript.Instance.LocalPlayer == this;
    }
}
