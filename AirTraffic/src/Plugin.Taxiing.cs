/*
 * Runs the ground phase of traffic: spawning departures at stands, picking runways and
 * destinations, routing taxi paths, and sending arrivals to stands or removing stuck aircraft.
 * Each aircraft gets a GroundFlyer, and SetupGround wires its Landed, StandTimeUp and RunwayClear
 * callbacks back to OnLanded, OnStandTimeUp and GroundRunwayClear. OnStandTimeUp and OnLanded
 * start a TaxiRequest with SolveAsync and queue it in _pendingRoutes. PollRoutes later turns each
 * finished request into taxi legs on the flyer. On departures, the Takeoff delegate calls
 * MakeDeparture once the aircraft is lined up. Shared state includes _flights, _pendingRoutes,
 * _activeRunway (sticky runway choices per airport) and _stoppedOnRunway (when each aircraft first
 * stood still on a runway).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Assets.Scripts.Environment;
using Assets.Scripts.Flight;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AirTraffic
{
    public partial class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance => _instance;

        /// <summary>
        /// Returns false without spawning anything when the stand can't take this flight; on
        /// success the flight has its template, ground flyer and light, and Loading is cleared.
        /// </summary>
        private bool PlaceAtStand(Flight flight, AirlinerTemplate template)
        {
            var stand = flight.Stand;
            float halfSpan = HalfSpanOf(template);
            float halfLength = template.Length * 0.5f;
            Vector3 position = stand.Ground;
            float heading = stand.Heading;
            // A fresh random seed for stands of our own; a game-parked spot replaces it with its
            // own Seed, so Airliner.Create gets the same seed the parked aircraft had.
            int seed = UnityEngine.Random.Range(0, int.MaxValue);
            if (stand.Spot != null)
            {
                // the aircraft the game parked here: hand it over and start it up where it sits
                // (a run setup may already have disposed it)
                var spot = stand.Spot;
                // Checked before TakeOver, so a spot that is away or has no live aircraft is left
                // untouched and the flight is refused.
                if (spot.Away || spot.Live == null) return false;
                seed = spot.Seed;
                ParkedAircraft.TakeOver(spot);
                position = spot.Ground;
                heading = spot.Heading;
            }
            else
            {
                // our own stand
                if (halfSpan > stand.FitHalfSpan)
                {
                    Verbose(Models.DisplayName(flight.Craft) + " is too big for " + stand.Label + ".");
                    return false;
                }
                // Refuses to spawn where the camera sees the stand closer than
                // 2500 m.
                if (InCameraView(position, out float dist) && dist < 2500f) return false;
                // settle the stand on the local ground
                float? groundHeight = GroundHeight(position, null, 30f, 80f);
                // When no ground height is found, the stand's own Ground height is kept.
                if (groundHeight.HasValue) position.y = groundHeight.Value;
            }
            var ground = new GroundFlyer(position, heading, template.GearHeight, halfSpan, halfLength,
                                         UnityEngine.Random.Range(4f, 15f)) { Stand = stand };
            // Template and GroundOps are set here because the callbacks wired by SetupGround
            // refuse to act while flight.Template is null, and QueuedFor and PollRoutes find the
            // flyer through GroundOps.
            flight.Template = template;
            SetupGround(flight, ground);
            flight.GroundOps = ground;
            // General aviation passes GlowMask.Flying to LightMask; every other type passes -1.
            // The lambda asks the flyer for its mask again on each call, so the lights follow its
            // current state.
            int flyingMask = flight.Type == TrafficType.GeneralAviation ? GlowMask.Flying : -1;
            flight.Light = Airliner.Create(template, ground, Describe(flight), true, () => ground.LightMask(flyingMask), seed);
            flight.Light.Sound = SoundFor(flight.Type);
            flight.Loading = false;
            Verbose("Ground departure: " + Models.DisplayName(flight.Craft) + " at " + stand.Label
                    + (stand.Spot != null ? " (a parked aircraft starting up)" : "") + ".");
            return true;
        }

        /// <summary>
        /// Each closure captures the flight, so the flyer's events reach the handlers with the
        /// flight they belong to; both PlaceAtStand and WithGround use this wiring.
        /// </summary>
        private void SetupGround(Flight flight, GroundFlyer ground)
        {
            ground.Landed = gf => OnLanded(flight, gf);
            ground.StandTimeUp = gf => OnStandTimeUp(flight, gf);
            ground.RunwayClear = (runway, seconds, departure) => GroundRunwayClear(flight, ground, runway, seconds, departure);
        }

        /// <summary>Wraps an aircraft's flyer in a ground flyer, or returns it unchanged.</summary>
        private IFlyer WithGround(Flight flight, IFlyer flyer, AirlinerTemplate template, out System.Func<int> lights, int baseMask = -1)
        {
            // With the default baseMask of -1, lights stays null when no ground flyer is added.
            lights = baseMask == -1 ? (System.Func<int>)null : () => baseMask;
            // Overflights, and every flight while ground traffic is disabled, keep the plain flyer
            // and get no GroundOps.
            if (!GroundEnabled.Value || flight.Overflight) return flyer;
            var ground = new GroundFlyer(flyer, template.GearHeight, HalfSpanOf(template), template.Length * 0.5f);
            flight.Template = template;
            SetupGround(flight, ground);
            flight.GroundOps = ground;
            lights = () => ground.LightMask(baseMask);
            return ground;
        }

        /// <summary>The runway an airport's ground traffic departs from: into the wind when there is some, else the
        /// runway picked last (for 15 minutes), else a long one chosen with a little randomness.</summary>
        private RunwayEnd ActiveRunway(TaxiNet net, AircraftProfile profile)
        {
            // Only ends of this taxi network that the profile can use and that are also in the
            // current runway list count; with none, null tells callers no departure is possible.
            var usable = net.Ends.Where(e => e.UsableBy(profile) && _runways.Contains(e)).ToList();
            if (usable.Count == 0) return null;
            Vector3 wind = Vector3.zero;
            // A failed wind lookup is ignored and leaves the wind at zero, so the choice falls
            // through to the calm-wind rules.
            try
            {
                WindManager windManager = FlightSceneScript.Instance?.WindManager;
                if (windManager != null) wind = windManager.WindVelocity;
            }
            catch
            {
            }
            wind.y = 0f;
            // The smallest dot product picks the end whose Forward points most against the wind.
            // Example: wind blowing east gives a west-facing end a negative dot, so that end wins.
            // Only the horizontal wind counts, and only above 2.5.
            if (wind.magnitude > 2.5f) return usable.OrderBy(e => Vector3.Dot(wind, e.Forward)).First();
            // The remembered end is reused only before its expiry time and while it is still
            // usable.
            if (_activeRunway.TryGetValue(net.Airport, out var current) && Time.time < current.Item2 && usable.Contains(current.Item1))
                return current.Item1;
            // The random bonus, up to 300 m, is added to the length. Ends whose
            // lengths differ by less than that can come out either way, while a much longer end
            // always wins.
            RunwayEnd chosen = usable.OrderByDescending(e => e.Length + UnityEngine.Random.value * 300f).First();
            // The choice is stored with an expiry 900 s (15 minutes) ahead, so later departures in
            // calm wind keep using the same end.
            _activeRunway[net.Airport] = (chosen, Time.time + 900f);
            return chosen;
        }

        /// <summary>
        /// Returning false declines the departure for now; true means a route request is queued and
        /// From, To and Takeoff are set.
        /// </summary>
        private bool OnStandTimeUp(Flight flight, GroundFlyer ground)
        {
            if (!GroundAllowed || flight.Light == null || flight.Template == null) return false;
            // Caps the number of aircraft taxiing at once across all airports.
            if (GroundTaxiing() >= MaxTaxiing.Value) return false;
            // Aircraft without a stand fall back to the airport closest to them.
            string airport = ground.Stand?.Airport ?? NearestAirport(ground.Absolute);
            TaxiNet net = ActiveNet(airport);
            if (net == null) return false;
            AircraftProfile profile = flight.Profile ?? AircraftProfile.For(flight.Type);
            RunwayEnd origin = ActiveRunway(net, profile);
            if (origin == null) return false;
            // When the runway has a reservation window, no more than three aircraft may be taxiing
            // to it or its reciprocal, since both ends share the strip.
            if (RunwayReservation.HasWindow(origin) && QueuedFor(origin) >= 3) return false;

            bool grass = flight.Type == TrafficType.GeneralAviation;
            RunwayEnd destination;
            if (grass)
            {
                // Hop candidates: runways at other airports at least 400 m long whose thresholds
                // lie between 6 km and 70 km away horizontally.
                var hops = _runways.Where(r => r.Airport != origin.Airport && r.Length >= 400f
                                               && Flat(r.Threshold - origin.Threshold) > 6000f
                                               && Flat(r.Threshold - origin.Threshold) < 70000f).ToList();
                // With any candidates, 70% of general-aviation flights hop to a random one; the
                // rest fly circuits back to the origin.
                destination = hops.Count > 0 && UnityEngine.Random.value < 0.7f
                    ? hops[UnityEngine.Random.Range(0, hops.Count)]
                    : origin;
            }
            else
            {
                // Other traffic needs a usable runway at another airport more than 15 km away, or
                // it stays at the stand.
                var far = _runways.Where(r => r.Airport != origin.Airport && r.UsableBy(profile)
                                              && Flat(r.Threshold - origin.Threshold) > 15000f).ToList();
                if (far.Count == 0) return false;
                destination = far[UnityEngine.Random.Range(0, far.Count)];
            }

            float gear = flight.Template.GearHeight;
            // The flyer's Absolute position is raised by the gear height, so subtracting it gives
            // the point on the ground.
            Vector3 start = ground.Absolute - Vector3.up * gear;
            // The goal 10 m and the after point 40 m beyond the threshold along Forward make the
            // route end lined up with the runway.
            Vector3 goal = origin.Threshold + origin.Forward * 10f;
            Vector3 after = origin.Threshold + origin.Forward * 40f;
            float goalGround = net.GroundAt(goal);
            float afterGround = net.GroundAt(after);
            // GroundAt returns NaN off the network's ground; the goal then takes the threshold
            // height and the after point takes the goal's height.
            goal.y = float.IsNaN(goalGround) ? origin.Threshold.y : goalGround;
            after.y = float.IsNaN(afterGround) ? goal.y : afterGround;

            TaxiLeg pushback = null;
            float heading = ground.Heading;
            Vector3 ahead = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
            // Straight taxiing needs the network to fit the aircraft at two points, 15 m and 35 m
            // beyond the nose (HalfLength ahead of the centre); otherwise a pushback is tried.
            bool roomAhead = net.Fits(start + ahead * (ground.HalfLength + 15f), ground.HalfSpan, grass)
                             && net.Fits(start + ahead * (ground.HalfLength + 35f), ground.HalfSpan, grass);
            float taxiHeading = heading;
            Vector3 taxiStart = start;
            if (!roomAhead)
            {
                // A found pushback moves the route's start to where it ends and the heading it
                // leaves.
                pushback = Pushback(net, start, heading, ground, grass, goal, out taxiStart, out taxiHeading);
                if (pushback == null)
                    Verbose(Describe(flight) + ": no room to push back at " + (ground.Stand?.Label ?? airport) + "; driving out as it is.");
            }

            var request = new TaxiRequest
            {
                Start = taxiStart,
                StartHeading = taxiHeading,
                Goal = goal,
                HasAfter = true,
                After = after,
                HalfSpan = ground.HalfSpan,
                HalfLength = ground.HalfLength,
                Grass = grass,
                Discs = Discs(flight.Light, ground.Stand),
                What = Models.DisplayName(flight.Craft) + " to " + origin.Label
            };
            // The solve runs asynchronously; PollRoutes collects the result, and the true flag
            // marks it as a departure.
            net.SolveAsync(request);
            _pendingRoutes.Add((flight, request, net, pushback, true));
            flight.From = origin;
            flight.To = destination;
            flight.Op = grass ? (destination == origin ? "circuits" : "hop") : null;
            // Circuits plan one lap; a hop and all other traffic get zero.
            if (grass) flight.LapsPlanned = destination == origin ? 1 : 0;
            ground.DepartureRunway = origin;
            // Deferred until the ground flyer is lined up, which supplies startRef for the flight
            // path.
            ground.Takeoff = startRef => MakeDeparture(flight, origin, destination, startRef);
            return true;
        }

        /// <summary>A pushback off a stand: a quarter turn to either side (the one ending nearer <paramref name="towards"/>),
        /// else straight back, or null when neither fits.</summary>
        private static TaxiLeg Pushback(TaxiNet net, Vector3 ground, float heading, GroundFlyer g, bool grass, Vector3 towards,
                                        out Vector3 end, out float endHeading)
        {
            // Until a pushback is found, the outputs hold the stand position and heading.
            end = ground;
            endHeading = heading;
            // Turning radius is at least 25 m, else 1.3 half lengths: a 30 m half length gives 39
            // m.
            float radius = Mathf.Max(25f, g.HalfLength * 1.3f);
            List<Vector3> best = null;
            float bestDistance = float.MaxValue;
            float bestHeading = heading;
            // Both turn directions are tried, and the one ending nearer the target is kept.
            foreach (float side in new[] { 1f, -1f })
            {
                var points = new List<Vector3> { ground };
                Vector3 point = ground;
                // travel is the direction of motion, which starts straight behind the nose.
                float travel = heading + 180f;
                bool fits = true;
                // The quarter circle is walked in 18 chords; for a 39 m radius the arc is about
                // 61.3 m, so each step is about 3.4 m.
                float step = radius * Mathf.PI * 0.5f / 18f;
                for (int i = 0; i < 18; i++)
                {
                    // Each step turns 5 degrees, adding up to the full 90 degrees.
                    travel += side * 90f / 18f;
                    point += Quaternion.Euler(0f, travel, 0f) * Vector3.forward * step;
                    points.Add(point);
                    // The first six points are not checked; from the seventh on, each must fit
                    // with 0.8 of the half span or that side is dropped.
                    if (i >= 6 && !net.Fits(point, g.HalfSpan * 0.8f, grass))
                    {
                        fits = false;
                        break;
                    }
                }
                if (!fits) continue;
                float distance = Flat(point - towards);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = points;
                    // The nose points opposite the motion: from heading 0 with side 1, travel ends
                    // at 270 and the nose at 90.
                    bestHeading = travel + 180f;
                }
            }
            // With neither turn fitting, a straight push of HalfLength + 25 m is tried, checked at
            // its end and at 60% of its length; the heading stays the same.
            if (best == null)
            {
                Vector3 back = Quaternion.Euler(0f, heading + 180f, 0f) * Vector3.forward;
                float length = g.HalfLength + 25f;
                if (!net.Fits(ground + back * length, g.HalfSpan * 0.8f, grass)
                    || !net.Fits(ground + back * (length * 0.6f), g.HalfSpan * 0.8f, grass)) return null;
                best = new List<Vector3>();
                // Eleven evenly spaced points, from the stand to the end of the push.
                for (int i = 0; i <= 10; i++) best.Add(ground + back * (length * i / 10f));
                bestHeading = heading;
            }
            // Every point except the first takes the network's ground height, or the stand's
            // height where there is none.
            for (int i = 1; i < best.Count; i++)
            {
                float y = net.GroundAt(best[i]);
                best[i] = new Vector3(best[i].x, float.IsNaN(y) ? ground.y : y, best[i].z);
            }
            end = best[best.Count - 1];
            // Repeat keeps the heading between 0 and 360.
            endHeading = Mathf.Repeat(bestHeading, 360f);
            return new TaxiLeg(best, true, 1.5f, null);
        }

        /// <summary>
        /// Builds the airborne path once the taxiing aircraft has lined up, and wraps it in a
        /// PathFlyer.
        /// </summary>
        private IFlyer MakeDeparture(Flight flight, RunwayEnd origin, RunwayEnd destination, Vector3 startRef)
        {
            AircraftProfile profile = flight.Profile ?? AircraftProfile.For(flight.Type);
            float gear = flight.Template != null ? flight.Template.GearHeight : 2f;
            FlightPath path;
            if (flight.Type == TrafficType.GeneralAviation)
            {
                // Cruise height is the higher threshold plus a random amount between the two
                // configured altitudes, taken in either order so reversed settings still work.
                float cruise = Mathf.Max(origin.Threshold.y, destination.Threshold.y)
                               + UnityEngine.Random.Range(Mathf.Min(GaMinAltitude.Value, GaMaxAltitude.Value),
                                                          Mathf.Max(GaMinAltitude.Value, GaMaxAltitude.Value));
                path = destination == origin
                    ? FlightPath.Circuit(origin, startRef, gear, profile, 0f, origin.Length, RightHandPattern(origin), 0f, false,
                                         300f, 1100f)
                    : FlightPath.Departure(origin, destination, startRef, gear, profile, cruise);
                // Only general-aviation paths get a terrain floor from the runway list and the
                // profile's clearance.
                path.BuildTerrainFloor(_runways, profile.TerrainClearance);
            }
            else
            {
                // Other traffic passes NaN for the cruise height and then takes its glide gradient
                // from the profile.
                path = FlightPath.Departure(origin, destination, startRef, gear, profile, float.NaN);
                path.GlideGradient = profile.GlideGradient;
            }
            var flyer = new PathFlyer(path, 0f, origin.Heading, startRef);
            float toTouchdown = PathFlyer.SecondsBetween(path, 0f, path.TouchdownAt, 0f);
            // The destination runway is booked from 25 s before to 45 s after the predicted
            // touchdown.
            path.Destination?.Reserve(Time.time + toTouchdown - 25f, Time.time + toTouchdown + 45f);
            flight.SpawnedAt = Time.time;
            Verbose(string.Format("{0}: lined up after taxiing, taking off ({1:F1} km).", Describe(flight), path.Length / 1000f));
            return flyer;
        }

        /// <summary>
        /// Counts taxiing aircraft bound for this end or its reciprocal.
        /// </summary>
        private int QueuedFor(RunwayEnd runway)
        {
            int count = 0;
            foreach (var flight in _flights)
            {
                GroundFlyer ground = flight.GroundOps;
                if (ground != null && ground.Taxiing && ground.DepartureRunway != null
                    && (ground.DepartureRunway == runway || ground.DepartureRunway == runway.Reciprocal))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Returns true only when the runway may be entered now, and then books it for the given
        /// time.
        /// </summary>
        private bool GroundRunwayClear(Flight flight, GroundFlyer gf, RunwayEnd r, float seconds, bool departure)
        {
            if (r == null) return true;
            AircraftProfile profile = flight.Profile ?? AircraftProfile.For(flight.Type);
            float now = Time.time;
            // A departure books its own time: 40 s + rotate speed / acceleration (floored at 0.5)
            // + 15 s. Example: rotate 70 and acceleration 2 give 40 + 35 + 15 = 90 s.
            if (departure) seconds = 40f + profile.RotateSpeed / Mathf.Max(0.5f, profile.TakeoffAcceleration) + 15f;
            if (!r.IsFree(now, now + seconds, 20f)) return false;
            // Arrivals are looked for within 6000 m for a departure and 8000 m otherwise.
            if (RunwayGuard.ArrivalOnFinal(null, r, departure ? 6000f : 8000f)) return false;
            // When the far end isn't known, at most 1500 m of the runway is checked.
            float length = r.FarEndKnown ? r.Length : Mathf.Min(r.Length, 1500f);
            // The blocking check starts 60 m before the threshold and runs the checked length plus
            // 120 m.
            if (RunwayGuard.Blocked(gf, gf.IsOwn, r.Threshold - r.Forward * 60f, r.Heading, length + 120f,
                                    RunwayGuard.HalfWidth(profile), r.Threshold.y, out float _) != null) return false;
            if (!IsSinglePlayer && RunwayGuard.OtherPlayerNear(r, 600f)) return false;
            // The booking is made only after every check passes, so a refused request holds
            // nothing.
            r.Reserve(now, now + seconds);
            return true;
        }

        /// <summary>
        /// Returns false when the landed aircraft can't be given a stand; true once a route to a
        /// claimed stand is queued.
        /// </summary>
        private bool OnLanded(Flight flight, GroundFlyer g)
        {
            if (!GroundAllowed || flight.Light == null || flight.Template == null) return false;
            // The arrival runway comes from the inner path, whether it is a PathFlyer or the
            // current one of a LegFlyer, else from flight.To.
            PathFlyer inner = g.Inner as PathFlyer ?? (g.Inner as LegFlyer)?.Current;
            RunwayEnd runway = inner?.Path?.Destination ?? flight.To;
            TaxiNet net = ActiveNet(runway?.Airport);
            if (net == null) return false;
            // Refused when the taxiing cap is reached or ground aircraft number three times the
            // cap.
            if (GroundTaxiing() >= MaxTaxiing.Value || GroundTotal() >= MaxTaxiing.Value * 3) return false;
            Vector3 at = g.Absolute - Vector3.up * g.Gear;
            // Candidate stands have no parked aircraft, or one that is away, fit the span and are
            // free; the three nearest are kept and one is chosen at random.
            var stands = StandsAt(net)
                .Where(s => (s.Spot == null || s.Spot.Away) && s.FitHalfSpan >= g.HalfSpan && StandFree(s, g.HalfSpan))
                .OrderBy(s => Flat(s.Ground - at))
                .Take(3)
                .ToList();
            if (stands.Count == 0)
            {
                Verbose(Describe(flight) + ": landed, but no free stand fits at " + net.Airport + ".");
                return false;
            }
            Stand stand = stands[UnityEngine.Random.Range(0, stands.Count)];
            // The stand is claimed at once, before the route is solved, so no other arrival picks
            // it meanwhile.
            stand.Occupant = flight;
            flight.Stand = stand;
            g.Stand = stand;
            // Departure state is cleared so the arrival can't be sent off again by a stale
            // Takeoff.
            g.DepartureRunway = null;
            g.Takeoff = null;
            var request = new TaxiRequest
            {
                Start = at,
                StartHeading = g.Heading,
                Goal = stand.Ground,
                GoalHeading = stand.Spot != null ? float.NaN : stand.Heading,
                HalfSpan = g.HalfSpan,
                HalfLength = g.HalfLength,
                Grass = flight.Type == TrafficType.GeneralAviation,
                Discs = Discs(flight.Light, stand),
                What = Models.DisplayName(flight.Craft) + " to " + stand.Label
            };
            net.SolveAsync(request);
            // An arrival never has a pushback; false marks it as not a departure.
            _pendingRoutes.Add((flight, request, net, null, false));
            flight.SpawnedAt = Time.time;
            Verbose(Describe(flight) + ": landed, taxiing to " + stand.Label + ".");
            return true;
        }

        private void PollRoutes()
        {
            // Walks backwards so RemoveAt doesn't skip entries.
            for (int i = _pendingRoutes.Count - 1; i >= 0; i--)
            {
                var (flight, request, net, pushback, departure) = _pendingRoutes[i];
                if (!request.Done) continue;
                _pendingRoutes.RemoveAt(i);
                GroundFlyer ground = flight.GroundOps;
                // Requests whose flight was removed while solving, or has no ground flyer, are
                // dropped.
                if (ground == null || !_flights.Contains(flight)) continue;
                // A missing route or one under two points counts as a failure; three or more in a
                // row at an airport get a warning.
                if (request.Error != null || request.Points == null || request.Points.Count < 2)
                {
                    net.RouteFailures++;
                    string reason = request.Error ?? "no route";
                    Log.LogInfo("Ground traffic at " + net.Airport + ": " + reason + " for " + request.What
                                + (net.RouteFailures >= 3 ? ". Routes keep failing there: departures start on the runway as before." : "."));
                    ground.PlanFailed(reason);
                    // A failed arrival gives its stand back; a failed departure keeps its stand.
                    if (!departure) ReleaseStand(flight);
                }
                else
                {
                    // Any success resets the airport's failure count.
                    net.RouteFailures = 0;
                    // Taxi speed is random per route: 6 to 9 for general aviation, 8 to 12 for
                    // others.
                    float speed = flight.Type == TrafficType.GeneralAviation
                        ? UnityEngine.Random.Range(6f, 9f)
                        : UnityEngine.Random.Range(8f, 12f);
                    var legs = new List<TaxiLeg>();
                    // The pushback, when there is one, runs before the taxi leg.
                    if (pushback != null) legs.Add(pushback);
                    legs.Add(new TaxiLeg(request.Points, false, speed, request.Holds));
                    ground.SetPlan(legs);
                    Verbose(string.Format("Taxi route for {0}: {1:F0} m", request.What, legs[legs.Count - 1].Length)
                            + (pushback != null ? " after a pushback" : "")
                            + (request.Holds.Count > 0
                                ? ", holding short of " + string.Join(", ", request.Holds.Select(h => h.Runway.Label))
                                : "")
                            + ".");
                }
            }
        }

        /// <summary>
        /// Picks the airport with the smallest AirportDistance; with no airports it returns null.
        /// </summary>
        private string NearestAirport(Vector3 p)
        {
            string nearest = null;
            float best = float.MaxValue;
            foreach (var airport in _airportEnds)
            {
                float distance = AirportDistance(airport.Key, p);
                if (distance < best)
                {
                    best = distance;
                    nearest = airport.Key;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Removes a ground aircraft that gave up, was left behind or sits on a runway, unless the
        /// camera is watching it.
        /// </summary>
        private void MonitorGround(Flight flight, GroundFlyer g)
        {
            Airliner light = flight.Light;
            Vector3 position = light.AbsolutePosition;
            string reason = g.GiveUp;
            RunwayEnd onRunway = null;
            // The runway check runs only for aircraft that gave up or are parked; a parked one on
            // a runway gets a reason and its first stop time is stored.
            if (reason != null || g.Parked)
            {
                onRunway = RunwayDb.At(_runways, position - Vector3.up * g.Gear,
                                       RunwayGuard.HalfWidth(flight.Profile ?? AircraftProfile.For(flight.Type)));
                if (onRunway != null && reason == null)
                {
                    reason = "parked on a runway";
                    if (!_stoppedOnRunway.ContainsKey(flight)) _stoppedOnRunway[flight] = Time.time;
                }
            }
            if (reason == null && !GroundAllowed) reason = "ground traffic off";
            // Example: a 10 km range removes aircraft more than 16 km from the eye.
            if (reason == null && Flat(position - Eye()) > GroundRangeKm.Value * 1000f * 1.6f) reason = "left behind";
            if (reason == null) return;
            // Within 3000 m of a visible camera, aircraft are kept, unless stopped on a runway
            // longer than MaxStoppedOnRunway, timed from GaveUpAt when set.
            if (InCameraView(position, out float distance) && distance < 3000f)
            {
                if (onRunway == null) return;
                float since = g.GaveUpAt >= 0f
                    ? g.GaveUpAt
                    : _stoppedOnRunway.TryGetValue(flight, out float stopped) ? stopped : Time.time;
                if (Time.time - since < MaxStoppedOnRunway) return;
            }
            // Removal clears the stop record, stops tracking, frees the stand and despawns at
            // once.
            _stoppedOnRunway.Remove(flight);
            if (onRunway != null)
                Log.LogInfo("Removing " + Describe(flight) + ": stopped on runway " + onRunway.Label + " (" + reason + "); it mustn't block the runway.");
            Verbose("Removing " + Describe(flight) + " on the ground: " + reason + ".");
            _flights.Remove(flight);
            ReleaseStand(flight);
            light.Despawn(0f);
        }

        /// <summary>
        /// Types without their own case use the airliner sound.
        /// </summary>
        private static EngineSound SoundFor(TrafficType type)
        {
            switch (type)
            {
                case TrafficType.Bizjet:
                    return EngineSound.Bizjet;
                case TrafficType.Turboprop:
                    return EngineSound.Turboprop;
                case TrafficType.GeneralAviation:
                    return EngineSound.SmallProp;
                case TrafficType.Helicopter:
                    return EngineSound.Helicopter;
                default:
                    return EngineSound.Airliner;
            }
        }
    }
}
