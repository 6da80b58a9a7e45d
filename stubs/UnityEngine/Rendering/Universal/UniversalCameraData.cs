// Stand-in for URP's per-frame camera data: what the pipeline renders a camera with this frame.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalCameraData
    {
        public Camera camera { get; internal set; }
        public bool xrRendering { get; internal set; }
        public AntialiasingMode antialiasing { get; internal set; }
    }
}
