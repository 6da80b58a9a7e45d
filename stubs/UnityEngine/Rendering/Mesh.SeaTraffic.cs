// Stand-in for UnityEngine.Mesh and Renderer, the members 011 Sea Traffic calls: dynamic marking, clearing, vertex
// colours, and a renderer forced off.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        public bool IsDynamic { get; private set; }

        public void MarkDynamic() { IsDynamic = true; }

        public void Clear(bool keepVertexLayout)
        {
            vertices = new Vector3[0];
            triangles = new int[0];
            _colors = new Color32[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
        }

        public void SetColors(List<Color> inColors) { _colors = inColors.ConvertAll(c => (Color32)c).ToArray(); }
    }

    public partial class Renderer
    {
        public bool forceRenderingOff { get; set; }
    }
}
