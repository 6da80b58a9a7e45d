// 004 Night Traffic (part 2): one test a job, then the rules they rest on. On Daland, Bannock Industrial (the power
// plant round (10400, 40, -150): two paved slabs, a turbine hall, a 60 m boiler house, a pipe bridge, a 120 m cooling
// tower and a 160 m stack) streams in within 3 to 6 km and out beyond 8 km; the Bannock rail loop (a 500 m circle round
// (10500, 500)) carries one freight train (a locomotive and ten wagons) clockwise at 20 m/s from its north point,
// loaded within 1.5 km of the camera. The chase camera sits 25 m behind and 6 m above the craft.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains;
using BepInEx.Bootstrap;
using Enviro;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests.NightTraffic
{
    public class NightTrafficMoreTests
    {
        // The parts these tests install (with the ones they read).
        static readonly string[] Parts = { "NightTraffic", "Maywar", "ClassicIslands.Core" };

        const string Guid = "jalteria.sp2.nighttraffic";
        const string SouthOfPlant = "craft Plane at 10400 300 -1200 heading 0 speed 0";   // 1 km south, looking north
        const string InTheYard = "craft Plane at 10400 30 -420 heading 0 speed 0";
        const string OverMaywar = "craft Jet at 72000 800 -35000 heading 180 speed 0";
        const string FarSouth = "craft Plane at 10500 800 -3500 heading 0 speed 0";      // 3.5 km from the loop
        // At 34 to 37 s the train runs south past (10998, 545); the craft waits ahead of it, looking back at it.
        const string AheadOfTrain = "craft Plane at 11030 45 400 heading 346 speed 0";
        const string Done = "[Info:Night Traffic] Landmark Lights: 'Bannock Power Plant' done: 14 obstruction lights, 32 floodlights, "
                            + "106 windows, 3 door lamps, 8 wash lights on 1 floodlit towers.";

        static string Config(string section, string key, object value) => $"config {Guid} \"{section}\" {key} {value}";

        static object Plugin => Chainloader.PluginInfos[Guid].Instance;

        static object Member(object o, string name)
        {
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            return o.GetType().GetField(name, any)?.GetValue(o) ?? o.GetType().GetProperty(name, any).GetValue(o);
        }

        // The landmark glows the part submitted this frame.
        static ParticleSystem.Particle[] LandmarkSprites()
        {
            object landmarks = Member(Plugin, "_landmarks");
            var buffer = (ParticleSystem.Particle[])Member(Member(Member(landmarks, "_res"), "Glows"), "Buffer");
            return buffer.Take((int)Member(landmarks, "Drawn")).ToArray();
        }

        static int Red(ParticleSystem.Particle[] sprites) => sprites.Count(p => p.startColor.g < 0.15f * p.startColor.r && p.startColor.r > 0);

        // Red landmark sprites, frame by frame over one 1.5 s flash cycle.
        static List<int> RedOverACycle(TestGame game)
        {
            var reds = new List<int>();
            for (int i = 0; i < 30; i++)
            {
                game.Do("run 0.05");
                reds.Add(Red(LandmarkSprites()));
            }
            return reds;
        }

        static int Count(TestGame game, string text) => game.Log.Count(l => l.Contains(text));

        static Light Light(string name) => TestGame.Find<Light>(name);

        // The plant surveyed and lit, at night from the south.
        static void PlantLit(TestGame game)
        {
            game.Do("scene flight", "time 22:00", SouthOfPlant, "run 12");
            game.RunUntil(() => game.Log.Contains(Done), 10f);
        }

        // --- The jobs ---

        [Fact]
        public void Landmark_lights_survey_the_power_plant_light_it_at_night_and_go_when_it_unloads()
        {
            using var game = new TestGame(parts: Parts);
            PlantLit(game);
            Assert.Contains("[Info:Night Traffic] Landmark Lights: 'Bannock Power Plant' loaded (in 'Bannock Industrial') around (10400, -150), "
                            + "543 m across, ground at 40.5 m: 7 parts (2 ground slabs, 1 without lights).", game.Log);
            Assert.Contains("[Info:Night Traffic] Landmark Lights: 'Bannock Power Plant': 30 edge floodlights (12 m, sodium) and 2 yard masts "
                            + "(16 m, LED) on 2 ground slabs around (10400, -150); 3 spots not open or not paved.", game.Log);
            Assert.Contains(Done, game.Log);
            Assert.StartsWith("Bannock Power Plant: 155 lights, ", game.Status(Guid, "Landmark"));
            Assert.True(LandmarkSprites().Length > 50);
            Assert.True(TestGame.Find<ParticleSystem>("NightTraffic Landmark Wash").particleCount > 0);
            Assert.Equal("3 real spot lights on", game.Status(Guid, "Tower floodlights"));
            Assert.All(Enumerable.Range(0, 3), i => Assert.True(Light("Tower Floodlight " + i).enabled));
            Assert.Equal(LightType.Spot, Light("Tower Floodlight 0").type);

            // In the yard: the nearest floodlights are real point lights.
            game.Do(InTheYard, "run 1");
            var real = TestGame.All<Light>().Where(l => l.transform.parent != null && l.transform.parent.name == "NightTraffic Landmark Lights Real Lights" && l.enabled).ToList();
            Assert.InRange(real.Count, 1, 4);
            Assert.All(real, l => Assert.Equal(LightType.Point, l.type));

            game.Do(OverMaywar, "run 3");
            Assert.Contains("[Info:Night Traffic] Landmark Lights: 'Bannock Power Plant' unloaded.", game.Log);
            Assert.Equal("Bannock Power Plant: not loaded", game.Status(Guid, "Landmark"));
            Assert.Empty(LandmarkSprites());
        }

        [Fact]
        public void Obstruction_lights_flash_on_the_stack_and_follow_the_Night_Always_Off_setting()
        {
            using var game = new TestGame(parts: Parts);
            PlantLit(game);
            // Night: the 160 m stack's four lights flash, the cooling tower's and the boiler house's stay lit.
            List<int> night = RedOverACycle(game);
            Assert.Equal(4, night.Max() - night.Min());
            Assert.True(night.Min() >= 7);
            game.Do(Config("Landmark Lights", "ObstructionLights", "Off"));
            Assert.All(RedOverACycle(game), r => Assert.Equal(0, r));
            Assert.True(LandmarkSprites().Length > 50);

            // By day only Always shows them, and nothing else of the plant.
            game.Do("time 12:00", Config("Landmark Lights", "ObstructionLights", "Always"), "run 4");
            List<int> day = RedOverACycle(game);
            Assert.Equal(night.Max(), day.Max());
            Assert.Equal(Red(LandmarkSprites()), LandmarkSprites().Length);
            game.Do(Config("Landmark Lights", "ObstructionLights", "Night"), "run 1");
            Assert.Empty(LandmarkSprites());
        }

        [Fact]
        public void Rebuild_Landmark_Lights_surveys_the_plant_again()
        {
            using var game = new TestGame(parts: Parts);
            PlantLit(game);
            game.Do("click Rebuild Landmark Lights");
            game.RunUntil(() => Count(game, Done) == 2, 10f);
            Assert.Equal(2, Count(game, "'Bannock Power Plant' loaded (in 'Bannock Industrial')"));
            Assert.Equal(2, Count(game, Done));
        }

        [Fact]
        public void Train_lights_on_the_passing_train_and_a_phantom_from_the_spawner_far_away()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "time 22:00", FarSouth, "run 34");
            Assert.Contains("[Info:Night Traffic] Train lights: train line 'bannockloop' read from the game's train spawner: 3.1 km, a loop, "
                            + "starting at (10500, 40, 1000).", game.Log);
            Assert.StartsWith("0 real, 1 phantom; ", game.Status(Guid, "Trains"));
            Assert.Equal("'bannockloop' 3.1 km (read this session, the game's trains)", game.Status(Guid, "Train line"));

            game.Do(AheadOfTrain, "run 3");
            // Head light and both ditch lights (the tail light, seen from ahead, only as it flashes), the pool on the track
            // ahead and one headlight spot at the locomotive's nose.
            Assert.StartsWith("1 real, 0 phantom; ", game.Status(Guid, "Trains"));
            Assert.EndsWith(", 0 phantom models, 1 headlight spots", game.Status(Guid, "Trains"));
            object trains = Member(Plugin, "_trains");
            var sprites = ((ParticleSystem.Particle[])Member(Member(trains, "_glows"), "Buffer")).Take((int)Member(trains, "LightsDrawn"));
            Assert.Equal(3, sprites.Count(p => p.startColor.g > 0.8f * p.startColor.r));
            Assert.Contains("[Info:Night Traffic] Train lights: locomotive 'Locomotive' measured 3.1 x 4.6 x 20.4 m (front 10.2, rear -10.2, "
                            + "base 0.0 m from its origin).", game.Log);
            Assert.Equal(1, TestGame.Find<ParticleSystem>("NightTraffic Train Light Pools").particleCount);
            Transform loco = TrainManagerScript.Instance.Trains.Single().Locomotive.transform;
            Light spot = Light("Train Headlight 0");
            Assert.True(spot.enabled);
            Assert.Equal(10.5f, loco.InverseTransformPoint(spot.transform.position).z, 1);
        }

        [Fact]
        public void Rail_lines_are_written_to_the_cache_and_read_back_and_stand_in_trains_run_where_the_game_has_none()
        {
            string rails;
            using (var game = new TestGame(parts: Parts))
            {
                game.Do("scene flight", "time 22:00", FarSouth, "run 4");
                string path = Path.Combine(game.Host.GameRoot, "BepInEx", "cache", "NightTraffic.rails.txt");
                Assert.True(SpinWait.SpinUntil(() => File.Exists(path), 5000));
                Thread.Sleep(100);
                rails = File.ReadAllText(path);
            }
            string[] row = rails.TrimEnd('\n').Split(';');
            Assert.Equal("bannockloop", row[0]);
            Assert.Equal("10500.0,40.0,1000.0", row[1].Split('|')[0]);
            Assert.Equal(393, row[1].Split('|').Length);

            // Read back in a later session on a map the game runs no trains on; a row with a bad point is dropped.
            using var later = new TestGame(root => File.WriteAllText(Path.Combine(root, "BepInEx", "cache", "NightTraffic.rails.txt"),
                rails + "broken;1,2,3|4,x,6|7,8,9\n"));
            later.Do("scene flight Plains", "time 22:00", FarSouth, "run 4");
            Assert.Contains("[Info:Night Traffic] Train lights: 1 train line(s) remembered from an earlier session.", later.Log);
            Assert.Equal("'bannockloop' 3.1 km (remembered, stand-in trains)", later.Status(Guid, "Train line"));
            Assert.StartsWith("0 real, 1 phantom; ", later.Status(Guid, "Trains"));
            // By day the stand-in train is drawn as bodies: its locomotive and its 13 wagons.
            later.Do("time 12:00", "run 4");
            Assert.Equal("0 real, 1 phantom; 0 lights, 14 phantom models, 0 headlight spots", later.Status(Guid, "Trains"));
        }

        [Fact]
        public void True_Night_darkens_the_moonlight_and_its_patch_goes_with_the_part()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "time 22:00", "run 1");
            string cfg = File.ReadAllText(Path.Combine(game.Host.GameRoot, "BepInEx", "config", Guid + ".cfg"));
            Assert.Contains("[True Night]", cfg);
            Assert.Contains("Darkness = 0.6", cfg);
            float light = Light("Directional Light").intensity;
            Assert.Equal("on, moonlight at 40% (night)", game.Status(Guid, "True Night"));
            game.Do(Config("True Night", "Enabled", false), "run 1");
            Assert.Equal(0.4f * Light("Directional Light").intensity, light, 4);
            Assert.Equal("off", game.Status(Guid, "True Night"));

            // By day nothing is dimmed.
            game.Do(Config("True Night", "Enabled", true), "time 12:00", "run 1");
            float day = Light("Directional Light").intensity;
            game.Do(Config("True Night", "Enabled", false), "run 1");
            Assert.Equal(Light("Directional Light").intensity, day);

            game.Do(Config("True Night", "Enabled", true), "time 22:00", "run 1");
            MethodInfo update = AccessTools.Method(typeof(EnviroManager), "Update");
            Assert.Contains(Guid, Harmony.GetPatchInfo(update).Owners);
            UnityEngine.Object.Destroy((Component)Plugin);
            game.Do("run 1");
            Assert.DoesNotContain(Guid, Harmony.GetPatchInfo(update)?.Owners ?? (IEnumerable<string>)new string[0]);
            Assert.Equal(light / 0.4f, Light("Directional Light").intensity, 4);
        }

        // Maywar's roads as it publishes them: 4 roads, the West Coast Road unlit, traffic at half density.
        [Fact]
        public void Maywars_roads_from_the_registry_get_cars_and_street_lights_at_night()
        {
            using var game = new TestGame(parts: Parts);
            game.Do(Tests.Maywar.MaywarTests.Fast, "scene flight", "time 22:00", OverMaywar);
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.StartsWith("[Info:Night Traffic] Island roads (Maywar): 285 street lights in 56 chunks "
                                                                            + "(primary 95, city 38, secondary 152)")), 60f));
            Assert.Equal("Maywar: 4 roads, 24.5 km", game.Status(Guid, "Island roads"));
            Assert.Contains("[Info:Night Traffic] 140 cars on 24.5 km of island road (Maywar; density 6/km x 0.5).", game.Log);
            // Lit round the viewer: the cars' lights and the street lamps.
            object extra = Member(Plugin, "_extra");
            Assert.True((int)Member(Member(extra, "Sim"), "Drawn") > 0);
            Assert.True((int)Member(Member(extra, "Street"), "LampsDrawn") > 0);
        }

        // An island mod's roads in the registry's contract 1: a 2 km primary road and a 1 km town street, in its
        // origin's space.
        public static class IslandRoads
        {
            public static int Contract = 1;
            public static Transform Origin;
            public static int Revision;
            public static string[] Ids = { "primary-1", "street-1" };
            public static string[] Types = { "Primary Road", "City Street" };
            public static float[] Widths = { 9f, 7f };
            public static int[] Lanes = { 2, 2 };
            public static float[] SpeedsMph = { 50f, 30f };
            public static Vector3[][] Points =
            {
                Enumerable.Range(0, 21).Select(i => new Vector3(0f, 0f, i * 100f)).ToArray(),
                Enumerable.Range(0, 11).Select(i => new Vector3(i * 100f, 0f, 1000f)).ToArray(),
            };
            public static bool[] Lit = { true, true };
            public static Vector4[] Towns = { new Vector4(500f, 0f, 1000f, 600f) };
            public static float TrafficScale = 1f;
        }

        static void Registry(Action<List<Type>> change)
        {
            var registry = AppDomain.CurrentDomain.GetData("Valdaren.RoadNetworks") as List<Type>;
            if (registry == null) AppDomain.CurrentDomain.SetData("Valdaren.RoadNetworks", registry = new List<Type>());
            change(registry);
        }

        [Fact]
        public void Island_roads_of_another_contract_are_not_read_and_withdrawn_roads_go()
        {
            try
            {
                using var game = new TestGame(parts: Parts);
                // Maywar, in the build too, publishes its own island roads; this test's provider is the only one.
                game.Do("config jalteria.sp2.island.maywar Island Enabled false",
                        "scene flight", "time 22:00", "craft Plane at 12000 300 3000 heading 0 speed 0");
                var origin = new GameObject("Island Origin");
                origin.transform.position = new Vector3(12000f, 40f, 4000f);
                IslandRoads.Origin = origin.transform;
                // Another contract is not read.
                IslandRoads.Contract = 2;
                Registry(r => r.Add(typeof(IslandRoads)));
                game.Do("run 3");
                Assert.Null(game.Status(Guid, "Island roads"));

                IslandRoads.Contract = 1;
                game.RunUntil(() => game.Status(Guid, "Island cars") != null, 10f);
                Assert.Equal("Tests: 2 roads, 3.0 km", game.Status(Guid, "Island roads"));
                IslandRoads.Origin = null;
                game.Do("run 3");
                Assert.Contains("[Info:Night Traffic] Island roads are gone (island unloaded or roads switched off).", game.Log);
                Assert.Null(game.Status(Guid, "Island cars"));
            }
            finally
            {
                Registry(r => r.Remove(typeof(IslandRoads)));
                IslandRoads.Origin = null;
                IslandRoads.Contract = 1;
            }
        }
    }
}
