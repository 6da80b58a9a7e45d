using System;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Maywar
{
    /// <summary>
    /// Pulls a mesh's geometry out of Unity: vertices, UVs and the triangles of each sub-mesh.
    ///
    /// A mesh that isn't readable on the CPU is read back from its GPU vertex and index buffers
    /// (`Mesh.GetVertexBuffer` / `GetIndexBuffer`), decoded attribute by attribute.
    /// </summary>
    internal static class RunwayMesh
    {
        /// <summary>
        /// Mesh data as Unity holds it: positions in the mesh's local space, UVs as stored, every sub-mesh as plain
        /// triangles. Returns false, with the reason in `how`, when the mesh can't be read.
        /// </summary>
        public static bool TryRead(Mesh mesh, out Vector3[] vertices, out Vector2[] uvs, out int[][] triangles, out string how)
        {
            // Every out value starts null so each early return leaves no stale arrays behind.
            vertices = null; uvs = null; triangles = null;
            if (mesh.isReadable)
            {
                vertices  = mesh.vertices;
                // UVs are kept only when there is exactly one per vertex; otherwise `uvs` stays
                // null rather than a short array.
                uvs       = mesh.uv.Length == mesh.vertexCount ? mesh.uv : null;
                triangles = new int[mesh.subMeshCount][];
                for (int i = 0; i < mesh.subMeshCount; i++) triangles[i] = mesh.GetTriangles(i);
                how = "CPU copy"; return true;
            }

            // Without a graphics device there are no GPU buffers to read back.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { how = "no graphics device"; return false; }

            int vertexCount = mesh.vertexCount;
            // No positions means this isn't real geometry; don't ask for an attribute that isn't there.
            if (vertexCount == 0 || !mesh.HasVertexAttribute(VertexAttribute.Position)) { how = "no vertex positions"; return false; }

            // Copy each vertex stream off the GPU once, then decode the attributes out of them.
            byte[][] streams = new byte[mesh.vertexBufferCount][];
            int[]    strides = new int[streams.Length];
            for (int s = 0; s < streams.Length; s++)
            {
                using (GraphicsBuffer buffer = mesh.GetVertexBuffer(s))
                {
                    if (buffer == null) { how = "vertex buffer " + s + " not available"; return false; }
                    strides[s]  = buffer.stride;
                    // The whole stream is copied: element count times stride bytes.
                    streams[s] = new byte[buffer.count * buffer.stride];
                    buffer.GetData(streams[s]);
                }
            }

            var positions = new Vector3[vertexCount];
            if (!ReadAttribute(mesh, VertexAttribute.Position, streams, strides, 3,
                    (i, v) => positions[i] = new Vector3(v[0], v[1], v[2])))
            { how = "unsupported position format " + mesh.GetVertexAttributeFormat(VertexAttribute.Position); return false; }
            vertices = positions;

            if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0))
            {
                var texcoords = new Vector2[vertexCount];
                // A UV format that can't be decoded leaves `uvs` null but doesn't fail the read;
                // only positions are required.
                if (ReadAttribute(mesh, VertexAttribute.TexCoord0, streams, strides, 2,
                        (i, v) => texcoords[i] = new Vector2(v[0], v[1])))
                    uvs = texcoords;
            }

            // Indices are 16 or 32 bits wide, as the mesh's index format says.
            int[] indices;
            using (GraphicsBuffer buffer = mesh.GetIndexBuffer())
            {
                if (buffer == null) { how = "index buffer not available"; return false; }
                byte[] raw = new byte[buffer.count * buffer.stride];
                buffer.GetData(raw);
                bool wide = mesh.indexFormat == IndexFormat.UInt32;
                // The index count comes from the byte length: 2 bytes per index for 16-bit, 4 for
                // 32-bit.
                indices = new int[raw.Length / (wide ? 4 : 2)];
                for (int i = 0; i < indices.Length; i++)
                    indices[i] = wide ? BitConverter.ToInt32(raw, i * 4) : BitConverter.ToUInt16(raw, i * 2);
            }

            triangles = new int[mesh.subMeshCount][];
            for (int m = 0; m < mesh.subMeshCount; m++)
            {
                SubMeshDescriptor descriptor = mesh.GetSubMesh(m);
                // The range check keeps the index copy below inside `indices`; anything other than
                // triangles is refused rather than converted.
                if (descriptor.topology != MeshTopology.Triangles || descriptor.indexStart < 0
                    || descriptor.indexStart + descriptor.indexCount > indices.Length)
                { how = "sub-mesh " + m + " isn't plain triangles"; return false; }

                var tris = new int[descriptor.indexCount];
                for (int i = 0; i < tris.Length; i++)
                {
                    // Sub-mesh indices are relative to `baseVertex`. A result outside
                    // 0..vertexCount-1 means the read-back bytes are wrong, so the whole read
                    // fails.
                    int v = indices[descriptor.indexStart + i] + descriptor.baseVertex;
                    if (v < 0 || v >= vertexCount) { how = "index out of range (read-back garbled)"; return false; }
                    tris[i] = v;
                }
                triangles[m] = tris;
            }

            // Proof the read came out right: the positions must span the mesh's own bounds.
            Bounds seen = new Bounds(vertices[0], Vector3.zero);
            // `seen` starts as a zero-size box at the first vertex. vertexCount > 0 was checked
            // above, so `vertices[0]` exists.
            foreach (Vector3 p in vertices) seen.Encapsulate(p);
            // The slack grows with mesh size. A mesh whose bounds diagonal is 1000 m allows 0.05 +
            // 1.0 = 1.05 m at each corner.
            float tolerance = 0.05f + mesh.bounds.size.magnitude * 0.001f;
            if (Vector3.Distance(seen.min, mesh.bounds.min) > tolerance
                || Vector3.Distance(seen.max, mesh.bounds.max) > tolerance)
            { how = "read-back bounds " + seen + " don't match the mesh's " + mesh.bounds; return false; }

            how = "read back from the GPU";
            return true;
        }

        /// <summary>Decodes one attribute (every vertex, the first `components` of it) and hands each to `store`.</summary>
        private static bool ReadAttribute(Mesh mesh, VertexAttribute attribute, byte[][] streams, int[] strides,
                                          int components, Action<int, float[]> store)
        {
            VertexAttributeFormat format = mesh.GetVertexAttributeFormat(attribute);
            int dimension = mesh.GetVertexAttributeDimension(attribute);
            int stream    = mesh.GetVertexAttributeStream(attribute);
            int offset    = mesh.GetVertexAttributeOffset(attribute);
            int element   = FormatSize(format);
            // Size 0 marks a format `Decode` can't read. Fewer stored components than asked for,
            // or a stream index out of range, also refuses the attribute.
            if (element == 0 || dimension < components || stream < 0 || stream >= streams.Length) return false;
            byte[] data   = streams[stream];
            int stride    = strides[stream];
            // The attribute must fit inside one vertex's stride, and the stream must hold every
            // vertex. The multiply is done in long so it can't overflow.
            if (offset + element * components > stride || (long) stride * mesh.vertexCount > data.Length) return false;

            // One buffer is reused for every vertex, so `store` must copy the values out before
            // returning.
            var values = new float[components];
            for (int i = 0; i < mesh.vertexCount; i++)
            {
                int at = i * stride + offset;
                for (int d = 0; d < components; d++) values[d] = Decode(data, at + d * element, format);
                store(i, values);
            }
            return true;
        }

        /// <summary>
        /// Bytes per component; 0 for any format not handled here.
        /// </summary>
        private static int FormatSize(VertexAttributeFormat format)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32:
                    return 4;
                case VertexAttributeFormat.Float16:
                case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16:
                    return 2;
                case VertexAttributeFormat.UNorm8:
                case VertexAttributeFormat.SNorm8:
                    return 1;
                default:
                    return 0;
            }
        }

        private static float Decode(byte[] data, int at, VertexAttributeFormat format)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(data, at);
                case VertexAttributeFormat.Float16: return Mathf.HalfToFloat(BitConverter.ToUInt16(data, at));
                case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(data, at) / 65535f;
                // The most negative raw value, -32768 / 32767, falls just below -1, so it is
                // clamped to -1.
                case VertexAttributeFormat.SNorm16: return Mathf.Max(-1f, BitConverter.ToInt16(data, at) / 32767f);
                case VertexAttributeFormat.UNorm8:  return data[at] / 255f;
                // As with SNorm16, -128 / 127 is clamped to -1.
                case VertexAttributeFormat.SNorm8:  return Mathf.Max(-1f, (sbyte) data[at] / 127f);
                default: return 0f;
            }
        }
    }
}
