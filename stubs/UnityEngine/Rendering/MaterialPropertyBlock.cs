// Stand-in for UnityEngine.MaterialPropertyBlock, MaterialPropertyType and CombineInstance: per-draw property values
// kept by id for callers to read back, the kinds of material properties, and one mesh to merge into another.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MaterialPropertyType { Float, Int, Vector, Matrix, Texture, ConstantBuffer, ComputeBuffer }

    /// <summary>
    /// Holds only colours, by property id, unlike Unity's block, which also holds floats, vectors,
    /// matrices and textures.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public bool isEmpty => _colors.Count == 0;

        public void Clear() { _colors.Clear(); }

        public void SetColor(int nameID, Color value) { _colors[nameID] = value; }
        public void SetColor(string name, Color value) { _colors[Shader.PropertyToID(name)] = value; }

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out var c) ? c : Color.clear;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }
}

namespace UnityEngine.Rendering
{
    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32,
            int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
    }
}
