// 002 Air Traffic, part 1: one test a job that runs in the stand-in world so far.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scripts.Flight.AI;
using UnityEngine;
using Xunit;

namespace Tests.AirTraffic
{
    public class AirTrafficTests
    {
        const string Guid = "jalteria.sp2.airtraffic";
        // Over Maywar, the one airport whose runways are long enough for airliners; Daland's 1000 m are not.
        const string OverMaywar = "craft Plane at 75000 900 -40000 heading 90 speed 80";
        const string OnMaywar21L = "craft Plane at 73270 167 -40305 heading 205 speed 0";
        const string AwayFromMaywar = "craft Plane at 60000 900 -40000 heading 205 speed 80";

        // Only what a test spawns from the menu flies, all of it airliners; spawns are logged.
        static readonly string[] OnlyMenuAirliners =
        {
            $"config {Guid} Performance VerboseLog true",
            $"config {Guid} Traffic Count 0", $"config {Guid} Overflights Count 0",
            $"config {Guid} Traffic BizjetShare 0", $"config {Guid} Traffic TurbopropShare 0",
        };

        static GameObject Airliner(string label) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Select(t => t.gameObject).FirstOrDefault(g => g.name == "AirTraffic Airliner Boeing737.xml (" + label + ")");

        // The default airliner (Traffic/Crafts "Boeing737.xml") from the player's Crafts folder: the part looks for its
        // bundled crafts beside its assembly, which stays loaded from the first test's game folder, gone by now.
        static TestGame WithAirliner() => new TestGame(root =>
        {
            string crafts = Path.Combine(root, "UserData", "UserData", "Crafts");
            Directory.CreateDirectory(crafts);
            File.Copy(Path.Combine(root, "BepInEx", "plugins", "AirTraffic", "data", "crafts", "Boeing737.xml"), Path.Combine(crafts, "Boeing737.xml"));
        });

        static string Phase(TestGame game, string label) => game.Status(Guid, label)?.Split(',')[0];

        // A menu spawn, clicked once a second until its log line comes: the first click asks for the model, which is
        // built from the bundled craft file over the next frames (and kept for the next flights).
        static string Spawn(TestGame game, string action, string logged)
        {
            int before = game.Log.Count;
            bool Spawned() => game.Log.Skip(before).Any(l => l.Contains(logged));
            Assert.True(game.RunUntil(() => { if (!Spawned()) game.Do("click " + action); return Spawned(); }, 10));
            return game.Log.Skip(before).Last(l => l.Contains(logged));
        }

        [Fact]
        public void An_arrival_flies_its_approach_to_a_touchdown_and_rollout_at_maywar()
        {
            using var game = WithAirliner();
            game.Do(OnlyMenuAirliners);
            game.Do("scene flight", OverMaywar, "run 8");
            string runway = Regex.Match(Spawn(game, "Spawn Arrival", "Spawning Boeing737.xml: arrival -> "), @"-> (Maywar Airport \w+)").Groups[1].Value;
            game.Do("run 1");
            string label = "Arriving " + runway;
            Assert.NotNull(Airliner(label));
            Assert.Contains(game.Log, l => l.Contains($"Flight path for Boeing737.xml ({label}): "));
            Assert.True(game.RunUntil(() => Phase(game, label) == "Rollout", 600));
            // On the runway: down at the runway's height, far below where it started.
            Assert.True(Airliner(label).transform.position.y < 200f);
        }

        [Fact]
        public void An_overflight_cruises_at_its_flight_level()
        {
            using var game = WithAirliner();
            game.Do(OnlyMenuAirliners);
            game.Do("scene flight", OverMaywar, "run 8");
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
            using var game = new TestGame();
            game.Do(OnlyMenuAirliners);
            game.Do("scene flight", OverMaywar, "run 8", OnMaywar21L, "run 10");
            Assert.Contains(game.Log, l => l.Contains("Runway reserved for you: Maywar Airport 21L/03R (on the runway); also Maywar Airport 34/16, which cross it."));
            Assert.StartsWith("Maywar Airport 21L/03R: on the runway (kept clear)", game.Status(Guid, "Runway kept clear for you"));
            game.Do(AwayFromMaywar, "run 20");
            Assert.Contains(game.Log, l => l.Contains("Runway Maywar Airport 21L/03R released for you (you moved somewhere else)"));
            Assert.Null(game.Status(Guid, "Runway kept clear for you"));
        }
        [Fact]
        public void Runways_load_from_the_start_locations_with_each_end_measured()
        {
            using var game = new TestGame();
            game.Do("scene flight", "craft Plane at 9000 900 3000 heading 90 speed 80", "run 8");
            string loaded = game.Log.Single(l => l.Contains("usable runway ends:"));
            Assert.Contains("Daland Airport 09(1000m)", loaded);
            Assert.Contains("Daland Airport 27(1000m)", loaded);
            Assert.Contains("Maywar Airport 03L(2684m)", loaded);
            Assert.Contains("Maywar Airport 03R(2922m)", loaded);
        }

        [Fact]
        public void Stock_ai_spawning_is_switched_off_while_traffic_runs_and_restored()
        {
            using var game = new TestGame();
            game.Do("scene flight", "craft Plane at 9000 900 3000 heading 90 speed 80", "run 8");
            Assert.True(AiManagerScript.Instance.DisableAiSpawning);
            game.Do("config jalteria.sp2.airtraffic Traffic Enabled false", "run 2");
            Assert.False(AiManagerScript.Instance.DisableAiSpawning);
        }
    }
}
