// Stand-in for the game's first-person camera of the player on foot: at the eyes, looking where the player looks.
using UnityEngine;

namespace Assets.Scripts.Flight.Cameras
{
    public class FirstPersonCharacterCameraController : CameraController
    {
        public override string Name => "First Person Character";

        internal override void Place(Transform camera, Transform target)
            => camera.SetPositionAndRotation(target.position + Vector3.up * 1.6f, target.rotation);
    }
}
