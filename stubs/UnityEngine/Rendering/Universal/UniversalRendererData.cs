// Stand-in for URP's UniversalRendererData and its rendering path.
namespace UnityEngine.Rendering.Universal
{
    public enum RenderingMode { Forward = 0, Deferred = 1, ForwardPlus = 2 }

    public class UniversalRendererData : ScriptableRendererData
    {
        public RenderingMode renderingMode { get; set; } = RenderingMode.ForwardPlus;
    }
}
