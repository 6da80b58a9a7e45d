/*
 * Wires Maywar Island into the shared island plugin base. Awake reads two config switches and
 * loads the road table. The airport copy is built once, when the island is placed. For each
 * terrain tile the base passes to ReshapeTerrain, the coroutine levels the airport ground first.
 * It then has RoadNetwork build its meshes and lay road ground, and marks the work urgent when the
 * viewer is close. Update drives the roads' late material search and the airport's runway-start
 * check, and a new scene resets the roads so they are built again. Trees are kept off the airport,
 * the roads and the named sites, and the spawn list adds the airport's own spawns.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ClassicIslands.Core;
using UnityEngine;

namespace Maywar
{
    [BepInPlugin("jalteria.sp2.island.maywar", "Maywar Island", "0.6.6")]
    public class Plugin : IslandPlugin
    {
        public const string BrasaTorTab = "Modded Islands";

        /// <summary>
        /// One airport instance lives as long as the plugin. AirportGround wraps it, and Update
        /// only ticks it once it reports Ready.
        /// </summary>
        private readonly CochranAirport _airport = new CochranAirport();
        private AirportGround _ground;
        private RoadNetwork _roads;
        private ConfigEntry<bool> _airportEnabled;
        private ConfigEntry<bool> _roadsEnabled;
        /// <summary>
        /// Set on the first exception in Update, so a fault that repeats every frame is logged
        /// once. The same try block also covers the airport tick, so an airport error sets it as
        /// well.
        /// </summary>
        private bool _roadsTickFailed;

        protected override string IslandName  => "Maywar Island";
        protected override string LoaderName  => "MaywarIslandProximityLoader";
        protected override Vector2 LocalCenter      => new Vector2(70000f, -40000f);
        protected override float   HalfExtent       => 15000f;
        protected override Vector2 DefaultWorldCenter => new Vector2(72864f, -47406f);
        protected override string PlacementDescription => "~30 mi (48 km) south of Krakabloa's default spot";

        protected override void Awake()
        {
            // The switches are read live through Value, so later calls such as NoTreeZone,
            // HasNoTreeZones and CacheSalt follow a change at once.
            _airportEnabled = Config.Bind("Airport", "Enabled", true,
                new ConfigDescription("Add a copy of Cochran Airport on the north-west peninsula plateau " +
                                      "(runways 03L/21R, 03R/21L and 16/34).",
                                      null, "valdaren:hidden"));
            // The roads switch is also checked once in Awake. If it is off at start-up no
            // RoadNetwork is created, and RoadsOn stays false even if the switch is turned on
            // later.
            _roadsEnabled = Config.Bind("Roads", "Enabled", true,
                new ConfigDescription("Roads on the north coast: Airport Road (airport to Egyptian City), Harbour " +
                                      "Street, Pyramid Road and the West Coast Road to Mirage Speedway (26 km, " +
                                      "drivable). Takes effect on the next flight.",
                                      null, "valdaren:hidden"));

            // Created whether or not the airport is enabled, because Reshape calls _ground.Refresh
            // after laying road ground and passes it to Ensure in every case.
            _ground = new AirportGround(_airport);
            base.Awake();

            // The road table is read here so a broken table is reported at once; the roads themselves are built
            // per terrain tile.
            if (_roadsEnabled.Value)
            {
                try
                {
                    // The constructor parses the embedded table and builds the proximity grid. A
                    // missing resource or a malformed number throws and lands in the catch below.
                    _roads = new RoadNetwork();
                    Roads.Register();
                    Log.LogInfo("Maywar roads: " + _roads.Lines.Count + " roads (" + _roads.TotalKm.ToString("F1") +
                                " km) in the road table.");
                }
                catch (Exception ex)
                {
                    // A null network makes RoadsOn false, so Tick, reshaping, the tree checks and
                    // the cache salt all skip the roads for the rest of the session.
                    _roads = null;
                    Log.LogError("Maywar roads: the road table couldn't be read; no roads: " + ex);
                }
            }
        }

        protected override void Update()
        {
            base.Update();
            try
            {
                _roads?.Tick();
                // Runs only after Build has made the airport Ready. It takes the island group and
                // the viewer position from ViewerLocal.
                if (_airportEnabled.Value && _airport.Ready) _airport.TickRunwayStartCheck(Group, ViewerLocal());
            }
            catch (Exception ex)
            {
                if (!_roadsTickFailed) { _roadsTickFailed = true; Log.LogError("Maywar roads: update failed (further errors are not logged): " + ex); }
            }
        }

        /// <summary>
        /// Reset destroys the built road objects, forgets the group and clears the attempt count,
        /// so the next reshape builds the roads again from scratch.
        /// </summary>
        protected override void OnNewScene() => _roads?.Reset();

        // The airport is built once, when the island is placed.
        protected override void OnIslandPlaced(Transform group) { if (_airportEnabled.Value) _airport.Build(group); }

        private bool RoadsOn => _roadsEnabled.Value && _roads != null;

        protected override IEnumerator ReshapeTerrain(Terrain terrain, Vector2 tileOrigin)
        {
            // Without a placed group there is nothing to attach meshes to, and returning null
            // produces no coroutine for this tile.
            if (Group == null) return null;
            // Airport work is wanted only on tiles whose heightmap AirportGround hasn't already
            // levelled.
            bool airportOn = _airportEnabled.Value && !_ground.IsLevelled(terrain.terrainData);
            if (!airportOn && !RoadsOn) return null;

            // Work near the viewer is urgent: within 6 km of the airport, or 1.5 km of a road.
            Vector2? view = ViewerLocal();
            // Measured in plan from CochranAirport.Site: a viewer 5 km away makes the airport work
            // urgent, one 7 km away does not.
            bool urgentAirport = view.HasValue && (view.Value - CochranAirport.Site).magnitude < 6000f;
            // At 1500 m the radius is above 64 m, so NearRoad takes its coarse scan of every fifth
            // table point instead of the grid.
            bool urgentRoads   = view.HasValue && RoadsOn && _roads.NearRoad(view.Value, 1500f);
            return Reshape(terrain, tileOrigin, airportOn, urgentAirport, urgentRoads);
        }

        private IEnumerator Reshape(Terrain terrain, Vector2 tileOrigin, bool airport, bool urgentAirport, bool urgentRoads)
        {
            TerrainData td = terrain.terrainData;
            // Decided before the airport work runs. A tile being levelled now gets the road ground
            // laid again on top of it; other tiles get it only if RoadGround hasn't applied it
            // yet.
            bool roadGround = RoadsOn && (airport || !_roads.Ground.IsApplied(td));

            // The airport levelling finishes before any road work, so the road ground is laid over
            // the levelled heights.
            if (airport) yield return _ground.Reshape(terrain, tileOrigin, Group, urgentAirport, CacheDirectory);

            // The terrain is checked again after yielding, since a Unity object can be destroyed
            // while the coroutine waits.
            if (!RoadsOn || terrain == null) yield break;
            // Metres per heightmap cell. For example, a 1000 m tile with heightmapResolution 513
            // gives 1000 / 512 ≈ 1.95 m.
            float resolution = td.size.x / (td.heightmapResolution - 1);
            // Uses Ready rather than only the switch. If the roads are built before the airport
            // exists, they are planned as if there were no airport.
            bool airportOn = _airportEnabled.Value && _airport.Ready;
            yield return _roads.Ensure(Group, _ground, airportOn, tileOrigin, resolution, CacheDirectory, urgentRoads);
            // Ensure stops trying after three attempts. Without a finished network, no ground is
            // touched on this tile.
            if (!_roads.Ready) yield break;

            // Set on every pass, so turning the airport off between tiles stops RoadGround from
            // being handed AirportGround.
            _roads.Ground.Airport = airportOn ? _ground : null;
            // AirportGround.Refresh runs after the road ground has changed this tile's heights.
            if (roadGround) { yield return _roads.Ground.Apply(terrain, tileOrigin, Group, urgentRoads); _ground.Refresh(td); }
            else
            {
                // On tiles that already carry the road ground, only the trees standing on the
                // roads are removed, and this runs on every later reshape of such a tile.
                int removed = _roads.Ground.RemoveTrees(terrain, tileOrigin);
                if (removed > 0) Log.LogInfo("Maywar roads: removed " + removed + " trees on the roads from '" + td.name + "'.");
            }
        }

        /// <summary>
        /// The placed copies' cached geometry must not be reused unless the config still says the same thing.
        /// </summary>
        protected override string CacheSalt => "airport=" + _airportEnabled.Value + "|roads=" + (RoadsOn ? RoadTable.Hash : "off");

        /// <summary>
        /// Maywar's own spawns come first, followed by those CochranAirport supplies.
        /// </summary>
        protected override Sp1Spawn[] Spawns => SpawnList.Concat(CochranAirport.Spawns()).ToArray();

        /// <summary>
        /// In LayerKeywords the first matching test decides: a layer name containing both "Gravel"
        /// and "Dirt" gets the Gravel choice, and a name matching none gets the rock choice.
        /// </summary>
        protected override IslandStyle Style => new IslandStyle
        {
            LayerKeywords = name =>
                name.Contains("SoilBeach")  ? "Sand" :
                name.Contains("Gravel")     ? "Rocky_Dirt|Dirt" :
                name.Contains("Dirt")       ? "Grass_Dry|Sand" :
                name.Contains("RockArid")   ? "Cliff_16|Cliff" :
                name.Contains("Cliff")      ? "Cliff_8|Cliff" :
                                              "Rock_16|Rock",
            RockKeywords        = "Cliff_8|Cliff|Rock",
            RockSlopeFrom       = 34f,
            RockSlopeTo         = 46f,
            FringeKeywords      = null,
            MeshTreeDistance    = 800f,
            TreeSpacing         = 40f,
            TreeDensity         = 0.3f,              // a desert island, not a rainforest
            TreeMinHeight       = 3f,
            TreeMaxHeight       = 900f,
            TreeMaxSlope        = 25f,
            GroveThreshold      = 0.45f,
            NoTreeLayerKeywords = "Gravel|Marble",

            PickTree = (height, random, set) =>
                set.Pick(random,
                         ("Desert Plant", 0.50f),
                         ("Gnarled",      0.35f),
                         ("Dead",         0.15f)),
        };

        /// <summary>
        /// Returns null whenever the airport is switched off, and also when _ground hasn't been
        /// created.
        /// </summary>
        protected override string NoTreeZone(Vector2 p) => _airportEnabled.Value ? _ground?.NoTreeZone(p) : null;

        protected override bool HasNoTreeZones => _airportEnabled.Value;

        // Trees are kept off the airport, the roads and the named sites.
        protected override bool KeepTreesAway(Vector2 p) =>
            AirportGround.NearAirport(_airport, p) || (RoadsOn && _roads.NearRoad(p, 20f))
            || NearAny(p, 2200f, new Vector2(76000f, -33000f))     // Pharaoh's temple islet
            || NearAny(p, 1500f, new Vector2(63310f, -43820f))     // Windmill Farm
            || NearAny(p, 1200f, new Vector2(61443f, -36479f))     // Mirage island
            || NearAny(p,  900f, new Vector2(71446f, -41147f), new Vector2(78305f, -45728f)); // Pyramid, Rattlesnake

        /// <summary>
        /// Each entry has an id, a display name, a position and a heading. The Pyramid entry also
        /// passes false and an extra rotation vector.
        /// </summary>
        private static readonly Sp1Spawn[] SpawnList =
        {
            new Sp1Spawn("Classic_MaywarPharaoh", "Pharaoh's Garden", new Vector3(76287.02f, 3.276474f, -33794.38f), 180f),

            new Sp1Spawn("Classic_MaywarTakeoff",  "Maywar Takeoff",       new Vector3(76747.40f, 13.40f, -32123.00f), 185f),
            new Sp1Spawn("Classic_MaywarRamp",     "Ramp it up",           new Vector3(76179.80f,  3.10f, -33114.40f), 180f),
            new Sp1Spawn("Classic_MaywarWater",    "Maywar Water Takeoff", new Vector3(75948.10f,  5.00f, -33406.60f), 270f),

            new Sp1Spawn("Classic_MaywarMirage",       "Mirage Speedway",      new Vector3(61173.85f,   39.17679f, -36631.99f),  72.27607f),

            new Sp1Spawn("Classic_MaywarPyramid",      "Pyramid of Et",        new Vector3(71453.22f, 2379.142f,   -36002.05f), 180f, false, new Vector3(-0.001812683f, -26.24421f, -175.6227f)),

            new Sp1Spawn("Classic_MaywarRattlesnake",  "Rattlesnake Racetrack", new Vector3(78304.73f, 1109.311f, -45727.85f),  92.22279f),

            new Sp1Spawn("Classic_MaywarWindmills",    "Windmill Farm",        new Vector3(63309.86f, 1429.528f, -43819.84f),  75f),
        };
    }
}
