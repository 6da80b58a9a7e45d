using System.Collections.Generic;
using UnityEngine;

namespace Birds
{
    /// <summary>
    /// A little bird made of flat-shaded triangles: a light body, blue-grey wings and tail, and dark
    /// wingtips. Four poses: wings up, level, down, and a glide.
    ///
    /// Geometry: z is forward (the beak is at +z), y is up, the wings spread along x.
    /// </summary>
    internal static class SimpleBirdModel
    {
        /// <summary>
        /// Any other pose value gets the Mid angles in Build. PoseCount must match the number of
        /// poses here.
        /// </summary>
        public const int Up = 0, Mid = 1, Down = 2, Glide = 3;
        public const int PoseCount = 4;

        public static Mesh Build(int pose)
        {
            // Wing angle above horizontal and the outer wing's extra bend, degrees.
            float ax = pose == Up ? 42f : pose == Down ? -32f : pose == Glide ? 7f : 4f;
            float sw = pose == Up ? 12f : pose == Down ? -14f : pose == Glide ? -7f : -2f;

            var verts = new List<Vector3>();
            var colors = new List<Color32>();
            var tris = new List<int>();

            void Tri(Vector3 a, Vector3 b, Vector3 c, Color col)
            {
                // Abs(n.y) makes a face shade the same whichever way it is wound. Shade runs from
                // 0.75 (vertical) to 1 (horizontal).
                var n = Vector3.Cross(b - a, c - a).normalized;
                float shade = 0.75f + 0.25f * Mathf.Abs(n.y);           // flat shading by the world-ish up
                var cc = (Color32)new Color(col.r * shade, col.g * shade, col.b * shade, 1f);
                // Each triangle gets three vertices of its own, so colours and recalculated
                // normals stay per face and the bird looks faceted.
                int i = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c);
                colors.Add(cc); colors.Add(cc); colors.Add(cc);
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            }

            var body = new Color(0.95f, 0.95f, 0.95f);                 // light body
            var bodyDark = new Color(0.72f, 0.75f, 0.79f);             // wings and tail (soft blue-grey)
            var wingtip = new Color(0.12f, 0.12f, 0.13f);              // dark wingtips

            var beak = new Vector3(0f, 0.005f, 0.24f);
            var tail = new Vector3(0f, 0.008f, -0.15f);
            // The compact body: a diamond cross-section between the beak and the tail.
            var bL = new Vector3(-0.04f, 0f, 0.02f);                  // body left
            var bR = new Vector3(0.04f, 0f, 0.02f);                   // body right
            var bU = new Vector3(0f, 0.035f, 0.02f);                  // body top
            var bD = new Vector3(0f, -0.04f, 0.02f);                  // body bottom
            Tri(beak, bU, bR, body);                                   // upper right
            Tri(beak, bR, bD, body);                                   // lower right
            Tri(beak, bD, bL, body);                                   // lower left
            Tri(beak, bL, bU, body);                                   // upper left
            Tri(tail, bR, bU, body);                                   // upper right
            Tri(tail, bD, bR, body);                                   // lower right
            Tri(tail, bL, bD, body);                                   // lower left
            Tri(tail, bU, bL, body);                                   // upper left
            // A flat tail triangle behind the body.
            Tri(new Vector3(0f, 0.006f, -0.08f), new Vector3(0.055f, 0.004f, -0.21f), new Vector3(-0.055f, 0.004f, -0.21f), bodyDark);

            // The left wing is the right wing mirrored in x. Mirroring reverses its triangle
            // winding, but the Abs in the shading keeps both sides the same colour.
            for (int side = -1; side <= 1; side += 2)
            {
                float s = side;
                // The outer wing bends by sw beyond the inner angle. For example, Up puts the
                // inner wing at 42° and the outer at 54°, and Down puts them at -32° and -46°.
                float a0 = ax * Mathf.Deg2Rad, a1 = (ax + sw) * Mathf.Deg2Rad;
                var root = new Vector3(0.03f * s, 0.01f, 0f);
                var mid = root + new Vector3(Mathf.Cos(a0) * 0.20f * s, Mathf.Sin(a0) * 0.20f, 0f);
                // tip is a unit direction, not a point. The outer wing reaches 0.27 along it from
                // mid.
                var tip = new Vector3(Mathf.Cos(a1) * s, Mathf.Sin(a1), 0f);
                var midTip = mid + tip * 0.18f;            // the trailing side of the outer wing
                var far = mid + tip * 0.27f;
                var rootFront = root + new Vector3(0f, 0f, 0.07f);
                var rootBack = root + new Vector3(0f, 0f, -0.09f);
                var midFront = mid + new Vector3(0f, 0f, 0.06f);
                var midBack = mid + new Vector3(0f, 0f, -0.08f);
                var tipFront1 = midTip + new Vector3(0f, 0f, 0f);
                var tipFront2 = midTip + new Vector3(0f, 0f, -0.09f);
                var tipBack = far + new Vector3(0f, 0f, -0.07f);
                // Two quads per wing and a dark wingtip.
                Tri(rootFront, midFront, midBack, bodyDark);
                Tri(rootFront, midBack, rootBack, bodyDark);
                Tri(midFront, tipFront1, tipFront2, bodyDark);
                Tri(midFront, tipFront2, midBack, bodyDark);
                Tri(tipFront1, tipBack, tipFront2, wingtip);
            }

            var m = new Mesh { name = $"Bird pose {pose}" };
            m.SetVertices(verts);
            m.SetColors(colors);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Which flap pose suits a wingbeat phase (0..1): wings up at the top of the stroke.</summary>
        public static int PoseAt(float phase)
        {
            // Phases outside 0..1 fall into the Up ends. Up covers 0.87 to 1 and 0 to 0.15, i.e.
            // 28% of the beat wrapped around the top. The downstroke runs from 0.15 to 0.62.
            if (phase < 0.15f) return Up;
            if (phase < 0.40f) return Mid;       // wings coming down
            if (phase < 0.62f) return Down;
            if (phase < 0.87f) return Mid;       // wings coming back up
            return Up;
        }
    }
}
