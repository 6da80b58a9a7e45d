using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace AirTraffic
{
    /// <summary>A runway strip between its two threshold points.</summary>
    internal sealed class Strip
    {
        public string Name;
        public Vector3 A, B;             // threshold points, absolute
        public float   HeadingA;         // A -> B
        public float   Length;
        public object  EndA, EndB;       // the runway end object at each threshold
        public string  LabelA, LabelB;   // designators
        public readonly List<Strip> Crossing = new List<Strip>();

        public Vector3 Threshold(bool fromB) => fromB ? B : A;
        public float   Heading(bool fromB) => fromB ? Mathf.Repeat(HeadingA + 180f, 360f) : HeadingA;
        public string  Label(bool fromB)   => fromB ? LabelB : LabelA;
        public object  End(bool fromB)     => fromB ? EndB : EndA;
    }

    /// <summary>Geometry for telling whether a plane is approaching one of a field's strips,
    /// on it, over it or clear of it, and how strips relate to each other.</summary>
    internal static class ApproachGeometry
    {
        // How far out to start taking any notice of an airliner.
        public const float MaxApproach = 18000f;
        // How far off to one side it can be to still be flying the approach.
        public const float ConeHalfAngle = 15f;
        public const float ConeMinHalfWidth = 250f;   // so it isn't razor-thin close in
        // Steepest glidepath in degrees, and how far above it it may still be.
        public const float MaxSlope = 6f;
        public const float MaxAboveSlope = 300f;
        // Not sinking: it then has to be below this shallower slope, and slow.
        public const float LowSlope = 3.5f;
        public const float LowAboveSlope = 120f;
        public const float MinSink = 1f;
        public const float MaxLevelSpeed = 110f;
        // How far its track can be off the runway heading.
        public const float MaxTrackError = 30f;
        public const float MinApproachSpeed = 20f;

        // Half the runway's width.
        public const float StripHalfWidth = 50f;
        public const float OnRunwayHeight = 25f;

        // How far from the strip, or how high above it, counts as clear of it.
        public const float ClearDistance = 3000f;
        public const float ClearHeight = 300f;

        // How far off a strip's line still counts as on it.
        public const float CrossMargin = 60f;
        public const float MaxPairAcross = 60f;

        private static float Tan(float degrees) => Mathf.Tan(degrees * Mathf.Deg2Rad);

        public static Vector3 Forward(float heading)
        {
            float a = heading * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
        }

        public static float HeadingOf(Vector3 v) => Mathf.Repeat(Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg, 360f);

        public static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

        /// <summary>How far out (metres) it is on approach to this end, or -1 if it
        /// isn't a landing: too far out, too far off to one side, too high or low for where
        /// it is, too slow, or not heading for it.</summary>
        public static float Approach(Vector3 threshold, float heading, Vector3 p, Vector3 v)
        {
            Vector3 fwd = Forward(heading);
            Vector3 to = threshold - p;
            float along = to.x * fwd.x + to.z * fwd.z;
            // Along is the distance still to go to the threshold along the runway heading. It may
            // run 200 m past the threshold.
            if (along < -200f || along > MaxApproach) return -1f;

            // Past the threshold the cone and slope checks use their threshold values, and the
            // returned distance is 0.
            float far = Mathf.Max(0f, along);
            // Sideways distance from the approach line. The cone widens by tan 15° per metre out,
            // never narrower than 250 m: about 2680 m at 10 km, and the 250 m floor applies within
            // about 930 m.
            if (Mathf.Abs(to.x * fwd.z - to.z * fwd.x) > Mathf.Max(ConeMinHalfWidth, far * Tan(ConeHalfAngle))) return -1f;

            float above = p.y - threshold.y;
            // Height above the threshold must be no lower than -30 m and no higher than the 6°
            // slope plus 300 m. At 10 km out that is about 1051 + 300 = 1351 m.
            if (above < -30f || above > far * Tan(MaxSlope) + MaxAboveSlope) return -1f;

            float flat = Flat(v);
            if (flat < MinApproachSpeed) return -1f;
            if (Mathf.Abs(Mathf.DeltaAngle(HeadingOf(v), heading)) > MaxTrackError) return -1f;

            // Sinking is enough by itself. Otherwise it has to be low on a shallow slope
            // and slow.
            bool sinking = v.y <= -MinSink;
            // At 10 km out this allows up to about 612 + 120 = 732 m above the threshold, at no
            // more than 110 m/s.
            bool level = above <= far * Tan(LowSlope) + LowAboveSlope && flat <= MaxLevelSpeed;
            return sinking || level ? far : -1f;
        }

        /// <summary>Distance up the strip from A, distance across from its line, and height
        /// above the line between A and B at the nearest point. A strip shorter than a metre
        /// is measured against A alone.</summary>
        public static void Local(Strip s, Vector3 p, out float along, out float across, out float height)
        {
            Vector3 fwd = Forward(s.HeadingA);
            Vector3 v = p - s.A;
            along = v.x * fwd.x + v.z * fwd.z;
            across = Mathf.Abs(v.x * fwd.z - v.z * fwd.x);
            // Clamped so that beyond either end the height is taken from that end's threshold.
            float f = s.Length > 1f ? Mathf.Clamp01(along / s.Length) : 0f;
            height = p.y - Mathf.Lerp(s.A.y, s.B.y, f);
        }

        /// <summary>On the strip itself: within its width, and about as high as its surface.</summary>
        public static bool OnStrip(Strip s, Vector3 p)
        {
            Local(s, p, out float along, out float across, out float height);
            return along > -60f && along < s.Length + 60f
                && across < StripHalfWidth
                && height > -20f && height < OnRunwayHeight;
        }

        /// <summary>Over it: within 300 m of its line and ends, and less than 300 m above it.</summary>
        public static bool OverStrip(Strip s, Vector3 p)
        {
            Local(s, p, out float along, out float across, out float height);
            return along > -300f && along < s.Length + 300f && across < 300f && height < 300f;
        }

        /// <summary>Flat distance from p to the segment between the strip's thresholds.</summary>
        public static float Distance(Strip s, Vector3 p)
            => SegmentDistance(new Vector2(p.x, p.z), Xz(s.A), Xz(s.B));

        /// <summary>Well clear of the strip, or high above it.</summary>
        public static bool Clear(Strip s, Vector3 p)
        {
            Local(s, p, out _, out _, out float height);
            return height > ClearHeight || Distance(s, p) > ClearDistance;
        }

        /// <summary>A field's two ends are the same strip seen from either way; its two
        /// designators swap sides. "09R" on one end is "27L" on the other.</summary>
        public static string OppositeDesignator(string label, out string prefix)
        {
            prefix = null;
            // The number must follow whitespace. The greedy first group takes everything up to the
            // last space as the prefix, so "Field 09R" gives prefix "Field ", number 9 and side R.
            var m = Regex.Match(label ?? "", @"^(.*\s)(\d{1,2})([LCR]?)$");
            if (!m.Success) return null;
            int n = int.Parse(m.Groups[2].Value);
            if (n < 1 || n > 36) return null;
            // Maps a runway number to the reciprocal one 180 degrees round, keeping it within
            // 1-36: 9 gives 27, 27 gives 9, and 18 gives 36.
            int op = (n + 35 - 18) % 36 + 1;
            string side = m.Groups[3].Value == "L" ? "R"
                        : m.Groups[3].Value == "R" ? "L" : m.Groups[3].Value;
            prefix = m.Groups[1].Value;
            // Keeps zero padding only if the input had two digits: "09R" gives "27L" and "27"
            // gives "09", but "4" gives "22".
            return (m.Groups[2].Value.Length == 2 ? op.ToString("00") : op.ToString()) + side;
        }

        /// <summary>Find an end by designator: as named, or as its opposite (in which
        /// case the strip is the same one, seen from the other way round).</summary>
        public static bool FindEnd(IDictionary<string, (Strip Strip, bool FromB)> byLabel,
            string name, string opposite, out (Strip Strip, bool FromB) end)
        {
            if (!string.IsNullOrEmpty(name) && byLabel.TryGetValue(name, out end)) return true;
            if (!string.IsNullOrEmpty(opposite) && byLabel.TryGetValue(opposite, out var other))
            { end = (other.Strip, !other.FromB); return true; }
            end = default;
            return false;
        }

        /// <summary>Whether b lies on the line through a at this heading.</summary>
        public static bool SameCentreline(Vector3 a, float heading, Vector3 b)
        {
            Vector3 fwd = Forward(heading);
            Vector3 v = b - a;
            return Mathf.Abs(v.x * fwd.z - v.z * fwd.x) <= CrossMargin;
        }

        private static Vector2 Xz(Vector3 v) => new Vector2(v.x, v.z);

        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // Guards against dividing by zero for a zero-length segment. t then becomes 0, and the
            // distance is measured to a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 0.001f));
            return (a + ab * t - p).magnitude;
        }

        /// <summary>The two strips share a point, or come within 60 m of each other.</summary>
        public static bool Crosses(Strip s, Strip t)
        {
            float angle = Mathf.Abs(Mathf.DeltaAngle(s.HeadingA, t.HeadingA));
            // Strips within 10° of parallel never count as crossing, even if they overlap.
            if (angle < 10f || angle > 170f) return false;   // not two strips meeting

            Vector2 s1 = Xz(s.A), s2 = Xz(s.B), t1 = Xz(t.A), t2 = Xz(t.B);
            if (SegmentsIntersect(s1, s2, t1, t2)) return true;

            float best = Mathf.Min(Mathf.Min(SegmentDistance(s1, t1, t2), SegmentDistance(s2, t1, t2)),
                                   Mathf.Min(SegmentDistance(t1, s1, s2), SegmentDistance(t2, s1, s2)));
            // 50 × 1.2 = 60 m.
            return best < StripHalfWidth * 1.2f;
        }

        private static float Cross(Vector2 u, Vector2 v) => u.x * v.y - u.y * v.x;

        private static bool SegmentsIntersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float d1 = Cross(b - a, c - a), d2 = Cross(b - a, d - a);
            float d3 = Cross(d - c, a - c), d4 = Cross(d - c, b - c);
            // Strict signs, so touching or collinear segments fail here and are left to the
            // distance check below.
            return d1 * d2 < 0f && d3 * d4 < 0f;
        }
    }

    /// <summary>What the player's own plane is doing relative to the strips: nowhere near
    /// them, on approach to one of their ends, rolling along one, or climbing out over it.
    /// When it lets go of a strip, Released says why.</summary>
    internal sealed class PlayerTrack
    {
        public const float ConfirmTime = 2f;
        public const float ApproachGrace = 12f;
        public const float OffRunwayTime = 3f;
        public const float TeleportSpeed = 1500f;

        private float _candSince, _lastSeen;
        private bool  _hasVelocity, _candB;
        private Strip _cand;
        private float _lastTime = -1f;
        private float _offSince = -1f;

        public KeepMode Mode { get; private set; }
        public Strip Strip { get; private set; }
        public bool FromB { get; private set; }
        public float Distance { get; private set; }
        public bool Landed { get; private set; }
        public Vector3 Velocity { get; private set; }
        public Vector3 Position { get; private set; }
        public string Released { get; private set; }
        public Strip ReleasedStrip { get; private set; }
        public float FlatSpeed => ApproachGeometry.Flat(Velocity);

        public void Update(float now, Vector3 p, IList<Strip> strips)
        {
            ReleasedStrip = null;
            if (_lastTime >= 0f && now > _lastTime)
            {
                // Velocity comes from the position difference. A jump implying more than 1500 m/s
                // counts as a teleport: it releases the strip and restarts the smoothing.
                Vector3 v = (p - Position) / (now - _lastTime);
                if (v.magnitude > TeleportSpeed)
                {
                    Release("you moved somewhere else");
                    Velocity = Vector3.zero;
                    _hasVelocity = false;
                }
                else
                {
                    // Each sample moves the smoothed velocity halfway toward the new reading.
                    Velocity = _hasVelocity ? Vector3.Lerp(Velocity, v, 0.5f) : v;
                    _hasVelocity = true;
                }
            }
            else if (_lastTime >= 0f && now == _lastTime) return;
            Position = p;
            _lastTime = now;
            if (strips == null || strips.Count == 0) return;

            // On a strip: the one it was on first, else any.
            Strip on = Strip != null && ApproachGeometry.OnStrip(Strip, p) ? Strip : null;
            for (int i = 0; on == null && i < strips.Count; i++)
                if (ApproachGeometry.OnStrip(strips[i], p)) on = strips[i];
            if (on != null)
            {
                bool fromB = on == Strip && FromB;
                // Above 3 m/s the direction of travel decides the end. Moving against A->B means
                // running from B. When slower, the previous end is kept on the same strip.
                if (FlatSpeed > 3f) fromB = Vector3.Dot(Velocity, ApproachGeometry.Forward(on.HeadingA)) < 0f;
                // Landed is set only when it arrives on its own strip from an approach or a
                // climb-out. Moving onto another strip clears it.
                bool touchdown = (Mode == KeepMode.Approach || Mode == KeepMode.ClimbOut) && on == Strip;
                if (on != Strip) Landed = false;
                if (touchdown) Landed = true;
                Set(KeepMode.OnRunway, on, fromB);
                _offSince = -1f;
                _cand = null;
                return;
            }

            if (Mode == KeepMode.OnRunway)
            {
                ApproachGeometry.Local(Strip, p, out _, out _, out float height);
                // Mode changes without Set so the strip is kept. The same update then checks it
                // for being clear.
                if (height >= ApproachGeometry.OnRunwayHeight) Mode = KeepMode.ClimbOut;
                else
                {
                    if (_offSince < 0f) _offSince = now;
                    // It must stay low and off the strip for 3 s in a row. Getting back on the
                    // strip resets _offSince.
                    if (now - _offSince >= OffRunwayTime) Release(Landed ? "landed and cleared" : "left the runway");
                    return;
                }
            }
            if (Mode == KeepMode.ClimbOut && ApproachGeometry.Clear(Strip, p))
                Release(Landed ? "touch-and-go, well clear" : "took off, well clear");

            // The end it's approaching, nearest its centreline.
            Strip best = null;
            bool bestB = false;
            float bestDistance = 0f, bestAcross = float.MaxValue;
            for (int i = 0; i < strips.Count; i++)
            {
                Strip s = strips[i];
                for (int e = 0; e < 2; e++)
                {
                    bool fromB = e == 1;
                    Vector3 threshold = s.Threshold(fromB);
                    float d = ApproachGeometry.Approach(threshold, s.Heading(fromB), p, Velocity);
                    if (d < 0f) continue;
                    Vector3 fwd = ApproachGeometry.Forward(s.Heading(fromB));
                    Vector3 to = threshold - p;
                    float across = Mathf.Abs(to.x * fwd.z - to.z * fwd.x);
                    // The end chosen is the one nearest its centreline, not the nearest in
                    // distance.
                    if (across < bestAcross)
                    {
                        bestAcross = across;
                        best = s;
                        bestB = fromB;
                        bestDistance = d;
                    }
                }
            }

            if (best != null)
            {
                if (Mode == KeepMode.Approach && best == Strip && bestB == FromB)
                {
                    Distance = bestDistance;
                    _lastSeen = now;
                    _cand = null;
                }
                else
                {
                    if (_cand != best || _candB != bestB)
                    {
                        _cand = best;
                        _candB = bestB;
                        _candSince = now;
                    }
                    // A new end must win for 2 s running. The timer restarts whenever a different
                    // end wins or none qualifies.
                    if (now - _candSince >= ConfirmTime)
                    {
                        // A release is reported only when changing strips. Switching ends of the
                        // same strip just reassigns.
                        if (Mode != KeepMode.None && Strip != best)
                            Release("now on approach to " + best.Label(bestB));
                        Set(KeepMode.Approach, best, bestB);
                        Landed = false;
                        Distance = bestDistance;
                        _lastSeen = now;
                        _cand = null;
                    }
                }
            }
            else _cand = null;

            if (Mode == KeepMode.Approach && _lastSeen < now)
            {
                // With the approach no longer seen, being over the strip means a go-around or a
                // low pass. Otherwise it gets 12 s of grace.
                if (ApproachGeometry.OverStrip(Strip, p)) { Mode = KeepMode.ClimbOut; return; }
                if (now - _lastSeen > ApproachGrace) Release("approach abandoned");
            }
        }

        private void Set(KeepMode mode, Strip strip, bool fromB)
        {
            Mode = mode;
            Strip = strip;
            FromB = fromB;
            if (mode != KeepMode.Approach) Distance = 0f;
        }

        public void Release(string why)
        {
            // Doing nothing here leaves Released holding the previous reason. ReleasedStrip is
            // cleared every update, so it names a strip only in the update that released it.
            if (Mode == KeepMode.None) return;
            ReleasedStrip = Strip;
            Released = why;
            Mode = KeepMode.None;
            Strip = null;
            Landed = false;
            Distance = 0f;
            _offSince = -1f;
        }
    }

    /// <summary>The time a strip is reserved for by the planes using it.</summary>
    internal sealed class RunwayWindow
    {
        public const float Lead = 150f, After = 120f, HardWithin = 150f;
        public const float PlanAhead = 1800f;
        public const float Margin = 20f;
        const float MinSpeed = 30f;

        public float Eta, Start, End;       // earliest ETA and start, latest end over all the planes
        public bool Hard, Arrival;
        /// <summary>One window covering every plane's reservation, or null if there are none.
        /// An approaching plane reserves the strip around its ETA; one on the runway or
        /// taking off reserves it from now.</summary>
        public static RunwayWindow From(float now, IList<WindowPart> parts)
        {
            if (parts == null || parts.Count == 0) return null;
            // Seeded with extremes so the first part sets each field.
            var w = new RunwayWindow { Eta = float.MaxValue, Start = float.MaxValue, End = float.MinValue };
            foreach (var p in parts)
            {
                float eta, start, end; bool hard;
                switch (p.Mode)
                {
                    case KeepMode.Approach:
                        // Speed is floored at 30 m/s. For example, 6000 m at 80 m/s gives ETA
                        // now+75 and a window of now-75 to now+195. It is hard because 75 ≤ 150.
                        eta = now + p.Distance / Mathf.Max(p.Speed, MinSpeed);
                        start = eta - Lead; end = eta + After;
                        hard = !p.Route || eta - now <= HardWithin;
                        w.Arrival = true;
                        break;
                    case KeepMode.OnRunway:
                        eta = now; start = now - 1f; end = now + 60f; hard = true;
                        break;
                    default:                           // taking off
                        // A departure holds the strip from 1 s ago until 30 s from now.
                        eta = now; start = now - 1f; end = now + 30f; hard = true;
                        break;
                }
                w.Eta = Mathf.Min(w.Eta, eta);
                w.Start = Mathf.Min(w.Start, start);
                w.End = Mathf.Max(w.End, end);
                w.Hard |= hard;
            }
            return w;
        }

        /// <summary>Whether a slot from..to, with spacing either side, runs into this window.</summary>
        public bool Overlaps(float from, float to, float spacing)
            => from < End + spacing + Margin && to > Start - spacing - Margin;

        /// <summary>Whether someone touching down at this time runs into this window.</summary>
        public bool ArrivalOverlaps(float touchdown)
            => touchdown + 45f > (Arrival ? Eta - ArrivalLead : Start - Margin)
            && touchdown - 25f < End + Margin;

        public const float ArrivalLead = 90f;      // how far before its ETA an arrival reserves the strip from
        public const float QueueRoom = 150f;
        public const float DepartureRoom = 110f;

        /// <summary>When the strip is free again after this window.</summary>
        public float SequenceAfter => End + Margin + 25f + 150f;
    }

    /// <summary>Checks a time slot against the slots already booked.</summary>
    internal static class Schedule
    {
        /// <summary>Drops slots that ended more than 5 s ago, then whether from..to, with
        /// spacing either side, is clear of all the rest (each slot is x = start, y = end).</summary>
        public static bool SlotsFree(List<Vector2> slots, float now, float from, float to, float spacing)
        {
            // Pruning changes the caller's list.
            slots.RemoveAll(s => s.y < now - 5f);
            for (int i = 0; i < slots.Count; i++)
                if (from < slots[i].y + spacing && to > slots[i].x - spacing)
                    return false;
            return true;
        }
    }
}
