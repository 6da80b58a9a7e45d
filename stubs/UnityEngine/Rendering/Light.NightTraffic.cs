// Stand-in for UnityEngine.Light (continued): colour, range, spot angles, shadow and render modes, kept for callers to
// read back; nothing is lit.
namespace UnityEngine
{
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed partial class Light
    {
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }
}
