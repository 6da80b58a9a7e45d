// 006 Space: one test a job, then the rules they rest on. The chase camera rides 7 m above the craft; the stand-in
// craft weighs 10 t and keeps its velocity but for its engines' push.
using System.Reflection;
using Assets.Scripts.Craft.Parts.Modifiers;
using BepInEx.Bootstrap;
using Enviro;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests.Space
{
    /// <summary>
    /// Tests the Space part's sky, flame-out, message and gravity rules through TestGame commands,
    /// and resets the part's private statics by reflection.
    /// </summary>
    public class SpaceTests
    {
        const string Guid = "jalteria.sp2.space";
        /// <summary>
        /// Unity's default gravity, used to show that the part hands gravity back unchanged.
        /// </summary>
        static readonly Vector3 BaseGravity = new Vector3(0f, -9.81f, 0f);

        // The part's assembly loads once per process, so its statics outlive a game: they get their start values back.
        static TestGame Start()
        {
            var game = new TestGame();
            Assembly part = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly;
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            // These are private statics, so they are set by exact field name through reflection.
            part.GetType("SpaceMod.Plugin").GetField("LocalFlameoutTime", flags).SetValue(null, -10f);
            part.GetType("Valdaren.Shared.Session").GetField("_frame", flags).SetValue(null, -1);
            return game;
        }

        /// <summary>
        /// The section is not quoted, so these section names must contain no spaces.
        /// </summary>
        static string Config(string section, string key, object value) => $"config {Guid} {section} {key} {value}";

        static EnviroSkyModule Sky => EnviroManager.instance.Sky;

        /// <summary>
        /// The craft keeps its velocity, so any gain in this value comes from engine thrust.
        /// </summary>
        static float Speed(string craft) => TestGame.Find<Rigidbody>(craft).linearVelocity.magnitude;

        /// <summary>
        /// The flight UI's message, null while nothing is shown.
        /// </summary>
        static string Message => Assets.Scripts.Flight.FlightSceneScript.Instance.FlightUI.Message;

        /// <summary>
        /// Compares red, green and blue to three decimals. Alpha is not checked.
        /// </summary>
        static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }

        [Fact]
        public void Sky_turns_to_the_night_sky_between_start_and_full_altitude()
        {
            using var game = Start();
            // 9993 m plus the 7 m camera height puts the camera at 10 km, where the day colour is
            // taken.
            game.Do("scene flight", "craft Turbojet at 0 9993 0 speed 0", "run 0.2");
            Color day = Sky.skyColor;
            Assert.Equal("Atmosphere", game.Status(Guid, "State"));
            Assert.Equal(0f, Sky.starsIntensity);

            // A quarter of the way from 18 to 30 km: SmoothStep gives 0.156.
            game.Do("craft Turbojet at 0 20993 0", "run 0.2");
            // Worked example: 20993 + 7 = 21000 m, so t = (21000 - 18000) / 12000 = 0.25, and
            // SmoothStep gives 3t² - 2t³ = 0.1875 - 0.03125 = 0.15625.
            AssertColor(Color.Lerp(day, Sky.nightSkyColor, 0.15625f), Sky.skyColor);
            Assert.Equal(0.15625f, Sky.starsIntensity, 4);
            game.Do("craft Turbojet at 0 34993 0", "run 0.2");
            Assert.Equal("In space", game.Status(Guid, "State"));
            // The camera at 35 km is above the 30 km full altitude, so the sky is fully night.
            AssertColor(Sky.nightSkyColor, Sky.skyColor);
            Assert.Equal(1f, Sky.starsIntensity);

            game.Do(Config("Sky", "Enabled", "false"), "run 0.2");
            AssertColor(day, Sky.skyColor);
            Assert.Equal(0f, Sky.starsIntensity);
            Assert.Equal("Atmosphere", game.Status(Guid, "State"));
        }

        [Fact]
        public void Sky_rules_night_amount_star_brightness_night_time_and_a_full_altitude_below_the_start()
        {
            using var game = Start();
            // NightSky 0.5 makes the colour at full altitude halfway to night. Stars 2 sets the
            // star brightness in space.
            game.Do(Config("Sky", "NightSky", 0.5), Config("Sky", "Stars", 2),
                    "scene flight", "craft Turbojet at 0 9993 0 speed 0", "run 0.2");
            Color day = Sky.skyColor;
            game.Do("craft Turbojet at 0 34993 0", "run 0.2");
            AssertColor(Color.Lerp(day, Sky.nightSkyColor, 0.5f), Sky.skyColor);
            Assert.Equal(2f, Sky.starsIntensity);

            // By night the game's sky is the night sky already; the stars still follow the setting in space.
            game.Do("time 0:00", "run 0.2");
            // At midnight the sky is the night colour, and the stars at 35 km still show the set
            // value of 2.
            AssertColor(Sky.nightSkyColor, Sky.skyColor);
            Assert.Equal(2f, Sky.starsIntensity);
            game.Do("craft Turbojet at 0 9993 0", "run 0.2");
            // Back at 10 km, the stars read 1, not the 2 set for space.
            Assert.Equal(1f, Sky.starsIntensity);

            // A full altitude under the start is kept 100 m above it.
            game.Do("time 12:00", Config("Sky", "FullAltitude", 6000), "craft Turbojet at 0 17993 0", "run 0.2");
            // Full altitude is raised to 18000 + 100 = 18100 m. The camera at 18000 m is still in
            // the atmosphere; 18100 m counts as space.
            Assert.Equal("Atmosphere", game.Status(Guid, "State"));
            game.Do("craft Turbojet at 0 18093 0", "run 0.2");
            Assert.Equal("In space", game.Status(Guid, "State"));
        }

        [Fact]
        public void Jets_flame_out_above_the_flameout_altitude_and_relight_below_the_margin_while_rockets_push_on()
        {
            using var game = Start();
            // At 25 km the jet still burns, so the speed rises above the starting 200.
            game.Do("scene flight", "craft Turbojet at 0 25000 0 speed 200", "run 1");
            float speed = Speed("Turbojet");
            Assert.True(speed > 200.05f);

            game.Do("craft Turbojet at 0 26000 0", "run 1");
            // Exact equality: no force acts after flame-out.
            Assert.Equal(speed, Speed("Turbojet"));
            Assert.Equal("Flamed out", game.Status(Guid, "Jet Engines"));
            // Between 24 and 26 km the jet stays out; below 24 km it relights.
            game.Do("craft Turbojet at 0 24100 0", "run 1");
            // 24100 m is inside the 24-26 km band, so the jet stays out.
            Assert.Equal(speed, Speed("Turbojet"));
            game.Do("craft Turbojet at 0 23900 0", "run 1.5");
            // Given 1.5 s below 24 km, the jet relights and pushes again.
            Assert.True(Speed("Turbojet") > speed);
            Assert.Equal("Running", game.Status(Guid, "Jet Engines"));

            // The older engines: the jets are out at 30 km, the rocket (no air intake) keeps its thrust.
            game.Do("craft Hybrid at 0 30000 0 speed 200", "run 0.1");
            // Engine forces are read directly. The rocket's 20000 is checked along z to one
            // decimal place.
            Assert.Equal(Vector3.zero, TestGame.Find<JetEngineScript>("Jet").GetCurrentEngineForce());
            Assert.Equal(Vector3.zero, TestGame.Find<JetEngineAfterburningScript>("Afterburning Jet").GetCurrentEngineForce());
            Assert.Equal(20000f, TestGame.Find<JetEngineScript>("Rocket").GetCurrentEngineForce().z, 1);
            game.Do("craft Hybrid at 0 20000 0", "run 0.1");
            Assert.True(TestGame.Find<JetEngineAfterburningScript>("Afterburning Jet").GetCurrentEngineForce().z > 0f);
        }

        [Fact]
        public void Flameout_leaves_crafts_simulated_elsewhere_and_everything_when_switched_off()
        {
            using var game = Start();
            game.Do("scene flight", "craft Turbojet at 0 30000 0 speed 200");
            Rigidbody mine = TestGame.Find<Rigidbody>("Turbojet");
            // A second player's craft, flying beside the local one at the same altitude.
            Rigidbody other = FlightWorld.PlayerJoins("Other", "Turbojet").GetComponent<Rigidbody>();
            other.position = new Vector3(500f, 30000f, 0f);
            other.linearVelocity = new Vector3(0f, 0f, 200f);
            game.Do("run 1");
            // Flame-out cuts only the local craft. The other craft's jets keep pushing.
            Assert.Equal(200f, mine.linearVelocity.z);
            Assert.True(other.linearVelocity.z > 200.05f);

            game.Do(Config("Engines", "JetFlameout", "false"), "run 1");
            Assert.True(mine.linearVelocity.z > 200.05f);
            Assert.Equal("Flame-out off", game.Status(Guid, "Jet Engines"));
        }

        [Fact]
        public void Flight_UI_shows_the_flameout_and_the_relight()
        {
            using var game = Start();
            game.Do("scene flight", "craft Turbojet at 0 20000 0 speed 200", "run 1");
            Assert.Null(Message);
            game.Do("craft Turbojet at 0 27000 0", "run 0.5");
            // 27 km is above the 26 km flame-out altitude.
            Assert.Equal("Jet engines flamed out: the air is too thin up here.", Message);
            game.Do("craft Turbojet at 0 20000 0", "run 0.5");
            Assert.Equal("Jet engines relit.", Message);
        }

        [Fact]
        public void Messages_need_a_jet_actually_cut_and_the_option()
        {
            using var game = Start();
            // A craft with no jet stays silent up high.
            game.Do("scene flight", "craft Glider at 0 30000 0 speed 200", "run 1");
            Assert.Null(Message);
            // With Messages off, neither the flame-out nor the relight shows a message.
            game.Do(Config("Engines", "Messages", "false"), "craft Turbojet at 0 30000 0 speed 200", "run 1",
                    "craft Turbojet at 0 20000 0", "run 1");
            Assert.Null(Message);
        }

        [Fact]
        public void Gravity_falls_off_while_hosting_alone_and_is_restored_when_off_or_joined()
        {
            using var game = Start();
            game.Do(Config("Gravity", "GravityFalloff", "true"), Config("Gravity", "PlanetRadiusKm", 600),
                    "scene flight", "craft Turbojet at 0 10000 0 speed 0", "run 0.1");
            // (600 / 610)² = 96.7 %.
            Assert.Equal(-9.81f * 0.96748f, Physics.gravity.y, 3);
            // 9.81 × 0.96748 = 9.49 m/s², shown to one decimal place as a percentage.
            Assert.Equal("96.7 % (9.49 m/s²)", game.Status(Guid, "Gravity"));

            game.Do(Config("Gravity", "GravityFalloff", "false"), "run 0.1");
            Assert.Equal(BaseGravity, Physics.gravity);
            Assert.Equal("Normal", game.Status(Guid, "Gravity"));

            game.Do(Config("Gravity", "GravityFalloff", "true"), "run 0.1");
            Assert.NotEqual(BaseGravity, Physics.gravity);
            FlightWorld.PlayerJoins("Other", "Glider");
            game.Do("run 0.1");
            // Once another player is in the game, gravity goes back to the base value.
            Assert.Equal(BaseGravity, Physics.gravity);
            Assert.Equal("Normal (other players in the game)", game.Status(Guid, "Gravity"));
        }

        [Fact]
        public void Gravity_rules_altitude_on_foot_below_sea_level_and_leaving_the_flight()
        {
            using var game = Start();
            // A 600 km planet radius makes the fall-off large enough to read.
            game.Do(Config("Gravity", "GravityFalloff", "true"), Config("Gravity", "PlanetRadiusKm", 600),
                    "scene flight", "onfoot at 0 3000 0", "run 0.1");
            // On foot the player's height counts: (600 / 603)² = 99.0 %.
            Assert.Equal("99.0 % (9.71 m/s²)", game.Status(Guid, "Gravity"));
            // Worked example: 9.81 × (600 / 603)² = 9.71 m/s². Below sea level, gravity is the
            // base value.
            game.Do("craft Turbojet at 0 -50 0 speed 0", "run 0.1");
            Assert.Equal(BaseGravity, Physics.gravity);
            game.Do("craft Turbojet at 0 20000 0", "run 0.1", "scene menu", "run 0.1");
            // Leaving the flight restores the base gravity.
            Assert.Equal(BaseGravity, Physics.gravity);
        }

        [Fact]
        public void Destroying_the_plugin_takes_the_sky_patch_off_and_hands_gravity_back()
        {
            using var game = Start();
            game.Do(Config("Gravity", "GravityFalloff", "true"), "scene flight", "craft Turbojet at 0 9993 0 speed 0", "run 0.2");
            Color day = Sky.skyColor;
            game.Do("craft Turbojet at 0 34993 0", "run 0.2");
            Assert.NotEqual(BaseGravity, Physics.gravity);
            AssertColor(Sky.nightSkyColor, Sky.skyColor);

            // UnityEngine.Object.Destroy takes effect at the end of the frame, so the run that
            // follows is needed before the checks.
            Object.Destroy(Chainloader.PluginInfos[Guid].Instance);
            game.Do("run 0.2");
            Assert.Equal(BaseGravity, Physics.gravity);
            AssertColor(day, Sky.skyColor);
        }

        [Fact]
        public void Status_rows_for_the_menu_and_not_in_flight()
        {
            using var game = Start();
            // Before any flight, State reads "Not in flight".
            Assert.Equal("Not in flight", game.Status(Guid, "State"));
            game.Do("scene flight", "craft Turbojet at 0 23993 0 speed 0", "run 0.2");
            // 23993 m plus the 7 m camera height is 24.0 km.
            Assert.Equal("24.0 km", game.Status(Guid, "Altitude"));
            Assert.Equal("3.8 %", game.Status(Guid, "Air Density"));
            // 24 km is a linear 50% of the way from 18 to 30 km.
            Assert.Equal("Leaving the atmosphere (50 %)", game.Status(Guid, "State"));
            Assert.Equal("Running", game.Status(Guid, "Jet Engines"));
            Assert.Equal("Normal", game.Status(Guid, "Gravity"));
            game.Do("scene menu", "run 0.1");
            Assert.Equal("Not in flight", game.Status(Guid, "State"));
            // Outside a flight, the Altitude row is not reported at all.
            Assert.Null(game.Status(Guid, "Altitude"));
        }
    }
}
