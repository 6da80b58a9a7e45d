// Stand-in for URP's pipeline asset: the global render settings the game sets and the parts read and change.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : ScriptableObject
    {
        public int msaaSampleCount { get; set; } = 1;
        public int mainLightShadowmapResolution { get; internal set; } = 2048;
        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;
    }
}
