// Stand-in for URP's UpscalingFilterSelection: how a lowered render scale is brought back up.
namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto, Linear, Point, FSR, STP }
}
