// Stand-in for URP's UniversalRenderPipeline: the asset in use, and the render step at the end of each frame, which
// renders every base camera (its overlays with it): volume stack, then motion-vector matrices. Nothing is drawn.
using System.Linq;

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset { get; internal set; }

        internal static void RenderFrame()
        {
            if (asset == null) return;
            foreach (Camera camera in Object.AllLive<Camera>(false).ToArray())
            {
                UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
                if (data.renderType == CameraRenderType.Overlay) continue;
                if (data.requiresVolumeFrameworkUpdate) camera.UpdateVolumeStack(data);
                var cameraData = new UniversalCameraData { camera = camera, antialiasing = data.antialiasing, xrRendering = camera.stereoEnabled };
                data.motionVectorsPersistentData.Update(cameraData);
            }
        }
    }
}
