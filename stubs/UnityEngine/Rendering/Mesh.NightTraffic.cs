// Stand-in for UnityEngine.Mesh (continued): vertices, normals and colours from lists, triangles per submesh (the
// whole mesh's triangles are all submeshes' in order), the index format. Nothing is uploaded: there is no GPU.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        readonly List<int[]> _submeshes = new List<int[]> { new int[0] };
        Vector3[] _normals = new Vector3[0];
        Color32[] _colors = new Color32[0];

        public IndexFormat indexFormat { get; set; }

        public int subMeshCount
        {
            get { return _submeshes.Count; }
            set
            {
                while (_submeshes.Count < value) _submeshes.Add(new int[0]);
                if (value >= 1 && _submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value);
                JoinSubmeshes();
            }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { _normals = inNormals.ToArray(); }
        public void SetColors(List<Color32> inColors) { _colors = inColors.ToArray(); }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            _submeshes[submesh] = triangles.ToArray();
            JoinSubmeshes();
        }

        public void UploadMeshData(bool markNoLongerReadable) { }

        void JoinSubmeshes()
        {
            var all = new List<int>();
            foreach (int[] s in _submeshes) all.AddRange(s);
            triangles = all.ToArray();
        }
    }
}
