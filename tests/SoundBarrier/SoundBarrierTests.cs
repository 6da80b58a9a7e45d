// 007 Sound Barrier: one test a job, then the rules they rest on. Speed of sound at 1000 m is about 336 m/s.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests.SoundBarrier
{
    public class SoundBarrierTests
    {
        // The parts these tests install (with the ones they read).
        static readonly string[] Parts = { "SoundBarrier" };

        const string Guid = "jalteria.sp2.soundbarrier";

        static AudioSource[] Playing() => TestGame.All<AudioSource>().Where(a => a.name.StartsWith("SonicBoomVoice") && a.isPlaying).ToArray();

        static float VaporPercent(TestGame game) => float.Parse(game.Status(Guid, "Vapor Cone").TrimEnd('%'));

        [Fact]
        public void Tracks_own_craft_mach_and_other_crafts()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "craft Jet at 0 1000 0 heading 0 speed 302", "run 1.5");
            Assert.Equal("0.90", game.Status(Guid, "Mach"));
            Assert.Equal("336 m/s (1211 km/h) at 1000 m", game.Status(Guid, "Speed of Sound"));
            // The jet flies on at Mach 1.0 as another craft: it is found by the scan and gets its own cone.
            game.Do("craft Jet speed 336", "craft Glider at 200 1000 0 speed 0", "run 2");
            Assert.Equal("0.00", game.Status(Guid, "Mach"));
            Assert.Single(TestGame.All<ParticleSystem>(), p => p.name == "VaporCone");
        }

        [Fact]
        public void Vapor_cone_eases_toward_its_target_and_back()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "craft Jet at 0 1000 0 speed 336", "run 0.2");
            Assert.InRange(VaporPercent(game), 1f, 80f);
            game.Do("run 2");
            Assert.Equal(100f, VaporPercent(game));
            Assert.True(TestGame.Find<ParticleSystem>("VaporCone").particleCount > 0);
            game.Do("craft Jet speed 250", "run 3");
            Assert.Equal(0f, VaporPercent(game));
        }

        [Fact]
        public void Vapor_target_rules_altitude_intensity_and_adjusting()
        {
            using var game = new TestGame(parts: Parts);
            // Mach 1 at 7000 m: drier air gives 72.5%; twice the intensity gives 145%.
            game.Do("scene flight", "craft Jet at 0 7000 0 speed 312.3", "run 3");
            Assert.InRange(VaporPercent(game), 71f, 74f);
            game.Do("config " + Guid + " \"Vapor Cone\" Intensity 2", "run 3");
            Assert.InRange(VaporPercent(game), 143f, 147f);
            // Far from Mach 1 only the adjusting switch shows a cone on your own craft.
            game.Do("config " + Guid + " \"Vapor Cone\" Intensity 1", "craft Jet speed 100", "run 3");
            Assert.Equal(0f, VaporPercent(game));
            game.Do("config " + Guid + " \"Vapor Cone\" ShowConeWhileAdjusting true", "run 3");
            Assert.Equal(100f, VaporPercent(game));
        }

        [Fact]
        public void Other_crafts_need_the_option_and_the_range()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("config " + Guid + " \"Other Crafts\" ApplyToOtherCrafts false",
                    "scene flight", "craft Jet at 0 1000 0 speed 336", "craft Glider at 100 1000 0 speed 0", "run 2");
            Assert.DoesNotContain(TestGame.All<ParticleSystem>(), p => p.name == "VaporCone");
            // Out of range: the camera follows the glider a frame late, so a cone may start, but it fades out.
            game.Do("config " + Guid + " \"Other Crafts\" ApplyToOtherCrafts true",
                    "craft Glider at 9000 1000 0", "run 2");
            Assert.DoesNotContain(TestGame.All<ParticleSystem>(), p => p.name == "VaporCone" && p.isEmitting);
            game.Do("craft Glider at 100 1000 0", "run 1");
            Assert.Contains(TestGame.All<ParticleSystem>(), p => p.name == "VaporCone" && p.isEmitting);
        }

        [Fact]
        public void Supersonic_craft_passing_the_camera_booms_with_distance_volume_and_low_pass()
        {
            using var game = new TestGame(parts: Parts);
            // The player waits in a glider 500 m beside the path of a jet at Mach 1.13.
            game.Do("scene flight", "craft Jet at 0 1000 -2000 heading 0 speed 380",
                    "craft Glider at 500 1000 0 heading 90 speed 0", "camera cockpit", "run 6.1");
            AudioSource voice = Assert.Single(Playing());
            Assert.Equal(0.6f, voice.spatialBlend);
            // The cone passes the camera with the craft ~565 m away: Volume 1.5 x lerp(1, 0.45, 0.11) = 1.41, boosted;
            // the cut-off lerp(16000, 2500, 0.11) is about 14.5 kHz.
            Assert.Equal("SonicBoomBoosted", voice.clip.name);
            var lowPass = voice.GetComponent<AudioLowPassFilter>();
            Assert.True(lowPass.enabled);
            Assert.InRange(lowPass.cutoffFrequency, 14000f, 15000f);
            // The voice sits 25 m from the listener, towards the craft.
            Vector3 listener = Camera.main.transform.position;
            Assert.InRange(Vector3.Distance(voice.transform.position, listener), 24.9f, 25.1f);
            Assert.True(voice.transform.position.x < listener.x);
        }

        [Fact]
        public void Boom_is_delayed_by_travel_time_when_the_craft_has_just_gone_supersonic()
        {
            using var game = new TestGame(parts: Parts);
            // The jet has passed the fly-by camera by 300 m when it breaks Mach 1: the camera is inside its cone at once.
            game.Do("scene flight", "craft Jet at 0 1000 0 heading 0 speed 300", "camera flyby", "run 3", "craft Jet speed 400", "run 0.3");
            // No voice yet: the boom waits for the sound's travel time, about 300 m / 336 m/s = 0.9 s.
            Assert.Empty(Playing());
            game.Do("run 0.8");
            Assert.Single(Playing());
        }

        [Fact]
        public void Own_craft_breaking_mach_1_booms_by_view()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("config " + Guid + " Debug MachLog true",
                    "scene flight", "craft Jet at 0 1000 0 speed 300", "camera chase", "run 0.5", "craft Jet speed 345", "run 0.1");
            AudioSource boom = Assert.Single(Playing());
            Assert.Equal(0f, boom.spatialBlend);
            Assert.False(boom.GetComponent<AudioLowPassFilter>().enabled);

            // Cockpit view after the 5 s cooldown: the muffled thump.
            game.Do("craft Jet speed 300", "run 5", "camera cockpit", "craft Jet speed 345", "run 0.1");
            AudioSource thump = Assert.Single(Playing());
            Assert.True(thump.GetComponent<AudioLowPassFilter>().enabled);
            Assert.Equal(2000f, thump.GetComponent<AudioLowPassFilter>().cutoffFrequency);

            // The fly-by camera is an external view: nothing.
            game.Do("craft Jet speed 300", "run 6", "camera flyby", "run 0.1", "craft Jet speed 345", "run 0.1");
            Assert.Empty(Playing());
            Assert.Contains(game.Log, l => l.Contains("Own craft broke Mach 1 (Cockpit view): boom played."));
        }

        [Fact]
        public void Own_craft_boom_fires_once_per_crossing()
        {
            using var game = new TestGame(parts: Parts);
            // Hovering about Mach 1 (above 0.97) doesn't re-arm; a spawn above Mach 1 plays nothing.
            game.Do("scene flight", "craft Jet at 0 1000 0 speed 345", "camera chase", "run 0.5");
            Assert.Empty(Playing());
            game.Do("craft Jet speed 330", "run 6", "craft Jet speed 345", "run 0.1");
            Assert.Empty(Playing());
        }

        [Fact]
        public void Boom_sound_is_loaded_from_the_data_folder_or_reported_missing()
        {
            using (var game = new TestGame(parts: Parts))
            {
                Assert.Contains(game.Log, l => l.Contains("sonicboom.wav (0.5 s, 1 ch, 22050 Hz, peak -120.0 dBFS, normalised)."));
                Assert.Equal("Loaded", game.Status(Guid, "Boom Sound"));
                Assert.Contains(game.Log, l => l.Contains("Sound Barrier 0.2.4 loaded."));
            }
            using (var game = new TestGame(root => File.Delete(Path.Combine(root, "BepInEx", "plugins", "SoundBarrier", "data", "sonicboom.wav"))))
            {
                Assert.Contains(game.Log, l => l.Contains("Couldn't load the sonic boom sound (data/sonicboom.wav next to the DLL)"));
                Assert.Equal("Missing (data/sonicboom.wav)", game.Status(Guid, "Boom Sound"));
                game.Do("click Test Boom", "run 0.1");
                Assert.Empty(Playing());
            }
        }

        [Fact]
        public void Volumes_up_to_1_play_the_clip_itself_and_louder_ones_the_boosted_clip()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("config " + Guid + " \"Sonic Boom\" Volume 0.8", "click Test Boom");
            AudioSource plain = Assert.Single(Playing());
            Assert.Equal("SonicBoom", plain.clip.name);
            Assert.Equal(0.8f, plain.volume, 3);
            game.Do("config " + Guid + " \"Sonic Boom\" Volume 2", "click Test Boom");
            AudioSource boosted = Playing().Single(a => a != plain);
            Assert.Equal("SonicBoomBoosted", boosted.clip.name);
            Assert.Equal(1f, boosted.volume);
            // A boom at another boosted gain leaves the boosted boom still playing its clip.
            game.Do("config " + Guid + " \"Sonic Boom\" Volume 2.5", "click Test Boom", "run 0.1");
            Assert.Equal(2, Playing().Count(a => a.clip != null && a.clip.name == "SonicBoomBoosted"));
        }

        [Fact]
        public void Pause_holds_playing_voices_and_delayed_booms()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", "craft Jet at 0 1000 0 speed 0", "run 0.1", "click Test Boom", "run 0.1", "key Escape", "run 1");
            AudioSource voice = TestGame.Find<AudioSource>("SonicBoomVoice0");
            Assert.False(voice.isPlaying);
            Assert.InRange(voice.time, 0.05f, 0.2f);
            game.Do("key Escape", "run 0.1");
            Assert.True(voice.isPlaying);
            game.Do("run 0.5");
            Assert.Empty(Playing());

            // A boom waiting for its travel time (0.9 s, see above) waits out a pause too.
            game.Do("craft Jet at 0 1000 0 heading 0 speed 300", "camera flyby", "run 3", "craft Jet speed 400", "run 0.3",
                    "key Escape", "run 2");
            Assert.Empty(Playing());
            game.Do("key Escape", "run 0.8");
            Assert.Single(Playing());
        }

        [Fact]
        public void Menu_shows_status_rows_and_test_boom_plays()
        {
            using var game = new TestGame(parts: Parts);
            Assert.Equal("—", game.Status(Guid, "Mach"));
            game.Do("click Test Boom");
            AudioSource voice = Assert.Single(Playing());
            Assert.Equal(0f, voice.spatialBlend);
            Assert.Contains("Sound Barrier", GameHostDump());
        }

        static string GameHostDump() => Host.GameHost.Dump("Sound Barrier");

        [Fact]
        public void Mach_log_and_old_keys_removed_from_the_cfg()
        {
            string cfg = null;
            using var game = new TestGame(root =>
            {
                cfg = Path.Combine(root, "BepInEx", "config", Guid + ".cfg");
                File.WriteAllText(cfg, "[Debug]\nAlwaysShowVapor = true\nDebugLog = true\nMachLog = true\n");
            });
            string text = File.ReadAllText(cfg);
            Assert.DoesNotContain("AlwaysShowVapor", text);
            Assert.DoesNotContain("DebugLog =", text);
            Assert.Contains("MachLog = true", text);
            game.Do("scene flight", "craft Jet at 0 1000 0 speed 320", "run 4");
            Assert.Contains(game.Log, l => l.Contains("Mach 0.951 (320 m/s, sound 336 m/s) at 1000 m; vapor target"));
        }
    }
}
