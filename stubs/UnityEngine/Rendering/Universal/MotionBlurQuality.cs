// Stand-in for URP's MotionBlurQuality.
namespace UnityEngine.Rendering.Universal
{
    public enum MotionBlurQuality { Low, Medium, High }
}
