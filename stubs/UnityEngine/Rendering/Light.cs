// Stand-in for UnityEngine.Light: keeps its type and intensity for callers to read back; nothing is lit.
namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }

    public sealed partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
    }
}
