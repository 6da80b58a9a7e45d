// Stand-in for UnityEngine.Mesh's sub-meshes, UVs and GPU buffers: every mesh is kept readable on the CPU; its vertex
// buffer (positions as 3 floats, then UVs as 2 floats when it has them) and index buffer are built from that copy.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        Vector2[] _uv = new Vector2[0];
        int[][] _sub;
        int[] _subOf;   // the triangle list _sub was last joined into; a plain `triangles` set makes one sub-mesh again

        /// <summary>
        /// Always true, unlike Unity, where a mesh can be non-readable.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public Vector2[] uv { get { return (Vector2[])_uv.Clone(); } set { _uv = (Vector2[])value.Clone(); } }

        int[][] SubMeshes => _sub != null && _subOf == _triangles ? _sub : new[] { _triangles };

        public int subMeshCount
        {
            get { return SubMeshes.Length; }
            set
            {
                int[][] had = SubMeshes;
                Join(Enumerable.Range(0, value).Select(i => i < had.Length ? had[i] : new int[0]).ToArray());
            }
        }

        void Join(int[][] sub)
        {
            _sub = sub;
            _triangles = _subOf = sub.SelectMany(t => t).ToArray();
        }

        public int[] GetTriangles(int submesh) => (int[])SubMeshes[submesh].Clone();
        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles.ToArray(), submesh, true); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { SetTriangles(triangles.ToArray(), submesh, calculateBounds); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            int[][] sub = SubMeshes.ToArray();
            if (submesh >= sub.Length) throw new System.IndexOutOfRangeException("sub-mesh " + submesh + " of " + sub.Length);
            // No index is checked against the vertex count, unlike Unity, which rejects triangles
            // that point past the vertices.
            sub[submesh] = (int[])triangles.Clone();
            Join(sub);
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>
        /// Only channel 0 is kept; other channels are dropped, unlike Unity, which stores them.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }

        // Nothing is drawn, and no caller reads tangents back.
        public void RecalculateTangents() { }

        bool HasUv => _uv.Length > 0 && _uv.Length == _vertices.Length;

        public bool HasVertexAttribute(VertexAttribute attr)
            => (attr == VertexAttribute.Position && _vertices.Length > 0) || (attr == VertexAttribute.TexCoord0 && HasUv);
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attr)
            => attr == VertexAttribute.Position ? 3 : attr == VertexAttribute.TexCoord0 && HasUv ? 2 : 0;
        public int GetVertexAttributeStream(VertexAttribute attr) => HasVertexAttribute(attr) ? 0 : -1;
        public int GetVertexAttributeOffset(VertexAttribute attr) => attr == VertexAttribute.TexCoord0 && HasUv ? 12 : attr == VertexAttribute.Position ? 0 : -1;
        public int vertexBufferCount => _vertices.Length > 0 ? 1 : 0;

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || _vertices.Length == 0) return null;
            int floats = HasUv ? 5 : 3;
            var data = new float[_vertices.Length * floats];
            for (int i = 0; i < _vertices.Length; i++)
            {
                int at = i * floats;
                data[at] = _vertices[i].x; data[at + 1] = _vertices[i].y; data[at + 2] = _vertices[i].z;
                if (HasUv) { data[at + 3] = _uv[i].x; data[at + 4] = _uv[i].y; }
            }
            var bytes = new byte[data.Length * 4];
            System.Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            return new GraphicsBuffer(bytes, _vertices.Length, floats * 4);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            bool wide = indexFormat == IndexFormat.UInt32;
            var bytes = new List<byte>();
            foreach (int i in SubMeshes.SelectMany(t => t)) bytes.AddRange(wide ? System.BitConverter.GetBytes(i) : System.BitConverter.GetBytes((ushort)i));
            return new GraphicsBuffer(bytes.ToArray(), bytes.Count / (wide ? 4 : 2), wide ? 4 : 2);
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            int[][] sub = SubMeshes;
            // Only the index start, index count and topology are filled; unlike Unity, bounds,
            // first vertex and vertex count stay at their defaults.
            return new SubMeshDescriptor(sub.Take(index).Sum(t => t.Length), sub[index].Length) { topology = MeshTopology.Triangles };
        }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
}
