// 014 Ambient Sounds: one test a job, then the rules they rest on. The places are on the stand-in's DefaultMap island
// of Daland; the chase camera sits 25 m behind and 6 m above the craft.
using System.IO;
using System.Linq;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Sea;
using UnityEngine;
using Xunit;

namespace Tests.AmbientSounds
{
    public class AmbientSoundsTests
    {
        // The parts these tests install (with the ones they read).
        static readonly string[] Parts = { "AmbientSounds", "SeaTraffic" };

        const string Guid = "jalteria.sp2.ambientsounds";
        const string OpenSea = "craft Plane at 3000 60 12000 heading 0 speed 0";
        const string Shore = "craft Plane at 10166 14 -925 heading 0 speed 0";         // 75 m off the south shore
        const string Town = "craft Plane at 9700 80 325 heading 0 speed 0";
        const string Runway = "craft Plane at 10700 54 1625 heading 0 speed 0";
        const string Countryside = "craft Plane at 10900 54 225 heading 0 speed 0";
        const string NearCarrier = "craft Plane at 7000 24 -975 heading 0 speed 0";   // 500 m from the carrier
        const string FarFromCarrier = "craft Plane at 7000 24 3000 heading 0 speed 0";
        const string Harbour = "craft Plane at 8560 14 711 heading 0 speed 0";        // 70 m off Daland's quay

        static readonly string[] BedNames = { "Ocean", "NatureDay", "Crickets", "City", "Airport", "Storm", "Wind" };

        /// <summary>
        /// Finds the bed's source by its "AmbienceBed_" name, so every bed name in BedNames must
        /// have a matching object.
        /// </summary>
        static AudioSource Bed(string name) => TestGame.Find<AudioSource>("AmbienceBed_" + name);

        /// <summary>
        /// Picks the bed with the highest current volume. OrderByDescending is stable, so on a tie
        /// the name listed first in BedNames wins.
        /// </summary>
        static string Loudest() => BedNames.OrderByDescending(n => Bed(n).volume).First();

        /// <summary>
        /// Counts only the one-shot voices that are playing right now with the named clip. A
        /// finished or clipless voice object is left out, so an empty result means nothing is
        /// sounding.
        /// </summary>
        static AudioSource[] Voices(string clip) => TestGame.All<AudioSource>()
            .Where(a => a.name.StartsWith("AmbienceVoice") && a.isPlaying && a.clip != null && a.clip.name == clip).ToArray();

        // The last row of that name: the surroundings' "Airport" comes after the bed's.
        static string Row(TestGame game, string name) => Host.GameHost.Status(BepInEx.Bootstrap.Chainloader.PluginInfos[Guid]).Last(r => r.Name == name).Value;

        /// <summary>
        /// Builds a config console command. The section is quoted because sections such as "Ambient
        /// Sounds" contain a space. The value is written with its default ToString, so booleans are
        /// passed as the strings "false" and "true".
        /// </summary>
        static string Config(string section, string key, object value) => $"config {Guid} \"{section}\" {key} {value}";

        /// <summary>
        /// Path of one sound under the installed plug-in's data folder. The loading test uses it to
        /// delete or overwrite a file before the game starts.
        /// </summary>
        static string DataFile(string gameRoot, string name) => Path.Combine(gameRoot, "BepInEx", "plugins", "AmbientSounds", "data", name + ".ogg");

        // --- Sound loading ---

        [Fact]
        public void Loads_the_sounds_and_reports_missing_and_broken_files()
        {
            // The root callback runs before the plug-in loads. Deleting one file and filling
            // another with text gives one missing sound and one sound that fails to decode,
            // leaving 7 of the 9.
            using var game = new TestGame(root =>
            {
                File.Delete(DataFile(root, "seagull"));
                File.WriteAllText(DataFile(root, "boat_horn"), "not a vorbis stream");
            });
            game.Do("scene flight", "run 1");
            // A good file logs its length, channels and sample rate. The Ocean bed must then carry
            // that same 20 s clip.
            Assert.Contains("[Info:Ambient Sounds] Loaded ocean_waves.ogg (20.0 s, 2 ch, 44100 Hz).", game.Log);
            Assert.Contains(game.Log, l => l.StartsWith("[Error:Ambient Sounds] Missing sound ") && l.EndsWith("seagull.ogg"));
            Assert.Contains(game.Log, l => l.StartsWith("[Error:Ambient Sounds] Couldn't load ") && l.Contains("boat_horn.ogg: "));
            Assert.Equal("7/9 loaded, missing: seagull, boat_horn", game.Status(Guid, "Sounds"));
            Assert.Equal(20f, Bed("Ocean").clip.length);
            // Without their clips the menu's test actions play nothing.
            game.Do("click Test Seagulls", "click Test Ship Horn", "run 0.5");
            // No voice object may be playing at all, whichever clip it holds.
            Assert.DoesNotContain(TestGame.All<AudioSource>(), a => a.name.StartsWith("AmbienceVoice") && a.isPlaying);
        }

        // --- The ambience beds ---

        [Fact]
        public void Beds_follow_the_surroundings()
        {
            // Each "run 12" after a move gives the beds time to fade across. A shorter run could
            // catch two beds mid-crossfade.
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", OpenSea, "run 12");
            Assert.Equal("Ocean", Loudest());
            // Split('(', ')')[1] takes the text inside the first pair of brackets, i.e. the reason
            // the Ocean bed gives for its level.
            Assert.Equal("low over the open sea", game.Status(Guid, "Ocean Waves").Split('(', ')')[1]);
            game.Do(Town, "run 12");
            Assert.Equal("City", Loudest());
            Assert.True(Bed("Ocean").volume < 0.01f);
            game.Do(Runway, "run 12");
            Assert.Equal("Airport", Loudest());
            game.Do(Countryside, "run 12");
            Assert.Equal("NatureDay", Loudest());
            // Only the clock changes here, so the swap from the day bed to crickets is caused by
            // night alone.
            game.Do("time 23:00", "run 12");
            Assert.Equal("Crickets", Loudest());
            Assert.True(Bed("NatureDay").volume < 0.01f);
        }

        [Fact]
        public void Surroundings_measure_shore_town_runway_and_harbour()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", Shore, "run 1");
            // The Shore row starts with a distance in metres. The craft is placed 75 m off the
            // shore, so 60 to 100 m allows for how the shoreline is measured.
            Assert.InRange(float.Parse(game.Status(Guid, "Shore").Split(' ')[0]), 60f, 100f);
            Assert.StartsWith("21 m above water", game.Status(Guid, "Ground"));
            game.Do(Town, "run 1");
            Assert.Equal("None nearby (inland)", game.Status(Guid, "Shore"));
            // The Town row starts with a factor written before an "x". In town it must be at least
            // 3.5; out on the runway, below, it must be at most 1.6.
            Assert.InRange(float.Parse(game.Status(Guid, "Town").Split('x')[0]), 3.5f, 30f);
            game.Do(Runway, "run 1");
            // Row is used because the Airport name appears twice and the surroundings' row is the
            // last one.
            Assert.Equal("Daland Airport, 4 m", Row(game, "Airport"));
            Assert.InRange(float.Parse(game.Status(Guid, "Town").Split('x')[0]), 0f, 1.6f);
            game.Do(Harbour, "run 1");
            Assert.Equal("Daland, 106 m", game.Status(Guid, "Harbour"));
            // The map's own runway, and those other parts register (Maywar's) when they are in the build.
            Assert.Contains(game.Log, l => l.StartsWith("[Info:Ambient Sounds] ") && l.Contains(" runways on DefaultMap: Daland Airport"));
        }

        [Fact]
        public void A_map_without_runways_roads_or_harbours_leaves_only_the_sea()
        {
            using var game = new TestGame(parts: Parts);
            // "Nowhere" is a scene with no runways, roads or harbours. Every surroundings row must
            // report its empty case, and only the sea bed is left to play.
            game.Do("scene flight Nowhere", "craft Plane at 0 60 0 speed 0", "run 12");
            Assert.Equal("None known (0 runways)", Row(game, "Airport"));
            Assert.Equal("None known on this map", game.Status(Guid, "Harbour"));
            Assert.Equal("No road network here", game.Status(Guid, "Town"));
            Assert.Equal("None nearby (open sea)", game.Status(Guid, "Shore"));
            Assert.Equal("Ocean", Loudest());
        }

        [Fact]
        public void Cockpit_view_muffles_unless_turned_off()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", Town, "run 12");
            float outside = Bed("City").volume;
            // 22000 Hz is the filter's open setting outside the cockpit; 1100 Hz is the muffled
            // setting.
            Assert.Equal(22000f, Bed("City").GetComponent<AudioLowPassFilter>().cutoffFrequency);
            game.Do("camera cockpit", "run 2");
            // In the cockpit the bed keeps 43 to 47 % of its outside level. For example, 0.50
            // outside would give between 0.215 and 0.235.
            Assert.InRange(Bed("City").volume, outside * 0.43f, outside * 0.47f);
            Assert.Equal(1100f, Bed("City").GetComponent<AudioLowPassFilter>().cutoffFrequency);
            Assert.Equal("Cockpit, muffled 100%", game.Status(Guid, "View"));
            game.Do(Config("Ambient Sounds", "CockpitMuffle", "false"), "run 2");
            // With muffling off, the level must return to within 2 % of the outside level and the
            // filter must open again.
            Assert.InRange(Bed("City").volume, outside * 0.98f, outside * 1.02f);
            Assert.Equal(22000f, Bed("City").GetComponent<AudioLowPassFilter>().cutoffFrequency);
        }

        [Fact]
        public void Pause_fades_out_and_holds_the_beds_then_resumes_them()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", Town, "run 12", "key Escape", "run 1");
            AudioSource city = Bed("City");
            Assert.Equal("Paused", game.Status(Guid, "Status"));
            Assert.False(city.isPlaying);
            // While paused, the playback position must not move: it reads the same after 2 more
            // seconds.
            float held = city.time;
            game.Do("run 2");
            Assert.Equal(held, city.time);
            game.Do("key Escape", "run 1");
            Assert.True(city.isPlaying);
            // After resuming, one second of running moves the position on by about one second.
            // This shows playback continues from the held point rather than restarting.
            Assert.InRange(city.time, held + 0.9f, held + 1.1f);
        }

        [Fact]
        public void Underwater_or_switched_off_is_silent()
        {
            using var game = new TestGame(parts: Parts);
            // Moving the craft to y = -30 puts it below the water.
            game.Do("scene flight", OpenSea, "run 12", "craft Plane at 3000 -30 12000", "run 1");
            Assert.Equal("Underwater (silent)", game.Status(Guid, "Status"));
            Assert.Equal(0f, Bed("Ocean").volume);
            // Coming back up brings the sound back within 2 s.
            game.Do(OpenSea, "run 2");
            Assert.True(Bed("Ocean").volume > 0.1f);
            game.Do(Config("Ambient Sounds", "Enabled", "false"), "run 1");
            Assert.Equal("Off", game.Status(Guid, "Status"));
            // Switching the plug-in off must leave every bed at exactly 0, not merely faded low.
            Assert.All(BedNames, n => Assert.Equal(0f, Bed(n).volume));
        }

        [Fact]
        public void A_storm_brings_thunder_and_wind_below_the_clouds_only()
        {
            using var game = new TestGame(parts: Parts);
            // "weather storm" must show in the Sky row as 50 % storm and give 21 m/s of wind. Both
            // storm and wind beds rise above 0.2.
            game.Do("scene flight", Countryside, "weather storm", "run 12");
            Assert.StartsWith("Day (0% night), storm 50%", game.Status(Guid, "Sky"));
            Assert.StartsWith("21 m/s", Row(game, "Wind"));
            Assert.True(Bed("Storm").volume > 0.2f);
            Assert.True(Bed("Wind").volume > 0.2f);
            // Above the cloud tops (3000 m) the thunder fades out.
            game.Do("craft Plane at 10900 3500 225", "run 15");
            Assert.Contains("100% above the clouds", game.Status(Guid, "Sky"));
            Assert.True(Bed("Storm").volume < 0.01f);
        }

        [Fact]
        public void Riding_a_fast_craft_adds_rushing_air_and_lowers_the_other_beds()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", OpenSea, "run 12");
            float calm = Bed("Ocean").volume;
            // A speed of 100 m/s is 360 km/h, the figure the Wind rows report.
            game.Do("craft Plane speed 100", "run 1");
            Assert.EndsWith("your airspeed 360 km/h", Row(game, "Wind"));
            // The rushing air lowers the ground beds to 42 % of their level, so the Ocean bed ends
            // up quieter than it was while calm.
            Assert.EndsWith("your speed lowers it to 42%", game.Status(Guid, "Ground"));
            // The wind bed's reason (the first "Wind" row) names the rushing air.
            Assert.EndsWith("rushing air 360 km/h)", game.Status(Guid, "Wind"));
            Assert.True(Bed("Ocean").volume < calm);
        }

        [Fact]
        public void A_new_flight_starts_over()
        {
            using var game = new TestGame(parts: Parts);
            // Fifteen seconds in the menu lets the beds stop. Returning to a flight must start
            // playback again from the start state.
            game.Do("scene flight", Town, "run 12", "scene menu", "run 15");
            Assert.Equal("Not in a flight", game.Status(Guid, "Status"));
            Assert.False(Bed("City").isPlaying);
            game.Do("scene flight", Town, "run 1");
            Assert.Equal("Playing", game.Status(Guid, "Status"));
            // The new flight reads its map's runways and roads again.
            Assert.Equal(2, game.Log.Count(l => l.Contains("runways on DefaultMap")));
            Assert.Equal(2, game.Log.Count(l => l.Contains("Road density: ")));
        }

        // --- One-shots ---

        [Fact]
        public void Seagulls_by_the_water_and_distant_horns_by_the_harbour()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", Shore);
            // Waits up to 60 s for a seagull call, since calls come at random.
            Assert.True(game.RunUntil(() => Voices("seagull").Length > 0, 60));
            AudioSource gulls = Assert.Single(Voices("seagull"));
            // Out over the water, south of the camera.
            Assert.True(gulls.transform.position.z < Camera.main.transform.position.z);
            Assert.StartsWith("Seagulls at ", game.Status(Guid, "Last One-Shot"));

            // Seagulls are set to volume 0 and horns from nearby ships are switched off. The next
            // one-shot in 95 s is then expected to be the harbour's distant horn.
            game.Do(Config("Volumes", "Seagulls", 0), Config("Ambient Sounds", "NearbyShipHorns", "false"), Harbour, "run 95");
            Assert.StartsWith("Ship horn from Daland at ", game.Status(Guid, "Last One-Shot"));
        }

        [Fact]
        public void Seagulls_need_daylight_and_water()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight", Countryside, "run 1");
            // The row starts with the seagull chance. Inland it is 0 %, and at night on the shore
            // it is 0 % too.
            Assert.StartsWith("0% / ", game.Status(Guid, "Seagull / Horn Chance"));
            game.Do("time 23:00", Shore, "run 20");
            Assert.StartsWith("0% / ", game.Status(Guid, "Seagull / Horn Chance"));
            Assert.Empty(Voices("seagull"));
        }

        // --- Nearby ship horns ---

        [Fact]
        public void A_ship_sounds_its_horn_from_itself_when_the_camera_comes_in_range()
        {
            using var game = new TestGame(parts: Parts);
            // A chance of 1 makes the ship sound on the first visit in range, so a single run
            // shows the horn.
            game.Do(Config("Ambient Sounds", "NearbyShipHornChance", 1), "scene flight", NearCarrier, "run 10");
            AudioSource horn = Assert.Single(Voices("boat_horn"));
            // From the carrier's funnels: 12% of its 330 m length above the hull.
            Assert.Equal(new Vector3(7000f, 39.6f, -1500f), horn.transform.position);
            Assert.StartsWith("Aircraft Carrier, 504 m away, at ", game.Status(Guid, "Last Ship Horn"));
            // Sea Traffic is in the build, so its mod is found.
            Assert.Equal("1 in horn range, nearest Aircraft Carrier 504 m", game.Status(Guid, "Ships"));
        }

        [Fact]
        public void A_ship_rests_after_its_horn_and_a_sinking_one_stays_silent()
        {
            using var game = new TestGame(parts: Parts);
            // Only the game's own ships: Sea Traffic's would sound their horns in the long runs too.
            game.Do(Config("Ambient Sounds", "NearbyShipHornChance", 1), "config jalteria.sp2.seatraffic Traffic Enabled false",
                "scene flight", NearCarrier, "run 10");
            Assert.Single(Voices("boat_horn"));
            // Out of range until that (12 s) horn is over, and back within its rest: no second horn.
            game.Do(FarFromCarrier, "run 13", NearCarrier, "run 10");
            Assert.Empty(Voices("boat_horn"));
            // Once it has rested it sounds again on the next visit, unless it is sinking.
            game.Do(FarFromCarrier, "run 300", NearCarrier, "run 10");
            Assert.Single(Voices("boat_horn"));
            game.Do(FarFromCarrier, "run 300");
            TestGame.Find<SinkableShipScript>("Aircraft Carrier").Sinking = true;
            game.Do(NearCarrier, "run 10");
            Assert.Empty(Voices("boat_horn"));
        }

        [Fact]
        public void Horns_from_nearby_ships_can_be_turned_off()
        {
            using var game = new TestGame(parts: Parts);
            game.Do(Config("Ambient Sounds", "NearbyShipHornChance", 1), Config("Ambient Sounds", "NearbyShipHorns", "false"),
                "scene flight", NearCarrier, "run 10");
            // Even at chance 1, the setting being off means no horn and a Ships row saying so.
            Assert.Empty(Voices("boat_horn"));
            Assert.Equal("Horns from nearby ships off", game.Status(Guid, "Ships"));
        }

        // --- The menu ---

        [Fact]
        public void Test_actions_play_toward_the_camera_even_while_paused()
        {
            using var game = new TestGame(parts: Parts);
            // The test actions are clicked after Escape has paused the flight. Both voices must
            // still be playing and the status must still be Paused.
            game.Do("scene flight", Countryside, "run 2", "key Escape", "run 1", "click Test Seagulls", "click Test Ship Horn", "run 1");
            Vector3 camera = Camera.main.transform.position;
            AudioSource gulls = Assert.Single(Voices("seagull"));
            AudioSource horn = Assert.Single(Voices("boat_horn"));
            // Each test sound is placed 25 m from the camera, with ±0.1 m allowed.
            Assert.InRange(Vector3.Distance(gulls.transform.position, camera), 24.9f, 25.1f);
            Assert.InRange(Vector3.Distance(horn.transform.position, camera), 24.9f, 25.1f);
            Assert.Equal("Paused", game.Status(Guid, "Status"));
            // The horn clip's load message must be in the log.
            Assert.Contains(game.Log, l => l.StartsWith("[Info:Ambient Sounds] Loaded boat_horn.ogg"));
        }
    }
}
