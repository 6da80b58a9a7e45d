// The stand-in game's plain model shapes: a box (its eight corners, for bounds) and a closed-top round tower (a prism
// of many sides narrowing from its base to its top, faces outward, so a mesh collider can be hit from outside and
// above).
using UnityEngine;

namespace StandIn
{
    internal static class Shapes
    {
        internal static Mesh Box(string name, Vector3 centre, Vector3 size)
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = centre + Vector3.Scale(size / 2f, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
            return new Mesh { name = name, vertices = corners };
        }

        internal static Mesh Tower(string name, float baseRadius, float topRadius, float height, int sides = 24)
        {
            var v = new Vector3[2 * sides + 1];
            var t = new int[9 * sides];
            for (int i = 0; i < sides; i++)
            {
                float a = 2f * Mathf.PI * i / sides;
                var round = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v[i] = round * baseRadius;
                v[sides + i] = round * topRadius + Vector3.up * height;
            }
            v[2 * sides] = Vector3.up * height;
            for (int i = 0, k = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                foreach (int index in new[] { i, sides + i, j, j, sides + i, sides + j, 2 * sides, sides + j, sides + i }) t[k++] = index;
            }
            return new Mesh { name = name, vertices = v, triangles = t };
        }
    }
}
