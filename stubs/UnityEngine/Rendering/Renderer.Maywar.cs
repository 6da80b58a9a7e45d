// Stand-in for UnityEngine.Renderer's shadow, light probe and motion vector settings: kept for callers; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer
    {
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
    }

    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
}
