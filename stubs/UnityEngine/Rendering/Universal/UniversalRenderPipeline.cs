// Stand-in for URP's UniversalRenderPipeline: each frame, for each camera, the begin/end callbacks, culling
// parameters from the camera's matrices, the volume stack update and the renderer features' passes. Nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;

        internal static void Render(UniversalRenderPipelineAsset pipeline, ScriptableRenderContext context, List<Camera> cameras)
        {
            RenderPipelineManager.BeginContext(context, cameras);
            foreach (Camera camera in cameras)
            {
                RenderPipelineManager.BeginCamera(context, camera);
                var cameraData = new UniversalCameraData { camera = camera };
                if (TryGetCullingParameters(cameraData, out _))
                {
                    var additional = camera.GetComponent<UniversalAdditionalCameraData>();
                    if (additional == null || additional.requiresVolumeFrameworkUpdate) camera.UpdateVolumeStack(additional);
                    var renderer = new ScriptableRenderer(camera);
                    var renderingData = new RenderingData { Camera = camera };
                    foreach (ScriptableRendererFeature feature in pipeline.RendererData?.rendererFeatures ?? new List<ScriptableRendererFeature>())
                        if (feature != null && feature.isActive) feature.AddRenderPasses(renderer, ref renderingData);
                    camera.LastPasses = renderer.Passes;
                }
                RenderPipelineManager.EndCamera(context, camera);
            }
            RenderPipelineManager.EndContext(context, cameras);
        }

        // A camera that has no pixels to cull for is skipped.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool TryGetCullingParameters(UniversalCameraData cameraData, out ScriptableCullingParameters cullingParams)
        {
            Camera camera = cameraData.camera;
            cullingParams = new ScriptableCullingParameters
            {
                cullingMatrix = camera.projectionMatrix * camera.worldToCameraMatrix,
            };
            return camera.pixelWidth > 0 && camera.pixelHeight > 0;
        }
    }
}
