// Stand-in for UnityEngine.GameObject.CreatePrimitive and PrimitiveType, as 011 Sea Traffic calls them: a unit cube
// (centred, one metre a side) with its mesh, renderer and box collider.
using System;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Any type but Cube throws here, where Unity builds all six primitives.
            if (type != PrimitiveType.Cube) throw new NotSupportedException("the stand-in makes cube primitives only");
            var go = new GameObject("Cube");
            var vertices = new Vector3[24];
            var triangles = new int[36];
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = normals[f], u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, v = Vector3.Cross(n, u);
                for (int c = 0; c < 4; c++)
                    vertices[f * 4 + c] = (n + ((c & 1) != 0 ? u : -u) + ((c & 2) != 0 ? v : -v)) * 0.5f;
                int[] quad = { 0, 1, 2, 2, 1, 3 };
                for (int i = 0; i < 6; i++) triangles[f * 6 + i] = f * 4 + quad[i];
            }
            var mesh = new Mesh { name = "Cube", vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>().size = Vector3.one;
            return go;
        }
    }
}
