/*
 * Runs the airliner traffic for a flight scene, once per Tick and once per LateUpdate. Tick resets
 * every piece of per-scene state when the flight scene object changes, and does nothing but
 * restore the game's AI spawning while there is no scene, player or matching map. Otherwise it
 * loads the runways after a delay, reloads them when more start locations appear, and on a timed
 * spawn check adds arrivals, departures, mid-route airliners and overflights. Monitor then removes
 * flights that are gone, out of range, landed or too old. The spawn methods reserve runway time
 * windows that later spawn checks test against, and the stock AI setting is saved against one
 * specific manager instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.AI;
using BepInEx;
using UnityEngine;

namespace AirTraffic
{
    public partial class Plugin : BaseUnityPlugin
    {
        private void Tick()
        {
            var scene = FlightSceneScript.Instance;
            // This is a reference comparison, so the reset also runs when the scene becomes null,
            // for example on leaving flight, and again when a new scene appears.
            if (scene != _scene)
            {
                // A new flight scene: everything spawned for the previous one goes with it.
                _scene = scene;
                // Light objects are destroyed before the list is cleared, because afterwards
                // nothing refers to them any more.
                foreach (var p in _flights)
                    if (p.Light != null) Destroy(p.Light.gameObject);
                _flights.Clear();
                _runways = null;
                _runwaySignature = null;
                RunwayDb.ClearLocationCache();
                RunwayGuard.Runways = null;
                _pads = null;
                _fillUntil = 0f;
                _nextOverflight = 0f;
                _sceneStart = Time.time;
                // -1 means no count has been recorded yet, so the first locations check after
                // loading cannot mistake the first count for a change.
                _registeredLocations = -1;
                // Forgetting both the saved setting and the manager makes ApplyStockAi record the
                // setting afresh from whatever manager the new scene has.
                _savedStockAi = null;
                _aiManager = null;
                _lastAirliner = null;

                TemplateCache.ClearScene();
                WorldModels.ForgetFailures();

                // The contrails are part of the planes that spawned them.
                Contrails.Clear();

                ParkedAircraft.Clear();
                Ambient.Clear();

                // The ground traffic dies with its objects; its engine sounds go with them.
                ClearGround();
                EngineSounds.StopAll();

                // The reservations name runways in a scene that no longer exists.
                RunwayReservation.Clear();
            }

            // Pause menu, aircraft switching: nothing to do without a scene, a player and a known runway set.
            if (scene == null || scene.LocalPlayer == null || Game.Instance?.CurrentMap?.MapId != MapId)
            {
                // This writes back only if a setting was saved and the same manager is still
                // there, so calling it on every idle tick costs nothing.
                RestoreStockAi();
                return;
            }

            // Recomputed on every tick, because players can join or leave during a scene.
            IsSinglePlayer = Session.ComputeSinglePlayer(scene);

            // Only the host touches the stock AI. Passing false restores any setting saved
            // earlier, so the game's spawning returns as soon as our traffic stops replacing it.
            if (IsHost) ApplyStockAi(OurTrafficReplacesStockAi());

            // Runways load 5 seconds after the scene starts. With InitialFill on, a 90-second fill
            // window begins, during which spawn checks run every second instead of every four.
            if (_runways == null && Time.time - _sceneStart > 5f)
            {
                LoadRunways();
                _fillUntil = InitialFill.Value ? Time.time + 90f : 0f;
            }
            else if (_runways != null && Time.time >= _nextLocationsCheck)
            {
                // Checked every 10 seconds. A negative count is treated as unknown, and a reload
                // happens only when both the previous and the current counts are known and differ,
                // for example 12 and then 14.
                _nextLocationsCheck = Time.time + 10f;
                int now = RunwayDb.RegisteredCount(MapId);
                if (_registeredLocations >= 0 && now >= 0 && now != _registeredLocations)
                {
                    Log.LogInfo("More start locations were registered: loading the runways again.");
                    LoadRunways();
                }

                // Recorded even when no reload happened, so the next check compares against this
                // count.
                _registeredLocations = now;
            }

            // Called even before the runways load, with a null list.
            RunwayReservation.Tick(_runways, KeepRunwayClear.Value);

            Monitor();

            if (_runways != null && Time.time >= _nextSpawnCheck)
            {
                // Overflights are counted separately. Only airliner types that are not in a ground
                // phase count toward TargetCount, so parked or taxiing planes do not block new
                // arrivals and departures.
                int overflights = _flights.Count(f => f.Overflight);
                int arrivingOrDeparting = _flights.Count(f => !f.Overflight && IsAirlinerKind(f.Type) && !IsGroundPhase(f));
                bool spawn = Enabled.Value && arrivingOrDeparting < TargetCount.Value;
                // Fill stays on only while a need remains. For example, with TargetCount 6, four
                // active flights and the overflights already full, fill continues. Once neither
                // spawn nor missing overflights apply, _fillUntil is zeroed and the fill window
                // cannot resume.
                bool fill = Time.time < _fillUntil && (spawn || overflights < OverflightCount.Value);
                if (!fill) _fillUntil = 0f;
                _nextSpawnCheck = Time.time + (fill ? 1f : 4f);

                if (spawn)
                {
                    // Either one already part of the way along its route, or one arriving or departing.
                    float share = fill ? InitialMidRouteShare.Value : MidRouteShare.Value;
                    // Short-circuit order: a mid-route spawn is tried with probability share. If
                    // it is not tried, or it fails, TrySpawn runs, picking a departure with
                    // probability DepartureShare. The status text is cleared only on success.
                    if ((UnityEngine.Random.value < share && TrySpawnMidRoute()) ||
                        TrySpawn(UnityEngine.Random.value < DepartureShare.Value))
                        _status = "";
                }

                // And a few kept passing overhead at cruise level.
                if (overflights < OverflightCount.Value && Time.time >= _nextOverflight &&
                    TrySpawnOverflight(fill, false)) _nextOverflight = Time.time + (fill ? 0f : UnityEngine.Random.Range(4f, 16f));
            }

            // Separate try blocks keep a failure in small traffic from stopping ground traffic,
            // and the reverse. LogOnce keys keep a repeating exception from flooding the log.
            if (_runways != null)
            {
                try
                {
                    RunwaySurvey.Tick(_runways, PlayerPosition);
                    RunwayTerrain.Tick(_runways);
                    TickSmallTraffic();
                }
                catch (Exception ex)
                {
                    LogOnce("small-traffic", $"Light aircraft / helicopter spawning failed: {ex}");
                }

                try
                {
                    TickGround();
                }
                catch (Exception ex)
                {
                    LogOnce("ground-traffic", $"Ground traffic failed: {ex}");
                }
            }

            // Parked and ambient traffic are ticked even without runways. The flag tells them
            // whether the airliner side is set up.
            bool airlinersPlaced = _runways != null;
            ParkedAircraft.Tick(this, _runways, _locationPoints, airlinersPlaced && ParkedEnabled.Value);
            Ambient.Tick(this, PlayerPosition, _runways, _pois, airlinersPlaced);
        }

        // The lights are drawn after the cameras' own rendering: see AirLights.
        private void LateUpdate()
        {
            // Each draw has its own try, so a failure in the lights still lets the contrails draw.
            try { AirLights.Draw(); }
            catch (Exception ex) { LogOnce("lights-draw", $"Drawing airliner lights failed: {ex}"); }

            try { Contrails.Draw(); }
            catch (Exception ex) { LogOnce("contrails-draw", $"Drawing contrails failed: {ex}"); }
        }

        private void Monitor()
        {
            // Despawn distance in metres is 1.6 times the configured radius; for example RadiusKm
            // 50 gives 80,000 m.
            float despawnRange = RadiusKm.Value * 1000f * 1.6f;
            // The loop runs backward because flights are removed during it. The index guard skips
            // any position that removals have already pushed past the end of the list.
            for (int i = _flights.Count - 1; i >= 0; i--)
            {
                if (i >= _flights.Count) continue;
                Flight flight = _flights[i];
                if (flight.Loading)
                {
                    // not yet ready; one that never finishes loading is given up on
                    if (Time.time - flight.SpawnedAt > 60f) _flights.RemoveAt(i);
                    continue;
                }
                MonitorLight(flight, despawnRange);
            }
        }

        private void MonitorLight(Flight flight, float despawnRange)
        {
            Airliner light = flight.Light;
            if (light == null || light.Destroyed)
            {
                // Missing and destroyed lights are both dropped, and any stand they held is
                // released so it can be used again.
                Verbose($"{Describe(flight)} is gone ({(light == null ? "removed" : "destroyed")}).");
                _flights.Remove(flight);
                ReleaseStand(flight);
                return;
            }

            // A plane left on a runway that is kept clear for a player is taken away.
            if (RunwayReservation.Any && (flight.GroundOps == null || !flight.GroundOps.HoldingShort) &&
                OnKeptClearRunway(flight, light))
            {
                // This check runs only while some runway is kept clear. A plane holding short is
                // exempt, because it is not on the runway itself.
                Verbose($"Removing {Describe(flight)}: left the runway, which is kept clear for a player.");
                _flights.Remove(flight);
                ReleaseStand(flight);
                light.Despawn();
                return;
            }

            // Flights in ground operations are handled entirely by MonitorGround and skip the
            // range, landing and time checks below.
            if (flight.GroundOps != null && flight.GroundOps.OnGroundOps)
            {
                MonitorGround(flight, flight.GroundOps);
                return;
            }

            string reason = null;
            float removeAfter = 0f;

            // Light aircraft and helicopters use their own radius with the same 1.6 factor.
            if (flight.Type == TrafficType.GeneralAviation) despawnRange = GaRadiusKm.Value * 1000f * 1.6f;
            else if (flight.Type == TrafficType.Helicopter) despawnRange = HeliRadiusKm.Value * 1000f * 1.6f;

            PathFlyer flyer = light.PathFlyer;
            // Reasons are checked in order, and the first one that matches wins: a cancelled path,
            // then the overflight rule, then range, then landing. A cancelled path is removed at
            // once if RemoveNow is set, otherwise after 3 seconds.
            if (flyer?.Cancelled != null)
            {
                reason = flyer.Cancelled;
                removeAfter = flyer.RemoveNow ? 0f : 3f;
            }
            else if (flight.Overflight)
            {
                // Overflights are never range-checked here; OverflightReason decides alone, and
                // may return null to keep the flight.
                reason = OverflightReason(light.AbsolutePosition, flyer?.Path, light.Phase);
            }
            else if ((light.AbsolutePosition - PlayerPosition).magnitude > despawnRange)
            {
                reason = "out of range";
            }
            else if (light.Phase == PuppetPhase.Done)
            {
                reason = "landed";
                removeAfter = 3f;
            }

            // A hard cap in time as well as distance.
            if (reason == null && Time.time - flight.SpawnedAt > 2700f) reason = "flight too long";
            if (reason != null)
            {
                Verbose($"Despawning {Describe(flight)}: {reason}.");
                _flights.Remove(flight);
                ReleaseStand(flight);
                // The flight leaves the list at once, but the object itself goes only after
                // removeAfter seconds: 3 for a landing, so the end of the rollout stays visible.
                light.Despawn(removeAfter);
            }
        }

        // On the ground (or rolling) on a runway kept clear, and out of the player's view.
        private static bool OnKeptClearRunway(Flight flight, Airliner a)
        {
            // Helicopters and overflights are never treated as blocking a runway kept clear.
            if (flight.Overflight || flight.Type == TrafficType.Helicopter) return false;
            // Only phases on the ground or in the takeoff and landing rolls qualify; every
            // airborne phase returns false.
            switch (a.Phase)
            {
                case PuppetPhase.TakeoffRoll:
                case PuppetPhase.Rollout:
                case PuppetPhase.Done:
                case PuppetPhase.Taxi:
                case PuppetPhase.Parked:
                    break;
                default:
                    return false;
            }
            var p = a.AbsolutePosition;
            // The plane is removed only where the player is not looking, so it never vanishes in
            // plain sight.
            return RunwayReservation.OnKeptClearRunway(p) && !InView(p, 4000f);
        }

        // Our own flights, for the runway guard.
        private void ListTrafficForGuard(List<RunwayGuard.Traffic> into)
        {
            // Flights whose light is missing or destroyed are skipped, so the guard only sees
            // objects that still exist.
            for (int i = 0; i < _flights.Count; i++)
            {
                Flight f = _flights[i];
                if (f.Light != null && !f.Light.Destroyed)
                    into.Add(new RunwayGuard.Traffic { Flyer = f.Light.Flyer, Path = f.Light.PathFlyer, Position = f.Light.AbsolutePosition });
            }
        }

        // Loads the map's runway ends. An unchanged set is kept, and only the helipads and points of
        // interest are refreshed; a forced reload forgets the cached start locations first.
        private void LoadRunways(bool force = false)
        {
            // Clearing the location cache first makes the load below read the start locations
            // afresh.
            if (force) RunwayDb.ClearLocationCache();
            var ends = RunwayDb.Load(MapId, ExcludedRunways.Value);
            // The count is recorded here so that Tick's 10-second check compares against this load
            // and not against an older one.
            _registeredLocations = RunwayDb.RegisteredCount(MapId);
            _nextLocationsCheck = Time.time + 10f;

            // If the signature matches, the existing list is kept. Only locations, points of
            // interest and helipads are refreshed, and a refresh failure is only logged.
            string signature = RunwaySignature(ends);
            if (!force && _runways != null && signature == _runwaySignature)
            {
                Log.LogInfo("Air Traffic: the runways are the same as before; keeping them.");

                try
                {
                    _locations = RunwayDb.AllLocations(MapId);
                    _pois = Helipads.PointsOfInterest(_locations);
                    // Dynamic locations are left out of the points passed to parked aircraft.
                    _locationPoints = _locations.Where(l => !l.IsDynamicLocation).Select(l => l.Position).ToList();

                    // Helipads already known are kept; new ones are added.
                    if (_pads != null)
                    {
                        // New helipads are recognised by label; one whose label is already known
                        // is not added again. If no pads were loaded yet, nothing is added here.
                        foreach (Helipad pad in Helipads.Load(_locations))
                            if (_pads.All(p => p.Label != pad.Label)) _pads.Add(pad);
                    }
                }
                catch (Exception ex) { Log.LogWarning($"Couldn't refresh helipads and points of interest: {ex.Message}"); }

                return;
            }
            // The signature is stored before the list is replaced, so the next unforced load with
            // the same set takes the keep branch.
            _runwaySignature = signature;

            _runways = ends;
            RunwayGuard.Runways = _runways;

            // Small-traffic and ground data depend on the runway list, so they are reloaded after
            // it is set.
            LoadSmallTrafficData();
            LoadGroundData();
        }

        // Label, threshold, heading, length and whether a reciprocal end exists.
        private static string RunwaySignature(List<RunwayEnd> ends)
        {
            // One entry per end, formatted to fixed precision so that tiny float differences don't
            // count as a change. For example, label 09, threshold (12.34, 5.0, -7.06), heading 90,
            // length 3000 with a reciprocal gives "09|12.3,5.0,-7.1|90.0|3000r;".
            var sb = new System.Text.StringBuilder(ends.Count * 48);
            foreach (var e in ends)
                sb.Append(e.Label).Append('|').Append(e.Threshold.x.ToString("F1")).Append(',')
                  .Append(e.Threshold.y.ToString("F1")).Append(',').Append(e.Threshold.z.ToString("F1"))
                  .Append('|').Append(e.Heading.ToString("F1")).Append('|').Append(e.Length.ToString("F0"))
                  .Append(e.Reciprocal != null ? 'r' : '-').Append(';');
            return sb.ToString();
        }

        // Whether the in-game traffic is to make way for ours
        private bool OurTrafficReplacesStockAi()
        {
            // Replaces the stock AI only for the host of a single-player session, and only if
            // stock AI is not kept by the settings.
            if (!Enabled.Value || KeepStockRandomAi.Value || !IsHost || !IsSinglePlayer) return false;
            // With no airliners and no overflights configured there is nothing to replace the
            // stock traffic with.
            return TargetCount.Value + OverflightCount.Value > 0;
        }

        // Switches the game's own AI spawning off, remembering the setting it had.
        private void ApplyStockAi(bool off)
        {
            var ai = AiManagerScript.Instance;
            if (ai == null) return;
            // A different manager instance means the saved setting belonged to the old one, so it
            // is discarded without being written back.
            if (ai != _aiManager) { _aiManager = ai; _savedStockAi = null; }

            if (off)
            {
                // Saved only the first time, so later calls do not overwrite the original setting
                // with the true that was set here.
                if (_savedStockAi == null) _savedStockAi = ai.DisableAiSpawning;
                if (!ai.DisableAiSpawning) ai.DisableAiSpawning = true;
            }
            else RestoreStockAi();
        }

        // Only while the manager is still the one we changed, and only as host.
        private void RestoreStockAi()
        {
            if (_savedStockAi == null) return;
            var ai = AiManagerScript.Instance;
            // If the manager changed or this is not the host, the saved value is dropped without
            // being written.
            if (ai != null && ai == _aiManager && IsHost) ai.DisableAiSpawning = _savedStockAi.Value;
            _savedStockAi = null;
        }

        // The airliner crafts from the settings that are craft files, available and not failed.
        private static List<string> OwnCrafts()
        {
            var result = new List<string>();
            try
            {
                // Any exception from parsing or lookup leaves the ids gathered so far and is
                // logged only once.
                foreach (string id in Models.Parse(Crafts.Value))
                    if (Models.IsCraftFile(id) && Models.Available(id) && !Models.HasFailed(id)) result.Add(id);
            }
            catch (Exception e) { LogOnce("crafts", $"Couldn't look up the airliner crafts: {e.Message}"); }
            return result;
        }

        // The craft for the next plane: one of ours; failing that, a bundled one or the game's own airliner.
        private string PickCraft()
        {
            var own = OwnCrafts();
            string craft;
            string why;
            // A random entry, each with equal chance. The bundled crafts and the fallback are used
            // only when the player's list yields none.
            if (own.Count > 0) { craft = own[UnityEngine.Random.Range(0, own.Count)]; why = "from your Crafts folder"; }
            else
            {
                // The first bundled craft that is available, in the order Bundled.All returns
                // them.
                craft = Bundled.All().FirstOrDefault(Models.Available);
                why = "bundled with Air Traffic";
                if (craft == null && Models.Available(FallbackAirliner))
                {
                    craft = FallbackAirliner;
                    why = "the game's own model (fallback: no airliner craft could be baked)";
                }
                if (craft == null)
                {
                    _status = "No airliner model is available.";
                    return null;
                }
            }

            // Logged only when the model changes, not on every spawn.
            if (_lastAirliner != craft)
            {
                _lastAirliner = craft;
                Log.LogInfo($"Airliner model: {Models.DisplayName(craft)}, {why}.");
            }

            return craft;
        }

        // No other player near the runway (in multiplayer), and nothing blocking it.
        private bool RunwayClearForNewTraffic(RunwayEnd r, AircraftProfile profile, float length)
        {
            // In multiplayer, a runway with another player within 1000 of it is not used for new
            // traffic.
            if (!IsSinglePlayer && RunwayGuard.OtherPlayerNear(r, 1000f)) return false;
            // Checks no more than the runway's own length. A null result means nothing is blocking
            // it.
            return RunwayGuard.RunwayBlocked(r, Mathf.Min(r.Length, length), profile) == null;
        }

        // Whether an arrival due at the given time can have the runway.
        private static bool ArrivalSlot(RunwayEnd r, float at)
        {
            // The arrival window runs from 25 seconds before the due time to 45 seconds after it.
            // If the window is free, the arrival is allowed outright.
            if (r.IsFree(at - 25f, at + 45f, 20f)) return true;
            if (!RunwayReservation.HasWindow(r)) return false;
            // With a reservation window but no conflict at that time, the runway's slots must
            // still be free for the same arrival window.
            if (!RunwayReservation.ArrivalConflicts(r, at))
                return Schedule.SlotsFree(r.Slots, Time.time, at - 25f, at + 45f, 20f);

            // When there is a conflict, up to 20 candidate slots 15 seconds apart are tried,
            // starting after the reservation sequence. Each slot's window starts 135 seconds
            // before the slot; for example a slot at 100 checks from -35 to 145.
            float slot = RunwayReservation.SequenceAfter(r);
            for (int i = 0; i < 20; i++, slot += 15f)
            {
                if (r.IsFree(slot - 25f - 110f, slot + 45f, 20f)) return true;
            }
            return false;
        }

        // A departure from a free runway near the player, or an arrival to one.
        private bool TrySpawn(bool departure)
        {
            TrafficType type = PickAirlinerType();
            string craft = PickCraft(type);
            if (craft == null) return false;

            AircraftProfile profile = AircraftProfile.For(type);
            float radius = RadiusKm.Value * 1000f;
            Vector3 player = PlayerPosition;
            float now = Time.time;
            // Seconds to reach rotation speed, plus 15 seconds. For example, 75 / 2.5 + 15 = 45
            // seconds of runway time reserved for a departure.
            float rollTime = profile.RotateSpeed / profile.TakeoffAcceleration + 15f;
            // Rough seconds from the spawn point to touchdown, with the approach speed floored at
            // 30. For example, (10000 + 6300) / 70 ≈ 233 seconds.
            float arrivalTime = (profile.FinalLength + 6300f) / Mathf.Max(30f, profile.ApproachSpeed);

            if (departure)
            {
                // An origin must be within the radius, usable by the profile, free for the roll,
                // without active ground traffic at its airport, and clear over 2500 of its length.
                var origins = _runways.Where(r => Flat(r.Threshold - player) < radius && r.UsableBy(profile) &&
                    r.IsFree(now, now + rollTime, 20f) && !GroundActive(r.Airport) &&
                    RunwayClearForNewTraffic(r, profile, 2500f)).ToList();
                if (origins.Count == 0)
                {
                    _status = $"No runway within {RadiusKm.Value:F0} km is free for a departure yet.";
                    return false;
                }

                RunwayEnd origin = origins[UnityEngine.Random.Range(0, origins.Count)];
                // A destination must be at another airport and more than 15 km from the origin. If
                // none qualifies, false is returned without a status message.
                var destinations = _runways.Where(r => r.Airport != origin.Airport && r.UsableBy(profile) &&
                    Flat(r.Threshold - origin.Threshold) > 15000f).ToList();
                if (destinations.Count == 0) return false;

                RunwayEnd destination = destinations[UnityEngine.Random.Range(0, destinations.Count)];
                // The plane starts 40 m past the threshold and 2 m up, standing still, and the
                // roll window is reserved after the spawn.
                Vector3 start = origin.Threshold + origin.Forward * 40f + Vector3.up * 2f;
                Spawn(craft, start, origin.Heading, 0f, origin, destination, 0f, null, type, profile);
                origin.Reserve(now, now + rollTime);
            }
            else
            {
                // The approach start may lie up to 1.4 times the radius away, as long as the
                // runway itself is within the radius.
                var runways = _runways.Where(r => r.UsableBy(profile) &&
                    Flat(ArrivalStart(r, profile) - player) < radius * 1.4f &&
                    Flat(r.Threshold - player) < radius && ArrivalSlot(r, now + arrivalTime) &&
                    (IsSinglePlayer || !RunwayGuard.OtherPlayerNear(r, 1000f))).ToList();
                if (runways.Count == 0)
                {
                    _status = $"No runway within {RadiusKm.Value:F0} km is free for an arrival yet.";
                    return false;
                }

                RunwayEnd runway = runways[UnityEngine.Random.Range(0, runways.Count)];
                Spawn(craft, ArrivalStart(runway, profile), runway.Heading, profile.ApproachSpeed, null, runway, 0f, null, type, profile);
                // The window is reserved only if it is free or no reservation conflicts. An
                // arrival admitted through the sequencing loop in ArrivalSlot reserves nothing
                // here.
                if (runway.IsFree(now + arrivalTime - 25f, now + arrivalTime + 45f, 20f) ||
                    !RunwayReservation.ArrivalConflicts(runway, now + arrivalTime))
                    runway.Reserve(now + arrivalTime - 25f, now + arrivalTime + 45f);
            }

            return true;
        }

        // An airliner already on its way between two airports, placed at a point of its route near the
        // player but not too close and preferably out of view.
        private bool TrySpawnMidRoute()
        {
            try
            {
                TrafficType type = PickAirlinerType();
                string craft = PickCraft(type);
                // A route needs two runway ends, so fewer than two means no mid-route spawn.
                if (craft == null || _runways == null || _runways.Count < 2) return false;

                AircraftProfile profile = AircraftProfile.For(type);
                float radius = RadiusKm.Value * 1000f;
                float minDistance = MidRouteMinDistanceKm.Value * 1000f;
                // At least 10 km, or twice the minimum distance if that is larger. A spot in
                // camera view closer than this is rejected.
                float viewDistance = Mathf.Max(2f * minDistance, 10000f);
                Vector3 player = PlayerPosition;
                float now = Time.time;
                var positions = _flights.Select(FlightPosition).ToList();

                FlightPath bestPath = null;
                RunwayEnd bestOrigin = null;
                RunwayEnd bestDestination = null;
                float bestDistance = 0f;
                float bestScore = float.MinValue;
                float bestToTouchdown = 0f;
                int routes = 0;
                int found = 0;

                // The search stops after 80 attempts, 16 routes that pass the filter, or 6
                // accepted spots, whichever comes first.
                for (int attempt = 0; attempt < 80 && routes < 16 && found < 6; attempt++)
                {
                    RunwayEnd origin = _runways[UnityEngine.Random.Range(0, _runways.Count)];
                    RunwayEnd destination = _runways[UnityEngine.Random.Range(0, _runways.Count)];
                    // A route is rejected if both ends belong to the same airport, lie under 15 km
                    // apart, are unusable by the profile, or if the player is more than 5 km
                    // outside the radius from the straight line between them.
                    if (destination.Airport == origin.Airport || Flat(destination.Threshold - origin.Threshold) < 15000f ||
                        !origin.UsableBy(profile) || !destination.UsableBy(profile) ||
                        FlatDistanceToSegment(player, origin.Threshold, destination.Threshold) > radius + 5000f)
                        continue;

                    routes++;
                    FlightPath path = FlightPath.Departure(origin, destination, RunwayStart(origin, 3f), 3f, profile, float.NaN);
                    // Only the middle of the route is used. For example, a length of 200 km with
                    // rotation at 3 km and touchdown at 195 km gives 30 km to 170 km.
                    float earliest = Mathf.Max(path.Length * 0.15f, path.RotateAt + 2000f);
                    float latest = Mathf.Min(path.Length * 0.85f, path.TouchdownAt - 7500f);
                    if (latest <= earliest) continue;

                    // Up to 4 random spots per route. The first spot that passes every check is
                    // scored, and the loop then breaks to the next route.
                    for (int pick = 0; pick < 4; pick++)
                    {
                        float distance = UnityEngine.Random.Range(earliest, latest);
                        Vector2 xz = path.PositionXZ(distance);
                        var at = new Vector3(xz.x, path.HeightAt(distance), xz.y);
                        if (Flat(at - player) > radius) continue;
                        if ((at - player).magnitude < minDistance) continue;

                        bool inView = InCameraView(at, out float cameraDistance);
                        if (cameraDistance < minDistance) continue;
                        if (inView && cameraDistance < viewDistance) continue;
                        // Another flight within 2 km, or terrain in the way, rules the spot out.
                        if (positions.Any(o => (o - at).magnitude < 2000f) || !ClearOfTerrain(path, distance)) continue;

                        float speed = PathFlyer.SpeedAt(path, distance);
                        float toTouchdown = PathFlyer.SecondsBetween(path, distance, path.TouchdownAt, speed);
                        // The destination must be free around the computed touchdown time, using
                        // the same 25 s before and 45 s after window as the reservation made
                        // below.
                        if (!destination.IsFree(now + toTouchdown - 25f, now + toTouchdown + 45f, 20f)) continue;

                        // Out of view, and heading toward the player, is better.
                        Vector2 towardPlayer = new Vector2(player.x - at.x, player.z - at.z).normalized;
                        // Score is a random value from 0 to 1, plus 0.6 when out of view, plus up
                        // to 0.6 for heading straight at the player.
                        float score = UnityEngine.Random.value + (inView ? 0f : 0.6f) +
                            Mathf.Max(0f, Vector2.Dot(FlightPath.Dir(path.HeadingAt(distance)), towardPlayer)) * 0.6f;
                        found++;
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestPath = path;
                            bestOrigin = origin;
                            bestDestination = destination;
                            bestDistance = distance;
                            bestToTouchdown = toTouchdown;
                        }
                        break;
                    }
                }

                if (bestPath == null)
                {
                    _status = routes == 0
                        ? $"No route between two airports passes within {RadiusKm.Value:F0} km of you."
                        : "No clear spot for a mid-route airliner right now.";
                    return false;
                }

                Vector2 spot = bestPath.PositionXZ(bestDistance);
                var position = new Vector3(spot.x, bestPath.HeightAt(bestDistance), spot.y);
                Spawn(craft, position, bestPath.HeadingAt(bestDistance), PathFlyer.SpeedAt(bestPath, bestDistance),
                    bestOrigin, bestDestination, bestDistance, null, type, profile);
                // The destination is reserved for the touchdown time computed for the chosen spot.
                bestDestination.Reserve(now + bestToTouchdown - 25f, now + bestToTouchdown + 45f);
                return true;
            }
            catch (Exception ex)
            {
                LogOnce("midroute", $"Couldn't spawn a mid-route airliner: {ex}");
                return false;
            }
        }

        // The circle around the player that overflights cross.
        private static float OverflightArea => RadiusKm.Value * 1000f * 1.5f;

        // How far before the circle an overflight starts, so that its contrail is already drawn there.
        private static float OverflightLeadIn(float speed)
        {
            // The contrail's length in metres, with a 25% margin, clamped between the exit
            // distance and 90 km. For example, a 60-second lifetime at 250 m/s gives 18,750 m.
            return Mathf.Clamp(ContrailLifetime.Value * 1.25f * speed, OverflightExit, 90000f);
        }

        // An airliner crossing the area at cruise level, placed out of view unless forced.
        private bool TrySpawnOverflight(bool anywhere, bool force)
        {
            try
            {
                string craft = PickCraft();
                if (craft == null) return false;

                float area = OverflightArea;
                float minDistance = MidRouteMinDistanceKm.Value * 1000f;
                Vector3 player = PlayerPosition;
                var positions = _flights.Select(FlightPosition).ToList();
                var levels = _flights.Where(f => f.Overflight).Select(f => f.Transit.CruiseY).ToList();
                // The trail length checked for visibility: 1.2 times the contrail lifetime.
                float trailSeconds = ContrailLifetime.Value * 1.2f;

                FlightPath bestPath = null;
                float bestDistance = 0f;
                float bestScore = float.MinValue;
                float bestTrack = 0f;
                bool bestInView = false;

                for (int attempt = 0; attempt < 16; attempt++)
                {
                    float track = UnityEngine.Random.Range(0f, 360f);
                    Vector2 dir = FlightPath.Dir(track);
                    Vector2 side = new Vector2(dir.y, -dir.x);
                    // The track crosses the circle at up to 75% of its radius from the player.
                    // halfChord is half the crossing length; for example, an area of 75 km with an
                    // offset of 45 km gives √(75² − 45²) = 60 km.
                    float offset = UnityEngine.Random.Range(-0.75f, 0.75f) * area;
                    float halfChord = Mathf.Sqrt(area * area - offset * offset);
                    float speed = OverflightSpeed.Value * UnityEngine.Random.Range(0.96f, 1.04f);
                    float leadIn = OverflightLeadIn(speed);
                    Vector2 centre = new Vector2(player.x, player.z) + side * offset;
                    float level = PickFlightLevel(track, levels);
                    // The path starts leadIn before the circle and ends OverflightExit after it,
                    // so path distance leadIn is where it enters the circle.
                    FlightPath path = FlightPath.Transit(centre - dir * (halfChord + leadIn), centre + dir * (halfChord + OverflightExit), level, speed);

                    float entry = leadIn;
                    float exit = leadIn + 2f * halfChord;
                    // Normally the spawn is at the entry point. With anywhere set, it is random
                    // between entry and 8 km before the exit, never before entry.
                    float distance = anywhere ? UnityEngine.Random.Range(entry, Mathf.Max(entry, exit - 8000f)) : entry;
                    Vector2 xz = path.PositionXZ(distance);
                    var at = new Vector3(xz.x, level, xz.y);
                    // The minimum distance from the player applies only to placements inside the
                    // circle.
                    if (anywhere && (at - player).magnitude < minDistance) continue;
                    if (positions.Any(o => (o - at).magnitude < OverflightSpacing)) continue;

                    // In view where it is, or where its contrail would already be?
                    bool inView = false;
                    // Four samples: the spot itself and points one third, two thirds and all of
                    // the trail length behind it, clamped to the path start. Any sample seen
                    // within the pop-in distance counts as in view.
                    for (int step = 0; step <= 3 && !inView; step++)
                    {
                        float back = Mathf.Max(0f, distance - step / 3f * trailSeconds * speed);
                        Vector2 behind = path.PositionXZ(back);
                        inView = InCameraView(new Vector3(behind.x, level, behind.y), out float seenAt) && seenAt < OverflightPopIn;
                    }
                    // Without force, an in-view candidate is skipped. With force, it stays but
                    // loses 2 points of score, so any out-of-view candidate is preferred.
                    if (inView && !force) continue;

                    Vector2 towardPlayer = new Vector2(player.x - at.x, player.z - at.z).normalized;
                    float score = UnityEngine.Random.value + (inView ? -2f : 0f) + Mathf.Max(0f, Vector2.Dot(dir, towardPlayer)) * 0.4f;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestPath = path;
                        bestDistance = distance;
                        bestTrack = track;
                        bestInView = inView;
                    }
                }

                if (bestPath == null)
                {
                    _status = "No clear spot for an overflight right now (they appear out of sight).";
                    return false;
                }

                Vector2 spot = bestPath.PositionXZ(bestDistance);
                // Overflights get no origin, no destination and no profile, and their path is
                // passed ready-made.
                Spawn(craft, new Vector3(spot.x, bestPath.CruiseY, spot.y), bestTrack, PathFlyer.CruiseSpeedOf(bestPath),
                    null, null, bestDistance, bestPath, TrafficType.Airliner, null);
                if (bestInView) Verbose("(The overflight was placed in view: nowhere else was free.)");
                return true;
            }
            catch (Exception ex)
            {
                LogOnce("overflight", $"Couldn't spawn an overflight: {ex}");
                return false;
            }
        }

        // A flight level between the configured altitudes, odd thousands of feet eastbound and even ones
        // westbound, preferring one no other overflight is using.
        private static float PickFlightLevel(float track, List<float> used)
        {
            // The bounds are taken in either order, so swapped settings still work.
            float low = Mathf.Min(OverflightMinAltitude.Value, OverflightMaxAltitude.Value);
            float high = Mathf.Max(OverflightMinAltitude.Value, OverflightMaxAltitude.Value);
            // Feet are converted to thousands, with a 0.05 tolerance. For example, 28.97 rounds up
            // to 29 and 41.03 down to 41, so a bound within 50 ft of a level includes that level.
            int lowest = Mathf.CeilToInt(low / FeetToMetres / 1000f - 0.05f);
            int highest = Mathf.FloorToInt(high / FeetToMetres / 1000f + 0.05f);
            // Tracks from 0 up to 180 degrees take odd levels; all others take even ones.
            bool odd = Mathf.Repeat(track, 360f) < 180f;

            var all = Enumerable.Range(lowest, Mathf.Max(0, highest - lowest + 1)).ToList();
            var direction = all.Where(l => (l % 2 == 1) == odd).ToList();
            // A level within 150 m of an altitude already flown by an overflight
            // counts as taken.
            var free = direction.Where(l => !used.Any(u => Mathf.Abs(u - l * 1000f * FeetToMetres) < 150f)).ToList();
            // Falls back from a free level in the right parity, to any level in that parity, to
            // any level at all. If the range holds no whole level, the low altitude is used.
            var choice = free.Count > 0 ? free : direction.Count > 0 ? direction : all;
            if (choice.Count == 0) return low;
            return choice[UnityEngine.Random.Range(0, choice.Count)] * 1000f * FeetToMetres;
        }
    }
}
