// Stand-in for UnityEngine.MotionVectorGenerationMode (how a renderer writes motion vectors), written from the parts' calls.
namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
}
