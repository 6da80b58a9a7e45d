// Stand-in for UnityEngine.Renderer (continued): the motion-vector mode a renderer is drawn with, kept for callers.
namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public partial class Renderer
    {
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
    }
}
