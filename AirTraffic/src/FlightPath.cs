using System;
using System.Collections.Generic;
using UnityEngine;

namespace AirTraffic
{
    /// <summary>A path in WORLD coordinates. The horizontal track lies in the x/z plane and is built
    /// from lines and arcs. The vertical profile is evaluated along its length: take-off roll, climb,
    /// cruise, descent, glideslope, flare and rollout.</summary>
    internal class FlightPath
    {
        private abstract class Segment
        {
            public float Start, Length;   // distance from the path start
            public abstract Vector2 Position(float s);
            public abstract float Heading(float s);
            public abstract float Curvature { get; }
        }

        private class Line : Segment
        {
            public Vector2 From, Dir;
            public override Vector2 Position(float s) => From + Dir * (s - Start);
            public override float Heading(float s) => HeadingOf(Dir);
            public override float Curvature => 0f;
        }

        private class Arc : Segment
        {
            public Vector2 Center;
            public float Radius, StartHeading;
            public bool Right;
            /// <summary>
            /// Headings run clockwise like a compass, so a right turn adds degrees. The angle swept
            /// is arc length over radius: 314 m on a 200 m radius is 90°.
            /// </summary>
            public override float Heading(float s) => StartHeading + (Right ? 1f : -1f) * (s - Start) / Radius * Mathf.Rad2Deg;
            public override Vector2 Position(float s)
            {
                var d = Dir(Heading(s));
                // The aircraft sits on the side of the centre opposite the turn, so on a right
                // turn it is left of the centre as seen along the heading.
                return Center + Radius * (Right ? LeftOf(d) : RightOf(d));
            }
            public override float Curvature => (Right ? 1f : -1f) / Radius;
        }

        private const float FloorStep = 200f;
        public const float FlareLength = 250f;
        public const float ClimbGradient = 0.08f;
        public const float DescentGradient = 0.05f;

        private readonly List<Segment> _segments = new List<Segment>();
        public float Length { get; private set; }
        public float ClimbFromY = float.NaN; // when set, start at this height instead of cruise - an aircraft climbing away from a go-around
        private float _peak = float.NaN;     // the highest the path gets - memoised
        private float[] _floor;

        public float RotateAt, FinalStart, TouchdownAt, StopAt;
        public bool Overflight;
        public float CruiseSpeedOverride;
        public AircraftProfile Profile;
        public float StartSpeed;
        public float TakeoffAcceleration = 2.2f;
        public bool TouchAndGo;
        public RunwayEnd Destination, Origin;

        private float Flare
            => Profile == null || Profile.Type != TrafficType.GeneralAviation ? FlareLength : 120f;

        // ---- geometry helpers -------------------------------------------------------------------
        public static Vector2 Dir(float heading)
        {
            float rad = heading * Mathf.Deg2Rad;
            // Heading 0 points along +z (the Vector2's y) and 90 along +x; RightOf and LeftOf
            // follow this clockwise convention.
            return new Vector2(Mathf.Sin(rad), Mathf.Cos(rad));
        }

        /// <summary>
        /// Inverse of Dir, normalised to [0, 360).
        /// </summary>
        public static float HeadingOf(Vector2 d) => (Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg + 360f) % 360f;

        private static Vector2 RightOf(Vector2 d) => new Vector2(d.y, -d.x);
        private static Vector2 LeftOf(Vector2 d) => new Vector2(-d.y, d.x);

        /// <summary>
        /// Unlike %, this also maps negative angles into [0, 360): -30 gives 330.
        /// </summary>
        private static float Mod360(float a) => (a % 360f + 360f) % 360f;

        private void AddLine(Vector2 from, Vector2 to)
        {
            float len = (to - from).magnitude;
            // Pieces under 0.5 m are dropped, which also keeps the division by len away from zero.
            // Start stays contiguous because Length grows only by what is added.
            if (len < 0.5f) return;
            _segments.Add(new Line { Start = Length, Length = len, From = from, Dir = (to - from) / len });
            Length += len;
        }

        private void AddArc(Vector2 center, float radius, float startHeading, float sweepDegrees, bool right)
        {
            // Arc length from a sweep in degrees: 90° at radius 300 is about 471 m.
            float len = Mathf.Abs(sweepDegrees) * Mathf.Deg2Rad * radius;
            if (len < 0.5f) return;
            _segments.Add(new Arc { Start = Length, Length = len, Center = center, Radius = radius, StartHeading = startHeading, Right = right });
            Length += len;
        }

        /// <summary>Join p0 (heading h0) to p1 (heading h1) with the shortest turn-line-turn of
        /// radius r; a plain line when no combination fits.</summary>
        private void AddDubins(Vector2 p0, float h0, Vector2 p1, float h1, float r)
        {
            var d0 = Dir(h0);
            var d1 = Dir(h1);
            float best = float.MaxValue;
            Action build = null;
            // Tries all four turn-direction pairs (right or left at each end) and keeps the
            // shortest. Only the winner is built after the loop, so losing candidates never touch
            // _segments.
            foreach (bool right0 in new[] { true, false })
                foreach (bool right1 in new[] { true, false })
                {
                    var c0 = p0 + (right0 ? RightOf(d0) : LeftOf(d0)) * r;
                    var c1 = p1 + (right1 ? RightOf(d1) : LeftOf(d1)) * r;
                    var between = c1 - c0;
                    float dist = between.magnitude;
                    Vector2 tangent;
                    if (right0 == right1)
                    {
                        // Same-direction circles use the outer tangent, which is parallel to the
                        // centre line; coincident centres give it no direction.
                        if (dist < 0.001f) continue;
                        tangent = between / dist;
                    }
                    else
                    {
                        if (dist < 2f * r) continue; // the circles overlap: no crossing tangent
                        // Inner tangent between opposite-direction circles: with centres 1000 m
                        // apart and r = 300, the straight is 800 m and the tangent is tilted
                        // 36.87° off the centre line.
                        float straight = Mathf.Sqrt(dist * dist - 4f * r * r);
                        float tilt = Mathf.Atan2(2f * r, straight);
                        var unit = between / dist;
                        float rot = right0 ? -tilt : tilt;
                        float cos = Mathf.Cos(rot), sin = Mathf.Sin(rot);
                        tangent = new Vector2(unit.x * cos - unit.y * sin, unit.x * sin + unit.y * cos);
                    }
                    // Tangent points are where each circle meets the line: a right-turn circle
                    // meets it on the tangent's left.
                    var t0 = c0 + r * (right0 ? LeftOf(tangent) : RightOf(tangent));
                    var t1 = c1 + r * (right1 ? LeftOf(tangent) : RightOf(tangent));
                    float lineHeading = HeadingOf(tangent);
                    // Sweeps go through Mod360, so each arc turns 0-360° in its own direction;
                    // turning the other way round is a different candidate.
                    float sweep0 = right0 ? Mod360(lineHeading - h0) : Mod360(h0 - lineHeading);
                    float sweep1 = right1 ? Mod360(h1 - lineHeading) : Mod360(lineHeading - h1);
                    float total = (sweep0 + sweep1) * Mathf.Deg2Rad * r + (t1 - t0).magnitude;
                    if (total < best)
                    {
                        best = total;
                        // Captures this iteration's locals. They are declared inside the loop, so
                        // the winning candidate keeps its own points.
                        build = () =>
                        {
                            AddArc(c0, r, h0, sweep0, right0);
                            AddLine(t0, t1);
                            AddArc(c1, r, lineHeading, sweep1, right1);
                        };
                    }
                }
            // With no candidate the join is a bare line, and the heading jumps at both ends.
            if (build != null) build();
            else AddLine(p0, p1);
        }

        /// <summary>Fly from a point to the destination's final-approach point, then the final itself.</summary>
        private void AddLeg(Vector2 from, float heading, RunwayEnd destination)
        {
            var profile = Profile;
            // Turn radius from the override when one is set, else from the cruise speed.
            float r = profile.TurnRadius(CruiseSpeedOverride > 0f ? CruiseSpeedOverride : profile.CruiseSpeed);
            // Final-approach point: FinalLength back from the threshold along the runway heading.
            var finalStart = new Vector2(destination.Threshold.x, destination.Threshold.z)
                           - Dir(destination.Heading) * profile.FinalLength;
            AddDubins(from, heading, finalStart, destination.Heading, r);
            FinishFinal(destination, finalStart, false);
        }

        /// <summary>The straight final to a touchdown point past the threshold, then the roll on the
        /// runway: a short roll for touch and go, else a rollout to a stop.</summary>
        private void FinishFinal(RunwayEnd destination, Vector2 finalStart, bool touchAndGo)
        {
            var profile = Profile;
            var th = new Vector2(destination.Threshold.x, destination.Threshold.z);
            var d = Dir(destination.Heading);
            bool light = profile.Type == TrafficType.GeneralAviation;
            // FinalStart is taken before the final line is added, so it marks the end of the
            // joining turns.
            FinalStart = Length;
            // Aim point past the threshold: 150 m for general aviation, 300 m otherwise, but no
            // more than a fifth of the runway; a 1000 m runway gives 200 m for a heavy type.
            float aim = Mathf.Min(light ? 150f : 300f, destination.Length * 0.2f);
            AddLine(finalStart, th + d * aim);
            TouchdownAt = Length;
            if (touchAndGo)
            {
                // A touch and go rolls a quarter of the runway, held between 120 and 300 m.
                float roll = Mathf.Clamp(destination.Length * 0.25f, 120f, 300f);
                AddLine(th + d * aim, th + d * (aim + roll));
                StopAt = Length;
                float approach = profile.ApproachSpeed;
                float rollEnd = Mathf.Min(profile.TouchAndGoSpeed, approach);
                // From v² = u² - 2as: slows from approach speed to touch-and-go speed over the
                // roll, never with less than 0.5.
                RolloutDeceleration = Mathf.Max(0.5f, (approach * approach - rollEnd * rollEnd) / (2f * roll));
                return;
            }
            // The rollout stops 60 m short of the far end but is at least 150 m (general aviation)
            // or 350 m, and at most 1400 m. The lower bound can run past a short runway, which
            // RunwayLeftAtEnd then shows as negative.
            float rollout = Mathf.Clamp(destination.Length - aim - 60f, light ? 150f : 350f, 1400f);
            AddLine(th + d * aim, th + d * (aim + rollout));
            StopAt = Length;
            // Deceleration to a stop within the rollout, at least 1.6: approach speed 70 over 1400
            // m gives 4900 / 2800 = 1.75.
            RolloutDeceleration = Mathf.Max(1.6f, profile.ApproachSpeed * profile.ApproachSpeed / (2f * rollout));
        }

        /// <summary>
        /// Adds an arc of sweep degrees and moves p and h to its end; p moves even when the arc is
        /// too short to be added.
        /// </summary>
        private void Turn(ref Vector2 p, ref float h, float sweep, bool right, float r)
        {
            var d = Dir(h);
            var center = p + (right ? RightOf(d) : LeftOf(d)) * r;
            AddArc(center, r, h, sweep, right);
            h = Mod360(h + (right ? sweep : -sweep));
            var after = Dir(h);
            p = center + r * (right ? LeftOf(after) : RightOf(after));
        }

        private void Straight(ref Vector2 p, float h, float length)
        {
            // Short or negative lengths add nothing and leave p where it is.
            if (length < 0.5f) return;
            var end = p + Dir(h) * length;
            AddLine(p, end);
            p = end;
        }

        /// <summary>How far along the runway the path stops, measured from the threshold.</summary>
        public float StopAlong(RunwayEnd runway)
        {
            if (runway == null) return 0f;
            // Projection of the stop point on the runway axis; negative means short of the
            // threshold.
            return Vector2.Dot(PositionXZ(StopAt) - new Vector2(runway.Threshold.x, runway.Threshold.z), Dir(runway.Heading));
        }

        /// <summary>
        /// Runway length minus StopAlong; the comment below gives the sign.
        /// </summary>
        public float RunwayLeftAtEnd(RunwayEnd runway)
        {
            if (runway == null) return 0f;
            var p = PositionXZ(StopAt);
            float along = Vector2.Dot(p - new Vector2(runway.Threshold.x, runway.Threshold.z), Dir(runway.Heading));
            return runway.Length - along; // + over, - the aircraft ran past the end
        }

        // ---- terrain ---------------------------------------------------------------------------
        /// <summary>Ground height + clearance sampled every FloorStep metres along the path, then
        /// eased so that it can be met at the path's climb gradient ahead of terrain and left at its
        /// descent gradient after it. No floor when the terrain is unavailable or on any error.</summary>
        public void BuildTerrainFloor(IList<RunwayEnd> runways, float clearance)
        {
            // Cleared first so that a skipped or failed build leaves no stale floor. The memoised
            // peak depends on the floor through HeightAt, so it is reset too.
            _floor = null;
            _peak = float.NaN;
            if (clearance <= 0f || Length < 1f) return;
            try
            {
                // Samples at 0, 200, 400 ... plus one past the end: a 1050 m path gets 7 samples,
                // the last clamped to the path end by PositionXZ.
                int n = Mathf.CeilToInt(Length / FloorStep) + 1;
                float[] floor = new float[n];
                bool any = false;
                for (int i = 0; i < n; i++)
                {
                    var h = TerrainMap.Height(PositionXZ(i * FloorStep), runways);
                    // Ground is held at 0 or above. float.MinValue marks a sample with no terrain,
                    // and the max-based easing below never lets it win over a reading.
                    floor[i] = h.HasValue ? Mathf.Max(h.Value, 0f) + clearance : float.MinValue;
                    any |= h.HasValue;
                }
                // No terrain anywhere leaves no floor. With Climb 0.08 the floor rises 16 m per
                // 200 m sample ahead of a ridge, so a ridge 100 m above its surroundings lifts it
                // from about 1.2 km before.
                if (!any) return;
                // Climb side: an aircraft with terrain AHEAD of it must be able to start climbing in time...
                for (int i = n - 2; i >= 0; i--)
                    floor[i] = Mathf.Max(floor[i], floor[i + 1] - Climb * FloorStep);
                // ...and descent side: coming down OFF terrain only at the descent gradient.
                for (int i = 1; i < n; i++)
                    floor[i] = Mathf.Max(floor[i], floor[i - 1] - Descent * FloorStep);
                // The easing used this path's Climb and Descent, so the floor keeps whatever
                // gradients were set when it was built.
                _floor = floor;
            }
            catch (Exception e)
            {
                // The path then flies with no floor.
                Plugin.LogOnce("terrain-floor", $"Couldn't sample the terrain along a path: {e.Message}");
                _floor = null;
            }
        }

        private float FloorAt(float s)
        {
            if (_floor == null) return float.MinValue;
            // Fractional sample index, clamped to the sampled range. i stops at the second-to-last
            // sample so i + 1 is always valid, and the end reads as a blend at weight 1.
            float f = Mathf.Clamp(s / FloorStep, 0f, _floor.Length - 1);
            int i = Mathf.Min(Mathf.FloorToInt(f), _floor.Length - 2);
            if (i < 0) return _floor[0];
            float a = _floor[i], b = _floor[i + 1];
            if (a == float.MinValue || b == float.MinValue) return Mathf.Max(a, b); // a sample without terrain - don't blend it with a reading
            return Mathf.Lerp(a, b, f - i);
        }

        public float FloorAtPublic(float s) => FloorAt(s);

        public float HighestFloor()
        {
            if (_floor == null) return float.MinValue;
            float highest = float.MinValue;
            foreach (float f in _floor)
                highest = Mathf.Max(highest, f);
            return highest;
        }

        public float RolloutDeceleration { get; private set; }

        /// <summary>
        /// Linear scan: at a boundary the earlier segment wins, and past the end the last one is
        /// used. Assumes at least one segment.
        /// </summary>
        private Segment SegmentAt(float s)
        {
            foreach (var seg in _segments)
                if (s <= seg.Start + seg.Length) return seg;
            return _segments[_segments.Count - 1];
        }
        /// <summary>
        /// s is clamped to [0, Length], so points before or after the path pin to its ends.
        /// </summary>
        public Vector2 PositionXZ(float s)
            => SegmentAt(Mathf.Clamp(s, 0f, Length)).Position(Mathf.Clamp(s, 0f, Length));
        public float HeadingAt(float s)
            => SegmentAt(Mathf.Clamp(s, 0f, Length)).Heading(Mathf.Clamp(s, 0f, Length));
        public float CurvatureAt(float s)
            => SegmentAt(Mathf.Clamp(s, 0f, Length)).Curvature;

        // ---- vertical profile ---------------------------------------------------------------
        public float GroundStartY, GroundEndY, GearHeight;
        public float CruiseY;
        public bool OnGroundAtStart;
        public float GlideGradient = Mathf.Tan(3f * Mathf.Deg2Rad); // the profile's own glideslope
        /// <summary>
        /// New overwrites GlideGradient, Climb and Descent from the profile; Transit and Track keep
        /// these defaults.
        /// </summary>
        public float Climb = ClimbGradient;     // climb gradient
        public float Descent = DescentGradient;   // descent gradient before the final

        public float HeightAt(float s)
        {
            // Overflights skip the ground, the final and the terrain floor entirely.
            if (Overflight)
            {
                if (!float.IsNaN(ClimbFromY))
                    return Mathf.Min(CruiseY, ClimbFromY + Smooth(s, 300f) * Climb); // climb from the given height up to cruise
                return CruiseY; // a transit: held at altitude all the way, no slope at either end
            }
            // The aircraft's reference point sits GearHeight above the ground at each end.
            float startGearY = GroundStartY + GearHeight;
            float endGearY = GroundEndY + GearHeight;
            // From touchdown on, the aircraft is on the ground at the destination's height.
            if (s >= TouchdownAt) return endGearY;
            float flare = Flare;
            // The cubic gives 1 with slope 1 at t = 1, matching the glideslope in height and
            // gradient. At t = 0 it gives 0 with slope 0.2, a sink of a fifth of the glide
            // gradient. With a flare of 250 and a 3° slope, the flare starts about 13 m above
            // touchdown height.
            if (s >= FinalStart)
            {
                float toTd = TouchdownAt - s;
                if (toTd >= flare) return endGearY + toTd * GlideGradient;   // glideslope down to the flare point
                float t = toTd / flare;                                      // 1 at the flare point -> 0 at touchdown
                // Cubic from the glideslope at the flare point down to a gentle sink at touchdown.
                return endGearY + flare * GlideGradient * (-0.8f * t * t * t + 1.6f * t * t + 0.2f * t);
            }
            // Descent line: it meets the glideslope exactly at FinalStart and rises backwards at
            // Descent; 5 km before the final at 0.05 it is 250 m higher.
            float down = endGearY + (TouchdownAt - FinalStart) * GlideGradient + (FinalStart - s) * Descent;
            // Only a take-off or a climb from ClimbFromY is limited from below by a climb curve.
            // An arrival holds CruiseY until the descent line comes under it.
            bool climbing = OnGroundAtStart || !float.IsNaN(ClimbFromY);
            // On the ground until RotateAt, then a climb eased over 400 m; a climb from ClimbFromY
            // eases over 300 m from the path start.
            float up = OnGroundAtStart
                ? (s <= RotateAt ? startGearY : startGearY + Smooth(s - RotateAt, 400f) * Climb)
                : (!float.IsNaN(ClimbFromY) ? ClimbFromY + Smooth(s, 300f) * Climb : GroundStartY + GearHeight);
            // The lowest of climb, cruise and descent wins, so a short path may never reach
            // CruiseY.
            float h = Mathf.Min(climbing ? Mathf.Min(up, CruiseY) : CruiseY, down);
            // Above the terrain along the way: the floor blends in once roughly airborne and
            // yields before the final.
            if (_floor != null)
            {
                // The floor starts blending 150 m after rotation on a take-off, 300 m into a climb
                // from ClimbFromY, or at once otherwise.
                float after = OnGroundAtStart ? RotateAt + 150f : (!float.IsNaN(ClimbFromY) ? 300f : 0f);
                // The weight rises from 0 to 1 over 600 m and falls back to 0 over the last 1200 m
                // before the final, so the floor never acts on the ground roll or the final.
                float w = Mathf.Clamp01((s - after) / 600f) * Mathf.Clamp01((FinalStart - s) / 1200f);
                float fl = FloorAt(s);
                // Smoothstep of the weight, which only ever raises h: at w = 0.5 it covers half
                // the gap to the floor.
                if (w > 0f && fl > h) h += (fl - h) * w * w * (3f - 2f * w);
            }
            return h;
        }

        /// <summary>
        /// Eased distance: the slope rises from 0 to 1 over ease, then stays linear; multiplied by
        /// Climb it is a height gain. With ease 400, x = 400 gives 200 and each metre after adds
        /// one, so the climb lags the straight line by 200 × Climb.
        /// </summary>
        private static float Smooth(float x, float ease)
            => x < ease ? x * x / (2f * ease) : x - ease / 2f; // continuous at x == ease

        /// <summary>The highest the path gets - memoised.</summary>
        public float PeakHeight()
        {
            // The memo is cleared only by BuildTerrainFloor; changes made after the first call by
            // any other means are not seen.
            if (!float.IsNaN(_peak)) return _peak;
            // Overflights and airborne starts report CruiseY without sampling.
            if (Overflight || !OnGroundAtStart) return _peak = CruiseY;
            float peak = GroundStartY + GearHeight;
            // Sampled every 250 m from rotation to the final, so a peak between samples can be
            // missed.
            for (float s = RotateAt; s <= FinalStart; s += 250f)
                peak = Mathf.Max(peak, HeightAt(s));
            return _peak = peak;
        }

        public float ClimbAngleAt(float s)
            => Mathf.Atan2(HeightAt(s + 25f) - HeightAt(s - 25f), 50f) * Mathf.Rad2Deg;

        // ---- builders -------------------------------------------------------------------------
        public FlightPath() { }

        private static FlightPath New(AircraftProfile profile, float gearHeight, bool onGround)
        {
            // A null profile means the airliner default; the gradients are copied from the profile
            // once here.
            profile = profile ?? AircraftProfile.Airliner();
            return new FlightPath
            {
                Profile = profile,
                GearHeight = gearHeight,
                OnGroundAtStart = onGround,
                GlideGradient = profile.GlideGradient,
                Climb = profile.ClimbGradient,
                Descent = profile.DescentGradient,
            };
        }

        /// <summary>Solve the take-off roll: accelerate from startSpeed to the aircraft's rotate
        /// speed within the available runway.</summary>
        private void PlanTakeoff(float available, float startSpeed)
        {
            var profile = Profile;
            float vr = profile.RotateSpeed;
            // Start speed is held at least 2 below rotate speed, so there is always some distance
            // to accelerate over.
            float v0 = Mathf.Clamp(startSpeed, 0f, vr - 2f);
            StartSpeed = v0;
            // Distance to rotate at the profile's acceleration, capped at the runway less 190 m
            // but never below 400 m from rest or 120 m rolling. Reaching rotate speed 70 from rest
            // at 2.2 needs 4900 / 4.4 ≈ 1114 m; on a 1000 m runway the cap gives 810 m.
            float rotate = Mathf.Min((vr * vr - v0 * v0) / (2f * profile.TakeoffAcceleration), Mathf.Max(v0 > 0f ? 120f : 400f, available - 190f));
            // Forty metres is the shortest roll allowed, however short the cap above makes it.
            rotate = Mathf.Max(rotate, 40f); // even on a short strip: rotating in a few metres reads as a move, not a take-off
            // The acceleration is solved back so rotate speed is reached exactly at RotateAt: 4900
            // / 1620 ≈ 3.02 in the example above.
            TakeoffAcceleration = (vr * vr - v0 * v0) / (2f * rotate);
            RotateAt = rotate;
        }

        /// <summary>Take off from the origin runway along the runway axis, climb out, then fly one
        /// leg to the destination's final-approach point and the final.</summary>
        public static FlightPath Departure(RunwayEnd origin, RunwayEnd destination, Vector3 startRef,
            float gearHeight, AircraftProfile profile = null, float cruiseY = float.NaN)
        {
            var path = New(profile, gearHeight, onGround: true);
            var prof = path.Profile;
            path.Destination = destination;
            path.Origin = origin;
            path.GroundStartY = startRef.y - gearHeight;
            path.GroundEndY = destination.Threshold.y;
            float cruise = float.IsNaN(cruiseY) ? prof.CruiseAltitude : cruiseY;
            // Cruise is at least MinCruiseAboveField above both the origin and the destination.
            path.CruiseY = Mathf.Max(cruise,
                path.GroundStartY + prof.MinCruiseAboveField,
                destination.Threshold.y + prof.MinCruiseAboveField);
            // The whole runway length counts as available, wherever startRef lies along it.
            path.PlanTakeoff(origin.Length, 0f);
            var p = new Vector2(startRef.x, startRef.z);
            // The roll runs straight along origin.Heading from startRef for the take-off roll plus
            // climb-out before the first turn.
            var ahead = p + Dir(origin.Heading) * (path.RotateAt + prof.ClimbOutDistance);
            path.AddLine(p, ahead);
            path.AddLeg(ahead, origin.Heading, destination);
            return path;
        }

        /// <summary>A sightseeing route: take off, climb out, then visit the waypoints IN ORDER and
        /// come in for the destination's final. Consecutive legs are joined with Dubins turns at the
        /// cruise speed's turn radius; waypoints too close to the previous point are skipped.</summary>
        public static FlightPath Tour(RunwayEnd origin, IList<Vector2> waypoints, RunwayEnd destination,
            Vector3 startRef, float gearHeight, AircraftProfile profile, float cruiseY)
        {
            var path = New(profile, gearHeight, onGround: true);
            var prof = path.Profile;
            path.Destination = destination;
            path.Origin = origin;
            path.GroundStartY = startRef.y - gearHeight;
            path.GroundEndY = destination.Threshold.y;
            path.CruiseY = Mathf.Max(cruiseY,
                path.GroundStartY + prof.MinCruiseAboveField,
                destination.Threshold.y + prof.MinCruiseAboveField);
            path.PlanTakeoff(origin.Length, 0f);
            var p = new Vector2(startRef.x, startRef.z);
            var ahead = p + Dir(origin.Heading) * (path.RotateAt + prof.ClimbOutDistance);
            path.AddLine(p, ahead);
            p = ahead;
            float h = origin.Heading;
            // Uses the cruise speed's turn radius.
            float r = prof.TurnRadius(prof.CruiseSpeed);
            var join = new Vector2(destination.Threshold.x, destination.Threshold.z)
                     - Dir(destination.Heading) * prof.FinalLength;
            for (int i = 0; i < waypoints.Count; i++)
            {
                var wp = waypoints[i];
                // Waypoints within three turn radii of the current point are skipped; the heading
                // left by the previous leg still points at the skipped one.
                if ((wp - p).magnitude < 3f * r) continue;
                var next = i + 1 < waypoints.Count ? waypoints[i + 1] : join;
                // The exit heading points at the next waypoint, or at the final-approach point
                // after the last one; coincident points keep the current heading.
                float hNext = (next - wp).sqrMagnitude > 1f ? HeadingOf(next - wp) : h;
                path.AddDubins(p, h, wp, hNext, r);
                p = wp;
                h = hNext;
            }
            path.AddLeg(p, h, destination); // last leg to the final-approach point, then the final
            return path;
        }

        /// <summary>Fly a runway circuit: take off (or continue) along the runway, fly a rectangle
        /// on the chosen side at patternHeight above the field, and come in on the final. Touch and
        /// go rolls on past touchdown; otherwise the aircraft lands.</summary>
        public static FlightPath Circuit(RunwayEnd runway, Vector3 startRef,
            float gearHeight, AircraftProfile profile, float startSpeed, float available,
            bool rightHand, float extend, bool touchAndGo, float patternHeight = 300f, float downwindOffset = 1100f)
        {
            var path = New(profile, gearHeight, onGround: true);
            var prof = path.Profile;
            path.Destination = runway;
            path.Origin = runway;
            path.TouchAndGo = touchAndGo;
            path.GroundStartY = startRef.y - gearHeight;
            path.GroundEndY = path.GroundStartY;
            path.CruiseY = path.GroundStartY + patternHeight; // patternHeight above the runway
            // Pattern turns fly a slower stretch of the envelope than cruise
            path.CruiseSpeedOverride = Mathf.Min(prof.CruiseSpeed, 42f);
            // A rolling start lowers the minimum roll to 120 m in PlanTakeoff.
            path.PlanTakeoff(available, startSpeed);
            float r = prof.TurnRadius(path.CruiseSpeedOverride);
            // The downwind offset is at least 2r + 150, so the crosswind and base straights (b -
            // 2r) are at least 150 m: r = 400 gives max(1100, 950) = 1100 and 300 m straights.
            float b = Mathf.Max(downwindOffset, 2f * r + 150f);
            var th = new Vector2(runway.Threshold.x, runway.Threshold.z);
            var d = Dir(runway.Heading);
            var side = rightHand ? RightOf(d) : LeftOf(d);
            // Runway frame: along from the threshold on the runway heading, lateral toward the
            // circuit side.
            Vector2 At(float along, float lateral) => th + d * along + side * lateral;
            var start = new Vector2(startRef.x, startRef.z);
            // The upwind turn starts past the climb-out, and never before 400 m beyond the runway.
            float o = Mathf.Max(Vector2.Dot(start - th, d) + path.RotateAt + prof.ClimbOutDistance, runway.Length + 400f);
            // The final starts FinalLength (plus any extension) before the threshold.
            float e = -(prof.FinalLength + Mathf.Max(0f, extend));
            var p = start;
            float h = runway.Heading; // leaving upwind
            path.AddLine(p, At(o, 0f));  // the take-off line
            p = At(o, 0f);
            path.Turn(ref p, ref h, 90f, rightHand, r);  // crosswind
            path.Straight(ref p, h, b - 2f * r);
            path.Turn(ref p, ref h, 90f, rightHand, r);  // onto downwind
            // Each 90° turn shifts the track r along and r across. So straights of b - 2r and o -
            // e close the rectangle exactly at At(e, 0), where the final begins.
            path.Straight(ref p, h, Mathf.Max(0f, o - e));
            path.Turn(ref p, ref h, 90f, rightHand, r);  // base
            path.Straight(ref p, h, b - 2f * r);
            path.Turn(ref p, ref h, 90f, rightHand, r);  // onto the landing line
            path.FinishFinal(runway, At(e, 0f), touchAndGo);
            return path;
        }

        /// <summary>A ground track: from -> via (Dubins corners) -> a straight final into to; the
        /// path ends there.</summary>
        public static FlightPath Track(Vector2 from, float h0, IList<Vector2> via,
            Vector2 to, float h1, float radius, float finalStraight)
        {
            // No profile is set: Flare falls back to FlareLength and the gradients keep their
            // defaults.
            var path = new FlightPath { OnGroundAtStart = false };
            var p = from;
            float h = h0;
            // lead is finalStraight back from `to` along h1, so the track meets it on heading h1.
            var lead = to - Dir(h1) * finalStraight;
            if (via != null)
                for (int i = 0; i < via.Count; i++)
                {
                    var wp = via[i];
                    // A via point within 2.5 turn radii is skipped.
                    if ((wp - p).magnitude < 2.5f * radius) continue;
                    var next = i + 1 < via.Count ? via[i + 1] : lead;
                    float hNext = (next - wp).sqrMagnitude > 1f ? HeadingOf(next - wp) : h;
                    path.AddDubins(p, h, wp, hNext, radius);
                    p = wp;
                    h = hNext;
                }
            path.AddDubins(p, h, lead, h1, radius); // a straight final run-in however close we are
            path.AddLine(lead, to);
            // Guarantees at least one segment and a positive length when from, via and to
            // coincide.
            if (path.Length < 1f) path.AddLine(from, from + Dir(h0) * 2f);
            // No ground roll: final, touchdown and stop all sit at the end.
            path.FinalStart = path.TouchdownAt = path.StopAt = path.Length;
            return path;
        }

        /// <summary>A straight horizontal transit between two points, held at one height all the
        /// way.</summary>
        public static FlightPath Transit(Vector2 from, Vector2 to, float height, float speed)
        {
            // An overflight with no ClimbFromY, so HeightAt returns CruiseY everywhere.
            var path = new FlightPath
            {
                Overflight = true, // held at altitude throughout
                OnGroundAtStart = false,
                GearHeight = 0f,
                CruiseY = height,
                CruiseSpeedOverride = speed,
                GroundStartY = height, GroundEndY = height,
                Profile = AircraftProfile.Airliner(),
            };
            path.AddLine(from, to);
            path.RotateAt = 0f;
            path.FinalStart = path.TouchdownAt = path.StopAt = path.Length;
            // The same value as the full-stop minimum in FinishFinal.
            path.RolloutDeceleration = 1.6f;
            return path;
        }

        /// <summary>Fly from a point in the air to the destination's final and land.</summary>
        public static FlightPath Arrival(RunwayEnd destination, Vector3 startRef,
            float heading, float gearHeight, AircraftProfile profile = null)
        {
            var path = New(profile, gearHeight, onGround: false);
            path.Destination = destination;
            path.GroundStartY = startRef.y - gearHeight;
            path.GroundEndY = destination.Threshold.y;
            // Cruise starts at the aircraft's own height with no climb curve, so it holds that
            // height until the descent line comes under it.
            path.CruiseY = startRef.y;
            path.RotateAt = 0f;
            path.AddLeg(new Vector2(startRef.x, startRef.z), heading, destination);
            return path;
        }

        /// <summary>Go around: climb straight ahead until past the runway, then come back for the
        /// destination's final at pattern height.</summary>
        public static FlightPath GoAround(RunwayEnd destination, Vector3 fromRef,
            float heading, float gearHeight, AircraftProfile profile, float groundEndY, float patternAbove)
        {
            var path = New(profile, gearHeight, onGround: false);
            var prof = path.Profile;
            path.Destination = destination;
            path.GroundStartY = fromRef.y - gearHeight;
            path.GroundEndY = groundEndY;
            path.ClimbFromY = fromRef.y;
            // Climbs to at least patternAbove over the runway, or stays at the current height if
            // that is higher.
            path.CruiseY = Mathf.Max(fromRef.y, groundEndY + gearHeight + patternAbove);
            path.RotateAt = 0f;
            var p = new Vector2(fromRef.x, fromRef.z);
            var th = new Vector2(destination.Threshold.x, destination.Threshold.z);
            float along = Vector2.Dot(p - th, Dir(destination.Heading));
            // Straight ahead until past max(runway length, 400) by half a climb-out, never less
            // than a full climb-out, with along measured on the runway axis. Runway 2000, along
            // 300 and climb-out 1500 give max(1500, 2450) = 2450 m.
            float length = Mathf.Max(prof.ClimbOutDistance,
                Mathf.Max(destination.Length, 400f) - along + prof.ClimbOutDistance * 0.5f); // climb straight till past the runway
            var ahead = p + Dir(heading) * length;
            path.AddLine(p, ahead);
            path.AddLeg(ahead, heading, destination);
            return path;
        }

        /// <summary>Divert from a point in the air to another runway's final and land there.</summary>
        /// <param name="straight">Distance flown straight ahead before turning toward the new runway.</param>
        public static FlightPath Divert(RunwayEnd destination, Vector3 fromRef,
            float heading, float gearHeight, AircraftProfile profile, float straight)
        {
            var path = New(profile, gearHeight, onGround: false);
            var prof = path.Profile;
            path.Destination = destination;
            path.GroundStartY = fromRef.y - gearHeight;
            path.GroundEndY = destination.Threshold.y;
            path.ClimbFromY = fromRef.y;
            // High enough for the glideslope at the final-approach point plus 150: FinalLength
            // 5000 at a 3° slope gives about 262 + 150 m above the threshold plus gear height.
            path.CruiseY = Mathf.Max(fromRef.y, destination.Threshold.y + gearHeight + prof.FinalLength * path.GlideGradient + 150f);
            path.RotateAt = 0f;
            var p = new Vector2(fromRef.x, fromRef.z);
            var turnFrom = p;
            // Straights of 1 m or less are skipped, and the turn then starts at fromRef.
            if (straight > 1f)
            {
                turnFrom = p + Dir(heading) * straight;
                path.AddLine(p, turnFrom);
            }
            path.AddLeg(turnFrom, heading, destination);
            return path;
        }

        /// <summary>Fly straight away from fromRef along the heading, climbing to toY, for at least
        /// 1 km; nowhere to land.</summary>
        public static FlightPath Away(Vector3 fromRef, float heading, float gearHeight, AircraftProfile profile, float toY, float length)
        {
            profile = profile ?? AircraftProfile.Airliner();
            var path = new FlightPath
            {
                Overflight = true, // no ground roll, no flare
                OnGroundAtStart = false,
                GearHeight = gearHeight,
                Profile = profile,
                ClimbFromY = fromRef.y, CruiseY = Mathf.Max(fromRef.y, toY),
                CruiseSpeedOverride = profile.CruiseSpeed,
                GroundStartY = fromRef.y - gearHeight, GroundEndY = fromRef.y - gearHeight,
                Climb = profile.ClimbGradient,
            };
            var p = new Vector2(fromRef.x, fromRef.z);
            // At least 1000 m, however short length is.
            path.AddLine(p, p + Dir(heading) * Mathf.Max(1000f, length));
            path.RotateAt = 0f;
            path.FinalStart = path.TouchdownAt = path.StopAt = path.Length;
            path.RolloutDeceleration = 1.6f;
            return path;
        }
    }
}
