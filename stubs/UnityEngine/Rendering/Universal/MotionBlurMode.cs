// Stand-in for URP's MotionBlurMode.
namespace UnityEngine.Rendering.Universal
{
    public enum MotionBlurMode { CameraOnly, CameraAndObjects }
}
