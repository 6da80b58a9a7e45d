using UnityEngine;

namespace Maywar
{
    /// <summary>Small plan-view geometry helpers.</summary>
    internal static class Geometry
    {
        /// <summary>
        /// Squared distance from `p` to the segment a–b; `t` is the 0..1 position of the nearest point along it.
        /// </summary>
        public static float DistanceSq(Vector2 p, Vector2 a, Vector2 b, out float t)
        {
            float dx = b.x - a.x;
            float dz = b.y - a.y;
            float lengthSq = dx * dx + dz * dz;
            // A segment shorter than 1e-4 counts as the point `a`, with t = 0, avoiding a divide
            // by near zero.
            t = lengthSq > 1e-08f ? Mathf.Clamp01(((p.x - a.x) * dx + (p.y - a.y) * dz) / lengthSq) : 0f;
            float ox = a.x + dx * t - p.x;
            float oz = a.y + dz * t - p.y;
            return ox * ox + oz * oz;
        }

        public static float SmoothStep01(float x)
        {
            if (x <= 0f) return 0f;
            if (x >= 1f) return 1f;
            // 3x² − 2x³, flat at both ends; x = 0.5 gives 0.5.
            return x * x * (3f - 2f * x);
        }
    }
}
