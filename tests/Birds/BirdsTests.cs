// 008 Birds: one test a job, then the rules they rest on. The stand-in world: open sea west of x = 1000, a cliff coast
// there with the game's line gulls, a town at (3000, -1500), the game's thermal at (3600, 1200).
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Scripts;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using BepInEx.Bootstrap;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests.Birds
{
    public class BirdsTests
    {
        // The parts these tests install (with the ones they read).
        static readonly string[] Parts = { "Birds" };

        const string Guid = "jalteria.sp2.birds";
        const string Set = "config " + Guid + " ";

        /// <summary>
        /// The Birds row starts with the current bird count.
        /// </summary>
        static int BirdCount(TestGame game) => int.Parse(game.Status(Guid, "Birds").Split(' ')[0]);

        /// <summary>
        /// Searches inactive objects too. A hidden container of the game's birds is deactivated,
        /// and a search for active objects alone would not find it.
        /// </summary>
        static GameObject Container(string name)
            => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(t => t.name == name).gameObject;

        // The plug-in's flocks (its simulation is internal): read to check what a job made of them.
        static IList Flocks()
        {
            // Reads the plug-in's private simulation field and its Flocks list by reflection. If
            // the plug-in is not loaded or a field is renamed, this throws instead of returning an
            // empty list.
            object plugin = Chainloader.PluginInfos[Guid].Instance;
            object sim = plugin.GetType().GetField("_sim", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            return (IList)sim.GetType().GetField("Flocks").GetValue(sim);
        }

        /// <summary>
        /// GetField with only a name finds public fields alone, so every field read through it must
        /// be public.
        /// </summary>
        static object Field(object o, string name) => o.GetType().GetField(name).GetValue(o);

        [Fact]
        public void Flocks_by_habitat_are_drawn_with_the_game_gull_and_confirmed_on_screen()
        {
            using var game = new TestGame(parts: Parts);
            // Noon, at 80 m over the cliff coast. Flying at 40 m/s gives the birds time to appear
            // and be confirmed as drawn.
            game.Do("scene flight", "time 12:00", "craft Plane at 900 80 -300 heading 0 speed 40", "run 8");
            Assert.Contains(game.Log, l => l.Contains("Birds confirmed on screen"));
            Assert.StartsWith("cliffs", game.Status(Guid, "Around You"));
            Assert.Equal("game gull, on screen", game.Status(Guid, "Model"));
            Assert.True(BirdCount(game) > 50);
            // Drawn as renderers of the game's gull frames; the coast has gulls only.
            MeshRenderer[] drawn = TestGame.All<MeshRenderer>().Where(r => r.transform.parent?.parent?.name == "Birds (game gull)" && r.isVisible).ToArray();
            Assert.NotEmpty(drawn);
            Assert.All(drawn, r => Assert.StartsWith("Gull ", r.GetComponent<MeshFilter>().sharedMesh.name));
            // Inland over the town: pigeons, starlings or crows, in the game model's tinted materials.
            game.Do("click \"Respawn Birds\"", "craft Plane at 3000 150 -2000", "run 8");
            Assert.StartsWith("town", game.Status(Guid, "Around You"));
            // Materials named "Seagull (" without "Gulls" are the tinted copies used for the
            // inland kinds.
            Assert.Contains(TestGame.All<MeshRenderer>(), r => r.enabled && r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("Seagull (") &&
                                                              !r.sharedMaterial.name.Contains("Gulls"));
        }

        [Fact]
        public void Activity_follows_the_time_of_day_and_the_weather()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "time 12:00", "craft Plane at 900 80 -300 heading 0 speed 0", "run 3");
            // The Spawning row reads "target N birds", so word 1 is the number. At 6:30 the target
            // must be 45 to 80 % of noon's, and in rain at weather 2.3 it must be 35 to 75 %.
            float noon = float.Parse(game.Status(Guid, "Spawning").Split(' ')[1]);
            game.Do("time 6:30", "run 3");
            float dawn = float.Parse(game.Status(Guid, "Spawning").Split(' ')[1]);
            Assert.InRange(dawn / noon, 0.45f, 0.8f);
            // Ninety seconds at night lets every bird land, so the count reaches 0.
            game.Do("time 23:00", "run 90");
            Assert.Equal("Night: birds roosting.", game.Status(Guid, "Status"));
            Assert.Equal(0, BirdCount(game));
            game.Do("time 12:00", "weather 2.3", "run 3");
            float rain = float.Parse(game.Status(Guid, "Spawning").Split(' ')[1]);
            Assert.InRange(rain / noon, 0.35f, 0.75f);
            // A storm (2.8 and up) empties the sky: nothing is wanted and the birds land.
            game.Do("weather 3", "run 3");
            Assert.StartsWith("target 0 birds", game.Status(Guid, "Spawning"));
        }

        [Fact]
        public void Simple_model_setting_draws_the_simple_bird()
        {
            using var game = new TestGame(parts: Parts);
            // The model setting is applied before the flight scene, so the first flight already
            // uses it.
            game.Do(Set + "Advanced BirdModel SimpleModel", "scene flight", "craft Plane at 900 80 -300 heading 0 speed 40", "run 5");
            Assert.Equal("simple model, on screen", game.Status(Guid, "Model"));
            Assert.Null(TestGame.Find<Transform>("Birds (game gull)"));
            Assert.Contains(TestGame.All<MeshFilter>(), f => f.sharedMesh != null && f.sharedMesh.name.StartsWith("Bird pose"));
        }

        [Fact]
        public void Game_birds_are_hidden_while_ours_are_confirmed_and_shown_again()
        {
            using var game = new TestGame(parts: Parts);
            game.Do(Set + "Advanced BirdModel SimpleModel", "scene flight", "craft Plane at 900 80 -300 heading 0 speed 0", "run 3");
            // With our birds drawn, the game's coast gulls are deactivated. Either switching ours
            // off or turning ReplaceGameBirds off must make them active again.
            Assert.False(Container("Coast Gulls birds").activeSelf);
            Assert.EndsWith("hidden (replaced by ours)", game.Status(Guid, "Game Birds"));
            game.Do(Set + "Birds Enabled false", "run 0.1");
            Assert.True(Container("Coast Gulls birds").activeSelf);
            game.Do(Set + "Birds Enabled true", "run 1", Set + "Birds ReplaceGameBirds false", "run 0.1");
            Assert.True(Container("Coast Gulls birds").activeSelf);
        }

        [Fact]
        public void Birds_no_camera_draws_fall_back_to_the_simple_model_then_give_the_sky_back()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "craft Plane at 900 80 -300 heading 0 speed 0");
            // A culling mask of 0 on every camera means nothing is drawn. No model can then be
            // confirmed on screen.
            foreach (Camera camera in TestGame.All<Camera>()) camera.cullingMask = 0;
            // After 14 s the gull model is given up for the simple one. After 12 more the plug-in
            // stops for the flight and shows the game's birds again.
            game.Do("run 14");
            Assert.Contains(game.Log, l => l.Contains("gull model was placed in view") && l.Contains("switching to the simple model"));
            game.Do("run 12");
            Assert.Contains(game.Log, l => l.Contains("Birds are off for this flight; the game's own birds are shown."));
            Assert.Equal("none could be drawn (see the log)", game.Status(Guid, "Model"));
            Assert.True(Container("Coast Gulls birds").activeSelf);
            Assert.DoesNotContain(game.Log, l => l.Contains("Birds confirmed on screen"));
        }

        [Fact]
        public void Thermal_flocks_circle_at_the_game_thermals_only_while_replacing()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "craft Plane at 3300 200 800 heading 45 speed 0", "run 8");
            // Exactly one flock must be in thermal mode, a buzzard flock anchored within 1 m of
            // the thermal in x and z.
            object thermal = Assert.Single(Flocks().Cast<object>(), f => Field(f, "Mode").ToString() == "Thermal");
            Assert.Equal("Buzzards", Field(Field(thermal, "Species"), "Name"));
            Vector3 anchor = (Vector3)Field(thermal, "Anchor");
            Assert.Equal(FlightWorld.ThermalAt.x, anchor.x, 1f);
            Assert.Equal(FlightWorld.ThermalAt.z, anchor.z, 1f);
            // Not replacing: the thermal keeps the game's own birds, ours leave it.
            game.Do(Set + "Birds ReplaceGameBirds false", "run 2");
            Assert.DoesNotContain(Flocks().Cast<object>(), f => Field(f, "Mode").ToString() == "Thermal");
            Assert.True(Container("Thermal birds").activeSelf);
        }

        // The test flock sits 110 m ahead of the plane (cockpit camera), calm for its first 20 s; after that the plane
        // flies through it.
        static readonly Vector3 TestFlockAt = new Vector3(2000f, 151f, -2686f);

        static object TestFlockAhead(TestGame game, params string[] settings)
        {
            // The settings are applied before the scene starts. The 21 s run then passes the
            // flock's 20 s calm spell.
            game.Do(settings);
            game.Do("scene flight", "craft Plane at 2000 150 -2800 heading 0 speed 0", "camera cockpit", "run 1",
                    "click \"Spawn Flock Here\"", "run 21");
            // Single throws unless exactly one test flock exists.
            return Flocks().Cast<object>().Single(f => (bool)Field(f, "IsTest"));
        }

        /// <summary>
        /// Horizontal distance of the flock's anchor from where it was spawned, with height
        /// ignored.
        /// </summary>
        static float FromStart(object flock)
        {
            var anchor = (Vector3)Field(flock, "Anchor");
            // Anchor (2000, 151, -2466) would give 220.
            return new Vector2(anchor.x - TestFlockAt.x, anchor.z - TestFlockAt.z).magnitude;
        }

        [Fact]
        public void Birds_scatter_from_aircraft_and_settle_away()
        {
            using (var game = new TestGame(parts: Parts))
            {
                object flock = TestFlockAhead(game);
                // At 60 m/s for 4 s the plane covers 240 m, enough to pass through the flock
                // spawned ahead of it. Stopping and waiting 10 s lets the alarm run out.
                game.Do("craft Plane speed 60", "run 4", "craft Plane speed 0", "run 10");
                // Alarmed birds flee; when the alarm runs out the flock settles 220 m away from the plane.
                Assert.InRange(FromStart(flock), 215f, 225f);
            }
            using (var game = new TestGame(parts: Parts))
            {
                object flock = TestFlockAhead(game, Set + "Birds ScatterFromAircraft false");
                game.Do("craft Plane speed 60", "run 4", "craft Plane speed 0", "run 10");
                // With scattering off, the anchor must stay within 1 m of its start.
                Assert.InRange(FromStart(flock), 0f, 1f);
            }
        }

        // The plane, 25 m behind a bird of the test flock and flying its way at 150 m/s, meets it (tried on a few birds).
        static void StrikeABird(TestGame game)
        {
            // Tries at most four birds. It stops as soon as the Bird Strikes row is no longer
            // "none".
            object flock = Flocks().Cast<object>().Single(f => (bool)Field(f, "IsTest"));
            for (int n = 0; n < 4 && game.Status(Guid, "Bird Strikes") == "none"; n++)
            {
                object bird = ((IList)Field(flock, "Birds"))[n];
                var pos = (Vector3)Field(bird, "Pos");
                var vel = (Vector3)Field(bird, "Vel");
                // Only the horizontal part of the bird's velocity is used. Atan2(x, z) turns it
                // into a heading where 0 points along +z.
                var way = new Vector3(vel.x, 0f, vel.z).normalized;
                Vector3 at = pos - way * 25f;
                float heading = Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg;
                game.Do(FormattableString.Invariant($"craft Plane at {at.x} {at.y} {at.z} heading {heading} speed 150"));
                // Steps of 0.02 s, up to 25 of them, make 0.5 s. At 150 m/s that is 75 m, well
                // past the 25 m gap.
                for (int i = 0; i < 25 && game.Status(Guid, "Bird Strikes") == "none"; i++) game.Do("run 0.02");
            }
        }

        [Fact]
        public void Bird_strikes_take_feathers_only_or_damage_the_part_hit_engines_more()
        {
            using (var game = new TestGame(parts: Parts))
            {
                TestFlockAhead(game, Set + "Birds ScatterFromAircraft false", Set + "Birds BirdStrikes FeathersOnly");
                StrikeABird(game);
                // Feathers only: the regex allows speeds of 130 to 149 m/s. The cockpit must stay
                // at full health while feather particles are emitted.
                Assert.Matches(@"^1 \(last: gull on Cockpit at 1[34]\d m/s\)$", game.Status(Guid, "Bird Strikes"));
                Assert.Equal(100f, TestGame.Find<PartScript>("Cockpit").Health);
                Assert.True(TestGame.Find<ParticleSystem>("Birds (feathers)").particleCount > 0);
            }
            using (var game = new TestGame(parts: Parts))
            {
                TestFlockAhead(game, Set + "Birds ScatterFromAircraft false", Set + "Birds BirdStrikes Damage");
                // An engine across the nose, where most strikes land.
                var engine = new GameObject("Engine");
                engine.transform.SetParent(FlightSceneScript.Instance.LocalPlayer.Aircraft.transform, false);
                engine.transform.localPosition = new Vector3(0f, 0f, 9f);
                engine.AddComponent<PartScript>();
                // A 12 × 8 × 3 m box centred 9 m forward of the aircraft's origin, so most strikes
                // hit it before the cockpit.
                engine.AddComponent<BoxCollider>().size = new Vector3(12f, 8f, 3f);
                StrikeABird(game);
                var last = System.Text.RegularExpressions.Regex.Match(game.Status(Guid, "Bird Strikes"),
                    @"^1 \(last: gull on (Engine|Cockpit) at (\d+) m/s, (\d+) damage\)$");
                Assert.True(last.Success, game.Status(Guid, "Bird Strikes"));
                // A 1 kg gull: half a part (50) at 150 m/s, with the square of the speed, 1.8x on an engine.
                var hit = TestGame.Find<PartScript>(last.Groups[1].Value);
                float speed = float.Parse(last.Groups[2].Value), damage = float.Parse(last.Groups[3].Value);
                // Damage is 50 × v² / 150², times 1.8 on the engine. At 140 m/s: 50 × 19600 /
                // 22500 ≈ 43.6 on the cockpit, or ≈ 78.4 on the engine. Health must fall by that
                // amount.
                Assert.Equal((hit == engine.GetComponent<PartScript>() ? 1.8f : 1f) * 50f * speed * speed / (150f * 150f), damage, 1.5f);
                Assert.Equal(100f - damage, hit.Health, 1f);
            }
        }

        [Fact]
        public void Spawn_flock_here_and_respawn_birds()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "craft Plane at 2000 150 -2800 heading 0 speed 0", "camera cockpit", "run 3", "click \"Spawn Flock Here\"", "run 0.1");
            Assert.Contains(game.Log, l => l.Contains("Birds: a test flock of 12 gulls is circling about 110 m in front of the camera."));
            Assert.StartsWith("Birds: a test flock of 12 gulls", GameWorld.Instance.StatusMessage);
            string test = game.Status(Guid, "Test Flock");
            Assert.StartsWith("12 gulls, ", test);
            // Word 2 of the Test Flock row is its distance. It must be 85 to 135 m, around the 110
            // m the message states.
            Assert.InRange(int.Parse(test.Split(' ')[2]), 85, 135);
            game.Do("click \"Respawn Birds\"");
            // Respawning empties the sky at once and clears the test flock. Three seconds later
            // birds must be back.
            Assert.Equal(0, BirdCount(game));
            Assert.Null(game.Status(Guid, "Test Flock"));
            game.Do("run 3");
            Assert.True(BirdCount(game) > 0);
        }

        [Fact]
        public void Old_settings_are_migrated_once_and_a_chosen_value_stays()
        {
            string Config(string root) => Path.Combine(root, "BepInEx", "config", Guid + ".cfg");
            // An old file holding MinPixels 1.5 is rewritten to 3 and marked version 2, with a log
            // line.
            using (var game = new TestGame(root => File.WriteAllText(Config(root), "[Advanced]\n\nMinPixels = 1.5\n")))
            {
                Assert.Contains(game.Log, l => l.Contains("Birds: updated settings to the new defaults (far birds at least 3 px across)."));
                string text = File.ReadAllText(Config(game.Host.GameRoot));
                Assert.Contains("MinPixels = 3", text);
                Assert.Contains("SettingsVersion = 2", text);
            }
            // A value of 2 is kept as written, and only the version mark is added.
            using (var game = new TestGame(root => File.WriteAllText(Config(root), "[Advanced]\n\nMinPixels = 2\n")))
            {
                Assert.Contains("MinPixels = 2", File.ReadAllText(Config(game.Host.GameRoot)));
                Assert.Contains("SettingsVersion = 2", File.ReadAllText(Config(game.Host.GameRoot)));
            }
            // A start without a prewritten file must not log a migration. The file is still marked
            // version 2.
            using (var game = new TestGame(parts: Parts))
            {
                Assert.DoesNotContain(game.Log, l => l.Contains("updated settings"));
                Assert.Contains("SettingsVersion = 2", File.ReadAllText(Config(game.Host.GameRoot)));
            }
        }
    }
}
