// 002 Air Traffic, part 3: one test a job (lights and cabin windows, engine sounds, contrails, collisions, damage and
// targets, the menu's rows and actions, diagnostics, the settings migration, the traffic registry), then the rules they
// rest on. Most use an overflight: its straight, level track lets the player's craft be put on or beside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Combat;
using BepInEx.Bootstrap;
using Jundroo.Juicy.Widgets;
using UnityEngine;
using Xunit;

namespace Tests.AirTraffic
{
    public class AirTrafficShowTests
    {
        const string Guid = "jalteria.sp2.airtraffic";
        const string Config = "config " + Guid + " ";
        const string NearDaland = "craft Plane at 9000 900 3000 heading 90 speed 0";

        // Only what a test spawns from the menu flies or taxis, all of it airliners; the diagnostics rows are shown.
        static readonly string[] OnlyMenuAirliners =
            AirTrafficGame.Nothing.Concat(AirTrafficGame.OnlyAirliners).Append(Config + "Performance ShowDiagnostics true").ToArray();

        // The airliner from the player's Crafts folder (the bundled one is looked for beside the part's assembly, which
        // stays loaded from the first test's game folder, gone by now). parts: only these are installed.
        static TestGame Start(Action<string> before = null, string folder = null, params string[] parts) => new TestGame(root =>
        {
            AirTrafficGame.WithAirliner(root);
            before?.Invoke(root);
        }, folder, parts.Length > 0 ? parts : new[] { "AirTraffic" });

        static TestGame InFlight(string time = "12:00", params string[] settings)
        {
            var game = Start();
            game.Do(OnlyMenuAirliners);
            game.Do(settings);
            game.Do("scene flight", "time " + time, NearDaland, "run 8");
            return game;
        }

        // A menu spawn, clicked once a second until its log line comes (the first click has the model built).
        static string Spawn(TestGame game, string action, string logged)
        {
            int before = game.Log.Count;
            bool Spawned() => game.Log.Skip(before).Any(l => l.Contains(logged));
            Assert.True(game.RunUntil(() => { if (!Spawned()) game.Do("click " + action); return Spawned(); }, 10));
            return game.Log.Skip(before).Last(l => l.Contains(logged));
        }

        static Transform Overflight(TestGame game)
        {
            Spawn(game, "Spawn Overflight", "overflight -> FL");
            game.Do("run 1");
            return Airliners().Single();
        }

        static Transform[] Airliners() => TestGame.All<Transform>().Where(t => t.name.StartsWith("AirTraffic Airliner ")).ToArray();

        // The player's craft put on the airliner's track, ahead of it, facing it, to one side (metres to its right).
        static void Meet(TestGame game, Transform airliner, float ahead, float side, float speed)
        {
            Vector3 forward = Vector3.ProjectOnPlane(airliner.forward, Vector3.up).normalized;
            Vector3 at = airliner.position + forward * ahead + Vector3.Cross(Vector3.up, forward) * side + Vector3.up;
            float heading = (airliner.eulerAngles.y + 180f) % 360f;
            game.Do(FormattableString.Invariant($"craft Plane at {at.x} {at.y} {at.z} heading {heading} speed {speed}"));
        }

        static int Number(string row, string pattern) => int.Parse(Regex.Match(row ?? "", pattern).Groups[1].Value);

        // The lit window meshes drawn in a frame, run a twentieth of a second at a time until some are or the aircraft
        // is gone, for at most the seconds given.
        static int PanesWhilePassing(TestGame game, Transform aircraft, float seconds)
        {
            int panes = 0;
            for (float t = 0f; t < seconds && panes == 0 && aircraft != null; t += 0.05f)
            {
                game.Do("run 0.05");
                panes = Number(game.Status(Guid, "Light glows"), @"(\d+) lit window meshes");
            }
            return panes;
        }

        static float Distance(Transform airliner) => (airliner.position - FlightSceneScript.Instance.LocalPlayer.Aircraft.transform.position).magnitude;

        [Fact]
        public void Lights_burn_at_night_and_the_cabin_windows_from_the_crafts_labels_light_up_as_it_passes()
        {
            using var game = InFlight("23:00");
            var airliner = Overflight(game);
            Assert.Contains(game.Log, l => l.Contains("52 cabin windows (52 lit quads)") && l.Contains("cabin windows: 52 from window labels"));
            Meet(game, airliner, 3000f, 60f, 0f);
            game.Do("run 1");
            Assert.Matches(@"^night, [1-9]\d* glows$", game.Status(Guid, "Lights"));
            // The panes show only once a window is a pixel or two on screen: as the airliner goes by.
            Assert.True(PanesWhilePassing(game, airliner, 15f) > 0);
        }

        // A light aircraft's lights leave out the burner bit; its cabin windows still light (the cabin bit gates them).
        [Fact]
        public void A_light_aircraft_with_window_labels_lights_its_cabin_windows_too()
        {
            using var game = InFlight("23:00", Config + "\"General Aviation\" Count 0", Config + "\"General Aviation\" Models Boeing737.xml");
            Spawn(game, "Spawn Light Aircraft", "Light aircraft ");
            game.Do("run 1");
            var aircraft = Airliners().Single();
            Meet(game, aircraft, 200f, 40f, 0f);
            Assert.True(PanesWhilePassing(game, aircraft, 10f) > 0);
        }

        // A craft with no window labels: the default airliner without its two labels.
        static void WithoutLabels(string root)
        {
            string crafts = AirTrafficGame.Crafts(root);
            var craft = System.Xml.Linq.XDocument.Load(Path.Combine(crafts, "Boeing737.xml"));
            craft.Descendants("Part").Where(p => (string)p.Attribute("partType") == "Label1").ToList().ForEach(p => p.Remove());
            craft.Save(Path.Combine(crafts, "NoLabels.xml"));
        }

        [Fact]
        public void An_airliner_without_window_labels_gets_cabin_windows_made_up_along_its_fuselage()
        {
            using var game = Start(WithoutLabels);
            game.Do(OnlyMenuAirliners);
            game.Do(Config + "Traffic Crafts NoLabels.xml", "scene flight", "time 23:00", NearDaland, "run 8");
            var airliner = Overflight(game);
            string built = game.Log.Single(l => l.Contains("Built lightweight airliner 'NoLabels.xml'"));
            Assert.Matches(@"cabin windows: none in its labels, \d+ made up along the fuselage \(no labels\)", built);
            Meet(game, airliner, 3000f, 60f, 0f);
            Assert.True(PanesWhilePassing(game, airliner, 15f) > 0);
        }

        // The one flight's row in the mod menu: its phase and distance.
        static string FlightRow() => Host.GameHost.Status(Chainloader.PluginInfos[Guid]).Select(r => r.Value).Single(v => v.Contains(" km"));

        [Fact]
        public void At_night_an_airliner_at_its_stand_is_dark_until_it_starts_up_and_taxis_with_its_cabin_windows_lit()
        {
            using var game = Start(null, null, "AirTraffic", "Maywar", "ClassicIslands.Core");
            game.Do(OnlyMenuAirliners);
            // Four kilometres north of Maywar Airport, where a departure may appear on a stand out of sight.
            game.Do(Config + "\"Ground Traffic\" Enabled true", "scene flight", "time 23:00", "craft Plane at 73300 900 -36000 heading 180 speed 0");
            // The part's own ground spawner is held off, so the click's airliner is the only one: its model is built on
            // another thread, and on a busy machine the spawner's next try (8 to 16 s of game time) could come first.
            object part = Chainloader.PluginInfos[Guid].Instance;
            part.GetType().GetField("_nextGroundSpawn", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(part, float.MaxValue);
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains("Ground traffic at Maywar Airport: ")), 60));
            // One click: the departure is queued at once and shows at its stand once its model is built, however long that takes.
            game.Do("click Spawn Taxiing Departure");
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains("Ground departure: Boeing737.xml at Maywar Airport stand")), 30));
            Transform aircraft = Airliners().Single();
            // The player 100 m to its west and 25 m up, looking at it.
            Vector3 at = aircraft.position + new Vector3(-100f, 25f, 0f);
            game.Do(FormattableString.Invariant($"craft Plane at {at.x} {at.y} {at.z} heading 90 speed 0"), "run 1");
            Assert.StartsWith("Parked", FlightRow());
            Assert.Equal(0, Number(game.Status(Guid, "Light glows"), @"^(\d+) drawn"));
            Assert.True(game.RunUntil(() => FlightRow().StartsWith("Taxi"), 60));
            game.Do("run 0.5");
            Assert.True(Number(game.Status(Guid, "Light glows"), @"^(\d+) drawn") > 0);
            Assert.True(Number(game.Status(Guid, "Light glows"), @"(\d+) lit window meshes") > 0);
        }

        [Fact]
        public void With_one_voice_the_engine_sound_goes_to_the_nearer_of_two_airliners()
        {
            using var game = InFlight("12:00", Config + "Sounds MaxAudibleAircraft 1");
            Spawn(game, "Spawn Overflight", "overflight -> FL");
            Spawn(game, "Spawn Overflight", "overflight -> FL");
            game.Do("run 1");
            Transform[] both = Airliners();
            Assert.Equal(2, both.Length);
            // On one's track, 1.5 km ahead of it (the other at least 3 km off when it appeared), then on the other's.
            foreach (Transform nearer in both)
            {
                Meet(game, nearer, 1500f, 60f, 0f);
                game.Do("run 3");
                AudioSource voice = TestGame.All<AudioSource>().Single(a => a.isPlaying && a.clip != null && a.clip.name == "AirTraffic airliner");
                Assert.InRange(Vector3.Distance(voice.transform.position, nearer.position), 0f, 100f);
            }
        }

        // Whether the flight's landing lights burn, as the lights read it from its flyer.
        static bool LandingLights(Transform airliner)
        {
            var part = airliner.GetComponents<MonoBehaviour>().Single(m => m.GetType().FullName == "AirTraffic.Airliner");
            object flyer = part.GetType().GetProperty("Flyer").GetValue(part);
            return (bool)flyer.GetType().GetInterface("AirTraffic.IFlyer").GetProperty("LandingLights").GetValue(flyer);
        }

        [Fact]
        public void Landing_lights_burn_on_the_approach_and_never_on_an_overflight()
        {
            using var game = Start(parts: new[] { "AirTraffic", "Maywar", "ClassicIslands.Core" });
            game.Do(OnlyMenuAirliners);
            game.Do(Config + "Traffic ExcludedRunways \"Daland|03R|21R|03L|34|16\"");
            game.Do("scene flight", "time 23:00", "craft Plane at 75000 900 -40000 heading 90 speed 0", "run 8");
            var overflight = Overflight(game);
            Assert.False(LandingLights(overflight));
            game.Do("click Despawn All", "run 1");
            Spawn(game, "Spawn Arrival", "arrival -> Maywar Airport 21L");
            game.Do("run 1");
            var arrival = Airliners().Single();
            // Below 915 m over the runway on its final, then on the runway.
            Assert.True(game.RunUntil(() => LandingLights(arrival), 30));
            Assert.True(game.RunUntil(() => game.Status(Guid, "Arriving Maywar Airport 21L")?.StartsWith("Rollout") == true, 400));
            Assert.True(LandingLights(arrival));
        }

        [Fact]
        public void By_day_only_the_day_strobes_option_leaves_lights_on()
        {
            using var game = InFlight("12:00");
            var airliner = Overflight(game);
            Meet(game, airliner, 2500f, 60f, 0f);
            game.Do("run 1");
            Assert.Equal("day: off", game.Status(Guid, "Lights"));
            Assert.Equal(0, Number(game.Status(Guid, "Light glows"), @"^(\d+) drawn"));
            // Strobes flash 0.26 s of every 1.1 s: some frame in two seconds shows them.
            game.Do(Config + "Lights DayStrobes true");
            int most = 0;
            for (int i = 0; i < 40; i++)
            {
                game.Do("run 0.05");
                most = Math.Max(most, Number(game.Status(Guid, "Lights"), @"(\d+) glows"));
            }
            Assert.True(most > 0);
        }

        [Fact]
        public void Engine_sounds_play_on_the_nearest_traffic_higher_as_it_closes_louder_near_and_lower_going_away()
        {
            using var game = InFlight();
            Assert.Contains(game.Log, l => l.Contains("Loaded 6 engine sounds."));
            var airliner = Overflight(game);
            Meet(game, airliner, 5000f, 100f, 0f);
            game.Do("run 3");
            AudioSource voice = TestGame.All<AudioSource>().Single(a => a.isPlaying && a.clip != null && a.clip.name == "AirTraffic airliner");
            Assert.StartsWith("1 aircraft audible", game.Status(Guid, "Engine sounds"));
            // Closing at 220 m/s: Doppler raises the pitch above the cruise pitch (0.95).
            float farVolume = voice.volume, farCutoff = voice.GetComponent<AudioLowPassFilter>().cutoffFrequency;
            Assert.True(voice.pitch > 1.15f, "closing pitch " + voice.pitch);
            Assert.True(game.RunUntil(() => Distance(airliner) < 1000f, 30));
            game.Do("run 1.5");
            Assert.True(voice.volume > 3f * farVolume);
            Assert.True(voice.GetComponent<AudioLowPassFilter>().cutoffFrequency > farCutoff);
            // Going away, the pitch drops below it.
            game.Do("run 6");
            Assert.True(voice.pitch < 0.8f, "going-away pitch " + voice.pitch);
        }

        [Fact]
        public void Contrails_form_above_the_onset_height_and_fade_sooner_in_clear_air_than_in_humid()
        {
            using var game = InFlight("12:00", Config + "Contrails TrailLifetime 20");
            string Trails() => game.Status(Guid, "Contrail cost");
            // Onset above every flight level: no trail.
            game.Do(Config + "Contrails OnsetAltitude 12000");
            Overflight(game);
            game.Do("run 2");
            Assert.StartsWith("0 trails", Trails());
            game.Do("click Despawn All", Config + "Contrails OnsetAltitude 5000", "run 1");
            // Clear air: the trail of a gone airliner lasts 0.6 x 20 s; humid air (weather 1): 1.2 x 20 s.
            foreach (var (weather, leftAfter15) in new[] { ("clear", 0), ("1", 1) })
            {
                game.Do("weather " + weather);
                // Seen from 3 km ahead on its track, the trail behind it is drawn.
                Meet(game, Overflight(game), 3000f, 60f, 0f);
                game.Do("run 2");
                Assert.Matches(@"^1 trails, 1 drawn, [1-9][\d,]* verts", Trails());
                game.Do("click Despawn All", "run 15");
                Assert.StartsWith(leftAfter15 + " trails", Trails());
                game.Do("run 12");
                Assert.StartsWith("0 trails", Trails());
            }
        }

        [Fact]
        public void Flying_into_an_airliner_explodes_it_and_removes_it()
        {
            using var game = InFlight();
            var airliner = Overflight(game);
            string label = airliner.name.Substring("AirTraffic Airliner ".Length);
            Meet(game, airliner, 400f, 0f, 50f);
            Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains(label + ": hit by Plane at ")), 5));
            Assert.NotNull(TestGame.Find<Transform>("MissileExplosion"));
            Assert.NotNull(TestGame.Find<Transform>("GeneralExplosion"));
            game.Do("run 1");
            Assert.Empty(Airliners());
            Assert.Equal("0 flying", game.Status(Guid, "Airliners"));
        }

        [Fact]
        public void An_airliner_is_a_target_when_targetable_and_is_shot_down_only_when_destructible()
        {
            using var game = InFlight("12:00", Config + "Combat Targetable true", Config + "Combat Destructible false");
            var airliner = Overflight(game);
            string label = airliner.name.Substring("AirTraffic Airliner ".Length);
            Assert.Contains(FlightSceneScript.Instance.TargetRegistry.Targets, t => t is BodyTarget b && b.Name == label && b.Body == airliner.GetComponent<Rigidbody>());
            // Near the player its colliders are on; a blast on it does nothing while it can't be shot down.
            Meet(game, airliner, 0f, 500f, 0f);
            game.Do("run 1", FormattableString.Invariant($"explode at {airliner.position.x} {airliner.position.y} {airliner.position.z}"), "run 1");
            Assert.DoesNotContain(game.Log, l => l.Contains(": shot down."));
            Assert.NotNull(airliner);
            game.Do(Config + "Combat Destructible true",
                FormattableString.Invariant($"explode at {airliner.position.x} {airliner.position.y} {airliner.position.z}"));
            Assert.Contains(game.Log, l => l.Contains(label + ": shot down."));
            Assert.DoesNotContain(FlightSceneScript.Instance.TargetRegistry.Targets, t => t.Name == label);
            game.Do("run 1");
            Assert.Empty(Airliners());
        }

        [Fact]
        public void Not_targetable_an_airliner_is_no_target()
        {
            using var game = InFlight();
            Overflight(game);
            Assert.DoesNotContain(FlightSceneScript.Instance.TargetRegistry.Targets, t => t is BodyTarget);
        }

        [Fact]
        public void The_mod_menu_shows_the_status_rows_and_runs_the_ten_actions()
        {
            using var game = Start(folder: "brasator", parts: new[] { "AirTraffic", "BrasaTor" });
            Assembly menu = Chainloader.PluginInfos["jalteria.sp2.brasator"].Instance.GetType().Assembly;
            menu.GetType("BrasaTor.ValdarenPanelScript").GetField("_lastTab", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            game.Do("config jalteria.sp2.brasator Updates CheckForUpdates false");
            game.Do(OnlyMenuAirliners);
            game.Do("scene flight", NearDaland, "run 8", "key Escape", "run 0.1", "click valdaren-mod-menu-button", "run 0.1", "click \"Air Traffic\"", "run 0.1");
            string[] buttons = TestGame.All<ButtonWidget>().Select(b => b.GetComponentInChildren<TextWidget>()?.Text).ToArray();
            foreach (string action in new[] { "Spawn Departure", "Spawn Arrival", "Spawn Mid-Route", "Spawn Overflight", "Spawn Light Aircraft",
                         "Spawn Helicopter", "Spawn Taxiing Departure", "Despawn All", "Reload Runways", "Clear Model Cache" })
                Assert.Contains(action, buttons);
            Assert.Equal("0 flying", Row("Airliners"));
            Assert.NotNull(Row("Engine sounds"));
            // The menu's buttons run the actions: a spawn, its row, then all gone again; the runways reloaded.
            Spawn(game, "Spawn Overflight", "overflight -> FL");
            game.Do("run 1");
            Assert.Equal("1 flying (1 overflights)", Row("Airliners"));
            game.Do("click \"Despawn All\"", "run 1");
            Assert.Empty(Airliners());
            game.Do("click \"Reload Runways\"", "run 0.1");
            Assert.Equal("", game.Status(Guid, "5 runway ends loaded."));
        }

        // The shown value of the menu's status row with that label (a section header may carry the same words).
        static string Row(string label) => TestGame.All<TextWidget>().Where(t => t.Id == "label" && t.Text == label)
            .Select(t => t.Parent.FindWidget("value") as TextWidget).FirstOrDefault(v => v != null)?.Text;

        [Fact]
        public void The_diagnostics_rows_show_only_when_asked_for()
        {
            using var game = InFlight();
            Overflight(game);
            game.Do("run 1");
            Assert.Equal("1 trails", Regex.Match(game.Status(Guid, "Contrail cost"), @"^\d+ trails").Value);
            Assert.Matches(@"^\d+ drawn for 1 airliners", game.Status(Guid, "Light glows"));
            Assert.Equal("17 / 12", game.Status(Guid, "Aircraft renderers / colliders"));
            Assert.Matches(@"^\d+ loaded, [1-9]\d* baked", game.Status(Guid, "Model cache"));
            // The engine keeps no profiler counters here: the rows say so.
            Assert.Equal("n/a", game.Status(Guid, "Main thread"));
            game.Do(Config + "Performance ShowDiagnostics false");
            Assert.Null(game.Status(Guid, "Light glows"));
            Assert.Null(game.Status(Guid, "Model cache"));
        }

        [Fact]
        public void Old_settings_are_updated_to_the_new_defaults_and_the_removed_keys_dropped()
        {
            string cfg = null;
            using var game = Start(root =>
            {
                cfg = Path.Combine(root, "BepInEx", "config", Guid + ".cfg");
                File.WriteAllText(cfg, "[Traffic]\nCrafts = Boeing 737-200 Pan Am BOT VERSION.xml|Boeing737.xml\n\n[Flight]\nCruiseAltitude = 2200\n\n" +
                    "[Lights]\nDayStrobes = true\n\n[Contrails]\nOnsetAltitude = 1800\n\n[Performance]\nMergeMeshes = true\nSyncEveryTicksSolo = 4\nKeepMe = 1\n");
            });
            Assert.Contains(game.Log, l => l.Contains("Air Traffic: updated settings to the new defaults"));
            Assert.Contains(game.Log, l => l.Contains("airliner crafts setting updated to the bundled Boeing 737."));
            Assert.Contains(game.Log, l => l.Contains("Air Traffic: removed 2 old real-craft airliner settings"));
            string text = File.ReadAllText(cfg);
            Assert.Contains("CruiseAltitude = 6100", text);
            Assert.Contains("DayStrobes = false", text);
            Assert.Contains("Crafts = Boeing737.xml", text);
            Assert.Contains("SettingsVersion = 3", text);
            // A changed onset is the user's: kept. Only the retired keys go; an unknown one stays.
            Assert.Contains("OnsetAltitude = 1800", text);
            Assert.DoesNotContain("MergeMeshes", text);
            Assert.DoesNotContain("SyncEveryTicksSolo", text);
            Assert.Contains("KeepMe = 1", text);
        }

        [Fact]
        public void A_new_settings_file_is_not_migrated()
        {
            using var game = Start();
            Assert.DoesNotContain(game.Log, l => l.Contains("updated settings to the new defaults"));
            Assert.Contains("SettingsVersion = 3", File.ReadAllText(Path.Combine(game.Host.GameRoot, "BepInEx", "config", Guid + ".cfg")));
        }

        [Fact]
        public void The_traffic_registry_lists_the_flights_for_a_caller()
        {
            using var game = InFlight();
            var airliner = Overflight(game);
            string logged = game.Log.Last(l => l.Contains("overflight -> FL"));
            Type registry = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "AirTraffic").GetType("AirTraffic.TrafficRegistry");
            MethodInfo fill = registry.GetMethod("Fill");
            var list = (IList)Activator.CreateInstance(fill.GetParameters()[0].ParameterType);
            fill.Invoke(null, new object[] { list });
            var (name, category, position, heading, altitude, speed) = ((string, string, Vector3, float, float, float))list.Cast<object>().Single();
            var level = Regex.Match(logged, @"FL(\d+), heading (\d+), (\d+) m/s");
            Assert.Equal("Overflight", category);
            Assert.EndsWith("FL" + level.Groups[1].Value, name);
            Assert.Equal(airliner.position.x, position.x, 1f);
            Assert.Equal(airliner.position.z, position.z, 1f);
            Assert.Equal(float.Parse(level.Groups[2].Value), heading, 1f);
            Assert.Equal(position.y, altitude);
            Assert.Equal(float.Parse(level.Groups[3].Value), speed, 1f);
            // A null list is no failure.
            fill.Invoke(null, new object[] { null });
        }
    }
}
