// Stand-in for UnityEngine.Rendering.GraphicsSettings: the render pipeline asset in effect, as the game set it.
namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
        public static bool useScriptableRenderPipelineBatching { get; set; } = true;
    }
}
