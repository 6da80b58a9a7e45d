// Stand-in for URP's UpscalingFilterSelection.
namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto, Linear, Point, FSR, STP }
}
