// Stand-in for UnityEngine.Rendering.ScriptableCullingParameters: what a camera culls with, from its matrices.
namespace UnityEngine.Rendering
{
    public struct ScriptableCullingParameters
    {
        public Matrix4x4 cullingMatrix { get; set; }
    }
}
