// 004 Night Traffic (part 1): one test a job, then the rules they rest on. The stand-in's DefaultMap island of Daland:
// a town street grid 600 m square round (9700, 40, 300) (14 streets) and a ring road of radius 1100 m round
// (10166, 686), 15.3 km of road in all; the game's lamp posts stand along the town's north-south main street. The
// chase camera sits 25 m behind and 6 m above the craft, looking along its heading.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Assets.Scripts.Environment.Roads;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests.NightTraffic
{
    public class NightTrafficTests
    {
        // The parts these tests install (with the ones they read).
        static readonly string[] Parts = { "NightTraffic" };

        /// <summary>
        /// The plugin's GUID: it addresses the status rows, the config commands and the plugin
        /// instance.
        /// </summary>
        const string Guid = "jalteria.sp2.nighttraffic";
        const string TownFromAfar = "craft Plane at 9700 600 -1500 heading 0 speed 0";   // 2 km south of town, 600 m up
        const string OverMainStreet = "craft Plane at 9700 80 100 heading 0 speed 0";
        const string OverTownByDay = "craft Plane at 9700 150 -100 heading 0 speed 0";

        /// <summary>
        /// Quotes the section because section names contain spaces; Config("Night Traffic",
        /// "Density", 12) gives config jalteria.sp2.nighttraffic "Night Traffic" Density 12.
        /// </summary>
        static string Config(string section, string key, object value) => $"config {Guid} \"{section}\" {key} {value}";

        static ParticleSystem System(string name) => TestGame.Find<ParticleSystem>(name);

        /// <summary>
        /// The red channel of the renderer's shared-material _BaseColor is the brightness the part
        /// applied to the whole batch: 2 at full night with Brightness 2, and lower when clouds or
        /// daylight dim it.
        /// </summary>
        static Color Tint(string name) => System(name).GetComponent<ParticleSystemRenderer>().sharedMaterial.GetColor("_BaseColor");

        /// <summary>
        /// False both when the system was never created and when its renderer is disabled, so a
        /// test can assert lights are off before the part has built them.
        /// </summary>
        static bool Shown(string name) => System(name) != null && System(name).GetComponent<ParticleSystemRenderer>().enabled;

        /// <summary>
        /// Counts only lines that start with the part's info prefix followed by the text, so
        /// warnings and lines with the text further in are not counted.
        /// </summary>
        static int Count(TestGame game, string prefix) => game.Log.Count(l => l.StartsWith("[Info:Night Traffic] " + prefix));

        // The car light sprites the part submitted this frame, from its own light batch.
        static ParticleSystem.Particle[] Sprites(TestGame game)
        {
            // Reads the plugin's private _lights field through reflection; renaming that field or
            // its Buffer property breaks this helper.
            object plugin = Chainloader.PluginInfos[Guid].Instance;
            object batch = plugin.GetType().GetField("_lights", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            var buffer = (ParticleSystem.Particle[])batch.GetType().GetProperty("Buffer").GetValue(batch);
            // The buffer can be longer than what was submitted, so only the first N entries are
            // taken; N comes from the "Light dots" status with its thousands separators removed,
            // so "1,234" gives 1234.
            return buffer.Take(int.Parse(game.Status(Guid, "Light dots").Replace(",", ""))).ToArray();
        }

        // The part reads the roads, makes the cars and places the lamps on worker threads and takes each result on a
        // later frame: frames run (the workers getting real time between them) until the condition holds, or 10 s.
        static void RunUntil(TestGame game, System.Func<bool> done)
        {
            // At most 40 rounds of 0.25 s game time, which is 10 s. The 5 ms sleep gives the
            // worker threads wall-clock time. A timeout does not fail here; the caller's
            // assertions fail instead.
            for (int i = 0; i < 40 && !done(); i++)
            {
                Thread.Sleep(5);
                game.Do("run 0.25");
            }
        }

        // Until the roads are read, the cars made and the street lights placed.
        static void Ready(TestGame game) =>
            RunUntil(game, () => Count(game, "Road network read in ") > 0 && game.Log.Any(l => l.Contains(" cars on "))
                                 && game.Log.Any(l => l.Contains(" street lights in ")));

        static IEnumerable<StandIn.RenderWorld.Draw> Drawn(string mesh) => StandIn.RenderWorld.Draws.Where(d => d.Mesh != null && d.Mesh.name.StartsWith(mesh));

        // --- The jobs ---

        [Fact]
        public void At_night_reads_the_roads_puts_cars_on_them_and_draws_their_lights()
        {
            using var game = new TestGame(parts: Parts);
            // The camera is 2 km south and 600 m up, so the town and the ring road are all in
            // view.
            game.Do("scene flight", "time 22:00", TownFromAfar, "run 5");
            Ready(game);
            // The 15 roads are the town's 14 streets plus the ring road, which is the one
            // rural_road.
            Assert.Contains("[Info:Night Traffic] Road network: 15 roads (15 with traffic), 321 waypoints, 15.3 km (15.3 km with traffic), "
                            + "340 junction links; types: city_street 14, rural_road 1.", game.Log);
            Assert.Equal(1, Count(game, "Road network read in "));
            // Only the tail of the line is pinned, so the car count itself may vary here; the
            // later tests pin it.
            Assert.Contains(game.Log, l => l.StartsWith("[Info:Night Traffic] ") && l.EndsWith(" cars on 15 km of road (density 6/km, limit 8000)."));
            Assert.Equal("15 roads, 15 km (15 km with traffic)", game.Status(Guid, "Road network"));
            Assert.True(Shown("NightTraffic Lights"));
            Assert.True(System("NightTraffic Lights").particleCount > 100);
            // Head lights are warm white, tail lights red; Brightness 2 at full night reaches the batch's tint.
            Assert.Contains(Sprites(game), p => p.startColor.g > 0.8f * p.startColor.r);
            Assert.Contains(Sprites(game), p => p.startColor.g < 0.2f * p.startColor.r);
            Assert.Equal(2f, Tint("NightTraffic Lights").r, 3);
        }

        [Fact]
        public void By_day_draws_car_bodies_in_the_suns_tint_and_the_nearest_cast_shadows()
        {
            using var game = new TestGame(parts: Parts);
            // There is no time command, so this relies on the scene's default time being day; the
            // 1.05 tint below pins that to the noon sun.
            game.Do("scene flight", OverTownByDay, "run 5");
            Ready(game);
            Assert.False(Shown("NightTraffic Lights"));
            // Day bodies are spread over four particle systems, NightTraffic Cars 0 to 3, and are
            // summed here.
            int bodies = Enumerable.Range(0, 4).Sum(k => System("NightTraffic Cars " + k).particleCount);
            Assert.True(bodies > 100);
            // The status row uses the same "n0" grouping format, so the two strings compare equal.
            Assert.Equal(bodies.ToString("n0"), game.Status(Guid, "Day cars drawn"));
            // The noon sun, straight overhead at full strength: 0.5 + 0.55.
            Assert.Equal(1.05f, Tint("NightTraffic Cars 0").r, 3);
            // Shadow casters are separate draws of meshes named NightTraffic Vehicle. There are 1
            // to 64 of them, each shadow-only and within 250 m of the camera; column 3 of the pose
            // is its position.
            var shadows = Drawn("NightTraffic Vehicle").ToList();
            Assert.InRange(shadows.Count, 1, 64);
            Vector3 camera = Camera.main.transform.position;
            Assert.All(shadows, d =>
            {
                Assert.Equal(ShadowCastingMode.ShadowsOnly, d.Shadows);
                Assert.InRange(Vector3.Distance((Vector3)d.Pose.GetColumn(3), camera), 0f, 250f);
            });
            // Lower sun, dimmer and warmer-lit cars.
            game.Do("time 7:30", "run 4");
            // At 7:30 the tint must fall below noon's 1.05 and stay at or above the 0.5 base.
            Assert.InRange(Tint("NightTraffic Cars 0").r, 0.5f, 1.04f);
        }

        [Fact]
        public void Street_lights_keep_clear_of_the_games_lamp_posts_and_light_the_streets()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "time 22:00", OverMainStreet, "run 3");
            Ready(game);
            // The game's own posts are counted first. The next line shows that 21 of the part's
            // 173 poles fall next to them.
            Assert.Contains(game.Log, l => l.StartsWith("[Info:Night Traffic] Found 32 lamp posts placed by the game in the road network (e.g. LampPost 0"));
            Assert.Contains(game.Log, l => l.StartsWith("[Info:Night Traffic] 173 street lights in 14 chunks (city 160, secondary 13); ")
                                           && l.Contains("21 next to the game's 32 lamp posts. Placed in "));
            Assert.Equal("173 poles placed", game.Status(Guid, "Street lights"));
            Assert.True(System("NightTraffic Street Lights").particleCount > 50);
            Assert.True(System("NightTraffic Street Lights Pools").particleCount > 10);
            // Pole chunks: the metal (casting shadows near the camera) and the lamp covers.
            Assert.Contains(Drawn("NightTraffic Poles"), d => d.Submesh == 0 && d.Shadows == ShadowCastingMode.On);
            Assert.Contains(Drawn("NightTraffic Poles"), d => d.Submesh > 0);
            // The four nearest lamps (Real Lights 4) light as point lights, none of them next to a game lamp post.
            var real = TestGame.All<Light>().Where(l => l.name.StartsWith("Street Light") && l.enabled).ToList();
            Assert.Equal(4, real.Count);
            var posts = TestGame.All<Transform>().Where(t => t.name.StartsWith("LampPost")).Select(t => t.position).ToList();
            Assert.All(real, l =>
            {
                Assert.Equal(LightType.Point, l.type);
                // The distance is measured on the ground plane (x, z) to the nearest game post;
                // every real light must be more than 27 m away.
                Assert.True(posts.Min(p => Vector2.Distance(new Vector2(p.x, p.z), new Vector2(l.transform.position.x, l.transform.position.z))) > 27f);
            });
        }

        [Fact]
        public void Settings_respawn_the_cars_reread_the_roads_or_replace_the_street_lights()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "time 22:00", TownFromAfar, "run 3");
            Ready(game);
            // A new density only respawns the cars: 566 cars, and the roads are still read just
            // once.
            game.Do(Config("Night Traffic", "Density", 12));
            RunUntil(game, () => Count(game, "566 cars on ") == 1);
            Assert.Equal(1, Count(game, "566 cars on "));
            Assert.Equal(1, Count(game, "Road network read in "));
            // BusierCities rereads the roads and places the street lights again, giving a second
            // 173 line and 367 cars.
            game.Do(Config("Advanced", "BusierCities", false));
            RunUntil(game, () => Count(game, "367 cars on ") == 1 && Count(game, "173 street lights") == 2);
            Assert.Equal(2, Count(game, "Road network read in "));
            Assert.Equal(2, Count(game, "173 street lights"));
            // Spacing replaces only the street lights: 88 poles, and no third road read.
            game.Do(Config("Street Lights", "Spacing", 2));
            RunUntil(game, () => Count(game, "88 street lights") == 1);
            Assert.Equal(1, Count(game, "88 street lights"));
            Assert.Equal("88 poles placed", game.Status(Guid, "Street lights"));
            Assert.Equal(2, Count(game, "Road network read in "));
        }

        [Fact]
        public void Clouds_dim_the_lights_seen_from_above_them()
        {
            using var game = new TestGame(parts: Parts);
            // In a storm at 1400 m the camera is under the deck: full tint and no "Above clouds"
            // row.
            game.Do("scene flight", "time 22:00", "weather storm", "craft Plane at 9700 1400 -2500 heading 0 speed 0", "run 4");
            Ready(game);
            Assert.Equal(2f, Tint("NightTraffic Lights").r, 3);
            Assert.Null(game.Status(Guid, "Above clouds"));
            game.Do("craft Plane at 9700 3500 -3000 heading 0 speed 0", "run 1");
            // Above the storm deck both batches are scaled to the 10% the status reports: 2
            // becomes 0.2 for the car lights and 0.15 for the street lights.
            Assert.Equal(0.2f, Tint("NightTraffic Lights").r, 3);
            Assert.Equal(0.15f, Tint("NightTraffic Street Lights").r, 3);
            Assert.Equal("lights at 10%", game.Status(Guid, "Above clouds"));
        }

        [Fact]
        public void Status_rows_and_the_menus_actions()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "time 22:00", TownFromAfar, "run 3");
            Ready(game);
            Assert.Equal("Running (night).", game.Status(Guid, "Status"));
            Assert.StartsWith("283 simulated, 283 in range, ", game.Status(Guid, "Cars"));
            Assert.Equal("100%", game.Status(Guid, "Night"));
            // Respawn adds a second car line without rereading the roads.
            game.Do("click Respawn Cars");
            RunUntil(game, () => Count(game, "283 cars on ") == 2);
            Assert.Equal(2, Count(game, "283 cars on "));
            Assert.Equal(1, Count(game, "Road network read in "));
            game.Do("click Rebuild Street Lights");
            RunUntil(game, () => Count(game, "173 street lights") == 2);
            Assert.Equal(2, Count(game, "173 street lights"));
            // Reloading the road network reads it again and respawns the cars, so the 283 car line
            // appears a third time.
            game.Do("click Reload Road Network");
            RunUntil(game, () => Count(game, "Road network read in ") == 2 && Count(game, "283 cars on ") == 3);
            Assert.Equal(2, Count(game, "Road network read in "));
            Assert.Equal(3, Count(game, "283 cars on "));
        }

        // --- The rules they rest on ---

        [Fact]
        public void Light_sprites_fade_toward_the_far_limit_and_stop_there()
        {
            using var game = new TestGame(parts: Parts);
            // The config is set before the scene loads, so the 3 km limit applies from the first
            // frame.
            game.Do(Config("Night Traffic", "MaxDistanceKm", 3), "scene flight", "time 22:00", TownFromAfar, "run 4");
            Ready(game);
            Vector3 camera = Camera.main.transform.position;
            // startColor holds bytes, so dividing by 255 turns red into a 0 to 1 brightness.
            var sprites = Sprites(game).Select(p => (D: Vector3.Distance(p.position, camera), R: p.startColor.r / 255f)).ToList();
            Assert.All(sprites, s => Assert.True(s.D < 3000f));
            float near = sprites.Where(s => s.D < 2300f).Average(s => s.R);
            float far = sprites.Where(s => s.D > 2750f).Average(s => s.R);
            // The sprites from 2750 to 3000 m must average below 60% of those inside 2300 m.
            Assert.True(far < near * 0.6f, $"near {near}, far {far}");
        }

        [Fact]
        public void Without_the_city_weighting_a_road_gets_Density_cars_a_km_each_way()
        {
            using var game = new TestGame(parts: Parts);
            game.Do(Config("Advanced", "BusierCities", false), "scene flight", "time 22:00", TownFromAfar, "run 3");
            Ready(game);
            // 15.3 km, both ways, 6 a km.
            Assert.Contains("[Info:Night Traffic] 184 cars on 15 km of road (density 6/km, limit 8000).", game.Log);
            // 15.3 times 2 times 25 would be 765 cars, so the MaxCars limit of 500 is what sets
            // the count.
            game.Do(Config("Advanced", "MaxCars", 500), Config("Night Traffic", "Density", 25));
            RunUntil(game, () => game.Log.Any(l => l.Contains("500 cars on ")));
            Assert.Contains("[Info:Night Traffic] 500 cars on 15 km of road (density 25/km, limit 500).", game.Log);
        }

        [Fact]
        public void Clear_weather_cloud_dims_half_as_much_and_within_the_layer_by_depth()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "time 22:00", "craft Plane at 9700 3500 -3000 heading 0 speed 0", "run 4");
            Ready(game);
            // A storm dims 90% above the deck, clear weather half of that, 45%: 2 times 0.55.
            Assert.Equal(2f * 0.55f, Tint("NightTraffic Lights").r, 3);
            // Half way into the storm deck gives half the storm's dimming, the same 0.55 as clear
            // weather, checked to 2 decimals.
            game.Do("weather storm", "craft Plane at 9700 2244 -3000 heading 0 speed 0", "run 1");
            // The camera 2250 m up: half way into the deck.
            Assert.Equal(2f * 0.55f, Tint("NightTraffic Lights").r, 2);
        }

        [Fact]
        public void Lights_stay_off_by_day_unless_shown_in_daytime_and_fade_in_at_dusk()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", TownFromAfar, "run 3");
            Ready(game);
            Assert.False(Shown("NightTraffic Lights"));
            Assert.Equal("0%", game.Status(Guid, "Night"));
            game.Do(Config("Advanced", "ShowInDaytime", true), "run 1");
            // One second after enabling ShowInDaytime the lights are still fading in; after 3 more
            // seconds they reach the full tint of 2.
            Assert.InRange(Tint("NightTraffic Lights").r, 0.1f, 1f);
            game.Do("run 3");
            Assert.Equal(2f, Tint("NightTraffic Lights").r, 3);
        }

        [Fact]
        public void Without_a_shadow_pass_in_the_lit_shaders_day_cars_are_drawn_and_cast_no_shadows()
        {
            // The stand-in's lit shaders lose their ShadowCaster pass for this test alone.
            var declared = (IDictionary)typeof(Shader).GetField("Declared", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var passes = declared.Values.Cast<ITuple>().Select(d => (string[])d[1])
                .Where(p => p.Contains("ShadowCaster")).ToList();
            // This changes state shared across tests, so the finally block must restore every
            // renamed pass.
            passes.ForEach(p => p[((IList)p).IndexOf("ShadowCaster")] = "None");
            try
            {
                using var game = new TestGame(parts: Parts);
                game.Do("scene flight", OverTownByDay, "run 5");
                Ready(game);
                // One more frame before the warning is checked.
                game.Do("run 1");
                Assert.Contains("[Warning:Night Traffic] No shader with a shadow pass found; day cars won't cast shadows.", game.Log);
                // No shadow draws are made, yet the day bodies are still drawn.
                Assert.Empty(Drawn("NightTraffic Vehicle"));
                Assert.True(System("NightTraffic Cars 0").particleCount > 100);
            }
            finally
            {
                passes.ForEach(p => p[((IList)p).IndexOf("None")] = "ShadowCaster");
            }
        }

        [Fact]
        public void A_map_without_roads_or_with_no_traffic_roads_draws_nothing()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight Elsewhere", "time 22:00", "run 4");
            // On a map with no road network the part says so and adds no Cars row.
            Assert.Equal("No road network here (only the main SP2 island has one).", game.Status(Guid, "Status"));
            Assert.Null(game.Status(Guid, "Cars"));

            game.Do("scene flight");
            var network = Object.FindFirstObjectByType<RoadNetworkWaypoints>();
            var roads = (IList)typeof(RoadNetworkWaypoints).GetField("_roads", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(network);
            // Setting every road type's minimum spacing between cars to 0 makes the part treat the
            // roads as having no traffic, as the warning and status below show.
            foreach (RoadNetworkWaypoints.RoadSegment road in roads) road.RoadType.minDistanceBetweenCars = 0f;
            // Switching to night is what sets the part running again on the changed roads.
            game.Do("time 22:00");
            RunUntil(game, () => game.Log.Contains("[Warning:Night Traffic] Road network found but it has no usable roads."));
            Assert.Contains("[Warning:Night Traffic] Road network found but it has no usable roads.", game.Log);
            Assert.Equal("The road network has no roads with traffic.", game.Status(Guid, "Status"));
            Assert.False(Shown("NightTraffic Lights"));
        }
    }
}
