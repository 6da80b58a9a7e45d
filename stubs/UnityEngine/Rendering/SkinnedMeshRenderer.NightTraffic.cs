// Stand-in for UnityEngine.SkinnedMeshRenderer (continued): the mesh it draws.
namespace UnityEngine
{
    public sealed partial class SkinnedMeshRenderer
    {
        public Mesh sharedMesh { get; set; }
    }
}
