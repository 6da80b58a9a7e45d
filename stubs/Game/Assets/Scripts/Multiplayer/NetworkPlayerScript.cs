// Stand-in for the game's network player (Assets.Scripts.Multiplayer.NetworkPlayerScript): the local player's body in
// the flight scene.
using Assets.Scripts.Flight;

namespace Assets.Scripts.Multiplayer
{
    public class NetworkPlayerScript
    {
        public FlightScenePlayer FlightScenePlayer => FlightSceneScript.Instance?.LocalPlayer;
    }
}
