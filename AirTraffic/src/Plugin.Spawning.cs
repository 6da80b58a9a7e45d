using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Explosions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Valdaren.Shared;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Profiling;
using UnityEngine;

namespace AirTraffic
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// Why an overflight should be removed, or null while it should stay: it has no path, its flyer is done,
        /// it is past the overflight area and flying away from the player, or it is far beyond the area.
        private string OverflightReason(Vector3 position, FlightPath path, PuppetPhase phase)
        {
            if (path == null) return "lost its path";
            if (phase == PuppetPhase.Done) return "left the area";
            var player = PlayerPosition;
            var distance = Flat(position - player);
            float wasNear = OverflightArea;
            // The heading tested is the one at the path's start. A negative dot product means it
            // points away from the player, and that only counts once the flight is more than 2 km
            // outside the area.
            if (distance > wasNear + 2000f
                && Vector2.Dot(FlightPath.Dir(path.HeadingAt(0f)), new Vector2(player.x - position.x, player.z - position.z)) < 0f)
                return "left the area";
            // The limit allows for the lead-in at the path's cruise speed plus another 10 km, so
            // an inbound overflight isn't removed before it reaches the area.
            if (distance > wasNear + OverflightLeadIn(PathFlyer.CruiseSpeedOf(path)) + 10000f)
                return "out of range";
            return null;
        }

        /// How far along a transit this flight is, in metres from its start point, kept 1 km short of its end.
        private static float TransitDistance(Flight flight)
        {
            var transit = flight.Transit;
            var elapsed = Mathf.Max(0f, Time.time - flight.SpawnedAt);
            // With a start of 5000 m, 60 s elapsed and 230 m/s cruise, this gives 18 800 m, unless
            // that comes within 1 km of the transit's end.
            return Mathf.Min(flight.StartDistance + elapsed * PathFlyer.CruiseSpeedOf(transit), transit.Length - 1000f);
        }

        /// How far along a mid-route departure this flight is right now, estimated from the speed at its starting
        /// point and kept 7 km short of touchdown.
        private static float MidRouteDistance(Flight flight, FlightPath path)
        {
            var elapsed = Mathf.Max(0f, Time.time - flight.SpawnedAt);
            return Mathf.Min(
                flight.StartDistance + elapsed * PathFlyer.SpeedAt(path, flight.StartDistance),
                Mathf.Max(flight.StartDistance, path.TouchdownAt - 7000f));
        }

        /// Where a departure starts its roll: 40 m past the threshold, at gear height above it.
        private static Vector3 RunwayStart(RunwayEnd r, float gear)
        {
            var start = r.Threshold + r.Forward * 40f;
            return new Vector3(start.x, r.Threshold.y + gear, start.z);
        }

        /// Whether the path clears the terrain from s up to 3 km ahead, checked every 1.5 km. Where
        /// the ground height isn't known, only the spawn point is checked, against a safe height.
        private bool ClearOfTerrain(FlightPath path, float s)
        {
            // Samples at 0, 1.5 and 3 km. The spawn point (d = 0)
            // uses the spawn clearance and later samples use the ahead clearance.
            for (var d = 0f; d <= 3000f; d += 1500f)
            {
                // Samples past touchdown are clamped to it, so they repeat the touchdown point.
                var along = Mathf.Min(s + d, path.TouchdownAt);
                var high = path.HeightAt(along);
                var ground = TerrainMap.Height(path.PositionXZ(along), _runways);
                if (ground != null)
                {
                    if (high - ground.Value < (d == 0f ? SpawnTerrainClearance : AheadTerrainClearance)) return false;
                }
                else if (d == 0f && high < Mathf.Min(path.PeakHeight() - 1f, UnknownGroundSafeHeight)) return false;
            }
            return true;
        }

        /// Where the flight's aircraft is, or where it was planned while it has none.
        private static Vector3 FlightPosition(Flight f)
        {
            // A destroyed aircraft falls back to its planned position, like one not yet loaded.
            if (f.Light == null || f.Light.Destroyed) return f.PlannedAt;
            return f.Light.AbsolutePosition;
        }

        /// <summary>
        /// Both conditions must hold: inside the padded view and closer to the camera than
        /// `within`.
        /// </summary>
        internal static bool InView(Vector3 absolute, float within)
            => InCameraView(absolute, out float dist) && dist < within;

        /// Whether a point is in the main camera's view, with a margin around the screen, plus how far it is from
        /// the camera (float.MaxValue if there's no camera or world).
        private static bool InCameraView(Vector3 absolute, out float distance)
        {
            Camera cam = Camera.main;
            GameWorld world = GameWorld.Instance;
            if (cam == null || world == null)
            {
                distance = float.MaxValue;
                return false;
            }
            // Camera and physics work in coordinates relative to the floating origin, so the
            // offset is taken off first.
            Vector3 relative = absolute - world.FloatingOriginOffset;
            distance = (relative - cam.transform.position).magnitude;
            Vector3 view = cam.WorldToViewportPoint(relative);
            // z > 0 means in front of the camera. The x and y limits allow 15% of the screen
            // beyond each edge.
            return view.z > 0f && view.x > -0.15f && view.x < 1.15f && view.y > -0.15f && view.y < 1.15f;
        }

        /// The distance in plan view from a point to the segment between two others.
        private static float FlatDistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            var p = new Vector2(point.x, point.z);
            var start = new Vector2(a.x, a.z);
            var along = new Vector2(b.x - a.x, b.z - a.z);
            // The divisor is at least 1, so a segment whose ends meet in plan view doesn't divide
            // by zero. Then t is 0 and the result is the distance to a.
            float t = Mathf.Clamp01(Vector2.Dot(p - start, along) / Mathf.Max(along.sqrMagnitude, 1f));
            return (start + along * t - p).magnitude;
        }

        private void Spawn(string craft, Vector3 absolute, float heading, float speed, RunwayEnd origin,
            RunwayEnd destination, float midRouteDistance = 0f, FlightPath transit = null,
            TrafficType type = TrafficType.Airliner, AircraftProfile profile = null)
        {
            var flight = new Flight
            {
                Craft = craft,
                From = origin,
                To = destination,
                SpawnedAt = Time.time,
                PlannedAt = absolute,
                MidRoute = midRouteDistance > 0f && origin != null,
                StartDistance = midRouteDistance,
                Transit = transit,
                Type = type,
                // Falls back to what the type implies.
                Profile = profile ?? AircraftProfile.For(type),
            };
            _flights.Add(flight);
            // MidRoute requires a non-null origin, so origin.Label is safe here. Every flight that
            // isn't an overflight must have a destination, because its label is read below.
            string where = flight.Overflight ? "overflight" : (flight.MidRoute ? $"mid-route {origin.Label}"
                : origin != null ? $"departure {origin.Label}" : "arrival");
            Verbose($"Spawning {Models.DisplayName(craft)}"
                + (type == TrafficType.Airliner ? "" : $" as a {type}") + $": {where} -> "
                + (flight.Overflight
                    ? $"{FlightLevel(transit)}, heading {heading:000}, {transit.CruiseSpeedOverride:F0} m/s"
                    : destination.Label));
            SpawnLight(flight, absolute, heading, speed);
        }

        private void SpawnLight(Flight flight, Vector3 absolute, float heading, float speed)
        {
            // The scene is captured so the callback can tell if the scene changed while the model
            // loaded.
            var scene = _scene;
            // The flight is already in _flights while the model loads. Removing it from there, or
            // leaving the scene, makes this callback do nothing.
            Models.Request(this, flight.Craft, template =>
            {
                // Cancelled while the model loaded, or the scene changed.
                if (!_flights.Contains(flight) || scene != _scene || GameWorld.Instance == null)
                    return;
                if (template == null)
                {
                    _flights.Remove(flight);
                    return;
                }
                try
                {
                    float gearHeight = template.GearHeight;
                    Vector3 position = absolute;
                    bool groundKnown = true;
                    float startDistance = 0f;
                    FlightPath path;
                    RunwayEnd runway;
                    PathFlyer flyer;
                    IFlyer placed;
                    Func<int> nearbyPriority;
                    if (flight.Overflight)
                    {
                        // An overflight joins its transit where it would be by now, at cruise height, unless that's
                        // too close to the player.
                        path = flight.Transit;
                        startDistance = TransitDistance(flight);
                        var fixedPoint = path.PositionXZ(startDistance);
                        position = new Vector3(fixedPoint.x, path.CruiseY, fixedPoint.y);
                        // A mid-route minimum of 20 km keeps an overflight from appearing within
                        // 15 000 m of the player.
                        if ((position - PlayerPosition).magnitude < MidRouteMinDistanceKm.Value * 1000f * 0.75f)
                        {
                            Verbose($"Not spawning {Describe(flight)}: you're too close to where it would appear now.");
                            _flights.Remove(flight);
                            return;
                        }
                    }
                    else if (flight.MidRoute)
                    {
                        // The departure path is built from the runway start as if the flight had
                        // rolled from there, then joined further along.
                        position = RunwayStart(flight.From, gearHeight);
                        path = FlightPath.Departure(flight.From, flight.To, position, gearHeight, flight.Profile);
                        startDistance = MidRouteDistance(flight, path);
                        var now = path.PositionXZ(startDistance);
                        if ((new Vector3(now.x, path.HeightAt(startDistance), now.y) - PlayerPosition).magnitude
                            < MidRouteMinDistanceKm.Value * 1000f * 0.75f)
                        {
                            Verbose($"Not spawning {Describe(flight)}: you're too close to where it would appear now.");
                            _flights.Remove(flight);
                            return;
                        }
                    }
                    else if (flight.From != null)
                    {
                        // The runway's height is read straight down from the spawn spot; the threshold's recorded
                        // height stands in where nothing is hit.
                        float? ground = GroundHeight(absolute, null);
                        groundKnown = ground != null;
                        position = new Vector3(absolute.x,
                            (ground ?? flight.From.Threshold.y) + gearHeight,
                            absolute.z);
                        path = FlightPath.Departure(flight.From, flight.To, position, gearHeight, flight.Profile);
                    }
                    else
                    {
                        path = FlightPath.Arrival(flight.To, position, heading, gearHeight, flight.Profile);
                    }
                    // Only a real departure occupies a runway. Overflights and mid-route flights
                    // start airborne.
                    runway = flight.Overflight || flight.MidRoute ? null : flight.From;
                    // Refused rather than queued.
                    if (runway != null && RunwayReservation.Blocks(runway))
                    {
                        Verbose($"Not spawning {Describe(flight)}: the runway is kept clear for a player.");
                        _flights.Remove(flight);
                        return;
                    }
                    if (flight.From != null && !flight.MidRoute && !flight.Overflight)
                    {
                        // Nothing may sit at the spawn spot or on the runway ahead of it.
                        string blocked = Occupied(position, Mathf.Max(25f, template.Length * 0.75f))
                            ? "something" : RunwayGuard.Blocked(null, null,
                            position - flight.From.Forward * 40f - Vector3.up * gearHeight,
                            flight.From.Heading, 120f,
                            RunwayGuard.HalfWidth(flight.Profile), position.y - gearHeight, out _);
                        if (blocked != null)
                        {
                            Verbose($"Not spawning {Describe(flight)}: {blocked} on the runway.");
                            _flights.Remove(flight);
                            return;
                        }
                    }
                    flyer = new PathFlyer(path, speed, heading, position);
                    // Departures and arrivals start at the beginning of their path; only joined
                    // flights are advanced.
                    if (startDistance > 0f) flyer.StartAt(startDistance);
                    placed = WithGround(flight, flyer, template, out nearbyPriority);
                    // A false groundKnown tells the aircraft its runway height was estimated.
                    flight.Light = Airliner.Create(template, placed, Describe(flight), groundKnown, nearbyPriority);
                    flight.Light.Sound = SoundFor(flight.Type);
                    // Loading is cleared only once the aircraft exists. Any failure instead
                    // removes the flight.
                    flight.Loading = false;
                    Verbose($"Flight path for {Describe(flight)}: {path.Length / 1000f:F1} km, gear height {gearHeight:F1} m"
                        + (flight.MidRoute || flight.Overflight ? $", joined at {startDistance / 1000f:F1} km."
                            : groundKnown ? "." : " (runway height estimated until it's loaded)."));
                }
                catch (Exception e)
                {
                    Log.LogWarning($"Couldn't place a lightweight airliner ({e}).");
                    _flights.Remove(flight);
                }
            });
        }

        /// Whether any traffic or aircraft collider lies within the radius of this absolute point.
        private static bool Occupied(Vector3 absolute, float radius)
        {
            // The shared buffer is cleared as it's read.
            int count = Physics.OverlapSphereNonAlloc(absolute - GameWorld.Instance.FloatingOriginOffset, radius, OverlapHits, ~0,
                QueryTriggerInteraction.Ignore);
            bool occupied = false;
            // The loop never stops early, so every slot this query filled is set back to null,
            // even after a hit has been found.
            for (int i = 0; i < count; i++)
            {
                var hit = OverlapHits[i];
                OverlapHits[i] = null;
                if (!occupied && hit != null && (PathFlyer.IsTraffic(hit) || hit.GetComponentInParent<Assets.Scripts.Craft.AircraftScript>() != null))
                    occupied = true;
            }
            return occupied;
        }

        /// The height of the nearest ground straight down from above this absolute point, skipping traffic,
        /// aircraft and whatever ignore picks out, or null if nothing is hit.
        internal static float? GroundHeight(Vector3 absolute, Func<Collider, bool> ignore, float above = 300f, float depth = 1500f)
        {
            if (GameWorld.Instance == null)
                return null;
            Vector3 relative = new Vector3(absolute.x, absolute.y + above, absolute.z) - GameWorld.Instance.FloatingOriginOffset;
            // Unity doesn't order RaycastNonAlloc results, so the nearest hit is found by
            // comparing distances. The ray starts `above` metres over the point and reaches
            // `depth` down: with the defaults, from 300 m above to 1200 m below it.
            int count = Physics.RaycastNonAlloc(relative, Vector3.down, RayHits, depth, ~0, QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            float? best = null;
            for (int i = 0; i < count; i++)
            {
                var hit = RayHits[i];
                if (hit.collider == null || PathFlyer.IsTraffic(hit.collider)) continue;
                if (ignore != null && ignore(hit.collider)) continue;
                // Aircraft colliders aren't ground.
                if (hit.collider.GetComponentInParent<Assets.Scripts.Craft.AircraftScript>() != null) continue;
                if (hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    // The hit is in scene coordinates, so the origin offset is added back to give
                    // an absolute height.
                    best = hit.point.y + GameWorld.Instance.FloatingOriginOffset.y;
                }
            }
            return best;
        }

        /// Creates an explosion through the flight scene, in single player only; a failure is logged once.
        internal static void CreateExplosion(string prefab, Vector3 framePosition, float scale)
        {
            try
            {
                var main = FlightSceneScript.Instance;
                // Explosions are made only in single player. Otherwise nothing happens and nothing
                // is logged.
                if (main == null || !IsSinglePlayer) return;
                main.CreateExplosion(prefab, framePosition, scale, null, null, null, default(ExplosiveWeaponImpactType));
            }
            catch (Exception e)
            {
                LogOnce("explosion", $"Couldn't create an explosion: {e.Message}");
            }
        }

        /// Logs a warning once per key.
        internal static void LogOnce(string key, string message)
        {
            SharedLog.Once(key, message, LogLevel.Warning);
        }

        internal static void InfoOnce(string key, string message)
        {
            SharedLog.Once(key, message, LogLevel.Info);
        }

        private void DespawnAll()
        {
            // A copy is walked, so the loop isn't disturbed if despawning changes _flights. A
            // failure with one flight is logged and the rest still go.
            foreach (Flight flight in _flights.ToList())
            {
                try
                {
                    if (flight.Light != null) flight.Light.Despawn();
                    ReleaseStand(flight);
                }
                catch (Exception e) { LogOnce("despawn-all", $"Couldn't despawn a flight: {e.Message}"); }
            }
            // Cleared afterwards, so flights that failed to despawn are dropped too.
            _flights.Clear();
            Ambient.DespawnAll();
        }

        /// Where an arrival starts: 6 km before its final approach, as high above the threshold as the glide over
        /// the final and the descent over those 6 km take it.
        private static Vector3 ArrivalStart(RunwayEnd r, AircraftProfile profile)
        {
            float gradient = profile.GlideGradient;
            float far = profile.FinalLength + 6000f;
            // With a 10 km final at a 0.05 glide and a 0.03 descent, the start is 16 km out and
            // 500 + 180 + 5 = 685 m above the threshold.
            float high = r.Threshold.y + profile.FinalLength * gradient + 6000f * profile.DescentGradient + 5f;
            Vector3 position = r.Threshold - r.Forward * far;
            return new Vector3(position.x, high, position.z);
        }

        private static float Flat(Vector3 v)
        {
            return new Vector2(v.x, v.z).magnitude;
        }

        private string Describe(Flight f)
        {
            return Models.DisplayName(f.Craft) + " (" + RouteLabel(f, " -> ") + ")";
        }

        /// The flight's route as plain text, with the given arrow between its ends.
        private static string RouteLabel(Flight f, string arrow)
        {
            if (f.Overflight)
                return $"Overflight {FlightLevel(f.Transit)} {f.Transit.HeadingAt(0f):000}°";
            if (f.Type == TrafficType.Helicopter)
            {
                if (f.FromPad == null) return "Helicopter";
                if (f.ToPad == null) return "Helicopter at " + f.FromPad.Label;
                return f.Op == "tour" ? "Tour from " + f.FromPad.Label
                    : f.FromPad.Label + arrow + f.ToPad.Label;
            }
            if (f.Type == TrafficType.GeneralAviation)
            {
                if (f.From == null) return "Light aircraft";
                if (f.Op == "circuits") return f.From.Label + " circuits"
                    + (f.LapsPlanned > 1 ? $" {Mathf.Max(1, f.Laps)}/{f.LapsPlanned}" : "");
                if (f.To == null) return "From " + f.From.Label;
                return f.Op == "tour" ? "Tour " + f.From.Label + arrow + f.To.Label
                    : f.From.Label + arrow + f.To.Label;
            }
            string prefix = f.Type == TrafficType.Bizjet ? "Bizjet " : (f.Type == TrafficType.Turboprop ? "Turboprop " : "");
            // A flight on the ground without a departure runway yet shows its stand.
            if (f.GroundOps != null && f.GroundOps.OnGroundOps && f.Stand != null
                && f.GroundOps.DepartureRunway == null)
                return prefix + (f.GroundOps.Phase == PuppetPhase.Parked
                    ? "Parked at " : "Taxiing to ") + f.Stand.Label;
            // A flight with neither a destination nor an origin shows just its prefix.
            if (f.To == null) return prefix + f.From?.Label;
            return prefix + (f.From != null ? f.From.Label + arrow + f.To.Label : "Arriving " + f.To.Label);
        }

        /// The path's cruise height as a flight level, in hundreds of feet.
        private static string FlightLevel(FlightPath path)
        {
            // A cruise height of 10 668 m is 35 000 ft, which shows as FL350.
            return $"FL{Mathf.RoundToInt(path.CruiseY / FeetToMetres / 100f):000}";
        }

        /// <summary>
        /// Gives no rows while there's no instance.
        /// </summary>
        public static Func<IEnumerable<ValueTuple<string, string>>> BrasaTorStatus
            => () => _instance?.StatusRows() ?? Enumerable.Empty<ValueTuple<string, string>>();

        /// <summary>
        /// Each action looks up _instance when it runs, so the menu works after the plugin instance
        /// is replaced.
        /// </summary>
        public static IEnumerable<ValueTuple<string, Action>> BrasaTorActions => new[]
        {
            ("Spawn Departure", new Action(() => _instance?.SpawnFromMenu(() => _instance.TrySpawn(true)))),
            ("Spawn Arrival", new Action(() => _instance?.SpawnFromMenu(() => _instance.TrySpawn(false)))),
            ("Spawn Mid-Route", new Action(() => _instance?.SpawnFromMenu(() => _instance.TrySpawnMidRoute()))),
            ("Spawn Overflight", new Action(() => _instance?.SpawnFromMenu(() => _instance.TrySpawnOverflight(true, true)))),
            ("Spawn Light Aircraft", new Action(() => _instance?.SpawnFromMenu(() => _instance.TrySpawnGa(0.5f)))),
            ("Spawn Helicopter", new Action(() => _instance?.SpawnFromMenu(() => _instance.TrySpawnHeli(0.5f)))),
            ("Spawn Taxiing Departure", new Action(() => _instance?.SpawnFromMenu(() => _instance.TrySpawnGroundDeparture(true)))),
            ("Despawn All", new Action(() => _instance?.DespawnAll())),
            ("Reload Runways", new Action(() => _instance?.ReloadRunways())),
            ("Clear Model Cache", new Action(() =>
            {
                if (_instance != null) _instance._status = ModelCache.Clear();
            })),
        };

        private void SpawnFromMenu(Func<bool> spawn)
        {
            // Spawning needs the scene, the local player and the loaded runways.
            if (_scene == null || _scene.LocalPlayer == null || _runways == null)
            {
                _status = "Not ready yet: runways load a few seconds into a flight.";
                return;
            }
            try
            {
                // Clears the status line once one actually spawns.
                if (spawn()) _status = "";
            }
            catch (Exception e)
            {
                _status = "Couldn't spawn (see the log).";
                LogOnce("menu-spawn", $"Spawning from the menu failed: {e}");
            }
        }

        private void ReloadRunways()
        {
            if (_scene == null) return;
            try
            {
                LoadRunways(true);
                _status = $"{_runways.Count} runway ends loaded.";
            }
            catch (Exception e)
            {
                _status = "Couldn't load the runways (see the log).";
                LogOnce("reload-runways", $"Reloading the runways failed: {e}");
            }
        }

        private static string Stat(ProfilerRecorder r, bool nanoseconds = false)
        {
            if (!r.Valid || r.Count == 0) return "n/a";
            // Nanosecond readings are shown in milliseconds: 2 500 000 ns gives "2.5 ms".
            return nanoseconds ? $"{r.LastValue / 1e6:F1} ms" : r.LastValue.ToString("N0");
        }
    }
}
