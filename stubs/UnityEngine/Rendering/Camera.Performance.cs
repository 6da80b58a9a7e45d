// Stand-in for UnityEngine.Camera's type and render target (010 Performance).
namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public sealed partial class Camera
    {
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderTexture targetTexture { get; set; }

        // The passes the render pipeline queued for this camera in the last frame it rendered.
        internal System.Collections.Generic.List<Rendering.Universal.ScriptableRenderPass> LastPasses;
    }
}
