// 002 Air Traffic, part 1: one test a job that runs in the stand-in world so far.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Assets.Scripts.Flight.AI;
using UnityEngine;
using Xunit;

namespace Tests.AirTraffic
{
    /// <summary>
    /// The constructor runs before every test. Each test builds a TestGame with the parts it names,
    /// drives it with text commands, and checks the log lines and the status rows that the part
    /// reports under Guid.
    /// </summary>
    public class AirTrafficTests
    {
        /// <summary>
        /// The part's id: the first argument to game.Status and to every config command below.
        /// </summary>
        const string Guid = "jalteria.sp2.airtraffic";
        // Over Maywar, the one airport whose runways are long enough for airliners; Daland's 1000 m are not.
        const string OverMaywar = "craft Plane at 75000 900 -40000 heading 90 speed 80";
        /// <summary>
        /// At rest on Maywar's runway 21L, at ground height and on that runway's heading. The
        /// reservation test expects the part to report it as on 21L/03R.
        /// </summary>
        const string OnMaywar21L = "craft Plane at 73270 167 -40305 heading 205 speed 0";
        /// <summary>
        /// The same height and speed as OverMaywar, but 15 km further west (75000 − 60000). That is
        /// far enough for the reservation to be released as "you moved somewhere else".
        /// </summary>
        const string AwayFromMaywar = "craft Plane at 60000 900 -40000 heading 205 speed 80";
        // Tarvik Airport (the stand-in map's second island): runway 10/28, and runway 22 with only its start in the data.
        const string OverTarvik = "craft Plane at 36000 900 -2000 heading 90 speed 0";
        /// <summary>
        /// Both ends of runway 10/28, which is 2500 m long: √(2462² + 434²) = 2500, the length the
        /// load test expects. Only these two ends are keyed, because airliners never use runway 22
        /// (see the high-ground test). So a Tarvik runway taken from an airliner's spawn line can
        /// index this table.
        /// </summary>
        static readonly Dictionary<string, Vector3> TarvikThresholds = new Dictionary<string, Vector3>
        {
            ["Tarvik Airport 10"] = new Vector3(34769f, 30.3f, -3783f), ["Tarvik Airport 28"] = new Vector3(37231f, 30.3f, -4217f),
        };
        /// <summary>
        /// WithMaywar adds Maywar Airport, which a Tarvik departure needs as its destination;
        /// TarvikDeparture asserts that the spawn line names it.
        /// </summary>
        static readonly string[] AirTrafficOnly = { "AirTraffic" }, WithMaywar = { "AirTraffic", "Maywar", "ClassicIslands.Core" };

        // Only what a test spawns from the menu flies, all of it airliners; spawns are logged.
        static readonly string[] OnlyMenuAirliners = AirTrafficGame.Nothing.Concat(AirTrafficGame.OnlyAirliners).ToArray();

        // The part stays loaded across tests while the engine's clock starts again at 0: the runway checks' next times
        // (kept in statics) would lie far ahead, and earlier measurements would be kept. Each test starts them afresh.
        public AirTrafficTests()
        {
            // The part is found by name among the loaded assemblies. While it is not loaded, the
            // null-conditional chain ends in an empty field list, so nothing is reset.
            Assembly part = System.AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AirTraffic");
            foreach (string type in new[] { "AirTraffic.RunwaySurvey", "AirTraffic.RunwayTerrain", "AirTraffic.RunwayReservation" })
                foreach (FieldInfo f in part?.GetType(type).GetFields(BindingFlags.Static | BindingFlags.NonPublic) ?? new FieldInfo[0])
                {
                    // Fields are matched by name and type. Float fields named _next… go to 0, so
                    // the checks fall due at once on the restarted clock. _end goes to null.
                    // Dictionaries named Results or NextTry are emptied, so runways are measured
                    // again.
                    if (f.Name.StartsWith("_next") && f.FieldType == typeof(float)) f.SetValue(null, 0f);
                    else if (f.Name == "_end") f.SetValue(null, null);
                    else if (f.GetValue(null) is IDictionary results && (f.Name == "Results" || f.Name == "NextTry")) results.Clear();
                }
        }

        /// <summary>
        /// Scans every Transform for the object named with this label, e.g. "Arriving Maywar
        /// Airport 21L", inside the fixed prefix and craft file name. It gives null while no such
        /// flight exists, which the RunUntil loops below depend on.
        /// </summary>
        static GameObject Airliner(string label) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Select(t => t.gameObject).FirstOrDefault(g => g.name == "AirTraffic Airliner Boeing737.xml (" + label + ")");

        /// <summary>
        /// Used by the tests that spawn a flight; tests that only check runways or reservations
        /// build a plain TestGame.
        /// </summary>
        static TestGame WithAirliner(params string[] parts) => new TestGame(AirTrafficGame.WithAirliner, parts: parts);

        /// <summary>
        /// The text before the first comma of the flight's status row, e.g. "Rollout" or "Climb".
        /// With no row the result is null, so it equals no phase name.
        /// </summary>
        static string Phase(TestGame game, string label) => game.Status(Guid, label)?.Split(',')[0];

        // A menu spawn, clicked once a second until its log line comes: the first click asks for the model, which is
        // built from the bundled craft file over the next frames (and kept for the next flights).
        static string Spawn(TestGame game, string action, string logged)
        {
            // Only lines logged after this count mark is searched, so an older spawn of the same
            // kind cannot satisfy the wait.
            int before = game.Log.Count;
            bool Spawned() => game.Log.Skip(before).Any(l => l.Contains(logged));
            // The predicate clicks only while the line is missing, so a line that arrives late
            // does not cause a second spawn. The test fails if the line has not come within the
            // limit of 10.
            Assert.True(game.RunUntil(() => { if (!Spawned()) game.Do("click " + action); return Spawned(); }, 10));
            // The newest matching line, which the callers parse for the runway or route that was
            // chosen.
            return game.Log.Skip(before).Last(l => l.Contains(logged));
        }

        [Fact]
        public void An_arrival_flies_its_approach_to_a_touchdown_and_rollout_at_maywar()
        {
            using var game = WithAirliner(WithMaywar);
            game.Do(OnlyMenuAirliners);
            game.Do("scene flight", OverMaywar, "run 8");
            // The pattern takes "Maywar Airport" plus one word token. For example, "…arrival ->
            // Maywar Airport 21L" gives "Maywar Airport 21L", so the label is "Arriving Maywar
            // Airport 21L".
            string runway = Regex.Match(Spawn(game, "Spawn Arrival", "Spawning Boeing737.xml: arrival -> "), @"-> (Maywar Airport \w+)").Groups[1].Value;
            game.Do("run 1");
            string label = "Arriving " + runway;
            Assert.NotNull(Airliner(label));
            Assert.Contains(game.Log, l => l.Contains($"Flight path for Boeing737.xml ({label}): "));
            // Waits for up to 600 for the approach and touchdown to reach the Rollout phase.
            Assert.True(game.RunUntil(() => Phase(game, label) == "Rollout", 600));
            // On the runway: down at the runway's height, far below where it started.
            Assert.True(Airliner(label).transform.position.y < 200f);
        }

        [Fact]
        public void An_overflight_cruises_at_its_flight_level()
        {
            using var game = WithAirliner(WithMaywar);
            game.Do(OnlyMenuAirliners);
            game.Do("scene flight", OverMaywar, "run 8");
            // For example, "overflight -> FL350, heading 90" gives the groups 350 and 90, and so
            // the label "Overflight FL350 90°".
            var level = Regex.Match(Spawn(game, "Spawn Overflight", "Spawning Boeing737.xml: overflight -> FL"), @"FL(\d+), heading (\d+)");
            game.Do("run 5");
            string label = $"Overflight FL{level.Groups[1].Value} {level.Groups[2].Value}°";
            Assert.Equal("Cruise", Phase(game, label));
            // A flight level is hundreds of feet.
            Assert.Equal(int.Parse(level.Groups[1].Value) * 100 * 0.3048f, Airliner(label).transform.position.y, 0.5f);
        }

        [Fact]
        public void A_runway_is_kept_clear_while_the_player_is_on_it_and_released_after()
        {
            using var game = new TestGame(parts: WithMaywar);
            game.Do(OnlyMenuAirliners);
            // The player is first flown over Maywar, then placed at rest on 21L; the 10 of running
            // lets the part notice the player and reserve the runway.
            game.Do("scene flight", OverMaywar, "run 8", OnMaywar21L, "run 10");
            Assert.Contains(game.Log, l => l.Contains("Runway reserved for you: Maywar Airport 21L/03R (on the runway); also Maywar Airport 34/16, which cross it."));
            Assert.StartsWith("Maywar Airport 21L/03R: on the runway (kept clear)", game.Status(Guid, "Runway kept clear for you"));
            // The player is moved 15 km away; 20 of running lets the part see that and release the
            // runway.
            game.Do(AwayFromMaywar, "run 20");
            Assert.Contains(game.Log, l => l.Contains("Runway Maywar Airport 21L/03R released for you (you moved somewhere else)"));
            // The status row is gone, so the part no longer reports any runway kept clear.
            Assert.Null(game.Status(Guid, "Runway kept clear for you"));
        }
        [Fact]
        public void Runways_load_from_the_start_locations_with_each_end_measured()
        {
            using var game = new TestGame(parts: WithMaywar);
            game.Do("scene flight", "craft Plane at 9000 900 3000 heading 90 speed 80", "run 8");
            // Single: the runway list must be logged exactly once; a second load would fail here.
            string loaded = game.Log.Single(l => l.Contains("usable runway ends:"));
            Assert.Contains("Daland Airport 09(1000m)", loaded);
            Assert.Contains("Daland Airport 27(1000m)", loaded);
            Assert.Contains("Maywar Airport 03L(2684m)", loaded);
            Assert.Contains("Maywar Airport 03R(2922m)", loaded);
            // 2500 m agrees with the distance between the two TarvikThresholds.
            Assert.Contains("Tarvik Airport 10(2500m)", loaded);
            // Only its start in the data: the length is a guess until it is measured.
            Assert.Contains("Tarvik Airport 22(1500m?)", loaded);
        }

        [Fact]
        public void Stock_ai_spawning_is_switched_off_while_traffic_runs_and_restored()
        {
            using var game = new TestGame(parts: AirTrafficOnly);
            game.Do("scene flight", "craft Plane at 9000 900 3000 heading 90 speed 80", "run 8");
            // While traffic runs, the part turns on the stock flag, and switching traffic off
            // through config turns it off again.
            Assert.True(AiManagerScript.Instance.DisableAiSpawning);
            game.Do("config jalteria.sp2.airtraffic Traffic Enabled false", "run 2");
            Assert.False(AiManagerScript.Instance.DisableAiSpawning);
        }
    
        [Fact]
        public void A_runway_of_unknown_length_is_measured_by_ground_probes()
        {
            using var game = new TestGame(parts: AirTrafficOnly);
            // This craft starts near Tarvik and nothing is spawned; the measurement has up to 90
            // to be logged.
            game.Do("scene flight", "craft Plane at 35400 300 -5000 heading 220 speed 0");
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains("Runway Tarvik Airport 22 measured: ")), 90));
            var measured = Regex.Match(game.Log.Single(l => l.Contains("Runway Tarvik Airport 22 measured: ")),
                @"measured: (\d+) m paved from the start location \(was a 1500 m guess\)\.");
            Assert.True(measured.Success);
            // The pavement is 1800 m long, probed every 10 m.
            Assert.InRange(int.Parse(measured.Groups[1].Value), 1780, 1820);
        }

        [Fact]
        public void A_runway_with_high_ground_on_its_climb_out_gets_no_airliners()
        {
            using var game = WithAirliner(AirTrafficOnly);
            game.Do(OnlyMenuAirliners);
            // Runway 10/28 left out: Tarvik 22 is the only runway near enough.
            game.Do($"config {Guid} Traffic ExcludedRunways Tarvik Airport 10|Tarvik Airport 28", "scene flight", OverTarvik);
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains(
                "Runway Tarvik Airport 22: high ground on the approach or climb-out; not used by airliners, business jets or turboprops.")), 120));
            // Five rounds of both spawn clicks, with one of running between them; none of them may
            // produce a spawn line.
            for (int i = 0; i < 5; i++) game.Do("click Spawn Arrival", "click Spawn Departure", "run 1");
            Assert.DoesNotContain(game.Log, l => l.Contains("Spawning Boeing737.xml"));
            // The row is looked up by the message text itself; the test needs only that the row is
            // present.
            Assert.NotNull(game.Status(Guid, $"No runway within 25 km is free for a departure yet."));
        }

        /// <summary>
        /// For example, "departure Tarvik Airport 28 -&gt; Maywar Airport 03L" gives "Tarvik
        /// Airport 28". A line without a match gives an empty string, which the TarvikThresholds
        /// lookups would reject.
        /// </summary>
        static string TarvikRunway(string spawned) => Regex.Match(spawned, @"(Tarvik Airport \d+)").Groups[1].Value;

        // An arrival to Tarvik spawned from the menu: its runway.
        static string TarvikArrival(TestGame game)
        {
            game.Do(OnlyMenuAirliners);
            game.Do("scene flight", OverTarvik, "run 8");
            return TarvikRunway(Spawn(game, "Spawn Arrival", "Spawning Boeing737.xml: arrival -> Tarvik Airport "));
        }

        // A departure from Tarvik spawned from the menu, with Maywar installed as its destination: its runway and label.
        static (string Origin, string Label) TarvikDeparture(TestGame game)
        {
            game.Do(OnlyMenuAirliners);
            game.Do("scene flight", OverTarvik, "run 8");
            string spawned = Spawn(game, "Spawn Departure", "Spawning Boeing737.xml: departure Tarvik Airport ");
            Assert.Matches(@"-> Maywar Airport \w+$", spawned);
            string origin = TarvikRunway(spawned);
            // The label is the origin, " -> ", then everything after the first "-> ", e.g. "Tarvik
            // Airport 28 -> Maywar Airport 03L".
            return (origin, origin + " -> " + spawned.Substring(spawned.IndexOf("-> ") + 3));
        }

        [Fact]
        public void Business_jets_and_turboprops_fly_in_the_mix_on_the_games_models()
        {
            using var game = WithAirliner(WithMaywar);
            game.Do(OnlyMenuAirliners);
            // A business jet share of 1 makes the next departure a business jet, which the awaited
            // spawn line requires; the next config line swaps it for a turboprop share of 1.
            game.Do($"config {Guid} Traffic BizjetShare 1", "scene flight", OverTarvik, "run 8");
            Spawn(game, "Spawn Departure", "Spawning Citation X as a Bizjet: departure Tarvik Airport ");
            // Each type's spawn must also be followed by its lightweight model being built from
            // the game's own craft.
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains("Built lightweight model 'Citation X' (private)")), 10));
            game.Do($"config {Guid} Traffic BizjetShare 0", $"config {Guid} Traffic TurbopropShare 1");
            Spawn(game, "Spawn Arrival", "Spawning C-130 Hercules as a Turboprop: arrival -> ");
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains("Built lightweight model 'C-130 Hercules' (hercules)")), 10));
        }

        [Fact]
        public void A_departure_rolls_rotates_and_climbs_away_to_another_airport()
        {
            using var game = WithAirliner(WithMaywar);
            var (origin, label) = TarvikDeparture(game);
            // Status rows write the route with " > ", while object names use " -> ".
            string row = label.Replace(" -> ", " > ");
            game.Do("run 1");
            Assert.Equal("TakeoffRoll", Phase(game, row));
            // The threshold lies at 30.3 m, so below 40 m the plane is still on the ground.
            Assert.True(Airliner(label).transform.position.y < 40f);
            Assert.True(game.RunUntil(() => Phase(game, row) == "Climb", 120));
            game.Do("run 30");
            Assert.True(Airliner(label).transform.position.y > 200f);
            // Away from the runway along its heading.
            Vector3 flown = Airliner(label).transform.position - TarvikThresholds[origin];
            // Only the horizontal distance from the origin threshold counts, so climbing does not
            // add to it.
            Assert.True(new Vector2(flown.x, flown.z).magnitude > 3000f);
        }

        [Fact]
        public void A_mid_route_flight_joins_its_route_between_two_airports()
        {
            using var game = WithAirliner(WithMaywar);
            game.Do(OnlyMenuAirliners);
            game.Do("scene flight", OverTarvik, "run 8");
            string spawned = Spawn(game, "Spawn Mid-Route", "Spawning Boeing737.xml: mid-route ");
            var route = Regex.Match(spawned, @"mid-route (.+) -> (.+)$");
            string label = route.Groups[1].Value + " -> " + route.Groups[2].Value;
            game.Do("run 1");
            Assert.Contains(game.Log, l => l.Contains($"Flight path for Boeing737.xml ({label}): "));
            // Assert.Contains(item, collection): a flight that joins mid-route may be in any of
            // these three airborne phases.
            Assert.Contains(Phase(game, label.Replace(" -> ", " > ")), new[] { "Climb", "Cruise", "Approach" });
            // Joined in the air, at least 5 km from the player (MidRouteMinDistanceKm).
            Vector3 at = Airliner(label).transform.position;
            Assert.True(at.y > 500f);
            // These are OverTarvik's coordinates, where the player was placed.
            Assert.True(Vector3.Distance(at, new Vector3(36000f, 900f, -2000f)) > 5000f);
        }

        [Fact]
        public void A_take_off_is_rejected_when_the_player_rolls_onto_the_runway_ahead()
        {
            using var game = WithAirliner(WithMaywar);
            var (origin, label) = TarvikDeparture(game);
            // Rolling: 150 m down the runway.
            Assert.True(game.RunUntil(() => Airliner(label) is GameObject plane && Vector3.Distance(plane.transform.position, TarvikThresholds[origin]) > 150f, 30));
            // The unit vector toward the other threshold times 1200 m. From runway 10: (2462, 0,
            // −434) / 2500 ≈ (0.985, 0, −0.174), which gives about (35951, 30.3, −3991).
            Vector3 ahead = TarvikThresholds[origin] + TarvikThresholds.Values.Select(t => t - TarvikThresholds[origin]).First(v => v != Vector3.zero).normalized * 1200f;
            // The player is placed 1.5 m above the runway surface. Invariant formatting writes
            // decimals with '.', whatever the culture.
            game.Do(System.FormattableString.Invariant($"craft Plane at {ahead.x} {ahead.y + 1.5f} {ahead.z} heading 0 speed 0"));
            // Either wording passes. On failure, the last six Air Traffic log lines are shown.
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains("Rejected take-off at ")
                && (l.EndsWith(": a craft on the runway.") || l.EndsWith(": you on the runway."))), 30),
                string.Join("\n", game.Log.Where(l => l.Contains("Air Traffic]")).TakeLast(6)));
            // Stopped on the runway the player now has: it is taken away.
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains($"Removing Boeing737.xml ({label})")
                && l.Contains("left the runway, which is kept clear for a player.")), 30));
        }

        [Fact]
        public void A_departure_holds_at_the_runway_start_while_the_player_is_ahead_and_gives_up_after_a_while()
        {
            using var game = WithAirliner(WithMaywar);
            game.Do(OnlyMenuAirliners);
            game.Do("scene flight", OverTarvik, "run 8");
            // An overflight first, so that the model is built and the departure is on the runway at once.
            Spawn(game, "Spawn Overflight", "Spawning Boeing737.xml: overflight -> FL");
            // The model is already built, so one click spawns the departure, and the Spawn
            // helper's wait is not needed.
            game.Do("run 2", "click Spawn Departure");
            string spawned = game.Log.Last(l => l.Contains("Spawning Boeing737.xml: departure Tarvik Airport "));
            string origin = TarvikRunway(spawned), label = origin + " -> " + spawned.Substring(spawned.IndexOf("-> ") + 3);
            // Before it rolls: the player sits on the runway 1200 m ahead, facing it.
            Vector3 down = TarvikThresholds.Values.Select(t => t - TarvikThresholds[origin]).First(v => v != Vector3.zero).normalized;
            Vector3 ahead = TarvikThresholds[origin] + down * 1200f;
            // The heading of the reversed runway direction, facing back toward the airliner. From
            // runway 10: atan2(−0.985, 0.174) ≈ −80°, that is 280.
            float facing = Mathf.Atan2(-down.x, -down.z) * Mathf.Rad2Deg;
            game.Do(System.FormattableString.Invariant($"craft Plane at {ahead.x} {ahead.y + 1.5f} {ahead.z} heading {facing} speed 0"));
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains($"Holding on the runway at {origin}: you ahead.")), 10),
                string.Join("\n", game.Log.Where(l => l.Contains("Air Traffic]")).TakeLast(6)));
            // It is still within 60 m of the threshold: it held instead of starting its roll.
            Assert.True(Vector3.Distance(Airliner(label).transform.position, TarvikThresholds[origin]) < 60f);
            // The longest hold is 90 s.
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains("A flight was called off: waited too long for the runway (you).")), 100));
        }

        [Fact]
        public void An_arrival_on_final_goes_around_when_the_player_takes_the_runway()
        {
            using var game = WithAirliner(AirTrafficOnly);
            string runway = TarvikArrival(game);
            GameObject plane = null;
            // The ??= keeps the object once it has been found. The wait lasts until the flight is
            // within 7 km of its threshold, for up to 300.
            Assert.True(game.RunUntil(() => (plane ??= Airliner("Arriving " + runway)) != null
                && Vector3.Distance(plane.transform.position, TarvikThresholds[runway]) < 7000f, 300));
            Vector3 on = TarvikThresholds[runway];
            // The player appears at rest on the landing threshold, 1.5 m above it.
            game.Do(System.FormattableString.Invariant($"craft Plane at {on.x} {on.y + 1.5f} {on.z} heading 0 speed 0"), "run 5");
            Assert.Contains(game.Log, l => l.Contains($"Going around at {runway}: the runway is kept clear for a player."));
        }

        [Fact]
        public void An_arrival_far_out_is_sequenced_diverted_or_sent_away_round_the_players_arrival()
        {
            using var game = WithAirliner(AirTrafficOnly);
            string runway = TarvikArrival(game);
            // The player on a 3-degree final 14 km out: due at about the same time as the arrival.
            string other = TarvikThresholds.Keys.Single(k => k != runway);
            // back points from the far end toward the landing threshold. Going 14 km further along
            // it puts the player on the approach side of the runway.
            Vector3 back = (TarvikThresholds[runway] - TarvikThresholds[other]).normalized, at = TarvikThresholds[runway] + back * 14000f;
            // Facing along −back, that is, toward the runway.
            float heading = Mathf.Atan2(-back.x, -back.z) * Mathf.Rad2Deg;
            // 0.0524 is the tangent of 3°, so the player is 14000 × 0.0524 ≈ 734 m above the
            // threshold height.
            game.Do(System.FormattableString.Invariant($"craft Plane at {at.x} {at.y + 14000f * 0.0524f} {at.z} heading {heading} speed 70"));
            // Any of the three responses passes. On failure, the last eight Air Traffic log lines
            // are shown.
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains("Sequenced after a player's arrival at " + runway) || l.Contains("Diverting from " + runway)
                || l.Contains("Leaving instead of landing at " + runway)), 60), string.Join("\n", game.Log.Where(l => l.Contains("Air Traffic]")).TakeLast(8)));
        }
    }
}
