// 012 Maywar on 003 Classic Islands Core, part 1: the island in the world. The island's SP1 centre (70000, -40000) goes
// to (72864, -47406) by default, so the clone sits at (2864, 0, -7406). Blend maps at 256 keep the restyle quick.
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Scripts;
using Assets.Scripts.Flight.Proximity;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using JBooth.MicroSplat;
using UnityEngine;
using Xunit;

namespace Tests.Maywar
{
    /// <summary>
    /// Drives the game through TestGame commands to check the Maywar island end to end: placement
    /// and streaming, spawn points, terrain restyling and its disk cache, tree rescattering,
    /// removal of networked scripts, config tags, and what happens when the island is off, on
    /// another map, or missing what it copies from. Each test builds its own TestGame with the two
    /// parts, mostly sets config with commands before entering the flight scene, then runs the game
    /// until an expected log line appears. Log text is the main thing checked, so the helpers count
    /// occurrences of a line and earlier loads in the same game don't satisfy later waits.
    /// </summary>
    public class MaywarTests
    {
        // The parts these tests install (with the ones they read).
        static readonly string[] Parts = { "Maywar", "ClassicIslands.Core" };

        /// <summary>
        /// The plugin's id: config commands address its settings with it, and the Chainloader
        /// lookup finds its instance with it.
        /// </summary>
        internal const string Guid = "jalteria.sp2.island.maywar";
        /// <summary>
        /// Lowers the restyle's paint resolution to 256, which the tile checks later expect as the
        /// alphamap size and as the "256x256" in log lines.
        /// </summary>
        internal const string Fast = "config " + Guid + " \"SP2 Look\" PaintResolution 256";
        // Over the island's north, 2 km from the town and 6 km from the pyramid.
        const string OverIsland = "craft Jet at 77000 800 -40000 heading 180 speed 0";

        /// <summary>
        /// The exact layer order expected on each restyled tile; each name gets a
        /// "microsplat_layer_" prefix when compared.
        /// </summary>
        static readonly string[] Sp2Layers =
            { "Rock_16", "Cliff_8", "Cliff_16", "Sand", "Grass_Dry", "Rocky_Dirt", "Dirt", "Grass", "Mossy_Dirt" };

        /// <summary>
        /// Yields null when ProximityLoader or its SP1_MaywarIsland child is absent, so tests can
        /// assert the island's absence without catching exceptions.
        /// </summary>
        internal static Transform Clone() => GameObject.Find("ProximityLoader")?.transform.Find("SP1_MaywarIsland");

        /// <summary>
        /// Picks the island's terrain tiles by their data name; four are expected once the island
        /// has streamed in.
        /// </summary>
        static Terrain[] Tiles() => TestGame.All<Terrain>().Where(t => t.terrainData.name.StartsWith("Maywar_Terrain")).ToArray();

        // The tiles' restyle cache files (the airport's ground grid is cached beside them).
        const string TileFiles = "Maywar_Terrain_*.bin";

        /// <summary>
        /// The per-island cache folder under the game root; WaitForCache and the cache tests count
        /// the tile files inside it.
        /// </summary>
        static string CacheDir(TestGame game) => Path.Combine(game.Host.GameRoot, "BepInEx", "cache", "ClassicIslands", "MaywarIsland");

        // Runs the game a second at a time until the log says so again (the restyle's pace follows the wall clock).
        internal static void RunUntil(TestGame game, string logged, int seconds = 90)
        {
            // Counts matching lines anew on each call, because the log grows while the game runs.
            int Count() => game.Log.Count(l => l.Contains(logged));
            int before = Count();
            // Stops at the first run step that adds a matching line, or after the given number of
            // one-second steps; comparing against the earlier count means a line from a previous
            // load doesn't end the wait.
            for (int i = 0; i < seconds && Count() == before; i++) game.Do("run 1");
            Assert.True(Count() > before, "not logged: " + logged);
        }

        static void Loaded(TestGame game)
        {
            // Flies the jet over the island's north with the fast paint setting, then waits for
            // the island's final loading log line.
            game.Do(Fast, "scene flight", OverIsland);
            RunUntil(game, "Maywar Island: all loading work done.");
        }

        static void WaitForCache(TestGame game, int files)
        {
            // Polls every 50 ms for up to 100 tries (about 5 s) until the folder exists and holds
            // at least the wanted number of tile files; the assert below then needs exactly that
            // many.
            for (int i = 0; i < 100 && (!Directory.Exists(CacheDir(game)) || Directory.GetFiles(CacheDir(game), TileFiles).Length < files); i++)
                System.Threading.Thread.Sleep(50);
            Assert.Equal(files, Directory.GetFiles(CacheDir(game), TileFiles).Length);
        }

        [Fact]
        public void Island_is_placed_at_its_configured_centre_and_streams_in_from_the_raised_distance()
        {
            using var game = new TestGame(parts: Parts);
            // Moves the centre to (80000, -50000) and starts the jet at z 55000, 105 km north of
            // it, just beyond the raised streaming distance.
            game.Do("config " + Guid + " Island CenterX 80000", "config " + Guid + " Island CenterZ -50000",
                    "scene flight", "craft Jet at 80000 3000 55000 heading 180 speed 0", "run 1");
            Transform clone = Clone();
            // The clone is offset from SP1's centre: (80000 - 70000, 0, -50000 - (-40000)) gives
            // (10000, 0, -10000).
            Assert.Equal(new Vector3(10000f, 0f, -10000f), clone.position);
            Assert.Contains(game.Log, l => l.Contains("Maywar Island enabled, centred at world (80000, -50000)"));
            // Only the island's own loader is kept, its async distance raised from SP1's 42.5 km to 100 km.
            var loader = Assert.Single(clone.GetComponentsInChildren<ProximityLoadedObject>());
            Assert.Equal("MaywarIslandProximityLoader", loader.name);
            // Reads the loader's private fields by reflection; a renamed field makes GetField
            // return null and the call throw.
            float Field(string name) => (float)typeof(ProximityLoadedObject).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(loader);
            Assert.Equal(100000f, Field("_asyncLoadDistance"));
            Assert.Equal(120000f, Field("_unloadDistance"));
            // 105 km away nothing streams in; at 95 km the island loads.
            Assert.Equal(0, loader.transform.childCount);
            // Moving to z 45000 puts the jet 95 km from the centre, inside the 100 km async
            // distance, so the content loads within one run step.
            game.Do("craft Jet at 80000 3000 45000", "run 1");
            Assert.Equal("Maywar Island", loader.transform.GetChild(0).name);
            Assert.Equal(4, Tiles().Length);
        }

        [Fact]
        public void Fourteen_spawn_points_are_registered_once_at_their_world_places()
        {
            using var game = new TestGame(parts: Parts);
            var locations = Game.Instance.Settings.Cloud.Locations;
            // A location with one of the island's ids is already there: it is kept and not added again.
            locations.RegisterDefaultLocation("DefaultMap", new Assets.Scripts.Flight.StartLocations.StartLocationData(
                "Classic_MaywarPharaoh", "Earlier", "", Assets.Scripts.Flight.StartLocations.StartLocationType.Runway,
                Vector3.zero, Vector3.zero, Vector3.zero, true));
            // Enters the flight scene twice; the count of 14 below shows the second entry adds no
            // duplicates, and that the early pharaoh entry counts as one of the 14.
            game.Do("run 0.1", "scene flight", "run 0.1", "scene flight", "run 0.1");
            var all = locations.GetAvailableLocations("DefaultMap").StartingLocations;
            Assert.Equal(14, all.Count);
            Assert.Equal("Earlier", all.Single(l => l.Id == "Classic_MaywarPharaoh").DisplayName);
            Assert.Contains(game.Log, l => l.Contains("Registered 14 Maywar Island spawn points."));
            // Positions move with the island (a translation only); the airport ends sit 1.5 m over the 165 m pad.
            var takeoff = all.Single(l => l.Id == "Classic_MaywarTakeoff");
            // The SP1 takeoff position plus the default offset (2864, -7406); the height stays
            // 13.4 because the move is a translation only.
            Assert.Equal(new Vector3(76747.4f + 2864f, 13.4f, -32123f - 7406f), takeoff.Position);
            Assert.Equal(185f, takeoff.Rotation.y);
            var runway = all.Single(l => l.Id == "Classic_MaywarAirport21L");
            Assert.Equal("Maywar Airport 21L", runway.DisplayName);
            // 165 m pad plus 1.5 m gives 166.5.
            Assert.Equal(166.5f, runway.Position.y);
            Assert.Equal(6, all.Count(l => l.DisplayName.StartsWith("Maywar Airport ")));
            // Only the airborne pyramid start moves: full throttle at its 177.6 m/s.
            var pyramid = all.Single(l => l.Id == "Classic_MaywarPyramid");
            Assert.InRange(pyramid.InitialSpeed, 177.5f, 177.7f);
            Assert.Equal(1f, pyramid.InitialThrottle);
            Assert.Equal(0f, takeoff.InitialThrottle);
        }

        [Fact]
        public void Tiles_are_restyled_with_the_desert_look_once_then_from_the_disk_cache()
        {
            using var game = new TestGame(parts: Parts);
            Loaded(game);
            foreach (Terrain tile in Tiles())
            {
                Assert.Equal(Sp2Layers.Select(n => "microsplat_layer_" + n), tile.terrainData.terrainLayers.Select(l => l.name));
                Assert.Equal(256, tile.terrainData.alphamapResolution);
                var splat = tile.GetComponent<MicroSplatTerrain>();
                Assert.Same(tile, splat.terrain);
                Assert.Equal("SPN MicroSplat", splat.templateMaterial.name);
                Assert.NotNull(splat.matInstance);
            }
            Assert.Contains(game.Log, l => l.Contains("Repainted 'Maywar_Terrain_1_1' (256x256, computed") &&
                                           l.Contains("SoilBeach->Sand, Dirt->Grass_Dry, Gravel->Rocky_Dirt, RockArid->Cliff_16, Cliff->Cliff_8"));
            // Keeps the first, computed paint of one tile so the cached load below can be compared
            // against it value for value.
            float[,,] paint = Tiles().Single(t => t.terrainData.name == "Maywar_Terrain_1_1").terrainData.GetAlphamaps(0, 0, 256, 256);
            WaitForCache(game, 4);

            // Re-entering the scene reloads the island; all four tiles must now log "from cache"
            // and give the same alphamaps.
            game.Do("scene flight", OverIsland);
            RunUntil(game, "Maywar Island: all loading work done.");
            Assert.Equal(4, game.Log.Count(l => l.Contains("(256x256, from cache)")));
            Assert.Equal(paint, Tiles().Single(t => t.terrainData.name == "Maywar_Terrain_1_1").terrainData.GetAlphamaps(0, 0, 256, 256));
        }

        [Fact]
        public void Trees_are_rescattered_as_desert_plants_and_kept_off_content_and_zones()
        {
            using var game = new TestGame(parts: Parts);
            Loaded(game);
            // Five more seconds after loading, before the tree checks run.
            game.Do("run 5");
            Vector3 city = TestGame.Find<BoxCollider>("Egyptian City").transform.position;
            Vector3 pyramid = TestGame.Find<BoxCollider>("Pyramid of Et").transform.position;
            int scattered = 0;
            foreach (Terrain tile in Tiles())
            {
                TerrainData td = tile.terrainData;
                var names = td.treePrototypes.Select(p => p.prefab.name).ToArray();
                Assert.Equal(new[] { "SP1 Palm", "SP1 Cactus", "Desert Plant 01", "Gnarled Tree", "Dead Tree", "Fir 02", "Broadleaf 01" }, names);
                // SP1's tree types were moved to SP2's render pipeline.
                Assert.StartsWith("Universal Render Pipeline/", td.treePrototypes[0].prefab.GetComponent<Renderer>().sharedMaterial.shader.name);
                foreach (TreeInstance tree in td.treeInstances)
                {
                    // Tree positions are fractions of the tile, so scaling by the terrain size and
                    // adding the tile origin gives the world position.
                    Vector3 at = tile.transform.position + Vector3.Scale(tree.position, td.size);
                    // Nothing in the town block (200 m square); no new tree within 900 m of the pyramid.
                    Assert.False(Mathf.Abs(at.x - city.x) < 100f && Mathf.Abs(at.z - city.z) < 100f);
                    // Prototypes 0 and 1 are SP1 Palm and SP1 Cactus; only later prototypes count
                    // as scattered and face the plant-type and pyramid checks.
                    if (tree.prototypeIndex < 2) continue;
                    scattered++;
                    Assert.Contains(names[tree.prototypeIndex], new[] { "Desert Plant 01", "Gnarled Tree", "Dead Tree" });
                    Assert.True(Vector2.Distance(new Vector2(at.x, at.z), new Vector2(pyramid.x, pyramid.z)) > 900f);
                }
            }
            Assert.InRange(scattered, 1000, 30000);
            Assert.Contains(game.Log, l => l.Contains("Maywar Island: took") && l.Contains("on 'Maywar_Terrain_1_1'")
                                           && l.Contains("16 standing on the island's colliders"));
            // Trees in the runway zones go, by the restyle's upload or by the clear, whichever meets them first.
            Assert.Contains(game.Log, l => l.Contains(" runways") && l.Contains(": runway "));
        }

        [Fact]
        public void Loads_are_reported_cleared_of_networked_scripts_and_the_tiles_worked_nearest_first()
        {
            using var game = new TestGame(parts: Parts);
            // Over the south-east tile.
            game.Do(Fast, "scene flight", "craft Jet at 80000 800 -55000 heading 0 speed 0");
            RunUntil(game, "Maywar Island: all loading work done.");
            Assert.Contains(game.Log, l => l.Contains("The game loaded 'Maywar Island' on Maywar Island ("));
            Assert.Equal(4, game.Log.Count(l => l.Contains("Maywar Island 'Maywar_Terrain_") && l.Contains(": done in ")));
            var styled = game.Log.Where(l => l.Contains("] Styled '")).ToList();
            Assert.Equal(4, styled.Count);
            Assert.Contains("Styled 'Maywar_Terrain_1_0'", styled[0]);
            Assert.Contains("Styled 'Maywar_Terrain_0_1'", styled[3]);
            // The town's networked area scripts are taken off the island's copy of the content.
            Assert.Contains("[Info:Maywar Island] Maywar Island: removed 2 networked scripts from 'Maywar Island' (NetworkedAreaScript, NetworkObject).", game.Log);
            // Checks the whole clone, inactive objects included, for any FishNet NetworkObject or
            // NetworkBehaviour left behind.
            Assert.Empty(Clone().GetComponentsInChildren<MonoBehaviour>(true).Where(m => m is FishNet.Object.NetworkObject || m is FishNet.Object.NetworkBehaviour));
        }

        [Fact]
        public void Island_entry_is_in_the_mod_menus_islands_tab_and_the_rest_hidden()
        {
            using var game = new TestGame(parts: Parts);
            var plugin = Chainloader.PluginInfos[Guid].Instance;
            // BrasaTorTab is read as a static field, hence GetValue(null).
            Assert.Equal("Modded Islands", plugin.GetType().GetField("BrasaTorTab").GetValue(null));
            var enabled = plugin.Config[new ConfigDefinition("Island", "Enabled")].Description.Tags;
            Assert.Equal(new object[] { "valdaren:label=Maywar Island", "valdaren:section=Islands" }, enabled);
            // Every config key except Island/Enabled must carry the hidden tag.
            Assert.All(plugin.Config.Keys.Where(k => k.Section != "Island" || k.Key != "Enabled"),
                       k => Assert.Contains("valdaren:hidden", plugin.Config[k].Description.Tags));
        }

        [Fact]
        public void Island_stays_away_when_switched_off_or_on_another_map()
        {
            using var game = new TestGame(parts: Parts);
            // A switched-off island must neither appear nor register spawn points; the null
            // location list shows nothing registered for DefaultMap.
            game.Do("config " + Guid + " Island Enabled false", "scene flight", OverIsland, "run 2");
            Assert.Null(Clone());
            Assert.Null(Game.Instance.Settings.Cloud.Locations.GetAvailableLocations("DefaultMap"));
            // Turning it back on while loading another map still keeps the clone away; returning
            // to the default flight scene brings it back.
            game.Do("config " + Guid + " Island Enabled true", "scene flight Mars", "run 2");
            Assert.Null(Clone());
            game.Do("scene flight", "run 0.1");
            Assert.NotNull(Clone());
        }

        [Fact]
        public void Missing_sp1_group_gives_up_with_a_warning()
        {
            using var game = new TestGame(parts: Parts);
            game.Do("scene flight");
            // Removes the SP1 group after the scene is entered, so the island's search for it runs
            // without success.
            Object.DestroyImmediate(GameObject.Find("ProximityLoader").transform.Find("SP1").gameObject);
            // No warning after 29 s but exactly one after 31 s: the island keeps looking for a
            // while before giving up, and warns only once.
            game.Do("run 29");
            Assert.DoesNotContain(game.Log, l => l.Contains("hidden SP1 island group"));
            game.Do("run 2");
            Assert.Single(game.Log, l => l.Contains("SP2's hidden SP1 island group (ProximityLoader/SP1) wasn't found"));
        }

        [Fact]
        public void Without_sp2s_terrain_setup_the_tiles_keep_sp1s_look()
        {
            using var game = new TestGame(parts: Parts);
            game.Do(Fast, "scene flight");
            // Makes the lookup of SP2's island asset return null before the jet flies in, so the
            // restyle has no terrain setup to copy.
            Resources.Provide(StandIn.FlightWorld.Sp2IslandAsset, () => null);
            game.Do(OverIsland);
            RunUntil(game, "Maywar Island: all loading work done.");
            Assert.Single(game.Log, l => l.Contains("Couldn't find SP2's terrain setup to copy; leaving SP1 textures."));
            // The tiles keep SP1's first layer, SoilBeach, instead of the SP2 list.
            Assert.All(Tiles(), t => Assert.Equal("SoilBeach", t.terrainData.terrainLayers[0].name));
        }

        [Fact]
        public void Unreadable_cache_is_ignored_and_no_cache_is_kept_when_switched_off()
        {
            using var game = new TestGame(parts: Parts);
            Loaded(game);
            WaitForCache(game, 4);
            // Overwrites every cached tile with three bytes so the files can no longer be read as
            // a cache.
            foreach (string file in Directory.GetFiles(CacheDir(game), TileFiles)) File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            game.Do("config " + Guid + " Loading DiskCache false", "scene flight", OverIsland);
            RunUntil(game, "Maywar Island: all loading work done.");
            // DiskCache is read per tile: off, the damaged files are neither read nor replaced.
            Assert.Equal(8, game.Log.Count(l => l.Contains("(256x256, computed")));
            // Each file is still three bytes long, so with DiskCache off nothing was written
            // either.
            Assert.All(Directory.GetFiles(CacheDir(game), TileFiles), f => Assert.Equal(3, new FileInfo(f).Length));
            game.Do("config " + Guid + " Loading DiskCache true", "scene flight", OverIsland);
            RunUntil(game, "Maywar Island: all loading work done.");
            Assert.Contains(game.Log, l => l.Contains("Ignoring unreadable cache file"));
            // With the cache back on, the unreadable files are ignored and all four tiles are
            // computed again: 8 plus 4 gives 12.
            Assert.Equal(12, game.Log.Count(l => l.Contains("(256x256, computed")));
        }
    }
}
