// Stand-in for the game's first-person character camera (FirstPersonCharacterCameraController), written from the
// parts' calls: the view from the character's eyes by its own angles, or from the cockpit while the player sits in a
// craft.
using UnityEngine;

namespace Assets.Scripts.Flight.Cameras
{
    public class FirstPersonCharacterCameraController : InteractiveCameraController
    {
        private Vector2 _currentRotation;

        public override string Name => "First Person (character)";

        public bool IsCockpitMode
        {
            get
            {
                FlightScenePlayer player = FlightSceneScript.Instance != null ? FlightSceneScript.Instance.LocalPlayer : null;
                return player != null && player.Aircraft != null;
            }
        }

        internal override void Place(Transform camera, Transform target) { Update(Time.frameCount); }

        public void Update(int frame)
        {
            FlightScenePlayer player = FlightSceneScript.Instance != null ? FlightSceneScript.Instance.LocalPlayer : null;
            if (player == null) return;
            if (IsCockpitMode)
            {
                CameraTransform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
                return;
            }
            _currentRotation = EaseToward(_currentRotation);
            CameraTransform.SetPositionAndRotation(player.AvatarCameraTarget.position, Quaternion.Euler(_currentRotation.x, _currentRotation.y, 0f));
        }
    }
}
