// Stand-in for UnityEngine.Mesh (continued): normals from a list, and the upload, which does nothing: there is no GPU.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        public void SetNormals(List<Vector3> inNormals) { _normals = inNormals.ToArray(); }

        public void UploadMeshData(bool markNoLongerReadable) { }
    }
}
