// Stand-in for HBAO's renderer feature: queues its normals and occlusion pass for every camera (the pass itself
// finds the occlusion off).
using UnityEngine.Rendering.Universal;

namespace HorizonBasedAmbientOcclusion.Universal
{
    public class HBAORendererFeature : ScriptableRendererFeature
    {
        private readonly HBAORenderPass _pass = new HBAORenderPass();

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            renderer.EnqueuePass(_pass);
        }

        private sealed class HBAORenderPass : ScriptableRenderPass { }
    }
}
