// Stand-in for the URP setting the game writes its sun shadow-map resolution through: the value of the asset in effect.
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
