// Stand-in for the camera controller's cockpit audio amount (CameraController.IsCockpitAudio): 1 in the cockpit view.
namespace Assets.Scripts.Flight.Cameras
{
    public abstract partial class CameraController
    {
        public float IsCockpitAudio => this is CockpitCameraController && !(this is FirstPersonCameraController) ? 1f : 0f;
    }
}
