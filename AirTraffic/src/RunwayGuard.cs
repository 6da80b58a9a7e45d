using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight;
using UnityEngine;

namespace AirTraffic
{
    // Checks runways and strips for anything in the way of AI traffic.
    internal static class RunwayGuard
    {
        // Height band around the surface that counts as being on it.
        private const float Below = 10f;
        private const float Above = 60f;
        // Half the width to keep clear either side for the given aircraft.
        public static float HalfWidth(AircraftProfile p)
        {
            // A null profile is sized as general aviation.
            switch (p != null ? p.Type : TrafficType.GeneralAviation)
            {
                case TrafficType.Military:
                case TrafficType.Regional:
                    return 32f;
                case TrafficType.GeneralAviation:
                    return 22f;
                default:
                    return 38f;
            }
        }

        // Rough ground footprint of the given aircraft.
        public static float Footprint(AircraftProfile p)
        {
            switch (p != null ? p.Type : TrafficType.GeneralAviation)
            {
                case TrafficType.Military:
                case TrafficType.Regional:
                    return 24f;
                case TrafficType.GeneralAviation:
                    return 14f;
                default:
                    return 30f;
            }
        }

        // Fills the given list with the current AI traffic.
        internal static Action<List<Traffic>> ListTraffic;
        internal static IList<RunwayEnd> Runways;

        // Traffic is listed at most once per frame.
        private static readonly List<Traffic> Others = new List<Traffic>();
        /// <summary>
        /// Overlaps beyond 256 colliders are not returned by the query.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[256];
        private static int _othersFrame = -1;

        private static List<Traffic> CurrentTraffic()
        {
            // The list is shared and refilled on the next frame, so callers must not keep it.
            // Without ListTraffic it stays empty.
            if (_othersFrame != Time.frameCount)
            {
                _othersFrame = Time.frameCount;
                Others.Clear();
                try { ListTraffic?.Invoke(Others); }
                catch (Exception ex) { Plugin.LogOnce("guard-traffic", "Couldn't list traffic for the runway check: " + ex.Message); }
            }
            return Others;
        }

        // Runs along the heading for the given length and half the surface width either side, measuring from the start.
        public static string Blocked(IFlyer self, System.Func<Collider, bool> isOwn, Vector3 start, float heading,
                                     float length, float halfWidth, float surfaceY, out float along)
        {
            along = float.MaxValue;
            string blocker = null;
            // For 1 or less, along stays at float.MaxValue and nothing is reported.
            if (length <= 1f) return null;

            Vector3 dir = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
            // This is the horizontal perpendicular to dir. A heading of 0 gives dir (0,0,1) and
            // right (1,0,0).
            Vector3 right = new Vector3(dir.z, 0f, -dir.x);

            // Whether the point lies in the checked box, giving its distance along from `start`.
            bool March(Vector3 p, float margin, out float a)
            {
                Vector3 v = p - start;
                a = Vector3.Dot(v, dir);
                float lateral = Mathf.Abs(Vector3.Dot(v, right));
                float above = p.y - surfaceY;
                return a > -margin && a < length + margin && lateral < halfWidth + margin && above > -Below && above < Above;
            }

            foreach (var player in FlightSceneScript.Instance?.AllPlayers ?? Array.Empty<FlightScenePlayer>())
            {
                if (player == null) continue;
                try
                {
                    // Anything inside the margin behind the start is reported at distance 0.
                    if (March(player.GlobalPosition, 12f, out float along0) && along0 < along) { along = Mathf.Max(0f, along0); blocker = Who(player); }
                }
                catch { }
            }

            if (GameWorld.Instance is GameWorld world)
            {
                // The physics scene is shifted by the floating origin, so the box centre moves
                // into that space and each hit's centre is shifted back before measuring. The box
                // rises 25 with a half height of 35, spanning 10 below to 60 above the start, the
                // same band as Below and Above.
                Vector3 centre = start + dir * (length * 0.5f) + Vector3.up * 25f - world.FloatingOriginOffset;
                Vector3 half = new Vector3(halfWidth, 35f, length * 0.5f);
                int count = Physics.OverlapBoxNonAlloc(centre, half, Hits, Quaternion.Euler(0f, heading, 0f), ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    Collider col = Hits[i];
                    // Each slot is cleared as it is read, so the shared buffer keeps no colliders
                    // between calls.
                    Hits[i] = null;
                    if (col == null) continue;
                    Rigidbody body = col.attachedRigidbody;
                    if (body == null) continue;
                    if (isOwn != null && isOwn(col)) continue;
                    if (col.GetComponentInParent<ParkedPlane>() != null) continue;
                    // Kinematic bodies are ignored unless they are traffic, a craft or a
                    // character.
                    if (body.isKinematic && !PathFlyer.IsTraffic(col)
                        && col.GetComponentInParent<Assets.Scripts.Craft.AircraftScript>() == null
                        && col.GetComponentInParent<Lightbug.CharacterControllerPro.Core.CharacterActor>() == null)
                        continue;
                    float along0 = Vector3.Dot(col.bounds.center + world.FloatingOriginOffset - start, dir);
                    if (along0 < along) { along = Mathf.Max(0f, along0); blocker = PathFlyer.IsTraffic(col) ? "other traffic" : (col.GetComponentInParent<Assets.Scripts.Craft.AircraftScript>() != null ? "a craft" : "something"); }
                }
            }

            var traffic = CurrentTraffic();
            for (int i = 0; i < traffic.Count; i++)
            {
                Traffic t = traffic[i];
                // A null self excludes no traffic. Otherwise the caller's own entry is skipped
                // whether it matches by path or by flyer.
                if ((self == null || (!ReferenceEquals(t.Path, self) && !ReferenceEquals(t.Flyer, self)))
                    && March(t.Position, 5f, out float along0) && along0 < along) { along = Mathf.Max(0f, along0); blocker = "other traffic"; }
            }

            return blocker;
        }

        private static string Who(FlightScenePlayer p)
        {
            try { return !Session.IsHuman(p) ? "an AI craft" : p.IsLocal ? "you" : "a player"; }
            catch { return "a player"; }
        }

        // True if another AI has recently landed or is about to land on this runway, so no departure claims it.
        public static bool ArrivalOnFinal(PathFlyer self, RunwayEnd runway, float within)
        {
            if (runway == null) return false;
            var traffic = CurrentTraffic();
            for (int i = 0; i < traffic.Count; i++)
            {
                PathFlyer other = traffic[i].Path;
                if (other == null || ReferenceEquals(other, self) || other.Phase != PuppetPhase.Approach) continue;
                RunwayEnd landing = other.Path?.Destination;
                // Landings on either end of the same strip count.
                if (landing == null || (!ReferenceEquals(landing, runway) && !ReferenceEquals(landing, runway.Reciprocal))) continue;
                // This is the distance left to touchdown, negative once past it, so recent
                // landings count too. With touchdown at 5000, distance 4200 and within 1000, 800
                // is left and this returns true.
                if (other.Path.TouchdownAt - other.Distance < within) return true;   // landed, or about to, on this runway
            }
            return false;
        }

        // True if a human player is within the radius of the point.
        public static bool PersonNear(Vector3 point, float radius)
        {
            var all = FlightSceneScript.Instance?.AllPlayers;
            if (all == null) return false;
            for (int i = 0; i < all.Count; i++)
            {
                FlightScenePlayer p = all[i];
                try
                {
                    if (p == null || !Session.IsHuman(p)) continue;
                    Vector3 d = p.GlobalPosition - point;
                    // Only players within 40 vertically count, and their distance is then measured
                    // flat.
                    if (Mathf.Abs(d.y) >= 40f) continue;
                    if (new Vector2(d.x, d.z).magnitude < radius) return true;
                }
                catch { }
            }
            return false;
        }

        // True if another human player is on or near the runway, so nothing is told to touch down on top of them.
        public static bool OtherPlayerNear(RunwayEnd r, float radius)
        {
            var all = FlightSceneScript.Instance?.AllPlayers;
            if (all == null || r == null) return false;
            Vector2 near = new Vector2(r.Threshold.x, r.Threshold.z);
            // The segment is at least 300 long, whatever the runway length.
            Vector2 far = near + FlightPath.Dir(r.Heading) * Mathf.Max(r.Length, 300f);
            for (int i = 0; i < all.Count; i++)
            {
                FlightScenePlayer p = all[i];
                try
                {
                    // The local player is never counted.
                    if (p == null || p.IsLocal || !Session.IsHuman(p)) continue;
                    Vector3 t = p.GlobalPosition;
                    if (t.y - r.Threshold.y > 600f) continue;          // well above the runway, not on it
                    Vector2 hp = new Vector2(t.x, t.z);
                    Vector2 seg = far - near;
                    // This projects onto the segment, clamped to its ends. The Max keeps the
                    // divisor at 1 or more.
                    float along = Mathf.Clamp01(Vector2.Dot(hp - near, seg) / Mathf.Max(seg.sqrMagnitude, 1f));
                    if ((near + seg * along - hp).magnitude < radius) return true;
                }
                catch { }
            }
            return false;
        }

        // Whether anything else is on the given runway right now, so an aircraft taking it can hold short.
        public static string RunwayBlocked(RunwayEnd r, float length, AircraftProfile profile)
        {
            if (r == null) return null;
            // Starting 60 behind the threshold and adding 60 to the length also covers the hold
            // point. A 2000 runway is checked over 2060.
            Vector3 start = r.Threshold - r.Forward * Above;     // a little way behind the mark, where aircraft hold
            return Blocked(null, null, start, r.Heading, length + Above, HalfWidth(profile), r.Threshold.y, out _);
        }


        internal struct Traffic
        {
            public IFlyer Flyer;
            public PathFlyer Path;
            public Vector3 Position;
        }
    }
}
