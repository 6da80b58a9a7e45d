// Stand-in for UnityEngine.Renderer (continued): the shadow and probe settings a renderer is drawn with, kept for
// callers.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer
    {
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    }
}
