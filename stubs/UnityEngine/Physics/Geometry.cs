// The stand-in engine's collision geometry: world-space shapes (capsule/sphere and oriented box), ray tests, closest
// points and penetration, used by the Physics queries and by StandIn.PhysicsWorld. Not a Unity type.
using UnityEngine;

namespace StandIn
{
    // A convex shape in world space: a capsule (a sphere when A == B) or an oriented box.
    internal struct Shape
    {
        public bool IsBox;
        public Vector3 A, B;
        public float Radius;
        public Vector3 Center;
        public Quaternion Rotation;
        public Vector3 Half;

        public static Shape Capsule(Vector3 a, Vector3 b, float r)
            => new Shape { A = a, B = b, Radius = r, Center = (a + b) * 0.5f, Rotation = Quaternion.identity };
        public static Shape Box(Vector3 c, Quaternion q, Vector3 half)
            => new Shape { IsBox = true, Center = c, A = c, B = c, Rotation = q, Half = half };

        public Vector3 Axis(int i) => Rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);

        public Bounds Bounds
        {
            get
            {
                if (!IsBox)
                {
                    var b = new Bounds(A, Vector3.one * (2f * Radius));
                    b.Encapsulate(new Bounds(B, Vector3.one * (2f * Radius)));
                    return b;
                }
                Vector3 x = Axis(0) * Half.x, y = Axis(1) * Half.y, z = Axis(2) * Half.z;
                var e = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                                    Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
                return new Bounds(Center, e * 2f);
            }
        }

        public float Volume => IsBox ? 8f * Half.x * Half.y * Half.z
            : Mathf.PI * Radius * Radius * ((B - A).magnitude + 4f / 3f * Radius);

        Vector3 Local(Vector3 p) => Quaternion.Inverse(Rotation) * (p - Center);

        // The point of the solid shape nearest to p (p itself when inside).
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (!IsBox)
            {
                Vector3 s = Geometry.ClosestOnSegment(p, A, B);
                Vector3 d = p - s;
                float m = d.magnitude;
                return m <= Radius ? p : s + d * (Radius / m);
            }
            Vector3 l = Local(p);
            l = new Vector3(Mathf.Clamp(l.x, -Half.x, Half.x), Mathf.Clamp(l.y, -Half.y, Half.y), Mathf.Clamp(l.z, -Half.z, Half.z));
            return Center + Rotation * l;
        }

        public bool Contains(Vector3 p)
        {
            if (!IsBox) return (p - Geometry.ClosestOnSegment(p, A, B)).sqrMagnitude <= Radius * Radius;
            Vector3 l = Local(p);
            return Mathf.Abs(l.x) <= Half.x && Mathf.Abs(l.y) <= Half.y && Mathf.Abs(l.z) <= Half.z;
        }

        // Projection of the shape onto a unit axis.
        public void Project(Vector3 axis, out float min, out float max)
        {
            if (IsBox)
            {
                float c = Vector3.Dot(Center, axis);
                float r = Half.x * Mathf.Abs(Vector3.Dot(Axis(0), axis)) + Half.y * Mathf.Abs(Vector3.Dot(Axis(1), axis))
                        + Half.z * Mathf.Abs(Vector3.Dot(Axis(2), axis));
                min = c - r;
                max = c + r;
                return;
            }
            float a = Vector3.Dot(A, axis), b = Vector3.Dot(B, axis);
            min = Mathf.Min(a, b) - Radius;
            max = Mathf.Max(a, b) + Radius;
        }

        // Where a ray that starts outside the shape enters it; false when it misses or starts inside.
        public bool Raycast(Vector3 o, Vector3 d, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if (IsBox)
            {
                Vector3 lo = Local(o), ld = Quaternion.Inverse(Rotation) * d;
                float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
                int axis = 0;
                float sign = 1f;
                for (int i = 0; i < 3; i++)
                {
                    float h = Geometry.At(Half, i), oi = Geometry.At(lo, i), di = Geometry.At(ld, i);
                    if (Mathf.Abs(di) < 1e-12f)
                    {
                        if (oi < -h || oi > h) return false;
                        continue;
                    }
                    float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                    if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                    if (t1 > tMin) { tMin = t1; axis = i; sign = di > 0f ? -1f : 1f; }
                    if (t2 < tMax) tMax = t2;
                    if (tMin > tMax) return false;
                }
                if (tMin < 0f || tMin > maxDistance) return false;
                t = tMin;
                normal = Axis(axis) * sign;
                return true;
            }
            if (Contains(o)) return false;
            float best = float.PositiveInfinity;
            if (Geometry.RaySphere(o, d, A, Radius, out float ts)) best = ts;
            if (B != A && Geometry.RaySphere(o, d, B, Radius, out ts) && ts < best) best = ts;
            Vector3 ab = B - A;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 axisDir = ab / len, oa = o - A;
                Vector3 dp = d - axisDir * Vector3.Dot(d, axisDir), op = oa - axisDir * Vector3.Dot(oa, axisDir);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(op, dp), qc = Vector3.Dot(op, op) - Radius * Radius;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(oa + d * tc, axisDir);
                    if (tc >= 0f && along >= 0f && along <= len && tc < best) best = tc;
                }
            }
            if (best > maxDistance) return false;
            t = best;
            Vector3 p = o + d * t;
            normal = (p - Geometry.ClosestOnSegment(p, A, B)).normalized;
            return true;
        }

        // The lowest point of the shape, used to sample it against a terrain.
        public Vector3 Lowest
        {
            get
            {
                if (!IsBox) return (A.y <= B.y ? A : B) - new Vector3(0f, Radius, 0f);
                Vector3 p = Center;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 ax = Axis(i) * Geometry.At(Half, i);
                    p += ax.y > 0f ? -ax : ax;
                }
                return p;
            }
        }
    }

    // A point of contact: the normal points from the other shape towards the first one.
    internal struct Contact
    {
        public Vector3 Point, Normal;
        public float Depth;
    }

    internal static class Geometry
    {
        public static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            if (l2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        // Entry distance of a ray into a sphere it starts outside of.
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc > 0f && b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            return true;
        }

        public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, bool frontOnly, float maxDistance, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (frontOnly ? det <= 1e-12f : Mathf.Abs(det) <= 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f && t <= maxDistance;
        }

        // Does a ray (1 / direction given) pass through an axis-aligned box within maxDistance.
        public static bool RayHitsBox(Vector3 o, Vector3 inv, Vector3 min, Vector3 max, float maxDistance)
        {
            float t0 = 0f, t1 = maxDistance;
            return Slab(o.x, inv.x, min.x, max.x, ref t0, ref t1) && Slab(o.y, inv.y, min.y, max.y, ref t0, ref t1)
                && Slab(o.z, inv.z, min.z, max.z, ref t0, ref t1);
        }

        static bool Slab(float o, float inv, float min, float max, ref float t0, ref float t1)
        {
            if (float.IsInfinity(inv)) return o >= min && o <= max;
            float a = (min - o) * inv, b = (max - o) * inv;
            if (a > b) { float s = a; a = b; b = s; }
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            return t0 <= t1;
        }

        // Slab test of a ray against an axis-aligned box: the part [t0, t1] of the ray inside it.
        public static bool RayBounds(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float maxDistance, out float t0, out float t1)
        {
            t0 = 0f;
            t1 = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                float di = At(d, i), oi = At(o, i), lo = At(min, i), hi = At(max, i);
                if (Mathf.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float a = (lo - oi) / di, b = (hi - oi) / di;
                if (a > b) { float s = a; a = b; b = s; }
                if (a > t0) t0 = a;
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            return true;
        }

        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // The parameter along a segment where a convex distance function is least (golden-section search).
        static float Minimise(System.Func<float, float> f)
        {
            float lo = 0f, hi = 1f;
            const float g = 0.618034f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo), f1 = f(x1), f2 = f(x2);
            for (int i = 0; i < 40; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = f(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = f(x2); }
            }
            float m = (lo + hi) * 0.5f;
            float fm = f(m), f0 = f(0f), fe = f(1f);
            return f0 <= fm && f0 <= fe ? 0f : fe <= fm ? 1f : m;
        }

        // Does shape x overlap shape y, and if asked, how deep (normal from y to x).
        public static bool Penetration(in Shape x, in Shape y, out Contact contact)
        {
            contact = default;
            if (!x.IsBox && !y.IsBox) return CapsuleCapsule(x, y, ref contact);
            if (x.IsBox && y.IsBox) return BoxBox(x, y, ref contact);
            bool flip = x.IsBox;
            Shape cap = flip ? y : x, box = flip ? x : y;
            Vector3 p = cap.A;
            if (cap.B != cap.A)
            {
                Vector3 a = cap.A, ab = cap.B - cap.A;
                p = a + ab * Minimise(t => (a + ab * t - box.ClosestPoint(a + ab * t)).sqrMagnitude);
            }
            Vector3 q = box.ClosestPoint(p);
            float d = (p - q).magnitude;
            if (d > cap.Radius) return false;
            if (d > 1e-6f)
            {
                contact.Normal = (p - q) / d;
                contact.Depth = cap.Radius - d;
                contact.Point = q;
            }
            else
            {
                // The segment reaches inside the box: out through the nearest face.
                Vector3 l = Quaternion.Inverse(box.Rotation) * (p - box.Center);
                int axis = 0;
                float least = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    float pen = At(box.Half, i) - Mathf.Abs(At(l, i));
                    if (pen < least) { least = pen; axis = i; }
                }
                contact.Normal = box.Axis(axis) * (At(l, axis) >= 0f ? 1f : -1f);
                contact.Depth = least + cap.Radius;
                contact.Point = p;
            }
            if (flip) contact.Normal = -contact.Normal;
            return true;
        }

        static bool CapsuleCapsule(in Shape x, in Shape y, ref Contact contact)
        {
            SegmentClosest(x.A, x.B, y.A, y.B, out Vector3 p, out Vector3 q);
            Vector3 d = p - q;
            float dist = d.magnitude, r = x.Radius + y.Radius;
            if (dist > r) return false;
            contact.Normal = dist > 1e-6f ? d / dist : Vector3.up;
            contact.Depth = r - dist;
            contact.Point = q + contact.Normal * (y.Radius - contact.Depth * 0.5f);
            return true;
        }

        // Closest points p on segment p1-q1 and q on segment p2-q2.
        static void SegmentClosest(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 p, out Vector3 q)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) { s = t = 0f; }
            else if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            p = p1 + d1 * s;
            q = p2 + d2 * t;
        }

        // One separating-axis candidate: x's interval [x0, x1] against y's [y0, y1]; keeps the shallowest way out for x.
        static bool Axis(Vector3 axis, float x0, float x1, float y0, float y1, ref Contact best)
        {
            float up = y1 - x0, down = x1 - y0;
            if (up < 0f || down < 0f) return false;
            if (up < best.Depth) { best.Depth = up; best.Normal = axis; }
            if (down < best.Depth) { best.Depth = down; best.Normal = -axis; }
            return true;
        }

        static bool BoxBox(in Shape x, in Shape y, ref Contact contact)
        {
            var best = new Contact { Depth = float.PositiveInfinity };
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis = i < 3 ? x.Axis(i) : i < 6 ? y.Axis(i - 3) : Vector3.Cross(x.Axis((i - 6) / 3), y.Axis((i - 6) % 3));
                if (axis.sqrMagnitude < 1e-8f) continue;
                axis.Normalize();
                x.Project(axis, out float x0, out float x1);
                y.Project(axis, out float y0, out float y1);
                if (!Axis(axis, x0, x1, y0, y1, ref best)) return false;
            }
            contact = best;
            contact.Point = (x.ClosestPoint(y.Center) + y.ClosestPoint(x.Center)) * 0.5f;
            return true;
        }

        // Does a shape touch a triangle (either side); the normal points from the triangle towards the shape.
        public static bool ShapeTriangle(in Shape s, Vector3 a, Vector3 b, Vector3 c, out Contact contact)
        {
            contact = default;
            Vector3 face = Vector3.Cross(b - a, c - a);
            if (face.sqrMagnitude < 1e-12f) return false;
            face.Normalize();
            if (!s.IsBox)
            {
                Vector3 p = s.A;
                if (s.B != s.A)
                {
                    Vector3 o = s.A, ab = s.B - s.A;
                    p = o + ab * Minimise(t => (o + ab * t - ClosestOnTriangle(o + ab * t, a, b, c)).sqrMagnitude);
                }
                Vector3 q = ClosestOnTriangle(p, a, b, c);
                float d = (p - q).magnitude;
                if (d > s.Radius) return false;
                contact.Normal = d > 1e-6f ? (p - q) / d : face;
                contact.Depth = s.Radius - d;
                contact.Point = q;
                return true;
            }
            var best = new Contact { Depth = float.PositiveInfinity };
            Vector3 e0 = b - a, e1 = c - b, e2 = a - c;
            for (int i = 0; i < 13; i++)
            {
                Vector3 axis = i < 3 ? s.Axis(i) : i == 3 ? face
                    : Vector3.Cross(s.Axis((i - 4) / 3), (i - 4) % 3 == 0 ? e0 : (i - 4) % 3 == 1 ? e1 : e2);
                if (axis.sqrMagnitude < 1e-8f) continue;
                axis.Normalize();
                s.Project(axis, out float x0, out float x1);
                float pa = Vector3.Dot(a, axis), pb = Vector3.Dot(b, axis), pc = Vector3.Dot(c, axis);
                if (!Axis(axis, x0, x1, Mathf.Min(pa, Mathf.Min(pb, pc)), Mathf.Max(pa, Mathf.Max(pb, pc)), ref best)) return false;
            }
            contact = best;
            contact.Point = ClosestOnTriangle(s.Center, a, b, c);
            return true;
        }
    }
}
