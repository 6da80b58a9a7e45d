// Stand-in for the pipeline's writable settings: the sun's shadow-map size, read from and written to the current asset.
namespace UnityEngine.Rendering.Universal
{
    public static class UniversalRenderPipelineSettings
    {
        public static int MainLightShadowmapResolution
        {
            get { return UniversalRenderPipeline.asset != null ? UniversalRenderPipeline.asset.mainLightShadowmapResolution : 0; }
            set { if (UniversalRenderPipeline.asset != null) UniversalRenderPipeline.asset.mainLightShadowmapResolution = value; }
        }
    }
}
