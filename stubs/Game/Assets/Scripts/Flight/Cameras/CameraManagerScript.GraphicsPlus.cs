// Stand-in for the game's flight cameras (continued): the point the camera looks at, the local player's craft (or the
// player on foot).
using UnityEngine;

namespace Assets.Scripts.Flight.Cameras
{
    public partial class CameraManagerScript
    {
        public Transform CameraFocalPosition
        {
            get
            {
                FlightScenePlayer player = FlightSceneScript.Instance != null ? FlightSceneScript.Instance.LocalPlayer : null;
                if (player == null) return null;
                return player.Aircraft != null ? player.Aircraft.transform : player.transform;
            }
        }
    }
}
