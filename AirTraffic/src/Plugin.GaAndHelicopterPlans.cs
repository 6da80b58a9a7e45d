/*
 * Plans and spawns two kinds of ambient traffic, light aircraft flying from runway ends and
 * helicopters flying between helipads, and lists all live traffic for a registry. A spawn adds a
 * Flight to _flights while Loading is still true, a planner then builds a FlightPath, wraps it in
 * a flyer, reserves the runway or pad times it will use and creates the Airliner, and it clears
 * Loading last. Other Plugin code reads these flights once they are loaded. When no plan fits, a
 * planner sets _status and returns false. DivertHeli is called back from a HeliFlyer when its pad
 * is blocked, so it may change a flight's ToPad while it is in the air.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight;
using BepInEx;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AirTraffic
{
    public partial class Plugin : BaseUnityPlugin
    {
        internal static bool IsSinglePlayer { get; private set; } = true;

        private readonly Dictionary<string, TaxiNet> _nets = new Dictionary<string, TaxiNet>();
        private readonly Dictionary<ParkedAircraft.Spot, Stand> _spotStands = new Dictionary<ParkedAircraft.Spot, Stand>();
        private readonly Dictionary<string, (RunwayEnd runway, float rotateAt)> _activeRunway = new Dictionary<string, (RunwayEnd, float)>();
        private readonly List<(Flight flight, TaxiRequest request, TaxiNet net, TaxiLeg leg, bool toGate)> _pendingRoutes = new List<(Flight, TaxiRequest, TaxiNet, TaxiLeg, bool)>();
        private Dictionary<string, List<RunwayEnd>> _airportEnds = new Dictionary<string, List<RunwayEnd>>();
        private readonly Dictionary<Flight, float> _stoppedOnRunway = new Dictionary<Flight, float>();
        private int _registeredLocations = -1;

        private readonly List<Flight> _flights = new List<Flight>();
        private float _fps = 60f;
        private string _status = "";
        private List<(string name, Vector3 pos)> _pois = new List<(string, Vector3)>();
        private List<Vector3> _locationPoints = new List<Vector3>();

        /// <summary>
        /// Cache of RightHandPattern results per runway end, so the terrain is probed only once for
        /// each end.
        /// </summary>
        private readonly Dictionary<RunwayEnd, bool> _patternSide = new Dictionary<RunwayEnd, bool>();

        private static readonly Collider[] OverlapHits = new Collider[128];
        private static readonly RaycastHit[] RayHits = new RaycastHit[128];

        /// <summary>
        /// One spawned aircraft and its plan, shared by the planners and by FillRegistry.
        /// </summary>
        private class Flight
        {
            /// <summary>
            /// The spawned aircraft; it stays null until planning succeeds.
            /// </summary>
            public Airliner Light;
            public string Craft;
            public RunwayEnd From;
            public RunwayEnd To;
            public float SpawnedAt;
            public bool MidRoute;
            public float StartDistance;
            public Vector3 PlannedAt;
            public FlightPath Transit;
            public TrafficType Type;
            public AircraftProfile Profile;
            public string Op;
            public int Laps;
            public int LapsPlanned;
            public Helipad FromPad;
            public Helipad ToPad;
            public string RegistryName;
            public GroundFlyer GroundOps;
            public bool Ground;
            public Stand Stand;
            public AirlinerTemplate Template;
            /// <summary>
            /// A flight counts as an overflight exactly when it has a Transit path.
            /// </summary>
            public bool Overflight => Transit != null;
            public float StuckSince = -1f;
            /// <summary>
            /// Stays true from the moment the flight is added to _flights until its plan is built,
            /// so FillRegistry and AirborneStart skip it until then.
            /// </summary>
            public bool Loading = true;
        }

        /// a weighted pick over a list
        private static T Weighted<T>(List<T> items, Func<T, float> weight)
        {
            // Walks the running sum: with weights 3, 1, 1 the total is 5, and a roll of 3.5 leaves
            // 0.5 after the first item and -0.5 after the second, so the second is picked. When
            // every weight is 0, the roll is 0 and the first item is taken.
            var total = items.Sum(weight);
            var roll = Random.value * total;
            foreach (var item in items)
            {
                roll -= weight(item);
                if (roll <= 0) return item;
            }
            // Reached only if rounding leaves the roll just above zero; an empty list throws here,
            // so callers check the count first.
            return items[items.Count - 1];
        }

        /// fly the pattern on the right when the ground on that side is clearly lower
        private bool RightHandPattern(RunwayEnd r)
        {
            // Every result is cached, including the false that follows an exception.
            if (_patternSide.TryGetValue(r, out var known))
            {
                return known;
            }
            var result = false;
            try
            {
                // Probes around the middle of the first 1500 m of the runway, or of the whole
                // runway if it is shorter.
                var mid = r.Threshold + r.Forward * Mathf.Min(r.Length, 1500f) * 0.5f;
                // Horizontal perpendicular to the runway; for a runway heading along +z this is
                // +x, so a positive sign means the right-hand side.
                var side = new Vector3(r.Forward.z, 0, -r.Forward.x);
                float Highest(float sign)
                {
                    var best = float.MinValue;
                    foreach (var along in new[] { -800f, 0f, 800f })
                    {
                        // Three probes spaced 800 m apart along the runway, 1100 m out to one
                        // side; the side's value is the highest ground that any of them finds.
                        var probe = mid + r.Forward * along + side * (sign * 1100f);
                        var g = TerrainMap.Height(new Vector2(probe.x, probe.z), _runways);
                        if (g is float h) best = Mathf.Max(best, h);
                    }
                    return best;
                }
                var left = Highest(-1f);
                var right = Highest(1f);
                // Right-hand only when both sides found ground and the right side peaks more than
                // 60 m lower. For example, left 420 m and right 350 m gives true, because 350 <
                // 360.
                result = left != float.MinValue && right != float.MinValue && right < left - 60f;
            }
            catch
            {
            }
            _patternSide[r] = result;
            return result;
        }

        /// <summary>
        /// Chooses a circuit, tour or hop for a light aircraft from flight.From and builds its
        /// path. It starts the flight on the runway or joins it in the air, makes the reservations,
        /// and creates the Airliner. It returns false only when the runway is busy and no airborne
        /// join point is found.
        /// </summary>
        private bool PlanGa(Flight flight, AirlinerTemplate template, float airShare)
        {
            var origin = flight.From;
            var profile = flight.Profile;
            var gear = template.GearHeight;
            var player = PlayerPosition;
            var time = Time.time;
            var roll = Random.value;

            var destination = origin;
            var waypoints = new List<Vector2>();
            string op;
            // Runways shorter than 600 m always fly circuits. Otherwise the roll splits by the
            // shares: with circuits 0.5 and tours 0.3, a roll of 0.6 gives a tour and 0.9 gives a
            // hop.
            if (roll < GaCircuitShare.Value || origin.Length < 600f)
            {
                op = "circuits";
            }
            else if (roll < GaCircuitShare.Value + GaTourShare.Value)
            {
                op = "tour";
            }
            else
            {
                op = "hop";
            }
            if (op == "hop")
            {
                // A hop goes to another airport's runway end that is usable, not blocked and
                // between 6 and 70 km away horizontally.
                var candidates = _runways.Where(r => r.Airport != origin.Airport && r.UsableBy(profile) && !RunwayReservation.Blocks(r)
                    && Flat(r.Threshold - origin.Threshold) > 6000f && Flat(r.Threshold - origin.Threshold) < 70000f).ToList();
                // With no target the hop becomes circuits, and the destination stays at the
                // origin.
                if (candidates.Count == 0) { op = "circuits"; }
                else
                {
                    // Runways shorter than 1700 m weigh 3 and targets within 35 km weigh 2, so a
                    // short, near field is 6 times as likely as a long, far one.
                    destination = Weighted(candidates, r => (r.Length < 1700 ? 3f : 1f) * (Flat(r.Threshold - origin.Threshold) < 35000 ? 2f : 1f));
                }
            }
            if (op == "tour")
            {
                // A tour takes 2 or 3 points 3 to 16 km out, because the integer Random.Range
                // excludes its upper bound.
                waypoints = TourPoints(origin.Threshold, 3000f, 16000, Random.Range(2, 4));
                var loop = _runways.Where(r => r.Airport != origin.Airport && Flat(r.Threshold - origin.Threshold) < 25000
                    && r.UsableBy(profile) && !RunwayReservation.Blocks(r)).ToList();
                var home = _runways.Where(r => r.Airport == origin.Airport && r.UsableBy(profile) && !RunwayReservation.Blocks(r)).ToList();
                if (home.Count == 0) home.Add(origin);
                // Ends 30% of the time at another airport within 25 km, if there is one. Otherwise
                // it ends at a usable end of its home airport, which may be a different end of the
                // same field. The origin itself is the fallback.
                destination = loop.Count > 0 && Random.value < 0.3f ? loop[Random.Range(0, loop.Count)] : home[Random.Range(0, home.Count)];
            }

            var terrainCeiling = Mathf.Max(origin.Threshold.y, destination.Threshold.y);
            // The cruise height is set above the higher of the two thresholds. The min and max
            // settings are ordered first, so swapped values still give a valid range.
            var cruiseY = terrainCeiling + Random.Range(Mathf.Min(GaMinAltitude.Value, GaMaxAltitude.Value), Mathf.Max(GaMinAltitude.Value, GaMaxAltitude.Value));
            var rightHand = RightHandPattern(origin);
            // Gives 2 to 4 laps; touch-and-goes also need at least 700 m of runway.
            var laps = Random.Range(2, 5);
            var touchAndGo = op == "circuits" && laps > 1 && origin.Length >= 700f;

            // The start point is lifted to the ground found 40 m past the threshold plus the gear
            // height. If no ground is found, RunwayStart's height is kept.
            var surface = GroundHeight(origin.Threshold + origin.Forward * 40f, null, 300f, 1500f);
            var start = RunwayStart(origin, gear);
            if (surface.HasValue) start.y = surface.Value + gear;
            // Seconds to reach rotate speed from rest, plus 12. For example, 30 m/s at 2 m/s²
            // gives 15 + 12 = 27 s.
            var holdAhead = profile.RotateSpeed / profile.TakeoffAcceleration + 12f;
            // The runway counts as free for a ground start when it is free for that window and the
            // start spot is not occupied within at least 20 m (or the aircraft's length if
            // larger). RunwayClearForNewTraffic, called with 800, must also pass.
            var runwayFree = origin.IsFree(time, time + holdAhead, 20f)
                && !Occupied(start, Mathf.Max(20f, template.Length)) && RunwayClearForNewTraffic(origin, profile, 800f);
            // A busy runway forces an airborne start, whatever the random share.
            var airborne = Random.value < airShare || !runwayFree;

            // Builds the path for the chosen operation. It captures op, origin, waypoints and
            // destination, so TouchAndGoPlanner can call it again for later laps from a new start
            // point and speed.
            FlightPath MakePath(Vector3 startRef, float startSpeed, float available, float extend, bool andGo)
            {
                if (op == "circuits")
                {
                    return FlightPath.Circuit(origin, startRef, gear, profile, startSpeed, available, rightHand, extend, andGo, 300f, 1100f);
                }
                if (op == "tour")
                {
                    return FlightPath.Tour(origin, waypoints, destination, startRef, gear, profile, cruiseY);
                }
                return FlightPath.Departure(origin, destination, startRef, gear, profile, cruiseY);
            }

            var path = MakePath(start, 0, origin.Length, 0, touchAndGo);
            // keep the whole path above the terrain by the profile's clearance
            path.BuildTerrainFloor(_runways, profile.TerrainClearance);
            float joinAlong = 0;
            if (airborne)
            {
                // The join point must be at least 2500 m from the player. A circuit has no hop or
                // tour destination, so it is also the path most likely to leave no window.
                joinAlong = AirborneStart(path, player, 2500f, 6000);
                if (joinAlong < 0)
                {
                    // With no join point, a busy runway ends the attempt; a free one falls back to
                    // a ground start at distance 0.
                    if (!runwayFree) { _status = "No clear spot for a light aircraft right now."; return false; }
                    airborne = false;
                    joinAlong = 0;
                }
            }
            var flyer = new PathFlyer(path, 0, origin.Heading, start);
            if (airborne) flyer.StartAt(joinAlong);
            // Only a ground start holds the runway, for the holdAhead window.
            if (!airborne) origin.Reserve(time, time + holdAhead);
            var touchdown = PathFlyer.SecondsBetween(path, joinAlong, path.TouchdownAt, flyer.Speed);
            // Holds the arrival runway from 15 s before to 25 s after the estimated touchdown,
            // timed from the join point at the flyer's speed.
            path.Destination?.Reserve(time + touchdown - 15f, time + touchdown + 25f);

            IFlyer ops = flyer;
            if (op == "circuits" && touchAndGo)
            {
                // Touch-and-go circuits chain laps: LegFlyer asks the planner's NextLap for each
                // following leg.
                ops = new LegFlyer(flyer, new TouchAndGoPlanner { laps = laps, origin = origin, makePath = MakePath, plugin = this, profile = profile, flight = flight }.NextLap);
            }

            flight.Op = op;
            flight.To = destination;
            // LapsPlanned is the lap count for touch-and-go circuits, 1 for a single circuit and 0
            // for tours and hops. Laps counts from the first lap.
            flight.LapsPlanned = op == "circuits" ? (touchAndGo ? laps : 1) : 0;
            flight.Laps = 1;
            flight.MidRoute = airborne;
            // Wraps the flyer with ground handling; ground receives the glow mask that
            // Airliner.Create uses.
            var flying = WithGround(flight, ops, template, out var ground, GlowMask.Flying);
            flight.Light = Airliner.Create(template, flying, Describe(flight), surface.HasValue, ground, Random.Range(0, int.MaxValue));
            flight.Light.Sound = EngineSound.SmallProp;
            // Cleared only after the Airliner exists, so readers of _flights never see a
            // half-built flight.
            flight.Loading = false;

            Verbose($"Light aircraft {Describe(flight)}{(airborne ? $", joined at {joinAlong / 1000f:F1} km" : "")}: " +
                $"{path.Length / 1000f:F1} km{(op == "circuits" ? $", {flight.LapsPlanned} circuit(s), {(rightHand ? "right" : "left")}-hand" : op == "tour" ? $" over {waypoints.Count} points" : "")}, " +
                $"cruise {path.CruiseY:F0} m.");
            return true;
        }

        /// a point along a path to join an airborne flight: away from the player, out of view and clear of other
        /// traffic; -1 when none is found.
        private float AirborneStart(FlightPath path, Vector3 player, float minDistance, float inViewMin)
        {
            // The window starts 600 m after rotation for paths that begin on the ground, and 300 m
            // in otherwise. It ends 1500 m before the earlier of the final approach and touchdown.
            // For example, rotation at 900, final at 12000 and touchdown at 14000 give 1500 to
            // 10500.
            var from = path.OnGroundAtStart ? path.RotateAt + 600f : 300f;
            var to = Mathf.Min(path.FinalStart, path.TouchdownAt) - 1500f;
            if (to <= from) return -1;

            // Positions of the other loaded flights, taken once before the tries.
            var airborne = _flights.Where(f => !f.Loading).Select(FlightPosition).ToList();
            // Up to 8 random tries; each one must pass all three checks below.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                var along = Random.Range(from, to);
                var xz = path.PositionXZ(along);
                var p = new Vector3(xz.x, path.HeightAt(along), xz.y);
                if ((p - player).magnitude < minDistance) continue;
                // Rejected when InCameraView reports the point in view with an out value under
                // inViewMin.
                if (InCameraView(p, out var angle) && angle < inViewMin) continue;
                if (airborne.Any(o => (o - p).magnitude < 800)) continue;
                return along;
            }
            return -1;
        }

        /// fun points nearby; enough random legs to make the count
        private List<Vector2> TourPoints(Vector3 from, float min, float max, int count)
        {
            // Points of interest in the ring between min and max are shuffled, and up to count of
            // them are taken.
            var points = _pois.Where(p => Flat(p.pos - from) > min && Flat(p.pos - from) < max).OrderBy(_ => Random.value)
                .Take(count).Select(p => new Vector2(p.pos.x, p.pos.z)).ToList();
            // Missing points are filled with random ones in random directions, between min and the
            // smaller of max and min + 6000.
            while (points.Count < count)
            {
                var heading = FlightPath.Dir(Random.Range(0f, 360f));
                points.Add(new Vector2(from.x, from.z) + heading * Random.Range(min, Mathf.Min(max, min + 6000)));
            }
            var center = new Vector2(from.x, from.z);
            var start = Random.Range(0f, 360f);
            // Sorts the points by heading around the start, measured from a random heading. This
            // makes the tour sweep around once instead of zigzagging. With a start of 90, headings
            // 100, 30 and 200 map to 10, 300 and 110, giving 100, 200, 30.
            return points.OrderBy(p => Mathf.Repeat(FlightPath.HeadingOf(p - center) - start, 360)).ToList();
        }

        /// <summary>
        /// Picks a helipad near the player and starts loading a helicopter model. True means the
        /// request was made; the actual plan happens later in the load callback.
        /// </summary>
        private bool TrySpawnHeli(float airShare)
        {
            var template = PickModel(HeliModels.Value);
            if (template is null) { _status = "None of the helicopter models are available."; return false; }
            if (_pads == null || _pads.Count == 0) return false;

            var radius = HeliRadiusKm.Value * 1000;
            var player = PlayerPosition;
            var nearby = _pads.Where(p => Flat(p.Position - player) < radius && !RunwayReservation.NearKeptClear(p.Position, KeepClearPad)).ToList();
            if (nearby.Count == 0) { _status = $"No helipad within {HeliRadiusKm.Value:F0} km for helicopters."; return false; }

            // Pads off the apron are three times as likely to be picked.
            var origin = Weighted(nearby, p => p.Apron ? 1f : 3f);
            var flight = new Flight { Craft = template, Type = TrafficType.Helicopter, SpawnedAt = Time.time, PlannedAt = origin.Position, FromPad = origin };
            // Listed right away with Loading still true, so the flight exists while its model
            // loads.
            _flights.Add(flight);

            var scene = _scene;
            Models.Request(this, template, loaded =>
            {
                // Drops a late callback when the flight was removed, the scene changed or the game
                // world is gone.
                if (!_flights.Contains(flight) || scene != _scene || GameWorld.Instance is null) return;
                if (loaded is null)
                {
                    _flights.Remove(flight);
                    return;
                }
                try
                {
                    // A failed or throwing plan removes the flight, so no Loading entry is left
                    // behind.
                    if (!PlanHeli(flight, loaded, airShare)) _flights.Remove(flight);
                }
                catch (Exception e)
                {
                    Log.LogWarning($"Couldn't plan a helicopter flight: {e}");
                    _flights.Remove(flight);
                }
            });
            return true;
        }

        /// <summary>
        /// Plans a transfer to another pad or a tour back to the same pad, and starts the
        /// helicopter on its pad or in the air. Unlike PlanGa, it fails whenever an airborne start
        /// finds no join point.
        /// </summary>
        private bool PlanHeli(Flight flight, AirlinerTemplate template, float airShare)
        {
            var origin = flight.FromPad;
            var player = PlayerPosition;
            var time = Time.time;
            var gear = template.GearHeight;

            var tour = UnityEngine.Random.value < HeliTourShare.Value;
            Helipad destination = origin;
            var waypoints = new List<Vector2>();
            if (!tour)
            {
                // A transfer target must be 3 to 40 km away, have no player within 300 m, be
                // outside keep-clear areas, and pass PadClear.
                var candidates = _pads.Where(p => p != origin && Flat(p.Position - origin.Position) > 3000f
                    && Flat(p.Position - origin.Position) < 40000 && !PlayerNear(p.Position, 300f, 300f) && !RunwayReservation.NearKeptClear(p.Position, KeepClearPad)
                    && PadClear(p, template)).ToList();
                if (candidates.Count == 0) tour = true;
                else destination = Weighted(candidates, p => p.Apron ? 1f : 3f);
            }
            if (tour)
            {
                waypoints = TourPoints(origin.Position, 2000, 10000, Random.Range(2, 4));
                destination = origin; // a loop: it lands back on its own pad
            }

            // The configured speed is varied by -8% to +5%.
            var speed = HeliSpeed.Value * Random.Range(0.92f, 1.05f);
            var agl = Random.Range(Mathf.Min(HeliMinAltitude.Value, HeliMaxAltitude.Value), Mathf.Max(HeliMinAltitude.Value, HeliMaxAltitude.Value));
            // This is the turn radius of a 25° banked turn, v²/(g·tan 25°), scaled by 0.6 with a
            // floor of 220 m. At 50 m/s: 2500 / 4.57 ≈ 547 × 0.6 ≈ 328 m; at 30 m/s the result is
            // about 118, so 220 is used.
            var turnRadius = Mathf.Max(220, speed * speed / (9.81f * Mathf.Tan(25f * Mathf.Deg2Rad)) * 0.6f);
            var path = FlightPath.Track(new Vector2(origin.Position.x, origin.Position.z), origin.Heading, waypoints,
                new Vector2(destination.Position.x, destination.Position.z), destination.Heading, turnRadius, 600);
            path.Climb = 0.18f;
            path.Descent = 0.15f;
            // The terrain floor uses 85% of the chosen height above ground as its clearance.
            path.BuildTerrainFloor(_runways, agl * 0.85f);
            var cruiseY = Mathf.Max(origin.Position.y, destination.Position.y) + agl;
            // The path starts at cruise height and ends at the destination pad's height.
            path.CruiseY = path.GroundStartY = cruiseY;
            path.GroundEndY = destination.Position.y;

            var surface = GroundHeight(origin.Position, null, 40, 120);
            // An airborne start is forced when no ground is found at the pad, or when the pad is
            // reserved within the next 40 s. It is also forced when the pad is not clear, or a
            // player is within 150 m horizontally and 100 m vertically.
            var airborne = Random.value < airShare || surface == null
                || !origin.IsFree(time, time + 40, 20f) || !PadClear(origin, template) || PlayerNear(origin.Position, 150f, 100);
            var joinAlong = 0f;
            if (airborne)
            {
                // RotateAt is zeroed before searching, so any window AirborneStart derives from it
                // starts near the beginning of the path.
                path.RotateAt = 0; // already in the air from the start of the path
                joinAlong = AirborneStart(path, player, 2000, 5000);
                if (joinAlong < 0) { _status = "No clear spot for a helicopter right now."; return false; }
            }

            // NaN as the start surface marks a flyer that does not start on the ground.
            var rotary = new HeliFlyer(path, gear, airborne ? float.NaN : surface.Value, destination.Position.y, false, cruiseY, speed);
            // Checked by the flyer on approach; colliders for which own returns true are not
            // counted against the pad.
            rotary.PadBlocked = (pad, own) => PlayerNear(pad, 100, 60) || RunwayReservation.NearKeptClear(pad, KeepClearPad) || !PadClearAt(pad, template, own);
            // GoArounds is read from the flyer each time a diversion is requested.
            rotary.Divert = (xz, heading) => DivertHeli(flight, template, xz, heading, agl, speed, rotary.GoArounds);
            if (airborne) rotary.StartAt(joinAlong);
            else origin.Reserve(time, time + 40);
            // Estimated arrival uses the remaining length at 75% of speed, never below 10 m/s,
            // plus 25 s for a pad start. For example, 12000 m at 40 m/s gives 400 + 25 s, so the
            // pad is held from 405 to 485 s ahead.
            var secondsToArrive = (path.Length - joinAlong) / Mathf.Max(10, speed * 0.75f) + (airborne ? 0 : 25);
            destination.Reserve(time + secondsToArrive - 20f, time + secondsToArrive + 60);

            flight.ToPad = destination;
            flight.Op = tour ? "tour" : "transfer";
            flight.MidRoute = airborne;
            flight.Light = Airliner.Create(template, rotary, Describe(flight), true, () => GlowMask.Flying, Random.Range(0, int.MaxValue));
            flight.Light.Sound = EngineSound.Helicopter;
            flight.Loading = false;
            Verbose($"Helicopter {Describe(flight)}{(airborne ? $", joined at {joinAlong / 1000f:F1} km" : " (on the pad)")}: " +
                $"{path.Length / 1000f:F1} km at {agl:F0} m above the ground, {speed:F0} m/s.");
            return true;
        }

        /// <summary>
        /// The sphere radius is at least 7 m, or 0.55 of the larger of length and span. Its bottom
        /// sits 1.2 m above the ground, and it is moved by the floating origin offset into scene
        /// coordinates. Only colliders with a rigidbody block the pad, so fixed scenery does not
        /// count.
        /// </summary>
        private static bool PadClear(Helipad pad, AirlinerTemplate template)
        {
            var game = GameWorld.Instance;
            if (game is null) return true;
            var surface = GroundHeight(pad.Position, null, 40, 120);
            // Returns true when there is no game world, and when no ground is found under the pad.
            if (surface == null) return true;
            var height = Mathf.Max(7, Mathf.Max(template.Length, template.Span) * 0.55f);
            foreach (var hit in Physics.OverlapSphere(new Vector3(pad.Position.x, surface.Value + 1.2f + height, pad.Position.z) - game.FloatingOriginOffset, height, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit == null || hit.attachedRigidbody == null) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same sphere as PadClear, built on the given pad height instead of a ground probe; it
        /// skips colliders that own accepts.
        /// </summary>
        private static bool PadClearAt(Vector3 pad, AirlinerTemplate template, Func<Collider, bool> own)
        {
            var game = GameWorld.Instance;
            if (game is null) return true;
            var height = Mathf.Max(7, Mathf.Max(template.Length, template.Span) * 0.55f);
            foreach (var hit in Physics.OverlapSphere(new Vector3(pad.x, pad.y + 1.2f + height, pad.z) - game.FloatingOriginOffset, height, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit == null || hit.attachedRigidbody == null) continue;
                if (own != null && own(hit)) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Near means within radius horizontally and less than above vertically, for any player.
        /// Any exception gives false.
        /// </summary>
        internal static bool PlayerNear(Vector3 absolute, float radius, float above)
        {
            try
            {
                var instance = FlightSceneScript.Instance;
                if (instance?.AllPlayers == null) return false;
                foreach (var player in instance.AllPlayers)
                {
                    if (player is null) continue;
                    var d = player.GlobalPosition - absolute;
                    if (Mathf.Abs(d.y) >= above) continue;
                    if (new Vector2(d.x, d.z).magnitude < radius) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// The pad is occupied: divert to a free pad nearby, or hold near it for a couple of go-arounds;
        /// null when there is nowhere left to land.
        private HeliDivert DivertHeli(Flight flight, AirlinerTemplate template, Vector2 xz, float heading,
            float agl, float speed, int goArounds)
        {
            // here has the blocked pad's height, or 0 when there is no pad.
            var blocked = flight.ToPad;
            var here = new Vector3(xz.x, blocked?.Position.y ?? 0, xz.y);
            var turnRadius = Mathf.Max(220, speed * speed / (9.81f * Mathf.Tan(25f * Mathf.Deg2Rad)) * 0.6f);
            // Of the pads 1.5 to 25 km away that pass the same checks as a transfer, the three
            // nearest are kept and one is chosen at random.
            var candidates = (_pads ?? new List<Helipad>()).Where(p => p != blocked && Flat(p.Position - here) > 1500
                && Flat(p.Position - here) < 25000 && !PlayerNear(p.Position, 300f, 300f) && !RunwayReservation.NearKeptClear(p.Position, KeepClearPad)
                && PadClear(p, template)).OrderBy(p => Flat(p.Position - here)).Take(3).ToList();

            Helipad destination;
            string reason;
            var waypoints = new List<Vector2>();
            if (candidates.Count > 0)
            {
                destination = candidates[Random.Range(0, candidates.Count)];
                reason = "diverting to " + destination.Label;
            }
            else if (blocked != null && goArounds <= 2)
            {
                destination = blocked;
                var center = new Vector2(blocked.Position.x, blocked.Position.z);
                var sideways = Random.value < 0.5f ? 90 : -90;
                // The hold goes 1500 m out to one side of the current heading, then 1800 m behind
                // the pad, before coming back in.
                waypoints.Add(center + FlightPath.Dir(heading + sideways) * 1500);
                waypoints.Add(center + FlightPath.Dir(heading + 180) * 1800);
                reason = "holding nearby";
            }
            else
            {
                Verbose($"Helicopter {Describe(flight)}: {blocked?.Label ?? "its pad"} is still occupied and there's nowhere else to land: flying away.");
                return null;
            }

            var cruiseY = Mathf.Max(destination.Position.y, here.y) + agl;
            var path = FlightPath.Track(xz, heading, waypoints,
                new Vector2(destination.Position.x, destination.Position.z), destination.Heading, turnRadius, 600);
            path.Climb = 0.18f;
            path.Descent = 0.15f;
            path.BuildTerrainFloor(_runways, agl * 0.85f);
            path.CruiseY = path.GroundStartY = cruiseY;
            path.GroundEndY = destination.Position.y;
            // Unlike the first plan, no pad-start time is added, because the flight is already in
            // the air.
            var secondsToArrive = path.Length / Mathf.Max(10, speed * 0.75f);
            destination.Reserve(Time.time + secondsToArrive - 20f, Time.time + secondsToArrive + 60);
            Verbose($"Helicopter {Describe(flight)}: {blocked?.Label ?? "its pad"} is occupied (you or a vehicle are on it), {reason}.");
            // Taken as the new target so that a later diversion treats this pad as the blocked
            // one.
            flight.ToPad = destination;
            return new HeliDivert { Track = path, EndSurface = destination.Position.y, CruiseY = cruiseY };
        }

        /// <summary>
        /// Appends every loaded, not destroyed flight to into, followed by the Ambient entries and
        /// every parked aircraft.
        /// </summary>
        internal void FillRegistry(List<(string name, string type, Vector3 position, float heading, float altitude, float speed)> into)
        {
            foreach (var flight in _flights)
            {
                var light = flight.Light;
                if (flight.Loading || light == null || light.Destroyed) continue;
                var type = flight.Type switch
                {
                    TrafficType.GeneralAviation => "GA",
                    TrafficType.Helicopter => "Helicopter",
                    TrafficType.Bizjet => "Bizjet",
                    TrafficType.Turboprop => "Turboprop",
                    _ => flight.Overflight ? "Overflight" : "Airliner"
                };
                // Built on first use and then cached in the flight; overflights also get the
                // flight level of their Transit path.
                var name = flight.RegistryName ?? (flight.RegistryName = Models.ShownName(flight.Craft) + (flight.Overflight ? " " + FlightLevel(flight.Transit) : ""));
                var position = light.AbsolutePosition;
                // The altitude reported is the absolute y of the position.
                into.Add((name, type, position, light.Heading, position.y, light.Speed));
            }
            Ambient.Fill(into);
            foreach (var parked in ParkedAircraft.All)
            {
                if (parked == null) continue;
                var position = parked.Absolute;
                // Parked aircraft report a speed of 0.
                into.Add((Models.ShownName(parked.Model), "Parked", position, parked.Heading, position.y, 0));
            }
        }
    }
}
