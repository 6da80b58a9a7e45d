using Assets.Scripts.Flight.Cameras;
using UnityEngine;

namespace WalkableCraft
{
    internal static partial class CameraFollow
    {
        /// <summary>
        /// Turns the camera's heading by the given degrees. The angles the camera is turned to and
        /// its current angles both take the turn, so the view follows at once instead of easing
        /// after it.
        /// </summary>
        private static void AddYaw(InteractiveCameraController camera, float degrees)
        {
            if (degrees == 0f)
            {
                return;
            }
            DeltaRotation(camera).y += degrees;
            if (camera is FirstPersonCharacterCameraController fp)
            {
                FpCurrentRotation(fp).y += degrees;
            }
            else if (camera is OrbitCameraController orbit)
            {
                OrbitCurrentRotation(orbit).y += degrees;
            }
            _yawFollowed += degrees;
        }
    }
}
