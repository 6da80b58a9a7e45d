// Stand-in for UnityEngine.Light: a light's settings, kept for callers; nothing is lit.
namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }
}
