// Stand-in for UnityEngine.Rendering.SubMeshDescriptor's vertex range and bounds, and MeshUpdateFlags.
namespace UnityEngine.Rendering
{
    public partial struct SubMeshDescriptor
    {
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }

    [System.Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
}
