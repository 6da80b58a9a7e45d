// Stand-in for UnityEngine.Rendering.RenderPipelineManager: the render callbacks. Each frame the engine hands its
// enabled cameras to the pipeline asset in effect (GraphicsSettings), which raises them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RenderFrame()
        {
            RenderPipelineAsset asset = GraphicsSettings.currentRenderPipeline;
            if (asset == null) return;
            List<Camera> cameras = Object.AllLive<Camera>(false).ToList();
            if (cameras.Count > 0) asset.Render(new ScriptableRenderContext(), cameras);
        }

        internal static void BeginContext(ScriptableRenderContext context, List<Camera> cameras) => beginContextRendering?.Invoke(context, cameras);
        internal static void EndContext(ScriptableRenderContext context, List<Camera> cameras) => endContextRendering?.Invoke(context, cameras);
        internal static void BeginCamera(ScriptableRenderContext context, Camera camera) => beginCameraRendering?.Invoke(context, camera);
        internal static void EndCamera(ScriptableRenderContext context, Camera camera) => endCameraRendering?.Invoke(context, camera);

        /// <summary>
        /// Drops every subscriber to the four events; Unity's RenderPipelineManager offers no such
        /// call, so its subscribers stay until they remove themselves.
        /// </summary>
        internal static void Reset()
        {
            beginContextRendering = endContextRendering = null;
            beginCameraRendering = endCameraRendering = null;
        }
    }
}
