// 002 Air Traffic, part 2: models, the model cache, parked aircraft, ground traffic, light aircraft, helicopters, the
// blimp and balloons, one test a job at Daland Airport (its apron with the game's parking spots, the HeliSAR base and
// the oil platform), then the rules they rest on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Tests.AirTraffic.AirTrafficGame;

namespace Tests.AirTraffic
{
    public class AirTrafficGroundTests
    {
        const string Guid = "jalteria.sp2.airtraffic";
        // Over Daland Airport, still, 300 m up: the apron, the HeliSAR base and the oil platform within reach.
        const string OverDaland = "craft Plane at 10700 300 1000 heading 0 speed 0";

        static TestGame Daland(string folder = null) => new TestGame(WithAirliner, folder, "AirTraffic");

        // The part keeps its clocks and unfinished builds in static fields, as the game runs once a process; a test
        // process starts the game again and again with the engine's clock back at 0 and the last game's builds cut off,
        // so those start afresh, as in a new process.
        public AirTrafficGroundTests()
        {
            var part = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AirTraffic");
            if (part == null) return;
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            foreach (var (type, field) in new[] { ("ParkedAircraft", "_nextTick"), ("ParkedAircraft", "_nextScan"),
                ("Ambient", "_blimpLoading"), ("Ambient", "_balloonsLoading") })
            {
                var f = part.GetType("AirTraffic." + type).GetField(field, Static);
                f.SetValue(null, Activator.CreateInstance(f.FieldType));
            }
            foreach (string type in new[] { "WorldModels", "TemplateCache" })
                ((IDictionary)part.GetType("AirTraffic." + type).GetField("Waiting", Static).GetValue(null)).Clear();
        }

        static bool Logged(TestGame game, string text) => game.Log.Any(l => l.Contains(text));

        static IEnumerable<Transform> Named(string prefix, bool inactive = false)
            => (inactive ? Resources.FindObjectsOfTypeAll<Transform>() : Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                .Where(t => t.name.StartsWith(prefix, StringComparison.Ordinal));

        static (string Name, string Value)[] Rows() => GameHost.Status(Chainloader.PluginInfos[Guid]).ToArray();

        [Fact]
        public void Game_models_and_craft_files_become_lightweight_templates()
        {
            using var game = Daland();
            game.Do(Nothing);
            game.Do($"config {Guid} Overflights Count 1", $"config {Guid} \"General Aviation\" Count 1", $"config {Guid} \"General Aviation\" Models world:cessna");
            game.Do("scene flight", OverDaland);
            Assert.True(game.RunUntil(() => Logged(game, "Built lightweight model 'Cessna 172' (cessna)") && Logged(game, "Built lightweight airliner 'Boeing737.xml'"), 60));
            // The game's propeller turns at the speed its RotateScript gave; its paint is the VehicleInfoScript's.
            Assert.Contains(game.Log, l => l.Contains("cessna: turning parts: 'Visual/Body/Model/Propeller' about its Z axis at 2400 deg/s."));
            Assert.Contains(game.Log, l => l.Contains("(cessna)") && l.Contains("1 paintable materials, retractable gear"));
            // The copy keeps the model's look, not its scripts, colliders or rigidbody; its landing gear is apart.
            Transform template = Named("AirTraffic World Template cessna", true).Single();
            Assert.NotNull(template.Find("Visual/Gear/Landing_Gear"));
            Assert.Empty(template.GetComponentsInChildren<MonoBehaviour>(true));
            Assert.Empty(template.GetComponentsInChildren<Collider>(true).Where(c => !c.transform.IsChildOf(template.Find("Colliders"))));
            Assert.Empty(template.GetComponentsInChildren<Rigidbody>(true));
            // The craft file's parts merged by material into the airliner's body, its gear apart, its light parts lit and its
            // window labels made into cabin windows, one a glyph.
            string airliner = game.Log.First(l => l.Contains("Built lightweight airliner 'Boeing737.xml'"));
            Assert.Contains("(3 gear, ", airliner);
            Assert.Contains("2 light bulbs in 2 groups", airliner);
            Assert.Contains("52 cabin windows (52 lit quads)", airliner);
            Assert.Contains("2 contrail lines from intakes at -5.0/+5.0 m", airliner);
            Assert.NotEmpty(Named("AirTraffic Template Boeing737.xml", true).Single().Find("Visual/Body").GetComponentsInChildren<MeshRenderer>(true));
        }

        [Fact]
        public void The_model_cache_is_written_once_read_back_on_the_next_run_and_cleared_by_its_action()
        {
            using var game = Daland("airtraffic-model-cache");
            string cache = Path.Combine(game.Host.GameRoot, "BepInEx", "cache", "AirTraffic");
            string[] overflights = Nothing.Append($"config {Guid} Overflights Count 1").ToArray();
            game.Do(overflights);
            game.Do("scene flight", OverDaland);
            Assert.True(game.RunUntil(() => Logged(game, "saved the model of 'Boeing737.xml' to the model cache"), 60));
            Assert.Contains(game.Log, l => l.Contains("no cached model of 'Boeing737.xml' for this craft file and game version yet; baking it once."));
            Assert.Single(Directory.GetFiles(cache, "*.atmodel"));

            game.Do("restart");
            game.Do(overflights);
            game.Do("scene flight", OverDaland);
            Assert.True(game.RunUntil(() => Logged(game, "Loaded lightweight airliner 'Boeing737.xml' from the model cache"), 60));
            // As it was baked: gear, lights and windows.
            Assert.Contains("2 light bulbs in 2 groups, 12 external lights (2 on the craft's own light parts), 52 cabin windows",
                game.Log.First(l => l.Contains("Loaded lightweight airliner 'Boeing737.xml' from the model cache")));
            Assert.Single(game.Log, l => l.Contains("saved the model of 'Boeing737.xml'"));

            game.Do("click Clear Model Cache");
            Assert.Contains(game.Log, l => l.Contains("cleared the model cache (1 files)"));
            Assert.Empty(Directory.GetFiles(cache, "*.atmodel"));
        }

        [Fact]
        public void Parked_aircraft_stand_on_the_apron_and_in_the_games_empty_spots_and_its_own_planes_get_lamps()
        {
            using var game = Daland();
            game.Do(Nothing);
            game.Do($"config {Guid} \"Parked Aircraft\" Enabled true", "scene flight", OverDaland);
            var spawner = Named("Daland Airport Parking").Single();
            Transform[] spots = Enumerable.Range(0, spawner.childCount).Select(spawner.GetChild).ToArray();
            Transform[] empty = spots.Where(s => s.childCount == 0).ToArray();
            bool InASpot(Transform t) => spots.Any(s => Vector2.Distance(new Vector2(s.position.x, s.position.z), new Vector2(t.position.x, t.position.z)) < 0.5f);
            Assert.True(game.RunUntil(() => Named("AirTraffic Parked ").Count(InASpot) >= 2 && Named("AirTraffic Lights Frame").Any(), 90));
            // Found by probing: on the apron, none on the grass around it (the probe wants pavement).
            Assert.Contains(game.Log, l => l.Contains("Parked aircraft at Daland Airport: 6 spots"));
            Assert.All(Named("AirTraffic Parked ").Where(t => !InASpot(t)), t => Assert.InRange(t.position.z, 1380f, 1520f));
            // In the game's spots only where its spawner put nothing out; a lamp frame on one of its own planes.
            Assert.All(Named("AirTraffic Parked ").Where(InASpot), t => Assert.Contains(empty, s => Mathf.Abs(s.position.x - t.position.x) < 0.5f));
            Assert.All(Named("AirTraffic Lights Frame"), f => Assert.NotNull(f.parent.GetComponent<Assets.Scripts.Flight.WorldObjects.Vehicles.Land.VehicleInfoScript>()));
        }

        // Most parked aircraft stay dark at night, a few have their cabin lit or a beacon going (here a Cessna in one of the
        // game's parking spots); the lights are picked from the spot, the same on every visit.
        [Fact]
        public void At_night_a_parked_aircraft_on_the_apron_flashes_its_beacon()
        {
            using var game = Daland();
            game.Do(Nothing);
            game.Do($"config {Guid} Performance ShowDiagnostics true", $"config {Guid} \"Parked Aircraft\" Enabled true", "scene flight", "time 23:00", OverDaland);
            Assert.True(game.RunUntil(() => Named("AirTraffic Parked ").Count() >= 8, 90));
            // 170 m south of the game's parking spots, looking at them.
            game.Do("craft Plane at 10700 80 1250 heading 0 speed 0");
            int most = 0;
            for (int i = 0; i < 40; i++)
            {
                game.Do("run 0.05");
                most = Math.Max(most, int.Parse(game.Status(Guid, "Light glows").Split(' ')[0]));
            }
            Assert.True(most > 0);
        }

        // The phases the status panel shows for each flight, in order, one entry a change; the label of a parked aircraft
        // becomes its route once it has one.
        static bool Track(Dictionary<string, List<string>> seen)
        {
            foreach (var (name, value) in Rows().Where(r => r.Value.Contains(" km")))
            {
                if (!seen.TryGetValue(name, out var list)) seen[name] = list = new List<string>();
                string phase = value.Split(',')[0] + (value.Contains(" (") ? value.Substring(value.IndexOf(" (", StringComparison.Ordinal)) : "");
                if (list.Count == 0 || list[list.Count - 1] != phase) list.Add(phase);
            }
            return true;
        }

        [Fact]
        public void A_parked_aircraft_starts_up_taxis_to_the_runway_and_takes_off()
        {
            using var game = Daland();
            game.Do(Nothing);
            game.Do($"config {Guid} \"Parked Aircraft\" Enabled true", $"config {Guid} \"Ground Traffic\" Enabled true",
                $"config {Guid} \"Ground Traffic\" MaxTaxiing 1", "scene flight", OverDaland);
            var seen = new Dictionary<string, List<string>>();
            string[] order = { "Taxi", "TakeoffRoll", "Climb" };
            Assert.True(game.RunUntil(() => Track(seen) && seen.Values.Any(l => l.Contains("Climb")), 600));
            // It stood parked on the apron; the route was planned in the background, holding short where it joins the runway.
            Assert.Contains(seen.Values, l => l[0] == "Parked");
            Assert.Contains(game.Log, l => l.Contains("Ground departure: ") && l.Contains("at Daland Airport apron (a parked aircraft starting up)."));
            Assert.Contains(game.Log, l => l.Contains("Taxi route for ") && l.Contains(" to Daland Airport 27: ") && l.Contains("holding short of Daland Airport 09"));
            Assert.Equal(order, seen.Values.First(l => l.Contains("Climb")).Where(order.Contains).Distinct());
        }

        [Fact]
        public void A_taxiing_aircraft_holds_short_of_the_runway_kept_clear_for_the_player()
        {
            using var game = Daland();
            game.Do(Nothing);
            game.Do($"config {Guid} \"Parked Aircraft\" Enabled true", $"config {Guid} \"Ground Traffic\" Enabled true",
                $"config {Guid} \"Ground Traffic\" MaxTaxiing 1", "scene flight", OverDaland);
            Assert.True(game.RunUntil(() => Logged(game, "Taxi route for "), 300));
            // The player sits on Daland's runway, east of where the taxiway joins it.
            game.Do("craft Plane at 11000 41 1600 heading 270 speed 0");
            var seen = new Dictionary<string, List<string>>();
            Assert.True(game.RunUntil(() => Track(seen) && seen.Values.Any(l => l.Contains("Taxi (holding short of Daland Airport 09 (queued for a player))")), 120));
            Assert.DoesNotContain(seen.Values, l => l.Contains("TakeoffRoll"));
        }

        // Maywar Airport (the Cochran copy): its stands, from the taxi grid; the bundled airliner lands and leaves there.
        static TestGame Maywar() => new TestGame(WithAirliner, null, "AirTraffic", "Maywar", "ClassicIslands.Core");

        // Over the airport, looking at its stands: no departure appears on them, so they are free for arrivals.
        const string OverMaywar = "craft Plane at 73300 600 -40300 heading 90 speed 0";

        static void Click(TestGame game, string action, string logged)
        {
            int before = game.Log.Count;
            bool Done() => game.Log.Skip(before).Any(l => l.Contains(logged));
            Assert.True(game.RunUntil(() => { if (!Done()) game.Do("click " + action); return Done(); }, 30));
        }

        [Fact]
        public void An_arriving_airliner_is_taken_on_by_the_ground_and_taxis_across_a_runway_to_a_stand()
        {
            using var game = Maywar();
            game.Do(Nothing);
            // Of Maywar's ends only 03L and 34 are flown (03L's parallels share its slots, and 16 would be 34's runway too).
            game.Do($"config {Guid} \"Ground Traffic\" Enabled true", $"config {Guid} Traffic BizjetShare 0", $"config {Guid} Traffic TurbopropShare 0",
                $"config {Guid} Traffic ExcludedRunways \"Maywar Airport 03R|Maywar Airport 21L|Maywar Airport 21R|Maywar Airport 16\"",
                "scene flight", OverMaywar, "run 20");
            Assert.True(game.RunUntil(() => Logged(game, "Ground traffic at Maywar Airport: "), 60));
            Click(game, "Spawn Arrival", "Spawning Boeing737.xml: arrival -> Maywar Airport");
            // One landing on 03L, its way to the stands crossing 34: an arrival on 34 books 34, so the next one lands on 03L.
            if (!game.Log.Last(l => l.Contains("Spawning Boeing737.xml: arrival")).EndsWith(" 03L"))
            {
                game.Do("click Despawn All");
                Click(game, "Spawn Arrival", "Spawning Boeing737.xml: arrival -> Maywar Airport 03L");
            }
            Assert.True(game.RunUntil(() => Logged(game, ": landed, taxiing to Maywar Airport stand"), 600));
            // Its roll wasn't over until the ground took it on: it isn't removed as landed.
            Assert.DoesNotContain(game.Log, l => l.Contains("Despawning Boeing737.xml (Arriving Maywar Airport"));
            Assert.Contains(game.Log, l => l.Contains("Taxi route for Boeing737.xml to Maywar Airport stand") && l.Contains("holding short of Maywar Airport 34"));
            // It crosses 34 when it is clear (its own body at the hold is no traffic on it) and parks at its stand.
            var seen = new Dictionary<string, List<string>>();
            Assert.True(game.RunUntil(() => Track(seen) && seen.Keys.Any(k => k.StartsWith("Parked at Maywar Airport stand")), 400));
            Assert.Contains(seen, kv => kv.Key.StartsWith("Taxiing to Maywar Airport stand") && kv.Value.Contains("Taxi"));
            Assert.DoesNotContain(game.Log, l => l.Contains("A taxiing aircraft gave up"));
        }

        [Fact]
        public void A_departure_from_a_stand_facing_a_building_pushes_back_taxis_and_takes_off()
        {
            using var game = Maywar();
            game.Do(Nothing);
            // Four kilometres north of the airport: its stands are out of the player's way and too far to see one appear.
            // One aircraft taxiing at a time (one parked at a stand doesn't count, so the part's own may still appear there;
            // each flight's phases are tracked on their own).
            game.Do($"config {Guid} \"Ground Traffic\" Enabled true", $"config {Guid} \"Ground Traffic\" MaxTaxiing 1",
                $"config {Guid} Traffic BizjetShare 0", $"config {Guid} Traffic TurbopropShare 0",
                "scene flight", "craft Plane at 73300 900 -36000 heading 180 speed 0");
            Assert.True(game.RunUntil(() => Logged(game, "Ground traffic at Maywar Airport: "), 60));
            // One click: the departure is queued at once and shows at its stand once its model is built.
            game.Do("click Spawn Taxiing Departure");
            Assert.True(game.RunUntil(() => Logged(game, "Ground departure: Boeing737.xml at Maywar Airport stand"), 30));
            var seen = new Dictionary<string, List<string>>();
            Assert.True(game.RunUntil(() => Track(seen) && seen.Values.Any(l => l.Contains("Climb")), 600));
            Assert.Contains(game.Log, l => l.Contains("Taxi route for Boeing737.xml to Maywar Airport") && l.Contains(" m after a pushback"));
            // Towed back (taxiing, nothing to wait for), the tug let go, then on to the runway.
            List<string> phases = seen.Values.First(l => l.Contains("Climb"));
            string[] order = { "Taxi (pushback done, tug off)", "TakeoffRoll", "Climb" };
            Assert.Equal(order, phases.Where(order.Contains).Distinct());
            Assert.Equal("Taxi", phases[phases.IndexOf(order[0]) - 1]);
        }

        [Fact]
        public void A_light_aircraft_flies_its_circuits_and_lands_after_the_last()
        {
            using var game = Daland();
            game.Do(Nothing);
            game.Do($"config {Guid} \"General Aviation\" Count 1", $"config {Guid} \"General Aviation\" CircuitShare 1", "scene flight", OverDaland);
            Assert.True(game.RunUntil(() => Logged(game, "Light aircraft "), 30));
            string planned = game.Log.First(l => l.Contains("Light aircraft "));
            int laps = int.Parse(System.Text.RegularExpressions.Regex.Match(planned, @"(\d) circuit\(s\)").Groups[1].Value);
            string field = System.Text.RegularExpressions.Regex.Match(planned, @"\((Daland Airport \d+) circuits").Groups[1].Value;
            // Each lap counts up in its label; after the last one it lands and is gone.
            var labels = new HashSet<string>();
            Assert.True(game.RunUntil(() =>
            {
                labels.UnionWith(Rows().Select(r => r.Name).Where(n => n.StartsWith(field + " circuits")));
                return Logged(game, $"({field} circuits {laps}/{laps}): landed.");
            }, 900));
            Assert.Superset(new HashSet<string>(Enumerable.Range(2, laps - 1).Select(lap => $"{field} circuits {lap}/{laps}")), labels);
        }

        [Fact]
        public void A_light_aircraft_on_a_tour_flies_out_and_back_to_daland()
        {
            using var game = Daland();
            game.Do(Nothing);
            game.Do($"config {Guid} \"General Aviation\" Count 1", $"config {Guid} \"General Aviation\" CircuitShare 0",
                $"config {Guid} \"General Aviation\" TourShare 1", "scene flight", OverDaland);
            Assert.True(game.RunUntil(() => Logged(game, "Light aircraft "), 30));
            Assert.Matches(@"\(Tour Daland Airport \d+ -> Daland Airport \d+\)(, joined at [\d.]+ km)?: [\d.]+ km over [23] points", game.Log.First(l => l.Contains("Light aircraft ")));
            Assert.Contains(Named("AirTraffic Airliner "), t => t.name.Contains("(Tour Daland Airport"));
        }

        [Fact]
        public void A_light_aircraft_hops_from_daland_to_tarvik()
        {
            using var game = Daland();
            game.Do(Nothing);
            // Neither circuits nor tours: a hop to the one field 6 to 70 km away, Tarvik (26 km), flown within range of the
            // player over Daland.
            game.Do($"config {Guid} \"General Aviation\" Count 1", $"config {Guid} \"General Aviation\" CircuitShare 0",
                $"config {Guid} \"General Aviation\" TourShare 0", $"config {Guid} \"General Aviation\" RadiusKm 20", "scene flight", OverDaland);
            Assert.True(game.RunUntil(() => Logged(game, "Light aircraft "), 30));
            Assert.Matches(@"\(Daland Airport \d+ -> Tarvik Airport \d+\)(, joined at [\d.]+ km)?: [\d.]+ km, cruise \d+ m", game.Log.First(l => l.Contains("Light aircraft ")));
            Transform hop = Named("AirTraffic Airliner ").Single();
            float ToTarvik() => Vector2.Distance(new Vector2(hop.position.x, hop.position.z), new Vector2(36000f, -4000f));
            Assert.True(game.RunUntil(() => Rows().Any(r => r.Name.Contains("> Tarvik Airport") && r.Value.StartsWith("Cruise")), 300));
            float before = ToTarvik();
            game.Do("run 60");
            Assert.InRange(before - ToTarvik(), 2000f, 4000f);
        }

        [Fact]
        public void A_helicopter_flies_from_pad_to_pad_and_lands()
        {
            using var game = Daland();
            game.Do(Nothing);
            game.Do($"config {Guid} Helicopters Count 1", $"config {Guid} Helicopters TourShare 0", "scene flight", OverDaland);
            Assert.True(game.RunUntil(() => Logged(game, "Helicopter Helicopter ("), 30));
            string route = System.Text.RegularExpressions.Regex.Match(game.Log.First(l => l.Contains("Helicopter Helicopter (")), @"\((.+? -> .+?)\)").Groups[1].Value;
            Assert.Contains(route, new[] { "Daland Oil Platform -> Bannock Base HeliSAR", "Bannock Base HeliSAR -> Daland Oil Platform" });
            Assert.True(game.RunUntil(() => Logged(game, $"Despawning Helicopter ({route}): landed."), 400));
        }

        [Fact]
        public void A_helicopter_goes_around_from_a_pad_someone_stands_on_and_diverts()
        {
            using var game = Daland();
            game.Do(Nothing);
            game.Do($"config {Guid} Helicopters Count 1", $"config {Guid} Helicopters TourShare 0", "scene flight", OverDaland);
            Assert.True(game.RunUntil(() => Logged(game, "Helicopter Helicopter ("), 30));
            string line = game.Log.First(l => l.Contains("Helicopter Helicopter ("));
            bool toBase = line.Contains("-> Bannock Base HeliSAR");
            // The player walks onto the helicopter's destination.
            game.Do(toBase ? "onfoot at 10750 41 150" : "onfoot at 13800 23 -1200");
            string pad = toBase ? "Bannock Base HeliSAR" : "Daland Oil Platform";
            Assert.True(game.RunUntil(() => Logged(game, $"{pad} is occupied (you or a vehicle are on it), "), 400));
            // The only other pad is where it came from: it flies back there.
            string other = toBase ? "Daland Oil Platform" : "Bannock Base HeliSAR";
            Assert.Contains(game.Log, l => l.Contains($"{pad} is occupied (you or a vehicle are on it), diverting to {other}."));
        }

        [Fact]
        public void The_blimp_circles_at_its_height()
        {
            using var game = Daland();
            game.Do(Nothing);
            // 5 km south of Daland, looking away: its runway ends are something to circle round, out of view.
            game.Do($"config {Guid} Ambient Blimp true", "scene flight", "craft Plane at 10700 600 -4000 heading 180 speed 0");
            Assert.True(game.RunUntil(() => Logged(game, "Blimp circling "), 60));
            var m = System.Text.RegularExpressions.Regex.Match(game.Log.First(l => l.Contains("Blimp circling ")), @"circling (-?\d+), (-?\d+) \((\d+) m radius\) at (\d+) m");
            var centre = new Vector2(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value));
            float radius = float.Parse(m.Groups[3].Value), height = float.Parse(m.Groups[4].Value);
            Transform blimp = Named("AirTraffic Airliner Blimp").Single();
            var seen = new List<Vector3>();
            for (int i = 0; i < 6; i++) { game.Do("run 10"); seen.Add(blimp.position); }
            Assert.All(seen, p => Assert.InRange(Vector2.Distance(new Vector2(p.x, p.z), centre), radius - 20f, radius + 20f));
            Assert.All(seen, p => Assert.InRange(p.y, height - 10f, height + 10f));
            Assert.True(Vector3.Distance(seen[0], seen[5]) > 300f);
        }

        [Fact]
        public void Balloons_drift_with_the_wind_at_dawn_and_none_rise_at_noon()
        {
            using var game = Daland();
            game.Do(Nothing);
            game.Do($"config {Guid} Ambient Balloons true", "scene flight", "time 12:00", OverDaland, "run 40");
            Assert.Empty(Named("AirTraffic Airliner Hot-air balloon"));
            game.Do("time 06:30");
            Assert.True(game.RunUntil(() => Named("AirTraffic Airliner Hot-air balloon").Any(), 30));
            Transform balloon = Named("AirTraffic Airliner Hot-air balloon").First();
            Vector3 before = balloon.position;
            game.Do("run 60");
            // The clear-weather wind blows 3 m/s east; a balloon drifts at seven tenths of it.
            Vector3 drift = (balloon.position - before) / 60f;
            Assert.Equal(2.1f, drift.x, 0.3f);
            Assert.Equal(0f, drift.z, 0.3f);
        }
    }
}
