// Stand-in for UnityEngine.Mesh: vertices, vertex colours and triangles from lists, and normals worked out from the
// triangles (each vertex the normalised sum of its faces' normals).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        Color32[] _colors = new Color32[0];
        Vector3[] _normals = new Vector3[0];

        public Color32[] colors32 { get { return (Color32[])_colors.Clone(); } set { _colors = (Color32[])value.Clone(); } }
        public Vector3[] normals => (Vector3[])_normals.Clone();

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetColors(List<Color32> inColors) { _colors = inColors.ToArray(); }

        public void RecalculateNormals()
        {
            Vector3[] v = RawVertices;
            int[] t = RawTriangles;
            var n = new Vector3[v.Length];
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                n[t[i]] += face;
                n[t[i + 1]] += face;
                n[t[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
    }
}
