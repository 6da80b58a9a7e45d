// Stand-in for URP's pipeline asset: the global render settings the game sets and the parts read and change (kept in
// range as URP does), and its renderers; rendering a frame goes through UniversalRenderPipeline.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float _shadowDistance = 1000f, _renderScale = 1f;
        int _cascades = 4;
        ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[0];

        public static UniversalRenderPipelineAsset Create(ScriptableRendererData rendererData = null)
        {
            var asset = CreateInstance<UniversalRenderPipelineAsset>();
            asset.m_RendererDataList = new[] { rendererData ?? CreateInstance<UniversalRendererData>() };
            return asset;
        }

        public int msaaSampleCount { get; set; } = 1;
        public int mainLightShadowmapResolution { get; internal set; } = 2048;
        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;
        public float shadowDistance { get { return _shadowDistance; } set { _shadowDistance = Mathf.Max(0f, value); } }
        public int shadowCascadeCount { get { return _cascades; } set { _cascades = Mathf.Clamp(value, 1, 4); } }
        public float renderScale { get { return _renderScale; } set { _renderScale = Mathf.Clamp(value, 0.1f, 2f); } }

        internal ScriptableRendererData RendererData => m_RendererDataList.Length > 0 ? m_RendererDataList[0] : null;

        internal override void Render(ScriptableRenderContext context, List<Camera> cameras) => UniversalRenderPipeline.Render(this, context, cameras);
    }
}
