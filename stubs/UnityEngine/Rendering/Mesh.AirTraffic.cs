// Stand-in for UnityEngine.Mesh's merging, ranged setters, extra UV channels and raw mesh data: CombineMeshes joins
// meshes (transformed) into sub-meshes; the raw data is one interleaved stream (position, then normal, colour and
// UV0 when the mesh has them) and an index buffer of the mesh's index format, read and written byte for byte.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        readonly Dictionary<int, Vector4[]> _uvExtra = new Dictionary<int, Vector4[]>();
        MeshTopology[] _topology;

        /// <summary>
        /// keepVertexLayout is ignored; the layout here always follows which arrays are filled.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _colors = new Color32[0];
            _uv = new Vector2[0];
            _uvExtra.Clear();
            _topology = null;
            Join(new[] { new int[0] });
        }

        /// <summary>
        /// Does nothing here; in Unity it only hints that the mesh will change often.
        /// </summary>
        public void MarkDynamic() { }

        public MeshTopology GetTopology(int submesh)
            => _topology != null && submesh < _topology.Length ? _topology[submesh] : MeshTopology.Triangles;

        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags)
        {
            _vertices = inVertices.Skip(start).Take(length).ToArray();
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public void SetUVs(int channel, Vector2[] uvs, int start, int length, MeshUpdateFlags flags)
            => SetUVs(channel, uvs.Skip(start).Take(length).ToList());

        public void SetColors(Color32[] inColors, int start, int length, MeshUpdateFlags flags)
        {
            _colors = inColors.Skip(start).Take(length).ToArray();
        }

        public void SetIndices(int[] indices, int start, int length, MeshTopology topology, int submesh, bool calculateBounds)
        {
            // A submesh past the end grows subMeshCount here; Unity reports an out-of-range
            // submesh instead.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            SetTriangles(indices.Skip(start).Take(length).ToArray(), submesh, calculateBounds);
            if (_topology == null || _topology.Length < subMeshCount) Array.Resize(ref _topology, subMeshCount);
            _topology[submesh] = topology;
        }

        public void SetUVs(int channel, List<Vector4> uvs)
        {
            // Channel 0 keeps only x and y, so reading it back as Vector4 gives zero z and w;
            // Unity keeps all four components.
            if (channel == 0) _uv = uvs.Select(u => new Vector2(u.x, u.y)).ToArray();
            else _uvExtra[channel] = uvs.ToArray();
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            if (channel == 0) uvs.AddRange(_uv);
            else if (_uvExtra.TryGetValue(channel, out var extra)) uvs.AddRange(extra.Select(u => new Vector2(u.x, u.y)));
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (channel == 0) uvs.AddRange(_uv.Select(u => new Vector4(u.x, u.y, 0f, 0f)));
            else if (_uvExtra.TryGetValue(channel, out var extra)) uvs.AddRange(extra);
        }

        // Every mesh is joined into this one: as one sub-mesh, or one sub-mesh each.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var colors = new List<Color32>();
            var uvs = new List<Vector2>();
            var subs = new List<List<int>>();
            bool allNormals = true, allColors = true, allUvs = true;
            foreach (var c in combine)
            {
                if (c.mesh == null) continue;
                Matrix4x4 m = useMatrices ? c.transform : Matrix4x4.identity;
                int baseVertex = vertices.Count;
                Vector3[] v = c.mesh._vertices;
                vertices.AddRange(v.Select(p => m.MultiplyPoint3x4(p)));
                allNormals &= c.mesh._normals.Length == v.Length;
                allColors &= c.mesh._colors.Length == v.Length;
                allUvs &= c.mesh._uv.Length == v.Length;
                if (allNormals) normals.AddRange(c.mesh._normals.Select(n => m.MultiplyVector(n).normalized));
                if (allColors) colors.AddRange(c.mesh._colors);
                if (allUvs) uvs.AddRange(c.mesh._uv);
                int[] tris = c.mesh.GetTriangles(Mathf.Clamp(c.subMeshIndex, 0, c.mesh.subMeshCount - 1)).Select(i => i + baseVertex).ToArray();
                if (mergeSubMeshes && subs.Count > 0) subs[0].AddRange(tris);
                else subs.Add(tris.ToList());
            }
            _vertices = vertices.ToArray();
            _normals = allNormals ? normals.ToArray() : new Vector3[0];
            _colors = allColors ? colors.ToArray() : new Color32[0];
            _uv = allUvs ? uvs.ToArray() : new Vector2[0];
            _topology = null;
            Join(subs.Count == 0 ? new[] { new int[0] } : subs.Select(s => s.ToArray()).ToArray());
            RecalculateBounds();
        }

        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            var list = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
            if (_normals.Length == _vertices.Length && _vertices.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (_colors.Length == _vertices.Length && _vertices.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4));
            if (HasUv) list.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2));
            return list.ToArray();
        }

        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) => new MeshDataArray(new[] { MeshData.From(mesh) });

        public static MeshDataArray AllocateWritableMeshData(int meshCount)
            => new MeshDataArray(Enumerable.Range(0, meshCount).Select(_ => new MeshData()).ToArray());

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh mesh, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            // Only the first entry is applied, whatever the array length; Unity's single-mesh
            // overload wants an array of exactly one.
            data[0].ApplyTo(mesh);
            data.Dispose();
        }

        public struct MeshDataArray : IDisposable
        {
            readonly MeshData[] _meshes;
            internal MeshDataArray(MeshData[] meshes) { _meshes = meshes; }
            public int Length => _meshes.Length;
            public MeshData this[int index] => _meshes[index];
            /// <summary>
            /// Dispose does nothing here, so the data stays readable; Unity releases it.
            /// </summary>
            public void Dispose() { }
        }

        // One mesh's raw data: the vertex layout, its one interleaved stream, the index bytes and the sub-meshes.
        public sealed class MeshData
        {
            VertexAttributeDescriptor[] _layout = new VertexAttributeDescriptor[0];
            byte[] _vertexBytes = new byte[0];
            byte[] _indexBytes = new byte[0];
            readonly List<SubMeshDescriptor> _subs = new List<SubMeshDescriptor>();

            public int vertexCount { get; private set; }
            public IndexFormat indexFormat { get; private set; }
            public int subMeshCount
            {
                get { return _subs.Count; }
                set { while (_subs.Count < value) _subs.Add(new SubMeshDescriptor()); if (_subs.Count > value) _subs.RemoveRange(value, _subs.Count - value); }
            }

            /// <summary>
            /// Only Float32 and UNorm8 have a size here and any other format throws, though Unity
            /// also takes half floats and other packed formats.
            /// </summary>
            static int Size(VertexAttributeDescriptor a)
                => a.dimension * (a.format == VertexAttributeFormat.Float32 ? 4 : a.format == VertexAttributeFormat.UNorm8 ? 1
                    : throw new NotSupportedException("vertex format " + a.format));

            int Stride => _layout.Sum(Size);

            public int GetVertexBufferStride(int stream) => stream == 0 ? Stride : 0;
            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct => new NativeArray<T>(stream == 0 ? _vertexBytes : new byte[0]);
            public NativeArray<T> GetIndexData<T>() where T : struct => new NativeArray<T>(_indexBytes);
            public SubMeshDescriptor GetSubMesh(int index) => _subs[index];
            /// <summary>
            /// The flags are ignored and the descriptor is stored as given; with default flags
            /// Unity also works out its bounds, first vertex and vertex count.
            /// </summary>
            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) { _subs[index] = desc; }

            public void SetVertexBufferParams(int count, params VertexAttributeDescriptor[] attributes)
            {
                // Unity spreads attributes over up to four streams; here any other stream throws.
                if (attributes.Any(a => a.stream != 0)) throw new NotSupportedException("only stream 0 is kept");
                _layout = attributes;
                vertexCount = count;
                _vertexBytes = new byte[count * Stride];
            }

            public void SetIndexBufferParams(int count, IndexFormat format)
            {
                indexFormat = format;
                _indexBytes = new byte[count * (format == IndexFormat.UInt32 ? 4 : 2)];
            }

            internal static MeshData From(Mesh mesh)
            {
                var d = new MeshData();
                d.SetVertexBufferParams(mesh._vertices.Length, mesh.GetVertexAttributes());
                int at = 0;
                for (int v = 0; v < d.vertexCount; v++)
                    foreach (var a in d._layout)
                    {
                        switch (a.attribute)
                        {
                            case VertexAttribute.Position: at = d.PutFloats(at, mesh._vertices[v].x, mesh._vertices[v].y, mesh._vertices[v].z); break;
                            case VertexAttribute.Normal: at = d.PutFloats(at, mesh._normals[v].x, mesh._normals[v].y, mesh._normals[v].z); break;
                            case VertexAttribute.Color:
                                Color32 c = mesh._colors[v];
                                d._vertexBytes[at++] = c.r; d._vertexBytes[at++] = c.g; d._vertexBytes[at++] = c.b; d._vertexBytes[at++] = c.a;
                                break;
                            case VertexAttribute.TexCoord0: at = d.PutFloats(at, mesh._uv[v].x, mesh._uv[v].y); break;
                        }
                    }
                int[][] subs = mesh.SubMeshes;
                d.SetIndexBufferParams(subs.Sum(s => s.Length), mesh.indexFormat);
                int index = 0;
                d.subMeshCount = subs.Length;
                for (int s = 0; s < subs.Length; s++)
                {
                    int start = index;
                    foreach (int i in subs[s])
                    {
                        if (mesh.indexFormat == IndexFormat.UInt32) BitConverter.GetBytes(i).CopyTo(d._indexBytes, index * 4);
                        else BitConverter.GetBytes((ushort)i).CopyTo(d._indexBytes, index * 2);
                        index++;
                    }
                    var b = subs[s].Length > 0 ? new Bounds(mesh._vertices[subs[s][0]], Vector3.zero) : new Bounds();
                    foreach (int i in subs[s]) b.Encapsulate(mesh._vertices[i]);
                    int first = subs[s].Length > 0 ? subs[s].Min() : 0;
                    d._subs[s] = new SubMeshDescriptor(start, subs[s].Length, mesh.GetTopology(s))
                    {
                        firstVertex = first, vertexCount = subs[s].Length > 0 ? subs[s].Max() - first + 1 : 0, bounds = b,
                    };
                }
                return d;
            }

            int PutFloats(int at, params float[] values)
            {
                foreach (float f in values) { BitConverter.GetBytes(f).CopyTo(_vertexBytes, at); at += 4; }
                return at;
            }

            float Float(int at) => BitConverter.ToSingle(_vertexBytes, at);

            internal void ApplyTo(Mesh mesh)
            {
                var pos = new Vector3[vertexCount];
                var normals = _layout.Any(a => a.attribute == VertexAttribute.Normal) ? new Vector3[vertexCount] : new Vector3[0];
                var colors = _layout.Any(a => a.attribute == VertexAttribute.Color) ? new Color32[vertexCount] : new Color32[0];
                var uv = _layout.Any(a => a.attribute == VertexAttribute.TexCoord0) ? new Vector2[vertexCount] : new Vector2[0];
                int at = 0;
                for (int v = 0; v < vertexCount; v++)
                    foreach (var a in _layout)
                    {
                        // Attributes other than position, normal, colour and UV0 are stepped over
                        // and dropped; Unity keeps every attribute in the layout.
                        switch (a.attribute)
                        {
                            case VertexAttribute.Position: pos[v] = new Vector3(Float(at), Float(at + 4), Float(at + 8)); break;
                            case VertexAttribute.Normal: normals[v] = new Vector3(Float(at), Float(at + 4), Float(at + 8)); break;
                            case VertexAttribute.Color: colors[v] = new Color32(_vertexBytes[at], _vertexBytes[at + 1], _vertexBytes[at + 2], _vertexBytes[at + 3]); break;
                            case VertexAttribute.TexCoord0: uv[v] = new Vector2(Float(at), Float(at + 4)); break;
                        }
                        at += Size(a);
                    }
                mesh._vertices = pos;
                mesh._normals = normals;
                mesh._colors = colors;
                mesh._uv = uv;
                mesh.indexFormat = indexFormat;
                int size = indexFormat == IndexFormat.UInt32 ? 4 : 2;
                var subs = new int[_subs.Count][];
                mesh._topology = new MeshTopology[_subs.Count];
                for (int s = 0; s < _subs.Count; s++)
                {
                    SubMeshDescriptor d = _subs[s];
                    subs[s] = Enumerable.Range(d.indexStart, d.indexCount)
                        .Select(i => d.baseVertex + (size == 4 ? BitConverter.ToInt32(_indexBytes, i * 4) : BitConverter.ToUInt16(_indexBytes, i * 2))).ToArray();
                    mesh._topology[s] = d.topology;
                }
                mesh.Join(subs.Length == 0 ? new[] { new int[0] } : subs);
                mesh.RecalculateBounds();
            }
        }
    }
}
