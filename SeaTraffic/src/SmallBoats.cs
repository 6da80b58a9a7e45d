/*
 * Runs a self-steering fleet of small boats and ferries around the player, driven by Tick once per
 * frame. Tick refreshes the player's position and the wind, then runs Think or ThinkFerry for each
 * boat at a cadence set by its distance from the camera. On separate timers it culls far or stuck
 * boats, tops the fleet up through PickKind, TrySpawn and Launch, plans ferry routes on a worker
 * task and puts ferries onto the finished routes. Think and ThinkFerry only write each boat's
 * DesiredHeading and TargetSpeed; the public Steer turns those into ship motion, adding sail trim
 * and the jet ski's zig-zag and donut. All state is static and shared, and ClearScene resets it
 * for a new scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Assets.Scripts;
using Assets.Scripts.Flight;
using BepInEx.Logging;
using Valdaren.Shared;
using UnityEngine;

namespace SeaTraffic
{
    /// <summary>
    /// Sail boats, speedboats, jet skis, fishing boats, yachts and tugs that roam the water near the player and steer themselves, plus ferries plying between nearby harbours.
    /// </summary>
    internal static class SmallBoats
    {
        // The ferry route being planned on a worker thread, and the ports (and nav points) it is for.
        private static Task<List<Vector2>> _routeJob;
        private static (Port, Port, Vector2, Vector2) _routeJobPorts;

        /// <summary>
        /// Every boat this module owns, ferries included. Entries leave through Despawn,
        /// DespawnAll, ClearScene, or Monitor when the Ship object is gone.
        /// </summary>
        private static readonly List<Boat> Boats = new List<Boat>();
        /// <summary>
        /// Planned ferry routes, keyed by PairKey so that either order of the two harbour names
        /// finds the same entry.
        /// </summary>
        private static readonly Dictionary<string, FerryRoute> Routes = new Dictionary<string, FerryRoute>();
        /// <summary>
        /// Harbour pairs whose planning failed or gave too long a crossing; FindRoutes skips them
        /// until ClearScene empties the set.
        /// </summary>
        private static readonly HashSet<string> NoRoute = new HashSet<string>();
        /// <summary>
        /// Per kind, the Time.time until which PickKind leaves that kind out. AutoSpawn sets it 15
        /// s ahead when TrySpawn can't place the kind.
        /// </summary>
        private static readonly Dictionary<BoatKind, float> KindCooldown = new Dictionary<BoatKind, float>();

        /// <summary>
        /// Horizontal wind as (x, z), refreshed every 2 s by UpdateWind; sail speed, heel, sheet
        /// trim and tacking all read it.
        /// </summary>
        public static Vector2 Wind { get; private set; } = new Vector2(-3.5f, -3.5f);

        // Harbour pairs favoured for ferry routes.
        private static readonly (string, string)[] PreferredFerries = {
            ("New Yoke", "Bannock"), ("New Yoke", "Vetusta"), ("New Yoke", "Cochran"),
            ("Kunimitsu", "Daland"), ("Daland", "Coughinton"),
        };

        /// <summary>
        /// Time.time at ClearScene: spawning waits 8 s past it, and the wait for wake assets stops
        /// 60 s past it. The _next fields are Time.time deadlines for Tick's periodic jobs, so zero
        /// makes each one due on the first allowed tick.
        /// </summary>
        private static float _sceneStart;
        private static float _nextSpawn, _nextMonitor, _nextWind, _nextFerry, _nextRoute;
        /// <summary>
        /// Tick sets this back to 1 on the first call of each frame, so at most one boat runs
        /// PickWaypoint per frame and the terrain queries are spread out.
        /// </summary>
        private static int _pickBudget;              // waypoint searches allowed this frame
        private static int _frame;
        /// <summary>
        /// The player's x/z position and smoothed velocity; _lastPlayer is the previous raw
        /// position, from which the velocity is differenced.
        /// </summary>
        private static Vector2 _playerPos, _playerVel;
        private static Vector3 _lastPlayer;
        /// <summary>
        /// _playerLow is true below 150 m above sea level, which makes PlayerBlocks and
        /// AvoidTraffic take her path ahead into account.
        /// </summary>
        private static bool _playerKnown, _playerLow;
        /// <summary>
        /// Status text appended to the rows from StatusRows.
        /// </summary>
        private static string _status = "", _ferryStatus = "";

        // Escape headings, nearest turn first, alternating sides.
        private static readonly float[] EscapeTurns = { 30, -30, 60, -60, 95, -95, 130, -130, 165, -165 };
        /// <summary>
        /// Offsets from the wanted heading that AvoidTraffic tries when something is on a collision
        /// course; the one with the widest miss wins.
        /// </summary>
        private static readonly float[] AvoidTurns = { 60, -60, 110, -110 };

        /// <summary>
        /// Spawn weights for PickKind. With every kind enabled they sum to 96, so a sailboat comes
        /// up 30 times in 96.
        /// </summary>
        private static readonly (BoatKind, float)[] Mix =
        {
            (BoatKind.Sailboat, 30), (BoatKind.Speedboat, 15), (BoatKind.JetSki, 12),
            (BoatKind.FishingBoat, 18), (BoatKind.Yacht, 13), (BoatKind.Tug, 8),
        };

        // ------------------------------------------------------------------

        public static void ClearScene()
        {
            // Forgets every boat, route, failed pair and cooldown and resets the timers and
            // status. Unlike DespawnAll, no ship object is destroyed here.
            Boats.Clear();
            Routes.Clear();
            NoRoute.Clear();
            KindCooldown.Clear();
            // Dropping the reference means PollRouteJob never reads the result of a job that is
            // still running.
            _routeJob = null;
            _sceneStart = Time.time;
            // Zero deadlines make every periodic job due at once, though spawning still waits out
            // the 8 s after _sceneStart.
            _nextSpawn = _nextMonitor = _nextWind = _nextFerry = _nextRoute = 0f;
            _status = _ferryStatus = "";
            _playerKnown = _playerLow = false;
            Shore.ClearScene();
        }

        /// <summary>
        /// Destroys each boat's ship object and empties the list. Routes and NoRoute are kept, so
        /// ferries can come back on routes already planned.
        /// </summary>
        public static void DespawnAll()
        {
            foreach (var b in Boats)
                if (b.Ship != null)
                    UnityEngine.Object.Destroy(b.Ship.gameObject);
            Boats.Clear();
        }

        /// <summary>
        /// Takes the boat off the list and destroys its ship object. Because the list shrinks,
        /// callers walk Boats backwards (Monitor) or work from a copy (AutoFerries).
        /// </summary>
        private static void Despawn(Boat b)
        {
            Boats.Remove(b);
            if (b.Ship != null)
                UnityEngine.Object.Destroy(b.Ship.gameObject);
        }

        // ------------------------------------------------------------------
        // The per-frame tick: own every boat, throttle the thinking, keep the fleet topped up.
        // ------------------------------------------------------------------

        public static void Tick(bool allowed)
        {
            // Disallowed or switched off: the fleet is removed. The status reads "off" only when
            // the setting itself is off.
            if (!allowed || !Plugin.SmallBoatsOn.Value)
            {
                if (Boats.Count > 0) DespawnAll();
                _status = Plugin.SmallBoatsOn.Value ? "" : "off";
                return;
            }
            var scene = FlightSceneScript.Instance;
            // With no local player or game world, nothing moves and none of the timers advance.
            if (scene?.LocalPlayer == null || GameWorld.Instance == null) return;
            float now = Time.time;
            // The budget is reset only once per Time.frameCount, so a second call in the same
            // frame gets no extra waypoint searches.
            if (_frame != Time.frameCount)
            {
                _frame = Time.frameCount;
                _pickBudget = 1;
            }

            // Runs first so that PlayerBlocks and AvoidTraffic in the loop below use this frame's
            // position.
            UpdatePlayer(scene);
            if (now >= _nextWind) { _nextWind = now + 2f; UpdateWind(scene); }
            // The camera position is moved into the same global frame as ship positions by adding
            // FloatingOriginOffset; InView does the reverse. With no main camera the player's
            // position stands in, at height 0.
            Vector3 camera = Camera.main != null ? Camera.main.transform.position + GameWorld.Instance.FloatingOriginOffset
                : new Vector3(_playerPos.x, 0, _playerPos.y);

            // Think for each boat at a cadence scaled to how close it is to the camera.
            for (int i = 0; i < Boats.Count; i++)
            {
                var b = Boats[i];
                // Skipped: the ship is gone (Monitor removes the entry), she is sinking, or she
                // isn't due yet.
                if (b.Ship == null || b.Ship.Sinking || now < b.NextThink) continue;
                float distance = (new Vector2(camera.x, camera.z) - b.Ship.Pos).magnitude;
                // A boat 1 km from the camera thinks every 0.25 to 0.30 s, and one 3 km away every
                // 0.60 to 0.65 s. The small random jitter keeps boats spawned together from all
                // thinking on the same frame.
                b.NextThink = now + (distance < 2500 ? 0.25f : 0.6f) + UnityEngine.Random.Range(0f, 0.05f);
                try
                {
                    if (b.Kind == BoatKind.Ferry) ThinkFerry(b, now);
                    else Think(b, now);
                }
                catch (Exception e)
                {
                    // The failure is reported and the loop carries on with the other boats.
                    // NextThink has already been moved on, so this boat tries again at its next
                    // slot.
                    Errors.Report("boat-think", "Small boat update failed", e, LogLevel.Warning);
                }
            }

            if (now >= _nextMonitor)
            {
                _nextMonitor = now + 1f;
                // Monitor runs ahead of the startup gate, so far or stuck boats are still culled
                // while spawning is held back.
                Monitor(now, camera);
            }

            // Nothing is spawned and no routes are planned until 8 s after the scene starts and
            // the nav grid exists.
            if (now - _sceneStart < 8f || SeaMap.Grid == null) // give the scene a few seconds and wait for the sea lanes
            {
                _status = SeaMap.Grid == null ? "waiting for the sea lanes" : "";
                return;
            }
            if (now >= _nextSpawn)
            {
                _nextSpawn = now + 0.6f;
                AutoSpawn(now);
            }
            if (now >= _nextRoute)
            {
                _nextRoute = now + 4f;
                FindRoutes();
            }
            // Polled on every tick so a finished route is filed at once, while FindRoutes starts a
            // job at most every 4 s and only when none is running.
            PollRouteJob();
            if (now >= _nextFerry)
            {
                _nextFerry = now + 3f;
                AutoFerries(now);
            }
        }

        private static void UpdateWind(FlightSceneScript scene)
        {
            try
            {
                // With no wind manager the wind counts as calm and gets the minimum below.
                var wv = scene.WindManager != null ? scene.WindManager.WindVelocity : Vector3.zero;
                var v = new Vector2(wv.x, wv.z);
                // Light or missing wind is raised to 4.5, keeping its direction if there is one
                // and otherwise blowing along the diagonal. For example (1, 0) becomes (4.5, 0),
                // and zero becomes about (3.18, 3.18).
                if (v.magnitude < 2.5f)
                    v = (v.sqrMagnitude > 0.01f ? v.normalized : new Vector2(0.7071f, 0.7071f)) * 4.5f;
                Wind = v;
            }
            catch (Exception)
            {
                // Any exception while reading the wind falls back to a fixed diagonal wind.
                Wind = new Vector2(3.2f, 3.2f);
            }
        }

        private static void UpdatePlayer(FlightSceneScript scene)
        {
            var p = (Vector3)scene.LocalPlayer.GlobalPosition;
            // The floor on dt keeps the division below finite on a zero-length frame.
            float dt = Mathf.Max(0.001f, Time.deltaTime);
            var v = new Vector2(p.x - _lastPlayer.x, p.z - _lastPlayer.z) / dt;
            // 600 per second is 10 m in a frame at 60 fps. A larger jump is taken as a teleport or
            // a floating-origin shift rather than flight, and is ignored.
            if (!_playerKnown || v.magnitude > 600f) // first sight, or a floating-origin jump
                v = Vector2.zero;
            // A lerp factor of dt * 3 is 0.05 per frame at 60 fps, so the velocity settles over
            // about a third of a second.
            _playerVel = Vector2.Lerp(_playerVel, v, Mathf.Clamp01(dt * 3f));
            _lastPlayer = p;
            _playerKnown = true;
            _playerPos = new Vector2(p.x, p.z);
            _playerLow = p.y - SeaMap.SeaLevel < 150f; // flying low: count the path ahead of her
        }

        /// <summary>
        /// A point is blocked when it's near the player. High up that is a plain radius; low down
        /// it is the distance to her path over the next 20 s (capped at 2 km), plus 250 m. At 100
        /// m/s heading east, a point 1500 m east and 200 m north is 200 m off the path, under 250 +
        /// margin, so it is blocked.
        /// </summary>
        private static bool PlayerBlocks(Vector2 c, float margin)
        {
            if (!_playerKnown) return false;
            if (!_playerLow) return (c - _playerPos).magnitude < margin;
            var a = _playerPos;
            var b = _playerPos + Vector2.ClampMagnitude(_playerVel * 20f, 2000f);
            var ab = b - a;
            float t = ab.sqrMagnitude > 1f ? Mathf.Clamp01(Vector2.Dot(c - a, ab) / ab.sqrMagnitude) : 0f;
            return (c - (a + ab * t)).magnitude < 250f + margin;
        }

        // Unity compass bearings (0 = north, clockwise) and drift/travel directions as unit vectors.
        private static Vector2 Dir(float heading)
        {
            // Heading 0 gives (0, 1), along +z; heading 90 gives (1, 0), along +x.
            float r = heading * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(r), Mathf.Cos(r));
        }
        /// <summary>
        /// The inverse of Dir, returning a bearing between -180 and 180.
        /// </summary>
        private static float HeadingOf(Vector2 v) => Mathf.Atan2(v.x, v.y) * Mathf.Rad2Deg;
        /// <summary>
        /// The bearing the wind blows from: the opposite of its travel vector.
        /// </summary>
        private static float WindFrom => HeadingOf(-Wind);

        // ------------------------------------------------------------------
        // Steering
        // ------------------------------------------------------------------

        // Every kind's steering quirk on top of what it wants: the sails, the jet ski's zig-zag and donut.
        public static void Steer(Boat b, Ship ship, float dt)
        {
            // Starts from what Think or ThinkFerry chose; every kind except the sailboat and the
            // jet ski passes straight through to ship.Steer.
            float heading = b.DesiredHeading, speed = b.TargetSpeed;
            float now = Time.time;
            switch (b.Kind)
            {
                case BoatKind.Sailboat:
                    SteerSails(b, ship, dt, ref speed);
                    break;

                case BoatKind.JetSki:
                    if (now < b.DonutUntil)
                    {
                        // The target is always 90° past wherever she points now, so she keeps
                        // turning at the ship's turn limit, with speed capped at 9.
                        heading = ship.Heading + 90f; // a wide circle
                        speed = Mathf.Min(speed, 9f);
                    }
                    else if (!b.Motoring && speed > 3f)
                    {
                        // The weave only runs when she isn't escaping or avoiding traffic and is
                        // above 3. With ZigAmp 30 and ZigPeriod 6, the heading swings ±30° about
                        // the course every 6 s.
                        heading += b.ZigAmp * Mathf.Sin((now + b.ZigPhase) * 2f * Mathf.PI / b.ZigPeriod);
                    }
                    break;
            }
            ship.Steer(heading, speed, dt);
        }

        /// <summary>
        /// Speed under sail, from the wind speed and the angle between her heading and the wind's
        /// source. Steady speed is 0.85 of the wind, clamped to 3 to 8. It is scaled by 0.12 inside
        /// 32°, rises from 0.5 to 0.8 by 50°, reaches 1 on a beam reach and falls to 0.75 dead
        /// downwind. With wind 5, steady speed is 4.25: at 90° that gives about 4.2, and at 40°
        /// about 2.7.
        /// </summary>
        private static float SailSpeed(float windSpeed, float off)
        {
            float steady = Mathf.Clamp(windSpeed * 0.85f, 3f, 8f);
            float usable;
            if (off < 32) usable = 0.12f;
            else if (off < 50) usable = Mathf.Lerp(0.5f, 0.8f, (off - 32) / 18f);
            else if (off < 120) usable = Mathf.Lerp(0.8f, 1f, Mathf.Sin((off - 50) / 70f * Mathf.PI));
            else usable = Mathf.Lerp(1f, 0.75f, (off - 120) / 60f);
            return steady * usable;
        }

        private static void SteerSails(Boat b, Ship ship, float dt, ref float speed)
        {
            var wind = Wind;
            float windSpeed = wind.magnitude;
            float off = Mathf.Abs(Mathf.DeltaAngle(ship.Heading, WindFrom));
            // When motoring or nearly stopped she creeps at no more than 2.5, sits upright, and
            // the sails flutter loose.
            if (b.Motoring || speed < 0.5f)
            {
                speed = Mathf.Min(speed, 2.5f);
                ship.ExtraRoll = 0f;
                b.Rig?.Trim(Mathf.Sin(Time.time * 5f) * 4f, Mathf.Sin(Time.time * 6f) * 5f, dt);
                return;
            }
            // The sail speed only ever lowers TargetSpeed. Inside 32° it is floored at 2.2, so she
            // still makes way while pointing high.
            speed = Mathf.Min(speed, off < 32 ? Mathf.Max(2.2f, SailSpeed(windSpeed, off)) : SailSpeed(windSpeed, off));

            var forward = ship.Forward;
            // (forward.y, -forward.x) points to her starboard, so side is +1 when the wind's
            // travel vector has a component towards that side.
            float side = Vector2.Dot(wind, new Vector2(forward.y, -forward.x)) >= 0 ? 1f : -1f; // wind from her starboard
            // Heel is 0.1 when pinching, full from 30° to 110° off the wind, and eases to 0.15
            // dead downwind, all scaled by wind speed up to 8. Wind 4 at 90° gives 0.5, so an
            // extra roll of 11°.
            float heeling = Mathf.Clamp01(windSpeed / 8f) * (off < 30 ? 0.1f : off < 110 ? 1f : Mathf.Lerp(1f, 0.15f, (off - 110) / 70f));
            ship.ExtraRoll = -side * 22f * heeling; // heel to the lee side

            float sheet, veang;
            if (off < 32) // close-hauled: sheets in, the sails flapping
            {
                sheet = Mathf.Sin(Time.time * 6f) * 6f;
                veang = Mathf.Sin(Time.time * 7f) * 8f;
            }
            else
            {
                // f runs from 0 at 35° to 1 at 170° off the wind, easing the sheet from 10° to 80°
                // and the vang from 8° to 45°, on the side opposite side.
                float f = Mathf.InverseLerp(35f, 170f, off);
                sheet = -side * Mathf.Lerp(10f, 80f, f);
                veang = -side * Mathf.Lerp(8f, 45f, f);
            }
            b.Rig?.Trim(sheet, veang, dt);
        }

        // ------------------------------------------------------------------
        // Behaviour
        // ------------------------------------------------------------------

        private static void Think(Boat b, float now)
        {
            var ship = b.Ship;
            var pos = ship.Pos;
            // Holding means waiting out HoldUntil: fishing on the spot, or a pause after arriving.
            bool holding = now < b.HoldUntil;
            // When a fishing hold runs out she stops fishing and drops her waypoint, so she picks
            // new water.
            if (!holding && b.Fishing) { b.Fishing = false; b.Waypoint = null; }

            // Choose something to do when there's nothing (or it took too long).
            if (!holding)
            {
                // Arrival radius: the largest of 30 m, two hull lengths and 3 s of travel, plus 40
                // m for sailboats. An 8 m boat at 10 m/s arrives within max(30, 16, 30) = 30 m.
                float near = Mathf.Max(new[] { 30f, ship.Shape.Length * 2f, ship.Speed * 3f }) + (b.Kind == BoatKind.Sailboat ? 40f : 0f);
                if (b.Waypoint.HasValue && (b.Waypoint.Value - pos).magnitude < near)
                {
                    Arrive(b, now);
                    // Arrive may have started a hold, which stops the search below.
                    holding = now < b.HoldUntil;
                }
                // She picks a new waypoint when she has none, her deadline has passed or three
                // escapes were blocked, but only if this frame's single search is still unused;
                // otherwise she tries at a later think.
                if (!holding && (b.Waypoint == null || now > b.WaypointDeadline || b.Blocked >= 3) && _pickBudget > 0)
                {
                    _pickBudget--;
                    // Blocked is cleared even if the search fails, so three fresh blocks are
                    // needed before she searches again early.
                    b.Blocked = 0;
                    PickWaypoint(b, pos, now);
                }
            }

            float heading = ship.Heading;
            float speed = 0f;
            if (holding)
            {
                // A target 25° past her heading at 0.9 keeps her circling slowly while fishing.
                if (b.Fishing) { heading = ship.Heading + 25f; speed = 0.9f; } // trolling round the spot
            }
            else if (b.Waypoint != null)
            {
                var to = b.Waypoint.Value - pos;
                heading = HeadingOf(to);
                speed = b.Cruise;
                if (b.Kind == BoatKind.FishingBoat || b.Kind == BoatKind.Yacht || b.Kind == BoatKind.Tug) // slow on the way in
                    speed = Mathf.Min(speed, Mathf.Sqrt(2f * ship.Accel * Mathf.Max(0f, to.magnitude - 20f)) + 0.8f);
                if (b.Kind == BoatKind.Sailboat) heading = TackHeading(b, heading, now);
                if (b.Kind == BoatKind.JetSki && now >= b.NextDonut)
                {
                    b.NextDonut = now + UnityEngine.Random.Range(35f, 90f); // a burst of circling
                    b.DonutUntil = now + UnityEngine.Random.Range(4f, 7f);
                }
            }
            // Cleared on every think; the escape and traffic avoidance below set it again, and it
            // turns off the sail trim and the jet ski's weave in Steer.
            b.Motoring = false;

            // The escape: shallows or shore ahead, on her bow or on the heading she wants, and she turns to the nearest clear heading rather than running aground.
            if (ship.Speed > 0.4f || speed > 0.4f)
            {
                var fwd = ship.Forward;
                // Look-ahead: hull length plus LookTime seconds of travel, at least at 2. A 10 m
                // boat at 8 m/s with LookTime 5 looks 50 m ahead.
                float look = ship.Shape.Length + Mathf.Max(ship.Speed, 2f) * b.LookTime; // a zig-zagging jet ski looks just as far as she runs
                // clear probes her current bow at the full and half look distance; ahead probes
                // the heading she wants, reusing clear when the two are within 10°.
                bool clear = Shore.IsWater(pos + fwd * look, b.Depth) && Shore.IsWater(pos + fwd * (look * 0.5f), b.Depth);
                bool ahead = Mathf.Abs(Mathf.DeltaAngle(heading, ship.Heading)) < 10f ? clear : Shore.IsWater(pos + Dir(heading) * look, b.Depth);
                if (!clear || !ahead)
                {
                    float chosen = float.NaN;
                    // The first heading with water at both probes wins, so the smallest turn is
                    // taken, and at each size the starboard side is tried first.
                    foreach (float t in EscapeTurns)
                    {
                        float c = heading + t;
                        var d = Dir(c);
                        if (Shore.IsWater(pos + d * look, b.Depth) && Shore.IsWater(pos + d * (look * 0.5f), b.Depth)) { chosen = c; break; }
                    }
                    // No clear heading at any offset: she turns round.
                    heading = float.IsNaN(chosen) ? ship.Heading + 180f : chosen;
                    // While escaping she runs at half cruise at most and never under 1.5; a
                    // speedboat cruising at 20 escapes at 10.
                    speed = Mathf.Max(1.5f, Mathf.Min(speed > 0.4f ? speed : b.Cruise, b.Cruise * 0.5f)); // off her line it's motoring out
                    b.Motoring = true;
                    // Only a blocked wanted heading counts; three of them force a new waypoint at
                    // the next think.
                    if (!ahead) b.Blocked++;
                    // A sailboat trapped on a bad heading comes about, at most once every 20 s.
                    if (b.Kind == BoatKind.Sailboat && now - b.TackSince > 20f) { b.Tack = -b.Tack; b.TackSince = now; } // come about off the bad heading
                }
            }

            // Traffic is checked last, so it may override the escape heading as well.
            AvoidTraffic(b, pos, ref heading, ref speed);
            b.DesiredHeading = heading;
            b.TargetSpeed = speed;
        }

        // Well off the wind, sail straight for it. Otherwise beat upwind 48° off the wind, coming about when the bearing swings to the other side or the leg has run long.
        private static float TackHeading(Boat b, float bearing, float now)
        {
            // Within 50° of the wind's source she can't sail straight at the bearing and beats
            // instead. She comes about when the bearing has swung more than 15° to the other side
            // of the wind or the leg has lasted TackTime (60 to 160 s).
            float from = WindFrom;
            float off = Mathf.DeltaAngle(from, bearing);
            // Remembers which side the bearing lay on, so a later beat starts on that tack.
            if (Mathf.Abs(off) >= 50f) { b.Tack = off >= 0 ? 1 : -1; return bearing; }
            // && binds tighter than ||, so either the swung bearing or the long leg is enough on
            // its own.
            if ((off >= 0 ? 1 : -1) != b.Tack && Mathf.Abs(off) > 15f || now - b.TackSince > b.TackTime)
            {
                b.Tack = -b.Tack;
                b.TackSince = now;
                b.TackTime = UnityEngine.Random.Range(60f, 160f);
            }
            // With the wind from 0° and Tack +1 she steers 48°; on the other tack, -48°.
            return from + b.Tack * 48f;
        }

        // What a crew does when they get there.
        private static void Arrive(Boat b, float now)
        {
            // The waypoint is cleared, and Think picks another once any hold is over. Sailboats
            // and jet skis never hold, and yachts, tugs and speedboats only sometimes do.
            b.Waypoint = null;
            switch (b.Kind)
            {
                case BoatKind.FishingBoat:
                    b.Fishing = true;
                    b.HoldUntil = now + UnityEngine.Random.Range(90f, 300f);
                    break;
                case BoatKind.Yacht: if (UnityEngine.Random.value < 0.3f) b.HoldUntil = now + UnityEngine.Random.Range(60f, 180f); break;
                case BoatKind.Tug: if (UnityEngine.Random.value < 0.4f) b.HoldUntil = now + UnityEngine.Random.Range(30f, 90f); break;
                case BoatKind.Speedboat: if (UnityEngine.Random.value < 0.15f) b.HoldUntil = now + UnityEngine.Random.Range(20f, 60f); break;
            }
        }

        // A new destination: a random point around her home that the nav grid and the terrain agree is water of the right depth for her kind, with open water all the way there. Six tries, then she counts a failure.
        private static bool PickWaypoint(Boat b, Vector2 pos, float now)
        {
            var grid = SeaMap.Grid;
            for (int tries = 0; tries < 6; tries++)
            {
                float bearing = UnityEngine.Random.Range(0f, 360f);
                // The square root of a uniform value in [0.1, 1] spreads points evenly over the
                // area, between about 0.32 and 1 of Roam from Home. With Roam 3000 that is 949 to
                // 3000 m.
                var c = b.Home + Dir(bearing) * (b.Roam * Mathf.Sqrt(UnityEngine.Random.Range(0.1f, 1f)));
                float toC = (c - pos).magnitude;
                // Points closer to her than a quarter of her Roam (600 m at most) are not worth a
                // trip.
                if (toC < Mathf.Min(b.Roam * 0.25f, 600f)) continue;
                if (grid != null) // the coarse screen first: it's cheaper than asking the terrain
                {
                    float clear = grid.ClearanceAt(c);
                    // The grid's ClearanceAt value must lie within the kind's band, for example
                    // 500 to 7000 for fishing boats or up to 800 for jet skis.
                    if (clear > b.CoarseMax || clear < b.CoarseMin) continue;
                }
                // Half a metre more depth is asked for at the destination than along the way.
                if (!Shore.IsWater(c, b.Depth + 0.5f)) continue;
                if (b.RingRadius > 0 && !Shore.RingWater(c, b.RingRadius, b.Depth)) continue;
                // The last argument grows with the distance: 30 for short hops, toC / 24 beyond
                // 720 m.
                if (!Shore.SegmentWater(pos, c, b.Depth, Mathf.Max(30f, toC / 24f)) || PlayerBlocks(c, 100f)) continue;
                b.Waypoint = c;
                float speed = Mathf.Max(1f, b.Kind == BoatKind.Sailboat ? 3f : b.Cruise);
                // Deadline: the trip time at cruise (sailboats counted at 3) doubled, or tripled
                // for sail, plus 60 s. 1500 m at cruise 10 gives 150 * 2 + 60 = 360 s.
                b.WaypointDeadline = now + toC / speed * (b.Kind == BoatKind.Sailboat ? 3f : 2f) + 60f;
                b.Failures = 0;
                return true;
            }
            // Consecutive failures; once there are more than 10, Monitor removes her if she is
            // stopped.
            b.Failures++;
            b.Waypoint = null;
            return false;
        }

        // The most urgent boat, ship or low-flying player on a collision course: small boats turn away or slow down, a ferry slows and edges to starboard.
        private static void AvoidTraffic(Boat b, Vector2 pos, ref float desired, ref float speed)
        {
            // Each other ship, and the low-flying player, is tested for its closest approach over
            // the next 30 s; the most urgent one then decides whether she turns, slows or runs.
            var ship = b.Ship;
            float length = ship.Shape.Length;
            float half = length * 0.5f;
            float safe = half + 8f;
            // Her own velocity follows the heading she wants, not the one she has, so the test
            // reflects where she is about to go.
            var ownVelocity = Dir(desired) * Mathf.Max(speed, ship.Speed);
            bool found = false;
            float urgent = float.MaxValue;
            Vector2 threatPos = default, threatVel = default;
            float threatSafe = 0f;

            void Consider(Vector2 position, Vector2 velocity, float margin)
            {
                var rel = position - pos;
                float dist = rel.magnitude;
                // Anything more than 1500 m beyond its margin is ignored.
                if (dist > margin + 1500) return;
                var v = velocity - ownVelocity;
                float vv = v.sqrMagnitude;
                // Time of closest approach, clamped to 0 to 30 s. Another boat 100 m ahead closing
                // at 10 m/s gives t = 10 s and a miss of 0.
                float t = vv > 0.01f ? Mathf.Clamp(-Vector2.Dot(rel, v) / vv, 0f, 30f) : 0f;
                // A threat is one that will pass within its margin in 30 s, or is inside it
                // already.
                if ((rel + v * t).magnitude >= margin && dist >= margin) return;
                // Already inside the margin scores negative (more so the closer), beating any
                // future threat; otherwise a sooner closest approach is more urgent.
                float urgency = dist < margin ? -1f / Mathf.Max(1f, dist) : t;
                if (urgency < urgent) { urgent = urgency; found = true; threatPos = position; threatVel = velocity; threatSafe = margin; }
            }

            // Walked backwards so removing an empty entry doesn't skip the next one.
            for (int i = Ship.All.Count - 1; i >= 0; i--) // a destroyed one is still listed until she's reached here
            {
                var o = Ship.All[i];
                if (o == null) { Ship.All.RemoveAt(i); continue; }
                if (o == ship || o.Sinking) continue;
                float otherHalf = Mathf.Max(o.Shape.Length, o.Shape.Beam) * 0.5f;
                // Margin: her half length + 8, the other's half size, and 25 m for a small craft
                // or 80 m for anything else. Two 10 m boats keep 5 + 8 + 5 + 25 = 43 m apart.
                float s = safe + otherHalf + (o.Small ? 25f : 80f);
                Consider(o.Pos, o.Forward * o.Speed, s);
            }

            if (_playerKnown && _playerLow) // flying low: the player counts too
                Consider(_playerPos, _playerVel, safe + 180f);

            if (!found) return;
            var diff = pos - threatPos;
            if (b.Kind == BoatKind.Ferry) // a ferry slows right down and edges to starboard
            {
                // A ferry doesn't turn away: she drops to 10% speed inside the margin, or 35%
                // outside it, and bears 12° to starboard.
                speed *= diff.magnitude < threatSafe ? 0.1f : 0.35f;
                desired += 12f; // port to port
                return;
            }
            if (diff.magnitude < threatSafe)
            {
                // Already inside the margin: she runs straight away from the threat at 70% of
                // cruise or more.
                desired = HeadingOf(diff); // close as all that: off to wherever they aren't
                speed = Mathf.Max(speed, b.Cruise * 0.7f);
                b.Motoring = true;
                return;
            }

            // Coming at her: turn to the heading with the widest miss, falling back to slowing down.
            float best = desired, bestCpa = -1f;
            // The same look-ahead as the escape, used to make sure the avoiding heading has water
            // ahead.
            float look = ship.Shape.Length + Mathf.Max(ship.Speed, 2f) * b.LookTime;
            foreach (float t in AvoidTurns)
            {
                float a = desired + t;
                // Her speed on the trial heading is taken as the greatest of her target, her
                // actual speed and 1.
                var u = Dir(a) * Mathf.Max(new[] { speed, ship.Speed, 1f });
                var rv = threatPos - pos;
                var vv = threatVel - u;
                float d = vv.sqrMagnitude;
                float w = d > 0.01f ? Mathf.Clamp(-Vector2.Dot(rv, vv) / d, 0f, 30f) : 0f;
                float cpa = (rv + vv * w).magnitude;
                // Prefer a clearly bigger miss, on a heading with water ahead.
                if (cpa > bestCpa + 5f && Shore.IsWater(pos + Dir(a) * look, b.Depth)) { bestCpa = cpa; best = a; }
            }
            // The turn is taken only if it misses by at least 80% of the margin, 34.4 m for a 43 m
            // margin; otherwise she slows to 30%.
            if (bestCpa >= threatSafe * 0.8f)
            {
                desired = best;
                b.Motoring = true;
                return;
            }
            speed *= 0.3f;
        }

        // ------------------------------------------------------------------
        // Monitoring: out of range, stuck
        // ------------------------------------------------------------------

        private static void Monitor(float now, Vector3 toCamera)
        {
            // The range setting is in km.
            float range = Plugin.SmallBoatRangeKm.Value * 1000f;
            // With a 6 km range, small boats go at 9 km from the player. A ferry is kept to at
            // least 22 km, or the limit + 8 km if more (here 9 km + 8 km = 17 km, so 22 km), so a
            // crossing isn't cut short.
            float limit = range * 1.5f;
            var cam2 = new Vector2(toCamera.x, toCamera.z);
            for (int i = Boats.Count - 1; i >= 0; i--)
            {
                var b = Boats[i];
                // The ship object is gone, so the entry is dropped.
                if (b.Ship == null) { Boats.RemoveAt(i); continue; }
                // Sinking boats are left alone here.
                if (b.Ship.Sinking) continue;
                float player = (b.Ship.Pos - _playerPos).magnitude;
                float camera = (b.Ship.Pos - cam2).magnitude;

                // Ferries are kept much further out so that a crossing isn't cut short.
                float keep = b.Kind == BoatKind.Ferry ? Mathf.Max(22000f, limit + 8000f) : limit;
                if (player > keep)
                    Despawn(b);
                else if (!(now < b.HoldUntil || b.AtTerminal) && b.Ship.Speed < 0.3f)
                {
                    // Stopped for a minute: remove her if she's far from the camera or keeps failing, else give her new water round here.
                    if (b.SlowSince < 0f) b.SlowSince = now;
                    if (now - b.SlowSince > 60f)
                    {
                        // After 60 s stopped, she is removed if she is over 1200 m from the camera
                        // or has failed more than 10 searches. Otherwise she is given a new home
                        // where she lies, and SlowSince restarts the minute.
                        if (camera > 1200f || b.Failures > 10)
                        {
                            Plugin.Detail("Small boats: removing a stuck " + b.Label + ".");
                            Despawn(b);
                        }
                        else
                        {
                            b.Waypoint = null;
                            b.Home = b.Ship.Pos; // new water round here
                            b.SlowSince = now;
                        }
                    }
                }
                else b.SlowSince = -1f;
            }
        }

        // ------------------------------------------------------------------
        // Small boats: spawning
        // ------------------------------------------------------------------

        private static int Afloat(BoatKind kind) => Boats.Count(b => b.Kind == kind && b.Ship != null && !b.Ship.Sinking);
        /// <summary>
        /// Non-ferries afloat; sinking boats don't count, so their places can be filled.
        /// </summary>
        private static int AfloatSmall => Boats.Count(b => b.Kind != BoatKind.Ferry && b.Ship != null && !b.Ship.Sinking);

        /// <summary>
        /// One setting covers speedboats and jet skis, and another yachts and tugs.
        /// </summary>
        private static bool KindEnabled(BoatKind kind)
        {
            switch (kind)
            {
                case BoatKind.Sailboat: return Plugin.Sailboats.Value;
                case BoatKind.Speedboat:
                case BoatKind.JetSki: return Plugin.SpeedboatsJetSkis.Value;
                case BoatKind.FishingBoat: return Plugin.FishingBoats.Value;
                case BoatKind.Yacht:
                case BoatKind.Tug: return Plugin.YachtsTugs.Value;
                case BoatKind.Ferry: return Plugin.Ferries.Value;
            }
            return false;
        }

        private static BoatKind? PickKind(float now)
        {
            // Enabled kinds whose cooldown has run out.
            var avail = Mix.Where(m => KindEnabled(m.Item1) && (!KindCooldown.TryGetValue(m.Item1, out float until) || now >= until)).ToList();
            // Jet skis are left out when Night is above 0.3 or five are afloat, and tugs when
            // three are afloat.
            avail.RemoveAll(m => (m.Item1 == BoatKind.JetSki && (SeaLights.Night > 0.3f || Afloat(BoatKind.JetSki) >= 5))
                                 || (m.Item1 == BoatKind.Tug && Afloat(BoatKind.Tug) >= 3));
            float total = avail.Sum(m => m.Item2);
            if (total <= 0) return null;
            // A weighted draw. With sailboat 30 and speedboat 15 available, pick is 0 to 45: 20
            // gives a sailboat, 40 a speedboat. The last return covers rounding at the top end.
            float pick = UnityEngine.Random.Range(0f, total);
            foreach (var m in avail)
            {
                pick -= m.Item2;
                if (pick <= 0) return m.Item1;
            }
            return avail[avail.Count - 1].Item1;
        }

        // Keep the fleet near the target count: one candidate a tick, and a kind that can't find somewhere gets a short cool-down.
        private static void AutoSpawn(float now)
        {
            // At most one attempt every 0.6 s, whatever the shortfall.
            int target = Plugin.SmallBoatCount.Value;
            if (AfloatSmall >= target)
            {
                if (target == 0) _status = "";
                return;
            }
            var kind = PickKind(now);
            if (kind == null)
            {
                _status = "no small boat types switched on";
                return;
            }
            // waiting means the models are still loading; it counts as success, so no cooldown is
            // set.
            if (!TrySpawn(kind.Value, false, now, out bool waiting))
            {
                KindCooldown[kind.Value] = now + 15f;
                // The status only reports no coast once every enabled kind is cooling down.
                bool anyOk = Mix.Any(m => KindEnabled(m.Item1) && (!KindCooldown.TryGetValue(m.Item1, out float u) || now >= u));
                if (!anyOk) _status = "no coast near you";
            }
            else _status = waiting ? "loading boat models" : "";
        }

        /// <summary>
        /// Places up to three boats close to the player, clearing the cooldowns before each of up
        /// to 8 tries so that no kind is locked out.
        /// </summary>
        public static string SpawnNear()
        {
            if (SeaMap.Grid == null) return "Not ready yet: the sea lanes are built a few seconds into a flight on the main map.";
            float now = Time.time;
            int made = 0;
            for (int tries = 0; tries < 8 && made < 3; tries++)
            {
                KindCooldown.Clear();
                var kind = PickKind(now);
                if (kind == null) return "Switch on some small boat types first.";
                // Loading models stop the whole request with a message rather than using up tries.
                if (TrySpawn(kind.Value, true, now, out bool waiting) && !waiting) made++;
                else if (waiting) return "Still loading the boat models; try again in a moment.";
            }
            return made > 0 ? $"{made} small boat{(made == 1 ? "" : "s")} near you." : "No coastal water near you for small boats.";
        }

        // Is this point in sight of the main camera (a little past the edges counts)?
        private static bool InView(Vector2 p)
        {
            var cam = Camera.main;
            if (cam == null) return false;
            // Subtracting the floating-origin offset turns the global sea-level point into Unity
            // world space.
            var w = new Vector3(p.x, SeaMap.SeaLevel, p.y) - GameWorld.Instance.FloatingOriginOffset;
            var vp = cam.WorldToViewportPoint(w);
            // The point must be in front of the camera and within a 10% margin around the screen.
            return vp.z > 0 && vp.x > -0.1f && vp.x < 1.1f && vp.y > -0.1f && vp.y < 1.1f;
        }

        // Everything that differs between the boat kinds: model and name, the water she needs and where she roams, how far she looks ahead, her speeds and handling, view ranges, wake, planing trim, lights and bow waves.
        private struct KindSpec
        {
            public string Model, Name;
            public float Depth, Ring, CoarseMin, CoarseMax, Roam, LookTime;
            public float CruiseMin, CruiseMax, Accel, Turn;
            public float Hide, Shadow, WakeScale;
            public float Trim, PlaneSpeed, Lights, WaveHeight, WaveSpeed;
        }

        /// <summary>
        /// Fields left out are zero: only fishing boats have a CoarseMin, and kinds with no bow
        /// wave get no WaveSpeed.
        /// </summary>
        private static KindSpec Spec(BoatKind kind)
        {
            switch (kind)
            {
                case BoatKind.Sailboat:
                    return new KindSpec { Model = "Sailboat", Name = "Sailboat", Depth = 3, Ring = 120, CoarseMax = 3500,
                        Roam = 3000, LookTime = 6, CruiseMin = 9, CruiseMax = 9, Accel = 0.5f, Turn = 20,
                        Hide = 7000, Shadow = 700, WakeScale = 0.035f, Trim = 0, PlaneSpeed = 10,
                        Lights = 0.3f, WaveHeight = 0f };
                case BoatKind.Speedboat:
                    return new KindSpec { Model = "Speedboat", Name = "Speedboat", Depth = 1.5f, Ring = 80, CoarseMax = 3500,
                        Roam = 4000, LookTime = 3, CruiseMin = 18, CruiseMax = 28, Accel = 3, Turn = 45,
                        Hide = 6000, Shadow = 700, WakeScale = 0.08f, Trim = 6, PlaneSpeed = 14,
                        Lights = 0.3f, WaveHeight = 0.3f, WaveSpeed = 22 };
                case BoatKind.JetSki:
                    return new KindSpec { Model = "JetSki", Name = "Jet Ski", Depth = 1, Ring = 35, CoarseMax = 800,
                        Roam = 350, LookTime = 2.5f, CruiseMin = 13, CruiseMax = 19, Accel = 4, Turn = 12,
                        Hide = 3500, Shadow = 400, WakeScale = 0.03f, Trim = 4, PlaneSpeed = 10,
                        Lights = 0.2f, WaveHeight = 0f };
                case BoatKind.FishingBoat:
                    return new KindSpec { Model = "FishingBoat", Name = "Fishing Boat", Depth = 3.5f, Ring = 400, CoarseMin = 500, CoarseMax = 7000,
                        Roam = 2500, LookTime = 5, CruiseMin = 5.5f, CruiseMax = 7, Accel = 0.4f, Turn = 40,
                        Hide = 9000, Shadow = 900, WakeScale = 0.05f, Trim = 2, PlaneSpeed = 8,
                        Lights = 0.4f, WaveHeight = 0.12f, WaveSpeed = 6.5f };
                case BoatKind.Yacht:
                    return new KindSpec { Model = "Yacht", Name = "Motor Yacht", Depth = 3.5f, Ring = 150, CoarseMax = 4500,
                        Roam = 4500, LookTime = 5, CruiseMin = 9, CruiseMax = 12, Accel = 0.7f, Turn = 70,
                        Hide = 10000, Shadow = 1000, WakeScale = 0.08f, Trim = 3, PlaneSpeed = 12,
                        Lights = 0.45f, WaveHeight = 0.3f, WaveSpeed = 11 };
                default:
                    // The tug.
                    return new KindSpec { Model = "Tug", Name = "Tug", Depth = 5, Ring = 40, CoarseMax = 2500,
                        Roam = 1500, LookTime = 5, CruiseMin = 4.5f, CruiseMax = 6.5f, Accel = 0.6f, Turn = 45,
                        Hide = 9000, Shadow = 1000, WakeScale = 0.09f, Trim = 1.5f, PlaneSpeed = 7,
                        Lights = 0.45f, WaveHeight = 0.25f, WaveSpeed = 6 };
            }
        }

        /// <summary>
        /// Harbours within the given distance of a point.
        /// </summary>
        private static List<Port> PortsNear(Vector2 p, float within) =>
            SeaMap.Ports.Where(port => (port.Position - p).magnitude < within).ToList();

        private static bool TrySpawn(BoatKind kind, bool near, float now, out bool waiting)
        {
            waiting = false;
            var grid = SeaMap.Grid;
            if (grid == null) return false;
            var spec = Spec(kind);
            // Procedural models need no loading. A model still loading makes the spawn wait, and
            // one that failed falls back to the speedboat.
            if (!ShipFactory.IsProcedural(spec.Model) && !ShipFactory.Ready(spec.Model, out bool failed))
            {
                if (!failed)
                {
                    waiting = true;
                    return true;
                }
                spec = Spec(BoatKind.Speedboat); // her model never loaded; use the speedboat instead
                kind = BoatKind.Speedboat;
            }
            // With wakes on, the spawn waits for the wake assets, but only for the first 60 s of
            // the scene.
            if (Plugin.Wakes.Value && !ShipFactory.WakeReady() && now - _sceneStart < 60f) { waiting = true; return true; }

            float range = Plugin.SmallBoatRangeKm.Value * 1000f;
            int tries = kind == BoatKind.JetSki ? 5 : 12;
            // These kinds may start near a harbour within the range plus 2 km.
            var ports = kind == BoatKind.Tug || kind == BoatKind.Sailboat || kind == BoatKind.Yacht || kind == BoatKind.Speedboat
                ? PortsNear(_playerPos, range + 2000f) : new List<Port>();
            // Tugs only ever start near a harbour.
            if (kind == BoatKind.Tug && ports.Count == 0) return false;

            for (int i = 0; i < tries; i++)
            {
                Vector2 at;
                // Tugs always start by a harbour, and the other harbour kinds on about 35% of
                // tries.
                if (ports.Count > 0 && (kind == BoatKind.Tug || UnityEngine.Random.value < 0.35f))
                {
                    var port = ports[UnityEngine.Random.Range(0, ports.Count)];
                    float off = kind == BoatKind.Tug ? UnityEngine.Random.Range(150f, 1500f) : UnityEngine.Random.Range(300f, 2500f);
                    at = port.Position + Dir(UnityEngine.Random.Range(0f, 360f)) * off;
                }
                else
                {
                    // A requested spawn comes 300 to 2500 m away; an automatic one between 900 m
                    // and the range.
                    float dist = near ? UnityEngine.Random.Range(300f, 2500f) : UnityEngine.Random.Range(900f, range);
                    // For a requested spawn, the first 6 tries aim within ±60° of where the camera
                    // faces, so the boat shows up in sight.
                    float bearing = near && Camera.main != null && i < 6
                        ? HeadingOf(new Vector2(Camera.main.transform.forward.x, Camera.main.transform.forward.z)) + UnityEngine.Random.Range(-60f, 60f)
                        : UnityEngine.Random.Range(0f, 360f);
                    at = _playerPos + Dir(bearing) * dist;
                }

                float dPlayer = (at - _playerPos).magnitude;
                // Points off a harbour can fall beyond this limit.
                if (dPlayer > range * 1.2f) continue;                // too far out
                if (!near && dPlayer < 700f) continue;                // never under her feet in passing
                // Automatic spawns avoid appearing in view within 4 km, but only for the first 8
                // tries; the rest accept it.
                if (!near && i < 8 && dPlayer < 4000f && InView(at)) continue; // nor in plain sight nearby
                float clear = grid.ClearanceAt(at);
                if (clear > spec.CoarseMax || clear < spec.CoarseMin) continue;
                if (!Shore.IsWater(at, spec.Depth + 1f)) continue;
                if (spec.Ring > 0 && !Shore.RingWater(at, spec.Ring, spec.Depth)) continue;
                if (kind == BoatKind.JetSki) // within 420 m of a shore, but not right on it
                {
                    // A jet ski needs a shore within 420 m of the point, and at least 50 m from
                    // it.
                    if (!Shore.NearestShore(at, 420f, 60f, out var shorePoint, out var toShore, out bool found) || !found) continue;
                    toShore = shorePoint - at;
                    if (toShore.magnitude < 50f) continue;
                }
                // Other ships within 150 m plus half their length, or the player's path within 300
                // m, rule the point out.
                if (Crowded(at, 150f) || PlayerBlocks(at, 300f)) continue;
                return Launch(kind, spec, at, now);
            }
            return false;
        }

        /// <summary>
        /// Checks every listed Ship, not only the boats here, counting half of each one's length.
        /// </summary>
        private static bool Crowded(Vector2 c, float clear)
        {
            foreach (var s in Ship.All)
            {
                if (s == null) continue;
                if ((s.Pos - c).magnitude < clear + s.Shape.Length * 0.5f) return true;
            }
            return false;
        }

        // "a" or "an" by the first letter.
        private static string Indefinite(string name) =>
            "aeiou".IndexOf(char.ToLowerInvariant(name[0])) >= 0 ? "an " + name : "a " + name;

        private static bool Launch(BoatKind kind, KindSpec spec, Vector2 at, float now)
        {
            // A random seed drives the factory's own System.Random for this hull.
            int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            Ship ship;
            try
            {
                ship = ShipFactory.Create(spec.Model, spec.Name, new System.Random(seed), true, -1f, spec.WakeScale, spec.WaveHeight, spec.WaveSpeed);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("boat-build-" + kind, $"Couldn't build a {spec.Name}: {e}");
                return false;
            }
            // A null ship counts as a failure, so AutoSpawn cools the kind down.
            if (ship == null) return false;
            var b = new Boat
            {
                Kind = kind, Ship = ship, Label = spec.Name, SpawnedAt = now, Home = at, Roam = spec.Roam,
                Depth = spec.Depth, RingRadius = spec.Ring, CoarseMin = spec.CoarseMin, CoarseMax = spec.CoarseMax, LookTime = spec.LookTime,
                Cruise = UnityEngine.Random.Range(spec.CruiseMin, spec.CruiseMax),
                ZigPhase = UnityEngine.Random.Range(0f, 10f), ZigPeriod = UnityEngine.Random.Range(4.5f, 8f), ZigAmp = UnityEngine.Random.Range(25f, 40f),
                NextDonut = now + UnityEngine.Random.Range(10f, 60f),
                TackSince = now, TackTime = UnityEngine.Random.Range(60f, 160f),
                Rig = ship.GetComponent<SailRig>()
            };
            ship.Cruise = b.Cruise;
            // MaxSpeed allows 4 over cruise.
            ship.MaxSpeed = b.Cruise + 4f;
            ship.Accel = spec.Accel;
            ship.TurnRadius = spec.Turn;
            ship.HideDistance = spec.Hide;
            ship.ShadowRange = spec.Shadow;
            ship.WakeRange = 2500f;
            ship.PlaneTrim = spec.Trim;
            ship.PlaneSpeed = spec.PlaneSpeed;
            ship.LightRange = spec.Lights;
            ship.Pilot = b;
            // Put in the water at once; she is placed again below with the chosen heading and
            // speed.
            ship.Place(at, UnityEngine.Random.Range(0f, 360f), 0f);
            // About 40% of fishing boats start already fishing, for 30 to 200 s, with no waypoint.
            if (kind == BoatKind.FishingBoat && UnityEngine.Random.value < 0.4f)
            {
                b.Fishing = true;
                b.HoldUntil = now + UnityEngine.Random.Range(30f, 200f);
            }
            else if (!PickWaypoint(b, at, now))
            {
                // No reachable water from here: the hull is destroyed and the failure reported, so
                // AutoSpawn cools the kind down.
                UnityEngine.Object.Destroy(ship.gameObject);
                return false;
            }
            float heading = b.Waypoint != null ? HeadingOf(b.Waypoint.Value - at) : UnityEngine.Random.Range(0f, 360f);
            if (kind == BoatKind.Sailboat && b.Waypoint != null) heading = TackHeading(b, heading, now); // on the same tack as her rig is set for
            // She starts under way at 80% of cruise towards her waypoint, or nearly stopped
            // without one; a sailboat is held to what the wind allows on that heading.
            float speed = b.Waypoint != null ? b.Cruise * 0.8f : 0.8f;
            if (kind == BoatKind.Sailboat) speed = Mathf.Min(speed, SailSpeed(Wind.magnitude, Mathf.Abs(Mathf.DeltaAngle(heading, WindFrom))));
            b.DesiredHeading = heading;
            b.TargetSpeed = speed;
            b.NextThink = now + 0.5f;
            ship.Place(at, heading, speed);
            // Detached from any parent, keeping her world position.
            ship.transform.SetParent(null, true);
            Boats.Add(b);
            Plugin.Detail($"Small boats: {Indefinite(spec.Name.ToLowerInvariant())} at ({at.x:F0}, {at.y:F0}), " +
                          $"{(at - _playerPos).magnitude / 1000f:F1} km from you.");
            return true;
        }

        // ------------------------------------------------------------------
        // Ferries: routes between pairs of nearby harbours
        // ------------------------------------------------------------------

        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            // The closest point on segment ab to p, found by projecting and clamping t to 0 to 1;
            // a segment under 1 m long is treated as point a.
            var ab = b - a;
            float t = ab.sqrMagnitude > 1f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        private static float RouteDistance(FerryRoute route, Vector2 p)
        {
            float best = float.MaxValue;
            for (int i = 1; i < route.Points.Count; i++)
                best = Mathf.Min(best, SegmentDistance(p, route.Points[i - 1], route.Points[i]));
            return best;
        }

        /// <summary>
        /// Sorting the names ordinally gives one key for either order.
        /// </summary>
        private static string PairKey(string a, string b) =>
            string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;

        // Pick the best untried harbour pair near the player and plan its route on a worker thread.
        private static void FindRoutes()
        {
            // Only one planning job runs at a time.
            if (!Plugin.Ferries.Value || Plugin.FerryCount.Value <= 0 || _routeJob != null) return;
            var grid = SeaMap.Grid;
            if (grid == null) return;
            var ports = SeaMap.Ports;
            var candidates = new List<(Port, Port, float)>();
            for (int i = 0; i < ports.Count; i++)
                for (int j = i + 1; j < ports.Count; j++)
                {
                    var a = ports[i];
                    var b = ports[j];
                    string key = PairKey(a.Name, b.Name);
                    if (Routes.ContainsKey(key) || NoRoute.Contains(key)) continue;
                    float gap = (a.Position - b.Position).magnitude;
                    // Harbours 4 to 28 km apart, on a line passing within 15 km of the player.
                    if (gap < 4000 || gap > 28000) continue;
                    float near = SegmentDistance(_playerPos, a.Position, b.Position);
                    if (near > 15000) continue;
                    bool preferred = PreferredFerries.Any(p => PairKey(p.Item1, p.Item2) == key);
                    candidates.Add((a, b, near + gap * 0.2f - (preferred ? 8000f : 0f)));
                }
            if (candidates.Count == 0) return;
            var pick = candidates.OrderBy(p => p.Item3).First();
            // Both ends are moved to the nearest navigable water within the given distances; if
            // either has none, the pair is marked as having no route.
            var start = grid.NearestNavigable(pick.Item1.Position, 300f, 6000f);
            var end = grid.NearestNavigable(pick.Item2.Position, 300f, 6000f);
            if (start == null || end == null)
            {
                NoRoute.Add(PairKey(pick.Item1.Name, pick.Item2.Name));
                return;
            }
            var start2 = start.Value;
            var end2 = end.Value;
            // Remember which ports the job is for, so the result can be filed under them when it comes back.
            _routeJobPorts = (pick.Item1, pick.Item2, start2, end2);
            // The path search runs on a worker thread while Tick carries on; PollRouteJob collects
            // the result.
            _routeJob = Task.Run(() => grid.FindPath(start2, end2, 300f));
        }

        private static void PollRouteJob()
        {
            if (_routeJob == null || !_routeJob.IsCompleted) return;
            var job = _routeJob;
            _routeJob = null;
            var (a, b, _, _) = _routeJobPorts;
            string key = PairKey(a.Name, b.Name);
            // A faulted or cancelled job leaves no path, and the pair goes to NoRoute.
            var path = job.Status == TaskStatus.RanToCompletion ? job.Result : null;
            if (job.Exception != null)
                Plugin.Log.LogWarning("Ferry route planning failed: " + job.Exception.GetBaseException().Message);
            // A crossing may be at most max(1.8 × gap, gap + 8 km) and never over 45 km: for a 10
            // km gap that is 18 km, and for 20 km, 36 km.
            float gap = (a.Position - b.Position).magnitude;
            float length = 0f;
            if (path != null)
                for (int i = 1; i < path.Count; i++) length += (path[i] - path[i - 1]).magnitude;
            // Around an island's far side isn't a crossing: give up quietly and look for another pair.
            if (path == null || path.Count < 2 || length > Mathf.Max(gap * 1.8f, gap + 8000f) || length > 45000f)
            {
                NoRoute.Add(key);
                Plugin.Detail("Small boats: no ferry between " + a.Name + " and " + b.Name +
                              (path != null ? $" (the crossing would be {length / 1000f:F0} km)." : "."));
                return;
            }
            // The route keeps its own copy of the path.
            var route = new FerryRoute { A = a.Name, B = b.Name, PortA = a.Position, PortB = b.Position, Points = new List<Vector2>(path) };
            RefineEnds(route);
            Routes[key] = route;
            Plugin.Detail($"Small boats: ferry route {a.Name} – {b.Name}, {route.Length / 1000f:F1} km, {route.Points.Count} waypoints.");
        }

        // Extend each end of the route towards its port as far as there's deep, wide enough water, checked against the terrain.
        private static void RefineEnds(FerryRoute route)
        {
            // An end that couldn't be refined yet stays false, and ThinkFerry tries again as a
            // ferry nears it.
            if (!route.RefinedA) route.RefinedA = RefineEnd(route, true);
            if (!route.RefinedB) route.RefinedB = RefineEnd(route, false);
            UpdateLength(route);
        }

        private static void UpdateLength(FerryRoute route)
        {
            route.Length = 0f;
            for (var i = 1; i < route.Points.Count; i++)
                route.Length += (route.Points[i] - route.Points[i - 1]).magnitude;
        }

        /// <summary>
        /// Walks from the route's end towards its port in 50 m steps, up to 3 km or 60 m short of
        /// the port. Each step needs 6 m of water on the line and 5 m at 35 m to each side. It
        /// returns false only when there is no surface reading yet, so the caller can retry.
        /// </summary>
        private static bool RefineEnd(FerryRoute route, bool start)
        {
            var pts = route.Points;
            var p = start ? pts[0] : pts[pts.Count - 1];
            var ortho = (start ? route.PortA : route.PortB) - p;
            float span = ortho.magnitude;
            if (span < 100f) return true; // right at the port: nothing to be gained from a walk out
            ortho /= span;
            var across = new Vector2(ortho.y, -ortho.x);
            // No surface reading towards the port yet: try again later.
            if (!Shore.SurfaceAt(p + ortho * Mathf.Min(span, 400f), out _, out _)) return false;
            var end = p;
            for (float t = 50f; t < span - 60f && t < 3000f; t += 50f)
            {
                var q = p + ortho * t;
                if (!Shore.IsWater(q, 6f) || !Shore.IsWater(q + across * 35f, 5f) || !Shore.IsWater(q - across * 35f, 5f)) break;
                end = q;
            }
            // The route is only extended when the walk gained more than 150 m, and then stops 70 m
            // short: a walk to 600 m adds a point at 530 m.
            if ((end - p).magnitude > 150f)
            {
                end -= ortho * 70f; // a little short of where the water ran out
                if (start) pts.Insert(0, end); else pts.Add(end);
            }
            return true;
        }

        // Keep up to the ferry count afloat, one per route, on the unused routes nearest the player.
        private static void AutoFerries(float now)
        {
            // Ferries switched off: all of them are removed.
            if (!Plugin.Ferries.Value || Plugin.FerryCount.Value <= 0)
            {
                foreach (var b in Boats.Where(b => b.Kind == BoatKind.Ferry).ToList())
                    Despawn(b);
                _ferryStatus = "";
                return;
            }
            int afloat = Afloat(BoatKind.Ferry);
            // Routes passing within 15 km of the player.
            var near = Routes.Values.Where(r => RouteDistance(r, _playerPos) < 15000f).ToList();
            _ferryStatus = near.Count == 0 ? (Routes.Count == 0 && _routeJob != null ? "planning a crossing" : "no harbours near enough each other") : "";
            if (afloat >= Plugin.FerryCount.Value || near.Count == 0) return;
            // Routes that already have a ferry; each route gets at most one.
            var used = new HashSet<FerryRoute>(Boats.Where(b => b.Kind == BoatKind.Ferry && b.Route != null).Select(b => b.Route));
            var ranked = near.Where(r => !used.Contains(r)).OrderBy(r => RouteDistance(r, _playerPos)).ToList();
            if (ranked.Count == 0) return;
            // One ferry per call, every 3 s, on the nearest free route.
            SpawnFerry(ranked[0], false, now);
        }

        public static string SpawnFerryNear()
        {
            if (SeaMap.Grid == null) return "Not ready yet: the sea lanes are built a few seconds into a flight on the main map.";
            // Picks the nearest known route and refuses it beyond 30 km.
            var route = Routes.Values.OrderBy(r => RouteDistance(r, _playerPos)).FirstOrDefault();
            if (route == null || RouteDistance(route, _playerPos) > 30000f)
                return _routeJob != null ? "Still planning a ferry route; try again in a moment." : "No ferry route near you (it needs two harbours within about 28 km).";
            if (!SpawnFerry(route, true, Time.time)) return "Couldn't place a ferry just now.";
            return "A ferry is on its way between " + route.A + " and " + route.B + ".";
        }

        // Put one on the route at a point not crowded, not in the player's way and, unless asked for near, not in view: under way along the route, or moored at a terminal.
        private static bool SpawnFerry(FerryRoute route, bool near, float now)
        {
            // A random direction; either way the boat gets a list of her own, which ThinkFerry
            // reverses and extends in place.
            var dir = UnityEngine.Random.value < 0.5f ? new List<Vector2>(route.Points) : route.Points.AsEnumerable().Reverse().ToList();
            Vector2 pos = default; int next = -1; bool atTerminal = false;
            for (int tries = 0; tries < 10 && next < 0; tries++)
            {
                // She moors at the far end on about 25% of tries, and for an automatic spawn
                // always on the last try. && binds tighter than ||.
                if (!near && tries == 9 || UnityEngine.Random.value < 0.25f) { pos = dir[dir.Count - 1]; next = dir.Count - 1; atTerminal = true; }
                else
                {
                    // Otherwise a point 10% to 90% of the way along, found by walking the legs.
                    // With legs of 1000 and 2000 m and 1500 m to go, she lands a quarter of the
                    // way along the second leg, with next = 2.
                    float left = UnityEngine.Random.Range(0.1f, 0.9f) * route.Length;
                    for (int i = 1; i < dir.Count; i++)
                    {
                        float leg = (dir[i] - dir[i - 1]).magnitude;
                        if (left <= leg) { pos = Vector2.Lerp(dir[i - 1], dir[i], leg > 0 ? left / leg : 0f); next = i; break; }
                        left -= leg;
                    }
                }
                if (next < 0) continue;
                float dPlayer = (pos - _playerPos).magnitude;
                // A crowded spot, the player's path, or a spot in view within 5 km for an
                // automatic spawn: this try is thrown away.
                if (Crowded(pos, 250f) || PlayerBlocks(pos, 400f) || (!near && dPlayer < 5000f && InView(pos))) { next = -1; atTerminal = false; }
            }
            if (next < 0) return false;
            int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            Ship ship;
            try
            {
                ship = ShipFactory.Create("Ferry", "Ferry", new System.Random(seed), true, -1f, 0.25f, 0.6f, 11f);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("ferry-build", $"Couldn't build a ferry: {e}");
                return false;
            }
            if (ship == null) return false;
            var b = new Boat
            {
                Kind = BoatKind.Ferry, Ship = ship, Label = "Ferry " + route.A + " – " + route.B, SpawnedAt = now,
                Route = route, Path = dir, Next = next, Cruise = 12f, Depth = 6, LookTime = 6, Home = pos
            };
            // The direction is read from whether the list starts at the route's first point.
            bool fromA = dir[0] == route.Points[0];
            b.Bound = fromA ? route.B : route.A;
            b.From = fromA ? route.A : route.B;
            ship.Cruise = 12f;
            ship.MaxSpeed = 13f;
            ship.Accel = 0.25f;
            ship.TurnRadius = 250f;
            ship.WakeRange = 6000f;
            ship.Pilot = b;
            // The heading of the leg ending at next; when moored at the end, that is the final
            // leg, so she lies as if she had just arrived.
            float heading = HeadingOf(dir[Mathf.Max(1, next)] - dir[Mathf.Max(1, next) - 1]);
            float speed = atTerminal ? 0f : 12f * 0.9f;
            if (atTerminal)
            {
                b.AtTerminal = true;
                b.DepartAt = now + UnityEngine.Random.Range(20f, 120f);
            }
            b.DesiredHeading = heading;
            b.TargetSpeed = speed;
            ship.Place(pos, heading, speed);
            ship.transform.SetParent(null, true);
            Boats.Add(b);
            Plugin.Detail("Small boats: " + b.Label + " " + (atTerminal ? "at " + b.Bound : "bound for " + b.Bound) +
                          $", {(pos - _playerPos).magnitude / 1000f:F1} km from you.");
            return true;
        }

        /// <summary>
        /// The ferry's pilot. Moored, she waits for DepartAt, then reverses her path and turns
        /// round. Under way, she follows the path's points, refines the harbour end as she nears
        /// it, brakes on the final leg and moors on arrival.
        /// </summary>
        private static void ThinkFerry(Boat b, float now)
        {
            var ship = b.Ship;
            var path = b.Path;
            if (path == null || path.Count < 2) return;
            var pos = ship.Pos;
            float heading = ship.Heading;
            float speed;
            if (b.AtTerminal)
            {
                speed = 0f;
                // She leaves only once the time has come, she has stopped, and the player isn't
                // within 150 m of her path.
                if (now >= b.DepartAt && ship.Speed < 0.3f && !PlayerBlocks(pos, 150f))
                {
                    // Reversed in place; the list belongs to this boat alone.
                    path.Reverse();
                    b.Next = 1;
                    b.AtTerminal = false;
                    (b.Bound, b.From) = (b.From, b.Bound);
                    // Turned round on the spot, with the heading kept within 0 to 360.
                    ship.Place(pos, Mathf.Repeat(ship.Heading + 180f, 360f), 0f);
                    heading = ship.Heading;
                    Plugin.Detail("Small boats: " + b.Label + " leaves " + b.From + " for " + b.Bound + ".");
                }
                b.DesiredHeading = heading;
                b.TargetSpeed = speed;
                return;
            }
            // Clamped so that index 0 and out-of-range values can't be used.
            b.Next = Mathf.Clamp(b.Next, 1, path.Count - 1);
            bool last = b.Next == path.Count - 1;
            var toWp = path[b.Next] - pos;
            // The next point counts as reached within 90% of her turn radius (at least 150 m): 225
            // m for the ferry's 250 m radius.
            if (!last && toWp.magnitude < Mathf.Max(ship.TurnRadius * 0.9f, 150f))
            {
                b.Next++;
                last = b.Next == path.Count - 1;
                toWp = path[b.Next] - pos;
            }
            // Nearing the harbour: refine that end of the route if it hasn't been yet.
            if (last && toWp.magnitude < 4000f)
            {
                var route = b.Route;
                // Works out which route end her path finishes at by which endpoint its last point
                // is nearer to.
                bool fromA = (path[path.Count - 1] - route.Points[0]).sqrMagnitude < (path[path.Count - 1] - route.Points[route.Points.Count - 1]).sqrMagnitude;
                if (fromA ? !route.RefinedA : !route.RefinedB)
                {
                    int before = route.Points.Count;
                    bool done = RefineEnd(route, fromA);
                    if (fromA) route.RefinedA = done;
                    else route.RefinedB = done;
                    UpdateLength(route);
                    if (route.Points.Count != before) // grew: carry on to the new end point
                    {
                        // The new end is added to her own path only, and she carries on to it
                        // before mooring.
                        path.Add(fromA ? route.Points[0] : route.Points[route.Points.Count - 1]);
                        last = false;
                        toWp = path[b.Next] - pos;
                    }
                }
            }
            float dist = toWp.magnitude;
            // She moors within 25 m, or within 150 m once she has stopped.
            if (last && (dist < 25f || (dist < 150f && ship.Speed < 0.4f)))
            {
                b.AtTerminal = true;
                b.DepartAt = now + UnityEngine.Random.Range(90f, 150f);
                Plugin.Detail("Small boats: " + b.Label + " arrived at " + b.Bound + ".");
                b.DesiredHeading = ship.Heading;
                b.TargetSpeed = 0f;
                return;
            }
            heading = HeadingOf(toWp);
            speed = b.Cruise;
            // Braking on the last leg: sqrt(2 × 0.25 × 1.5 × (d - 15)) + 0.3. At 50 m that is
            // about 5.4, and by about 210 m out it reaches her cruise of 12.
            if (last) speed = Mathf.Min(speed, Mathf.Sqrt(2f * ship.Accel * 1.5f * Mathf.Max(0f, dist - 15f)) + 0.3f);
            // More than 60° off the new leg: she slows to 60% while she turns.
            if (Mathf.Abs(Mathf.DeltaAngle(ship.Heading, heading)) > 60f) speed *= 0.6f; // easing round the corner
            AvoidTraffic(b, pos, ref heading, ref speed);
            b.DesiredHeading = heading;
            b.TargetSpeed = speed;
        }

        // ------------------------------------------------------------------
        // Summary
        // ------------------------------------------------------------------

        // One row for the whole fleet, and one per ferry (with her state in place of a speed when moored).
        public static IEnumerable<(string, string)> StatusRows()
        {
            // With small boats off, there is a single row.
            if (!Plugin.SmallBoatsOn.Value) { yield return ("Small boats", "off"); yield break; }
            var afloat = Boats.Where(b => b.Ship != null && !b.Ship.Sinking).ToList();
            int small = afloat.Count(b => b.Kind != BoatKind.Ferry);
            var parts = new List<string>();
            void Count(BoatKind kind, string one, string many)
            {
                int c = afloat.Count(b => b.Kind == kind);
                if (c > 0) parts.Add($"{c} {(c == 1 ? one : many)}");
            }
            Count(BoatKind.Sailboat, "sailboat", "sailboats");
            Count(BoatKind.Speedboat, "speedboat", "speedboats");
            Count(BoatKind.JetSki, "jet ski", "jet skis");
            Count(BoatKind.FishingBoat, "fishing boat", "fishing boats");
            Count(BoatKind.Yacht, "yacht", "yachts");
            Count(BoatKind.Tug, "tug", "tugs");
            string kinds = parts.Count > 0 ? string.Join(", ", parts) : "none";
            // Sinking boats are left out of the counts.
            yield return ("Small boats", $"{small} of {Plugin.SmallBoatCount.Value}: {kinds}" + (string.IsNullOrEmpty(_status) ? "" : " (" + _status + ")"));

            if (!Plugin.Ferries.Value) yield break;
            var ferries = afloat.Where(b => b.Kind == BoatKind.Ferry).ToList();
            if (ferries.Count == 0)
                yield return ("Ferries", Routes.Count == 0 ? (string.IsNullOrEmpty(_ferryStatus) ? "no routes yet" : _ferryStatus)
                    : $"{Routes.Count} route{(Routes.Count == 1 ? "" : "s")} known, none near you");
            foreach (var b in ferries)
            {
                float distance = (b.Ship.Pos - _playerPos).magnitude / 1000f;
                // A moored ferry shows the time until she leaves as m:ss (95 s shows 1:35); one
                // under way shows her speed, with 1.944 converting m/s to knots.
                string state = b.AtTerminal
                    ? $"at {b.Bound}, leaves in {Mathf.FloorToInt(Mathf.Max(0f, b.DepartAt - Time.time) / 60f)}:{Mathf.FloorToInt(Mathf.Max(0f, b.DepartAt - Time.time) % 60f):00}"
                    : $"to {b.Bound}, {b.Ship.Speed * 1.944f:F0} kn";
                yield return (b.Label, $"{state}, {distance:F1} km");
            }
        }
    }
}
