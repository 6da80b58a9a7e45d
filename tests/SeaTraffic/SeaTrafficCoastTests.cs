// 011 Sea Traffic, part 2: one test a job (small boats, ferries, harbours, lights, wakes, sounds), then the rules they
// rest on. Only Sea Traffic is installed. The places are on the stand-in's DefaultMap: Daland's west coast runs at about
// x = 8600, its harbour quay stands in the water at x = 8470..8490, z = 486..886, with a lighthouse at (8480, 910) and a
// crane on the shore at (8620, 560). The part's types are internal, so they are read by reflection.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using WaveHarmonic.Crest;
using Xunit;

namespace Tests.SeaTraffic
{
    public class SeaTrafficCoastTests
    {
        const string Guid = "jalteria.sp2.seatraffic";
        const string Coast = "craft Plane at 8300 40 -1500 heading 0 speed 0";   // 300 m off the west coast
        const string Harbour = "craft Plane at 8420 20 300 heading 0 speed 0";   // south of the quay, looking along it
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        static Assembly Part => Chainloader.PluginInfos[Guid].Instance.GetType().Assembly;

        static Type Type(string name) => Part.GetType("SeaTraffic." + name, true);

        static object Get(object owner, string name, Type type = null)
        {
            type ??= owner.GetType();
            var field = type.GetField(name, Any);
            return field != null ? field.GetValue(owner) : type.GetProperty(name, Any).GetValue(owner);
        }

        static object Static(string type, string name) => Get(null, name, Type(type));

        static object Call(string type, string method, params object[] args) => Type(type).GetMethod(method, Any).Invoke(null, args);

        static string Config(string section, string key, object value) => $"config {Guid} \"{section}\" {key} {value}";

        static TestGame Start(Action<string> before = null) => new TestGame(before, parts: new[] { "SeaTraffic" });

        // Fleets off, so only the part's small boats, ferries and harbours sail.
        static readonly string[] Quiet =
        {
            Config("Performance", "DetailedLog", "true"), Config("Traffic", "CargoShips", 0),
            Config("Traffic", "CarrierGroups", 0), Config("Traffic", "AttackSquadrons", 0),
        };

        // Off the west coast with boats (no ferries) sailing: at least this many.
        static TestGame AtTheCoast(int boats)
        {
            var game = Start();
            game.Do(Quiet);
            game.Do(Config("Small Boats", "Ferries", "false"), "scene flight", Coast);
            Assert.True(game.RunUntil(() => Boats().Length >= boats, 120));
            return game;
        }

        static MonoBehaviour[] Ships() => UnityEngine.Object.FindObjectsByType(Type("Ship"), FindObjectsSortMode.None).Cast<MonoBehaviour>().ToArray();

        static object Pilot(MonoBehaviour ship) => Get(ship, "Pilot");

        static string Kind(MonoBehaviour ship) => Pilot(ship) is object boat && boat.GetType().Name == "Boat" ? Get(boat, "Kind").ToString() : null;

        static MonoBehaviour[] Boats() => Ships().Where(s => Kind(s) != null && Kind(s) != "Ferry").ToArray();

        static MonoBehaviour[] Ferries() => Ships().Where(s => Kind(s) == "Ferry").ToArray();

        static Vector2 Pos(MonoBehaviour ship) => (Vector2)Get(ship, "Pos");

        static float Speed(MonoBehaviour ship) => (float)Get(ship, "Speed");

        static float Depth(Vector2 at) => (float)Call("Shore", "Depth", at);

        static object Daland() => ((System.Collections.IEnumerable)Static("Harbours", "Areas")).Cast<object>().FirstOrDefault(a => (string)Get(a, "Name") == "Daland");

        static bool DalandMapped() => Daland() is object area && (bool)Get(area, "Scanned");

        static AudioSource[] Voices() => TestGame.All<AudioSource>().Where(a => a.name == "Engine" && a.transform.parent.name.StartsWith("SeaTrafficShipSound")).ToArray();

        // --- Small boats ---

        [Fact]
        public void Small_boats_spawn_on_water_near_the_shore_and_wander_clear_of_land()
        {
            using var game = AtTheCoast(6);
            var player = new Vector2(8300f, -1500f);
            var start = Boats().ToDictionary(b => b, Pos);
            foreach (var (boat, at) in start)
            {
                Assert.True(Depth(at) > 0.5f, Kind(boat) + " spawned on land at " + at);
                Assert.True((at - player).magnitude < 6000f * 1.5f);
            }
            Assert.True(start.Keys.Select(Kind).Distinct().Count() >= 3);
            Assert.Contains(game.Log, l => l.StartsWith("[Info:Sea Traffic] Small boats: a ") && l.EndsWith(" km from you."));
            Assert.StartsWith(Boats().Length + " of 12: ", game.Status(Guid, "Small boats"));

            game.Do("run 40");
            var live = start.Keys.Where(b => b != null).ToArray();
            Assert.True(live.Count(b => (Pos(b) - start[b]).magnitude > 30f) >= live.Length / 2, "the boats stay put");
            Assert.All(Boats(), b => Assert.True(Depth(Pos(b)) > 0f, Kind(b) + " ran aground at " + Pos(b)));

            // The menu button puts more near the player, beyond the count.
            int before = Boats().Length;
            game.Do("click Spawn Small Boats", "run 1");
            Assert.True(Boats().Length > before);
        }

        [Fact]
        public void Small_boats_left_far_behind_are_removed()
        {
            using var game = AtTheCoast(4);
            var old = Boats();
            // 30 km out to sea: beyond 1.5 times the 6 km range.
            game.Do("craft Plane at 8300 40 -31500 heading 0 speed 0");
            Assert.True(game.RunUntil(() => old.All(b => b == null), 30));
            Assert.All(Boats(), b => Assert.True((Pos(b) - new Vector2(8300f, -31500f)).magnitude < 9000f));
        }

        [Fact]
        public void A_boat_stopped_for_a_minute_far_from_the_camera_is_removed_as_stuck()
        {
            using var game = AtTheCoast(1);
            Assert.True(game.RunUntil(() => Boats().Any(b => (Pos(b) - new Vector2(8300f, -1500f)).magnitude > 2000f), 120));
            var stuck = Boats().First(b => (Pos(b) - new Vector2(8300f, -1500f)).magnitude > 2000f);
            // Her engine gives out: she can't make way.
            Type("Ship").GetField("MaxSpeed").SetValue(stuck, 0f);
            game.Do("run 50");
            Assert.True(stuck != null);
            Assert.True(game.RunUntil(() => stuck == null, 40));
            Assert.Contains(game.Log, l => l.StartsWith("[Info:Sea Traffic] Small boats: removing a stuck "));
        }

        // A boat steers clear of traffic: a ship ahead inside her margin sends her straight away from it, one she
        // would pass too close turns her or slows her, one astern leaves her be.
        [Fact]
        public void Small_boats_keep_clear_of_other_ships()
        {
            using var game = Start();
            game.Do(Quiet);
            game.Do(Config("Small Boats", "Ferries", "false"), "scene flight", "craft Plane at 8420 400 300 heading 0 speed 0");
            Assert.True(game.RunUntil(() => Boats().Length > 0 && Ships().Any(s => (bool)Get(s, "Docked")), 120));
            object boat = Pilot(Boats()[0]);
            // The southernmost docked ship: south of her, she is the nearest.
            Vector2 moored = Ships().Where(s => (bool)Get(s, "Docked")).Select(Pos).OrderBy(p => p.y).First();
            (float Heading, float Speed) Avoid(float south, float heading)
            {
                var args = new object[] { boat, moored - new Vector2(0f, south), heading, 8f };
                Call("SmallBoats", "AvoidTraffic", args);
                return ((float)args[2], (float)args[3]);
            }

            Assert.Equal(180f, Avoid(100f, 0f).Heading, 1);
            var closing = Avoid(300f, 0f);
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(closing.Heading, 0f)) >= 60f || closing.Speed < 3f, $"{closing}");
            Assert.Equal((180f, 8f), Avoid(300f, 180f));
        }

        // Sailboats beat upwind 48° off the wind and come about; off the wind they sail the bearing.
        [Fact]
        public void Sailboats_tack_upwind_and_sail_straight_off_the_wind()
        {
            using var game = Start();
            game.Do(Quiet);
            game.Do("scene flight", Coast, "run 1");
            float from = (float)Static("SmallBoats", "WindFrom");
            object boat = Activator.CreateInstance(Type("Boat"), true);
            Type("Boat").GetField("Kind").SetValue(boat, Enum.Parse(Type("BoatKind"), "Sailboat"));
            Type("Boat").GetField("TackSince").SetValue(boat, Time.time);
            float Heading(float bearing) => (float)Call("SmallBoats", "TackHeading", boat, bearing, Time.time);

            Assert.Equal(from + 90f, Heading(from + 90f), 3);
            Assert.Equal(1, (int)Get(boat, "Tack"));
            // Dead upwind: she keeps her tack, 48° off the wind.
            Assert.Equal(0f, Mathf.DeltaAngle(from + 48f, Heading(from + 5f)), 3);
            // The bearing crosses to the other side by more than 15°: she comes about.
            Assert.Equal(0f, Mathf.DeltaAngle(from - 48f, Heading(from - 20f)), 3);
            Assert.Equal(-1, (int)Get(boat, "Tack"));
            // A leg that has run longer than its time: about again, even on the same side.
            Type("Boat").GetField("TackSince").SetValue(boat, Time.time - 1000f);
            Assert.Equal(0f, Mathf.DeltaAngle(from + 48f, Heading(from - 20f)), 3);
        }

        // --- Ferries ---

        [Fact]
        public void A_ferry_keeps_to_its_route_and_waits_at_the_terminal()
        {
            using var game = Start();
            game.Do(Quiet);
            game.Do(Config("Small Boats", "SmallBoats", "true"), Config("Small Boats", "SmallBoatCount", 0), Config("Small Boats", "FerryCount", 1),
                "scene flight", Harbour);
            Assert.True(game.RunUntil(() => Ferries().Length == 1, 120));
            Assert.Contains(game.Log, l => l.StartsWith("[Info:Sea Traffic] Small boats: ferry route "));
            var ferry = Ferries()[0];
            object boat = Pilot(ferry);
            var route = (System.Collections.Generic.List<Vector2>)Get(Get(boat, "Route"), "Points");
            float off = 0f;
            Assert.True(game.RunUntil(() =>
            {
                off = Mathf.Max(off, Enumerable.Range(0, route.Count - 1).Min(i => ToSegment(Pos(ferry), route[i], route[i + 1])));
                return game.Log.Any(l => l.Contains(" arrived at "));
            }, 1500));
            Assert.True(off < 400f, "the ferry strayed " + off + " m off her route");
            float arrived = Time.time;
            int seen = game.Log.Count;
            game.Do("run 20");
            Assert.True(Speed(ferry) < 0.5f);
            Assert.True((bool)Get(boat, "AtTerminal"));
            Assert.True(game.RunUntil(() => game.Log.Skip(seen).Any(l => l.Contains(" leaves ")), 200));
            Assert.InRange(Time.time - arrived, 85f, 160f);
            game.Do("run 30");
            Assert.True(Speed(ferry) > 2f);
            Assert.StartsWith("to ", game.Status(Guid, (string)Get(boat, "Label")));

            // The menu button sends one more, beyond the count.
            game.Do("click Spawn Ferry", "run 1");
            Assert.Equal(2, Ferries().Length);
            Assert.Contains(Host.GameHost.Status(Chainloader.PluginInfos[Guid]), r => r.Name.StartsWith("A ferry is on its way between "));
        }

        static float ToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-3f));
            return (a + ab * t - p).magnitude;
        }

        // --- Harbours ---

        [Fact]
        public void Daland_harbour_is_mapped_with_its_quay_docked_ships_crane_and_lighthouse()
        {
            using var game = Start();
            game.Do(Quiet);
            game.Do(Config("Small Boats", "SmallBoats", "false"), "scene flight", Harbour);
            Assert.True(game.RunUntil(DalandMapped, 120));
            var quays = ((System.Collections.IEnumerable)Get(Daland(), "Quays")).Cast<object>().ToArray();
            // Both long faces of the quay, facing the water either side.
            Assert.Equal(2, quays.Length);
            Assert.All(quays, q => Assert.InRange((float)Get(q, "Length"), 380f, 420f));
            Assert.Equal(new[] { -1f, 1f }, quays.Select(q => ((Vector2)Get(q, "Normal")).x).OrderBy(x => x));
            Assert.Matches("1 cranes, 1 lighthouses$", game.Status(Guid, "Harbours"));

            Assert.True(game.RunUntil(() => Ships().Any(s => (bool)Get(s, "Docked")), 60));
            var docked = Ships().Where(s => (bool)Get(s, "Docked")).ToArray();
            Assert.Equal(docked.Length.ToString(), game.Status(Guid, "Docked ships"));
            // Alongside the quay, clear of the game's own ferry moored at its south end.
            Assert.All(docked, s => Assert.InRange(Pos(s).y, 486f, 886f));
            Assert.All(docked, s => Assert.True(Mathf.Abs(Pos(s).x - 8480f) < 60f));
            Assert.All(docked, s => Assert.True(Mathf.Abs(Pos(s).y - 540f) > 60f || Pos(s).x > 8480f));

            game.Do("click Rescan Harbours", "run 0.1");
            Assert.All(docked, s => Assert.True(s == null));
            Assert.Equal("", game.Status(Guid, "Harbours will be mapped again."));
            Assert.True(game.RunUntil(DalandMapped, 60));
            Assert.Null(game.Status(Guid, "Harbours will be mapped again."));
            Assert.True(game.RunUntil(() => Ships().Any(s => (bool)Get(s, "Docked")), 60));

            // The part off: the docked ships go.
            game.Do(Config("Traffic", "Enabled", "false"), "run 1");
            Assert.Empty(Ships().Where(s => (bool)Get(s, "Docked")));
        }

        // The cap counts the berths left once those beside the game's ferry are dropped, and only on her face of the quay:
        // two on the east face, one on the west face clear of her.
        [Fact]
        public void Docked_ships_per_port_counts_the_berths_clear_of_the_game_s_own_ships()
        {
            using var game = Start();
            game.Do(Quiet);
            game.Do(Config("Small Boats", "SmallBoats", "false"), Config("Harbours", "DockedShipsPerPort", 3), "scene flight", Harbour);
            Assert.True(game.RunUntil(() => Ships().Any(s => (bool)Get(s, "Docked")), 120));
            Assert.Equal("3", game.Status(Guid, "Docked ships"));
        }

        // --- Lights ---

        [Fact]
        public void Lights_come_on_with_the_dark_and_the_lighthouse_beams_stop_at_the_shore()
        {
            using var game = Start();
            game.Do(Quiet);
            game.Do(Config("Small Boats", "SmallBoats", "false"), "scene flight", "time 16:30", Harbour);
            Assert.True(game.RunUntil(DalandMapped, 120));
            game.Do("run 5");
            Assert.Equal("off (daytime)", game.Status(Guid, "Lights"));
            Assert.Equal(0, (int)Static("SeaLights", "Drawn"));

            // Rain brings the night on early: the same hour is dark.
            game.Do("weather -0.6", "run 6");
            Assert.True((float)Static("SeaLights", "Night") > 0.95f);
            Assert.True((int)Static("SeaLights", "Drawn") > 10);
            Assert.Matches(@"^\d+ drawn \(100% night; \d+ harbour lights, \d+ ships lit\)$", game.Status(Guid, "Lights"));
            Assert.True((int)Static("SeaLights", "Beams") > 0);
            Assert.NotEqual(0, TestGame.Find<MeshFilter>("SeaTraffic Lighthouse Beams").sharedMesh.vertexCount);

            // The lighthouse's reach, measured bearing by bearing as the beams sweep: short toward the island (east),
            // the full 3 km out to sea (west).
            game.Do("run 30");
            object table = ((System.Collections.IDictionary)Static("SeaLights", "Reaches")).Values.Cast<object>().Single();
            var reach = (float[])Get(table, "Reach");
            var when = (float[])Get(table, "When");
            float Bearing(float deg) { int i = Mathf.FloorToInt(deg / 2f); Assert.True(when[i] > -1000f); return reach[i]; }
            Assert.InRange(Bearing(90f), 40f, 500f);
            Assert.True(Bearing(270f) > 2000f);

            // Seen from above the rain cloud (1500 to 3000 m), the lights below are dimmed through it.
            game.Do("craft Plane at 8480 500 -19000 heading 0 speed 0", "run 3");
            float under = ((Color)Get(Static("SeaLights", "_batch"), "_tint")).r;
            game.Do("craft Plane at 8480 3500 -19000 heading 0 speed 0", "run 3");
            Assert.True((int)Static("SeaLights", "Drawn") > 0);
            Assert.InRange(((Color)Get(Static("SeaLights", "_batch"), "_tint")).r, under * 0.1f, under * 0.5f);

            // Clear again at dusk: halfway dark.
            game.Do("weather 0", "time 18:10", "run 6");
            Assert.InRange((float)Static("SeaLights", "Night"), 0.3f, 0.8f);
        }

        static Color32[] Glows()
        {
            object batch = Static("SeaLights", "_batch");
            var buffer = (ParticleSystem.Particle[])Get(batch, "Buffer");
            return buffer.Take((int)Static("SeaLights", "Drawn")).Select(p => p.startColor).ToArray();
        }

        // The side lights' colours: port red, starboard green.
        static bool SideLight(Color32 c) => c.g > 20 && c.r * 3 < c.g && c.b * 2 < c.g || c.r > 20 && c.g * 5 < c.r && c.b * 5 < c.r;

        [Fact]
        public void Moored_ships_show_no_running_lights_and_boats_under_way_do()
        {
            using var game = Start();
            game.Do(Quiet);
            game.Do(Config("Small Boats", "SmallBoats", "false"), Config("Lights", "HarbourLights", "false"), "scene flight", "time 23:00",
                "craft Plane at 8200 20 700 heading 90 speed 0");   // abeam of the quay's west face
            Assert.True(game.RunUntil(() => Ships().Any(s => (bool)Get(s, "Docked")), 120));
            game.Do("run 5");
            // The docked ships alone, seen from abeam: anchor and deck lights, no side lights.
            Assert.NotEmpty(Glows());
            Assert.DoesNotContain(Glows(), SideLight);
            // Small boats under way show their side lights.
            game.Do(Config("Small Boats", "SmallBoats", "true"), Coast);
            Assert.True(game.RunUntil(() => Glows().Any(SideLight), 120));
        }

        // --- Wakes ---

        [Fact]
        public void Wakes_and_bow_waves_follow_speed_and_turn_rate()
        {
            using var game = AtTheCoast(1);
            Assert.True(game.RunUntil(() => Boats().Any(b => Speed(b) > 3f && Kind(b) != "Sailboat"), 120));
            // Beside a motor boat under way: her wake streams and her bow wave stands.
            var boat = Boats().First(b => Speed(b) > 3f && Kind(b) != "Sailboat");
            Vector2 at = Pos(boat);
            game.Do($"craft Plane at {at.x:F0} 30 {at.y - 150f:F0} heading 0 speed 0", "run 1");
            Assert.True(Speed(boat) > 1f);
            var trail = boat.GetComponentsInChildren<ParticleSystem>(true).First();
            var wave = boat.GetComponentInChildren<AnimatedWavesLodInput>(true);
            Assert.True(trail.emission.rateOverTime.constantMax > 0f);
            Assert.True(wave.Weight > 0f);

            object wake = Get(boat, "_wake");
            void Drive(float speed, float turn) => wake.GetType().GetMethod("Update").Invoke(wake, new object[] { speed, true, turn });
            Drive(4f, 0f);
            float slow = trail.emission.rateOverTime.constantMax, slowWave = wave.Weight;
            Drive(8f, 0f);
            float fast = trail.emission.rateOverTime.constantMax, fastWave = wave.Weight;
            Assert.True(fast > slow && slow > 0f);
            Assert.True(fastWave > slowWave && slowWave > 0f);
            // A hard turn flattens the bow wave to a fifth; the wake streams on.
            Drive(8f, 40f);
            Assert.Equal(fastWave * 0.2f, wave.Weight, 4);
            Assert.Equal(fast, trail.emission.rateOverTime.constantMax);
            // Stopped: no new foam, no bow wave.
            Drive(0f, 0f);
            Assert.Equal(0f, trail.emission.rateOverTime.constantMax);
            Assert.Equal(0f, wave.Weight);
        }

        // --- Sounds ---

        [Fact]
        public void The_nearest_vessels_are_heard_by_distance_and_muffled_in_the_cockpit_and_under_water()
        {
            using var game = AtTheCoast(4);
            Assert.Contains("[Info:Sea Traffic] Ship sounds: loaded cargoship.ogg (4.0 s, 1 ch, 44100 Hz).", game.Log);
            // Sit 100 m from a motor boat.
            Assert.True(game.RunUntil(() => Boats().Any(b => Kind(b) != "Sailboat"), 120));
            var boat = Boats().First(b => Kind(b) != "Sailboat");
            Vector2 at = Pos(boat);
            game.Do($"craft Plane at {at.x:F0} 10 {at.y - 100f:F0} heading 0 speed 0", "camera chase", "run 3");
            Assert.Matches(@"^\d+ audible: [^,]+ \d+ m", game.Status(Guid, "Ship sounds"));
            var voice = Voices().Where(v => v.isPlaying).OrderByDescending(v => v.volume).First();
            Assert.True(voice.volume > 0f);
            float distance = Vector3.Distance(voice.transform.position, Camera.main.transform.position);
            float open = voice.GetComponent<AudioLowPassFilter>().cutoffFrequency;
            Assert.Equal(Mathf.Clamp(22000f * Mathf.Exp(-distance / 700f), 900f, 22000f), open, 50f);
            float loud = voice.volume;

            game.Do("camera cockpit", "run 2");
            Assert.Equal(1100f, voice.GetComponent<AudioLowPassFilter>().cutoffFrequency, 1f);
            // Quieter in the cockpit, though the cockpit camera is nearer her than the chase camera was.
            Assert.True(voice.volume < loud);

            // Doppler: flying at her, her engine sounds higher than flying away from her.
            game.Do("camera chase", $"craft Plane at {at.x:F0} 30 {at.y - 400f:F0} heading 0 speed 60", "run 2");
            float closing = voice.pitch;
            game.Do($"craft Plane at {at.x:F0} 30 {at.y - 200f:F0} heading 180 speed 60", "run 2");
            Assert.True(closing > voice.pitch * 1.1f, $"pitch closing {closing}, opening {voice.pitch}");

            // Under water (the chase camera below the sea): everything under 500 Hz.
            game.Do("camera chase", $"craft Plane at {at.x:F0} -30 {at.y - 100f:F0} heading 0 speed 0", "run 2");
            Assert.True(voice.GetComponent<AudioLowPassFilter>().cutoffFrequency <= 500f);

            // Sounds off: every voice fades out.
            game.Do(Config("Sounds", "ShipSounds", "false"), "run 2");
            Assert.DoesNotContain(Voices(), v => v.isPlaying);
            Assert.Equal("off", game.Status(Guid, "Ship sounds"));
        }

        [Fact]
        public void A_missing_sound_is_reported_and_its_ships_stay_silent()
        {
            using var game = Start(root => File.Delete(Path.Combine(root, "BepInEx", "plugins", "SeaTraffic", "data", "sounds", "cargoship.ogg")));
            game.Do(Quiet);
            game.Do("scene flight", Harbour);
            Assert.Contains(game.Log, l => l.StartsWith("[Warning:Sea Traffic] Ship sounds: Missing sound ") && l.EndsWith("cargoship.ogg"));
            Assert.True(game.RunUntil(() => Ships().Any(s => (bool)Get(s, "Docked")), 120));
            Assert.Contains("[Info:Sea Traffic] Ship sounds: loaded jetski.ogg (4.0 s, 1 ch, 44100 Hz).", game.Log);
            game.Do("run 2");
            Assert.EndsWith("(missing: cargoship)", game.Status(Guid, "Ship sounds"));
            Assert.DoesNotContain(Voices(), v => v.isPlaying && v.clip == null);
        }
    }
}
