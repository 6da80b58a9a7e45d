// Stand-in for UnityEngine.Camera (continued): stereo state; the stand-in has no headset, so no camera is stereo.
namespace UnityEngine
{
    public sealed partial class Camera
    {
        public bool stereoEnabled => false;
    }
}
