using System.Collections.Generic;
using UnityEngine;

namespace AirTraffic
{
    /// A place on a leg where the crew holds short instead of crossing whatever it was entering.
    internal sealed class TaxiHold
    {
        public float S;
        public RunwayEnd Runway;
        public float Inside;
    }

    /// A ground route; points run forward (taxiing) or backward (pushback).
    internal sealed class TaxiLeg
    {
        public readonly List<Vector3> Points;
        public readonly float[] S;       // arc length at each point
        public readonly float[] Limit;   // speed allowed entering each point (curves, run-up, stop)
        public readonly List<TaxiHold> Holds;
        public readonly bool Reverse;
        public readonly float MaxSpeed;

        public float Length => S[S.Length - 1];

        // How hard the crew will push lateral while following a route, and how slowly they'll go round
        // any corner. A radius is what the speed limits follow from.
        private const float LateralAccel = 1.2f;
        private const float MinCorner = 2.2f;
        private const float Decel = 0.8f; // target braking

        public TaxiLeg(List<Vector3> points, bool reverse, float maxSpeed, List<TaxiHold> holds = null)
        {
            Points = points;
            Reverse = reverse;
            MaxSpeed = maxSpeed;
            Holds = holds ?? new List<TaxiHold>();
            int n = points.Count;
            S = new float[n];
            for (int i = 1; i < n; i++)
                S[i] = S[i - 1] + Flat(points[i] - points[i - 1]);

            // S must be filled first: PositionAt below reads it while the limits are built.
            Limit = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Corner radius: how much the direction turns over, and the straight it makes.
                Vector3 a = PositionAt(S[i] - 6f), c = points[i], b = PositionAt(S[i] + 6f);
                var u = new Vector2(c.x - a.x, c.z - a.z);
                var v = new Vector2(b.x - c.x, b.z - c.z);
                float angle = u.sqrMagnitude > 0.01f && v.sqrMagnitude > 0.01f
                    ? Vector2.Angle(u, v) * Mathf.Deg2Rad : 0f;
                float run = (u.magnitude + v.magnitude) * 0.5f;
                // For example, a 90° turn (1.571 rad) over a 6 m run gives radius 3.82 and
                // sqrt(1.2 × 3.82) = 2.14, which is raised to MinCorner, 2.2.
                float radius = angle > 0.001f ? run / angle : 1e6f;
                Limit[i] = Mathf.Min(maxSpeed, Mathf.Max(MinCorner, Mathf.Sqrt(LateralAccel * radius)));
            }
            if (n > 0) Limit[n - 1] = 0f; // stop at the end of the leg

            // Walking back from the stop caps each limit at what braking at Decel can still shed.
            // For example, 10 m before the end: sqrt(2 × 0.8 × 10) = 4.
            for (int i = n - 2; i >= 0; i--)
            {
                float d = S[i + 1] - S[i];
                Limit[i] = Mathf.Min(Limit[i], Mathf.Sqrt(Limit[i + 1] * Limit[i + 1] + 2f * Decel * d));
            }
        }

        private int IndexAt(float s)
        {
            int lo = 0, hi = S.Length - 1;
            if (s <= 0f) return 0;
            // Returns hi − 1 so callers can always read S[i + 1]; at the very end t comes out as
            // 1.
            if (s >= S[hi]) return Mathf.Max(0, hi - 1);
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (S[mid] <= s) lo = mid; else hi = mid;
            }
            return lo;
        }

        /// Position at distance s along the leg (taxiing direction).
        public Vector3 PositionAt(float s)
        {
            // A single point has no segment, and S[i + 1] would be out of range.
            if (Points.Count == 1) return Points[0];
            s = Mathf.Clamp(s, 0f, Length);
            int i = IndexAt(s);
            float seg = S[i + 1] - S[i];
            // Duplicate points make a zero-length segment, so t is pinned to 0 rather than
            // dividing by zero.
            float t = seg > 0.0001f ? (s - S[i]) / seg : 0f;
            return Vector3.Lerp(Points[i], Points[i + 1], t);
        }

        public float LimitAt(float s)
        {
            if (Points.Count == 1) return 0f;
            s = Mathf.Clamp(s, 0f, Length);
            int i = IndexAt(s);
            float seg = S[i + 1] - S[i];
            float t = seg > 0.0001f ? (s - S[i]) / seg : 0f;
            return Mathf.Lerp(Limit[i], Limit[i + 1], t);
        }

        public Vector3 DirectionAt(float s)
        {
            float a = Mathf.Clamp(s - 2.5f, 0f, Length), b = Mathf.Clamp(s + 2.5f, 0f, Length);
            // Near the ends the clamped window shrinks, so it is widened backwards to 3 m.
            if (b - a < 0.5f) a = Mathf.Max(0f, b - 3f);
            Vector3 d = PositionAt(b) - PositionAt(a);
            d.y = 0f;
            return d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.forward;
        }

        // How steeply the leg climbs or falls at a point, in degrees
        public float SlopeAt(float s)
        {
            Vector3 a = PositionAt(s - 4f), b = PositionAt(s + 4f);
            float run = Flat(b - a);
            // A run this short, such as on a zero-length leg, gives 0 instead of a noisy angle.
            if (run <= 0.5f) return 0f;
            return Mathf.Atan2(b.y - a.y, run) * Mathf.Rad2Deg;
        }

        private static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    }

    internal sealed class Stand
    {
        public string Airport;
        public Vector3 Ground;        // place on the ground
        public float Heading;         // nose direction, degrees
        public float FitHalfSpan;     // widest wing half-span of anything that fits; 0 = not checked
        public ParkedAircraft.Spot Spot;
        public object Occupant;       // the Plugin.Flight holding the stand, or null
        public string Label;          // what to call it
    }
}
