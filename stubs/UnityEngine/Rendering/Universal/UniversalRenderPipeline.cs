// Stand-in for URP's UniversalRenderPipeline: the asset in effect (GraphicsSettings), and the render step at the end of
// each frame: for every base camera (its overlays go with it) the begin/end callbacks, culling parameters from the
// camera's matrices, then the volume stack, the renderer features' passes and the motion-vector matrices. Nothing is
// drawn.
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
                UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
                if (data.renderType == CameraRenderType.Overlay) continue;
                RenderPipelineManager.BeginCamera(context, camera);
                var cameraData = new UniversalCameraData { camera = camera, antialiasing = data.antialiasing, xrRendering = camera.stereoEnabled };
                if (TryGetCullingParameters(cameraData, out _))
                {
                    if (data.requiresVolumeFrameworkUpdate) camera.UpdateVolumeStack(data);
                    var renderer = new ScriptableRenderer(camera);
                    var renderingData = new RenderingData { Camera = camera };
                    foreach (ScriptableRendererFeature feature in pipeline.RendererData?.rendererFeatures ?? new List<ScriptableRendererFeature>())
                        if (feature != null && feature.isActive) feature.AddRenderPasses(renderer, ref renderingData);
                    camera.LastPasses = renderer.Passes;
                    data.motionVectorsPersistentData.Update(cameraData);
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
            cullingParams = new ScriptableCullingParameters { cullingMatrix = camera.projectionMatrix * camera.worldToCameraMatrix };
            return camera.pixelWidth > 0 && camera.pixelHeight > 0;
        }
    }
}
