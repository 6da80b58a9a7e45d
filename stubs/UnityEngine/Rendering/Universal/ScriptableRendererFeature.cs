// Stand-in for URP's ScriptableRendererFeature: adds its passes to each camera's renderer while active.
namespace UnityEngine.Rendering.Universal
{
    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; internal set; } = true;
        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);
    }
}
