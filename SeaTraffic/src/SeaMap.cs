/*
 * Works out where ships can sail around the main island and the other islands. Every 2 seconds
 * TickSampling looks for new terrains and queues them. It then samples each one in main-thread
 * steps of up to 512 points into a cached land grid, and returns true when a finished tile
 * disagrees with the current grid. StartBuild snapshots obstacles, ports, cached tiles, sea level,
 * settings and the wind heightmap on the main thread and runs the build as a background task.
 * PollBuild installs the result only if neither Clear nor a later StartBuild has bumped the shared
 * generation counter since that build began.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Assets.Scripts;
using Assets.Scripts.Environment.Wind;
using BepInEx.Bootstrap;
using Valdaren.Shared;
using Unity.Collections;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SeaTraffic
{
    /// <summary>Where the main island's playable ground is.</summary>
    internal static partial class SeaMap
    {
        public const float ShallowDepth = 1f;
        /// <summary>
        /// Handed to each SafeField below as the text describing what is lost, and what is used
        /// instead, when a private wind field can't be read.
        /// </summary>
        private const string WindFeature = "Reading the world heightmap for the sea lanes (using loaded terrain and the main island's outline instead)";

        /// <summary>
        /// World xz bounds from x 0 to 16200 and z −40500 to 8100, which is 16200 m by 48600 m.
        /// </summary>
        private static readonly Rect MainIsland = Rect.MinMaxRect(0, -40500, 16200, 8100);

        /// <summary>
        /// The bays and harbour landings on the main building island.
        /// </summary>
        private static readonly (string Name, float X, float Z)[] MainIslandPorts =
        {
            ("New Yoke",   5900f, -24600f),
            ("Cochran",   16117f, -29694f),
            ("Bannock",    7461f, -37999f),
            ("Kunimitsu", 13290f,  -4278f),
            ("Daland",     8666f,    686f),
            ("Coughinton",10940f,   5260f),
            ("Vetusta",    3500f,  -5400f),
        };

        /// <summary>
        /// Islands the sea should steer around, with their ports given relative to
        /// each island's anchor (the island's plugin config says where it really is).
        /// </summary>
        private static readonly (string Guid, string Section, string Name, float FallbackHalf,
            Vector2 Anchor, (string Port, Vector2 At)[] Ports)[] Islands =
        {
            ("jalteria.sp2.island.wright",    "Island", "Wright Isles",  7500f,
             Vector2.zero, new[] { ("Wright Isles", new Vector2(6019f, -5522f)) }),
            ("jalteria.sp2.island.skypark",   "Island", "Sky Park City", 2500f,
             new Vector2(-819f, -31462f), new[] { ("Sky Park City", new Vector2(-819f, -31462f)) }),
            ("jalteria.sp2.island.krakabloa", "Island", "Krakabloa",     7500f,
             new Vector2(20000f, 55000f), new[] { ("Krakabloa Port", new Vector2(15423f, 53150f)) }),
            ("jalteria.sp2.island.maywar",    "Island", "Maywar Island", 15000f,
             new Vector2(70000f, -40000f), new[] { ("Maywar", new Vector2(76000f, -33000f)) }),
            ("jalteria.sp2.island.snowstone", "Island", "Snowstone",     7500f,
             new Vector2(2000f, 135000f), new[] { ("Snowstone Docks", new Vector2(4301f, 131423f)) }),
        };

        // The other islands are plugins we don't depend on: read their config
        // so the numbers match without tracking their layouts in code.
        private static bool TryGetEntry<T>(string guid, string section, string key, out T value)
        {
            // Any failure gives false with value left at default: plugin not loaded, no instance,
            // no such entry, an entry of another type, or an exception, which is swallowed.
            value = default;
            try
            {
                // Reads the other plugin's live BepInEx config, so the value follows whatever that
                // plugin loaded from its file.
                if (Chainloader.PluginInfos.TryGetValue(guid, out var info) && info?.Instance != null &&
                    info.Instance.Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry))
                {
                    value = entry.Value;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True only when both CenterX and CenterZ are found as floats. An island without them
        /// contributes neither an obstacle nor ports.
        /// </summary>
        private static bool TryIsland(string guid, string section, out Vector2 centre)
        {
            centre = default;
            // Only an Enabled entry that exists and is false excludes the island; a missing
            // Enabled entry does not.
            if (TryGetEntry(guid, section, "Enabled", out bool en) && !en) return false;
            if (TryGetEntry(guid, section, "CenterX", out float cx) &&
                TryGetEntry(guid, section, "CenterZ", out float cz))
            {
                centre = new Vector2(cx, cz);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Time.time of the latest StartBuild. It is −1000 before any build and after Clear.
        /// </summary>
        private static float _lastBuildStart = -1000f;

        /// <summary>
        /// Snapshot taken on the main thread in StartBuild; the background task reads only this.
        /// </summary>
        private sealed class BuildInput
        {
            /// <summary>
            /// Area the build was asked to cover, as passed to StartBuild.
            /// </summary>
            public Rect Cover;
            public List<Obstacle> Obstacles;
            public List<Port> Ports;
            public List<TileSample> Tiles;
            public float Sea, Cell, Clearance;
            /// <summary>
            /// When set, it holds WindW*WindH heights, row by row, spread over WindRect in world
            /// xz.
            /// </summary>
            public float[] Wind;                 // null when the world heightmap wasn't readable
            public int WindW, WindH;
            public Rect WindRect;
        }

        /// <summary>
        /// Produced by the background task and read by PollBuild on the main thread.
        /// </summary>
        private sealed class BuildResult
        {
            public NavGrid Grid;
            public List<Port> Ports;
            public List<Obstacle> Obstacles;
            /// <summary>
            /// Logged as a warning by PollBuild when not null.
            /// </summary>
            public string Warning;
            /// <summary>
            /// Background time, reported next to the main-thread gather time.
            /// </summary>
            public double Ms;
        }

        // ------------------------------------------------------------------
        // Sampling the islands off the actual terrain
        //
        // Every loaded terrain is sampled in small main-thread slices into a
        // bit-per-point land grid over the terrain's own extent.  The background
        // build reads only these captured samples, so nothing inside it touches
        // Unity.
        // ------------------------------------------------------------------

        private sealed class TileSample
        {
            /// <summary>
            /// Point (x, z) lies at Area.min + ((x+0.5), (z+0.5)) * Resolution, stored at index
            /// z*Nx + x.
            /// </summary>
            public Rect Area;            // world xz extent of the terrain
            public float Resolution;
            public int Nx, Nz;
            public bool[] Land;          // Nx*Nz points, true = above the shallow line
        }

        /// <summary>
        /// Progress through one terrain, kept across TickSampling calls so a tile can span many
        /// frames.
        /// </summary>
        private sealed class SamplingJob
        {
            public Terrain Terrain;
            public string Key;
            public TileSample Sample;
            /// <summary>
            /// Index of the next point to sample; the tile is done when this reaches Nx*Nz.
            /// </summary>
            public int Next;
        }

        /// <summary>Geometry actually read off the loaded terrains, keyed by world extent.</summary>
        private static readonly Dictionary<string, TileSample> TileCache = new Dictionary<string, TileSample>();
        /// <summary>
        /// Terrains waiting to be sampled, in the order QueueNewTiles found them.
        /// </summary>
        private static readonly Queue<SamplingJob> PendingTiles = new Queue<SamplingJob>();
        /// <summary>
        /// Keys queued or being sampled. Together with TileCache, this keeps a terrain from being
        /// queued twice. A key leaves this set only when its terrain is gone before sampling
        /// finishes.
        /// </summary>
        private static readonly HashSet<string> QueuedKeys = new HashSet<string>();

        /// <summary>Discard terrain samples and the grid from a closed world.  Bumping
        /// the generation keeps a build still running from installing itself over a
        /// new save's map.</summary>
        public static void Clear()
        {
            // Cached tiles are keyed by world position, so they would otherwise carry over into
            // the next world.
            TileCache.Clear();
            PendingTiles.Clear();
            QueuedKeys.Clear();
            _currentTile = null;
            _nextTileScan = 0f;
            // A running build compares its generation in PollBuild, so after this bump its result
            // is thrown away.
            _generation++;
            // The running task is dropped and its result is never read.
            _build = null;
            _lastBuildStart = -1000f;
            Grid = null;
            Ports = new List<Port>();
            Obstacles = new List<Obstacle>();
            _windHeights = null;
            _windSource = null;
        }

        /// <summary>The sea level, or 0 without a game world.</summary>
        public static float SeaLevel => GameWorld.Instance?.SeaLevel ?? 0f;

        /// <summary>All the loaded terrains, from the shared terrain list.</summary>
        public static List<Terrain> AllTerrains()
        {
            // Delegates to the shared Terrains list.
            return Terrains.All();
        }

        /// <summary>Private fields of the game's wind heightmap, read by name.</summary>
        private static readonly SafeField<WindHeightmapSource, bool> HasDimensions = new SafeField<WindHeightmapSource, bool>("_hasCalculatedDimensions", WindFeature);
        /// <summary>
        /// Together with _heightOffsetASL, it rescales the texture's red channel into heights in
        /// the GetPixels fallback.
        /// </summary>
        private static readonly SafeField<WindHeightmapSource, float> HeightRange = new SafeField<WindHeightmapSource, float>("_heightRange", WindFeature);
        private static readonly SafeField<WindHeightmapSource, float> HeightOffset = new SafeField<WindHeightmapSource, float>("_heightOffsetASL", WindFeature);
        /// <summary>
        /// The wind object the cached heights were read from; a different instance forces a
        /// re-read.
        /// </summary>
        private static WindHeightmapSource _windSource;
        private static float[] _windHeights; private static int _windW, _windH;

        /// <summary>Read the heightmap built for the wind simulation - heights and
        /// the area's scene-space rect.  The heights are cached per wind object.</summary>
        private static bool TryReadWind(out float[] heights, out int width, out int height, out Rect rect)
        {
            // Succeeds only when the texture exists and the game reports its dimensions as
            // calculated, so half-built heightmaps are skipped.
            var wind = WindHeightmapSource.Instance;
            heights = null; width = height = 0; rect = default;
            try
            {
                // An unreadable _hasCalculatedDimensions counts as false.
                if (wind == null || wind.HeightmapTexture == null || !HasDimensions.Get(wind, false)) return false;

                // Both values are required even when the native copy succeeds and does not use
                // them.
                if (!HeightOffset.TryGet(wind, out float offset) || !HeightRange.TryGet(wind, out float range))
                    return false;

                // Heights are re-read only for a new wind object, or after a failure has cleared
                // the cache.
                if (_windSource != wind || _windHeights == null)
                {
                    // normal path: the stored level-zero data copied from its native
                    // float array; GetPixels only as a fallback.
                    var h = CopyWindLevel0(wind);
                    if (h == null)
                    {
                        var px = wind.HeightmapTexture.GetPixels();
                        h = new float[px.Length];
                        // Example: with an offset of −100 and a range of 200, a red value of 0.5
                        // gives a height of 0.
                        for (int i = 0; i < px.Length; i++) h[i] = offset + px[i].r * range;
                    }
                    _windHeights = h;
                    _windW = wind.HeightmapTexture.width; _windH = wind.HeightmapTexture.height;
                    _windSource = wind;
                }

                heights = _windHeights; width = _windW; height = _windH;
                // The rect is rebuilt on every call from the wind object's current origin and
                // size; only the heights are cached.
                rect = new Rect(wind.WorldOrigin, wind.WorldSize);
                // An empty height array reports failure, though it stays cached for this wind
                // object.
                return heights.Length > 0;
            }
            catch (Exception e)
            {
                // Logged once; the cache is dropped so the next call tries again.
                Plugin.LogOnce("wind", "World heightmap not readable (" + e.Message + "); using the main island's bounding box.");
                _windHeights = null;
                return false;
            }
        }

        // level zero of the height data the game keeps itself, or null when its
        // layout doesn't match the texture

        private static float[] CopyWindLevel0(WindHeightmapSource wind)
        {
            // Any layout mismatch or exception returns null, which sends TryReadWind to its
            // GetPixels fallback.
            try
            {
                var tex = wind.HeightmapTexture; var data = wind.HeightmapData; var levels = wind.MipLevels;
                int n = tex.width * tex.height;
                // The native arrays must exist, the data must hold at least width*height floats,
                // and there must be at least one mip entry.
                if (n <= 0 || !data.IsCreated || data.Length < n || !levels.IsCreated || levels.Length == 0)
                    return null;
                var l0 = levels[0];
                // Level zero must start at offset 0 and match the texture's size, so the first
                // width*height floats are exactly that level.
                if (l0.Offset != 0 || l0.Width != tex.width || l0.Height != tex.height) return null;
                var h = new float[n];
                NativeArray<float>.Copy(data, 0, h, 0, n);
                return h;
            }
            catch { return null; }
        }

        /// <summary>The world heightmap's height at a point, or null outside its extent.</summary>
        private static float? WindHeight(BuildInput input, Vector2 p)
        {
            // Maps the point to 0..1 across WindRect. Example: a rect at (−1000, −1000) of size
            // 2000 with a 512×512 map, and p = (0, 500), give q = (0.5, 0.75), cell (256, 384) and
            // index 384*512 + 256.
            Vector2 q = (p - input.WindRect.position) / input.WindRect.size;
            if (q.x < 0 || q.x > 1 || q.y < 0 || q.y > 1) return null;
            int w = input.WindW, h = input.WindH;
            // The clamp handles q exactly 1, where q*w equals w.
            int x = Mathf.Clamp((int)(q.x * w), 0, w - 1), y = Mathf.Clamp((int)(q.y * h), 0, h - 1);
            // V increases with scene Z - flipping it mirrors every island.
            return input.Wind[y * w + x];
        }

        private static List<Obstacle> CollectObstacles()
        {
            // Order: config islands as squares of their FallbackHalf, then the round Cthulhu
            // obstacle, then Breadcrumbs islets, then custom entries.
            var list = new List<Obstacle>();
            foreach (var (guid, section, name, fallback, _, _) in Islands)
            {
                if (!TryIsland(guid, section, out var centre)) continue;
                list.Add(new Obstacle { Name = name, Centre = centre, HalfExtent = fallback });
            }

            // the ocean island, as a round obstacle
            if (TryIsland("jalteria.sp2.cthulhu", "Cthulhu", out var cth))
                list.Add(new Obstacle { Name = "Cthulhu", Centre = cth, HalfExtent = 3000f, Round = true });

            // These two return whatever they managed to gather, possibly nothing, and never throw.
            list.AddRange(Breadcrumbs());
            list.AddRange(UserObstacles());
            return list;
        }

        /// <summary>The "Breadcrumbs" plugin scatters small marker islets over the
        /// ocean.  Read the plugin's own positions; each islet is a round obstacle
        /// 1.5 km in half-extent, except those on trails disabled in its config.</summary>
        private static IEnumerable<Obstacle> Breadcrumbs()
        {
            // On an exception, the islets already added before it are still returned.
            var list = new List<Obstacle>();
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue("jalteria.sp2.breadcrumbs", out var info) || info?.Instance == null)
                    return list;
                if (TryGetEntry("jalteria.sp2.breadcrumbs", "Breadcrumbs", "Enabled", out bool on) && !on)
                    return list;
                // When the entry is missing, disabled stays null and the set below is empty.
                TryGetEntry("jalteria.sp2.breadcrumbs", "Breadcrumbs", "DisabledTrails", out string disabled);
                // Trail names split on '|', trimmed, with blanks dropped, and matched without
                // regard to case.
                var restored = new HashSet<string>((disabled ?? "").Split('|').Select(s => s.Trim())
                                                   .Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
                // The islet list is a static field on the plugin's class, found by reflection
                // whether public or not.
                var field = info.Instance.GetType().GetField("Stones",
                                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (!(field?.GetValue(null) is Array stones)) return list;
                foreach (var s in stones)
                {
                    var t = s.GetType();
                    // Each element is read as a tuple: Item1 is the trail name, and Item3 and
                    // Item4 are the x and z.
                    var trailName = t.GetField("Item1")?.GetValue(s) as string;
                    object xo = t.GetField("Item3")?.GetValue(s), zo = t.GetField("Item4")?.GetValue(s);
                    // Elements whose coordinates aren't floats are skipped.
                    if (!(xo is float x && zo is float z)) continue;
                    // An islet with no trail name is never excluded.
                    if (trailName != null && restored.Contains(trailName)) continue;
                    list.Add(new Obstacle { Name = "Breadcrumb " + trailName, Centre = new Vector2(x, z), HalfExtent = 1500f, Round = true });
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("Couldn't read the Breadcrumbs islets (" + e.Message + ").");
            }
            return list;
        }

        /// <summary>Extra round obstacles from the config, as
        /// <c>X,Z,HalfExtent[|...]</c>; the half-extent is at least 50 m.</summary>
        private static IEnumerable<Obstacle> UserObstacles()
        {
            var list = new List<Obstacle>();
            // An empty setting gives one empty entry, which fails the three-field test and is
            // skipped.
            foreach (var entry in (Plugin.ExtraObstacles.Value ?? "").Split('|'))
            {
                // Example: "1200,-3400,20|500,600,800" gives two obstacles, the first raised to a
                // half-extent of 50. Numbers use '.' as the decimal point whatever the game's
                // culture.
                var f = entry.Split(',').Select(s => s.Trim()).ToArray();
                if (f.Length != 3 ||
                    !float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                    !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) ||
                    !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) continue;
                list.Add(new Obstacle { Name = "Custom", Centre = new Vector2(x, z), HalfExtent = Mathf.Max(50f, r), Round = true });
            }
            return list;
        }

        /// <summary>
        /// Replaced whole by PollBuild; Clear sets it to null.
        /// </summary>
        public static NavGrid Grid { get; private set; }
        public static List<Port> Ports { get; private set; } = new List<Port>();
        public static List<Obstacle> Obstacles { get; private set; } = new List<Obstacle>();

        /// <summary>
        /// Number of finished terrain tiles in TileCache, updated as each tile completes.
        /// </summary>
        public static int TerrainCount { get; private set; }

        /// <summary>
        /// True from StartBuild until PollBuild collects the finished task.
        /// </summary>
        public static bool Building => _build != null;
        public static float LastBuildStart => _lastBuildStart;
        public static void StartBuild(Rect mustCover)
        {
            // game state is read here, on the main thread; the worker only ever
            // gets plain arrays and rects.
            var sw = Stopwatch.StartNew();
            // Tiles is a new list over the finished samples; the code here never writes to a tile
            // after it is cached.
            var input = new BuildInput
            {
                Cover = mustCover,
                Obstacles = CollectObstacles(),
                Ports = CollectPorts(),
                Tiles = TileCache.Values.ToList(),
                Sea = SeaLevel,
                Cell = Mathf.Max(100f, Plugin.GridCellSize.Value),
                Clearance = Plugin.ShoreClearance.Value,
            };
            // Without the heightmap, Wind stays null and the input carries no wind data.
            if (TryReadWind(out float[] wind, out int width, out int height, out Rect rect))
            {
                input.Wind = wind; input.WindW = width; input.WindH = height; input.WindRect = rect;
            }
            _gatherMs = sw.Elapsed.TotalMilliseconds;

            // Every new build takes a fresh generation, so any build still running from before
            // becomes stale.
            _buildGeneration = ++_generation;
            _lastBuildStart = Time.time;
            // A previous task left in _build is dropped; its result is never collected.
            _build = Task.Run(() => Compute(input));
        }


        /// <returns> true if the world grid changed (callers should re-path).</returns>
        public static bool PollBuild()
        {
            // Returns false while nothing is pending or the task is still running, so callers can
            // poll every frame.
            if (_build == null || !_build.IsCompleted) return false;
            // Cleared before any check, so a stale or failed task is handled only once.
            var task = _build; _build = null;
            if (_buildGeneration != _generation) return false;   // a newer one is underway
            // A faulted task, or one with no grid, throws with the task's base exception as the
            // inner cause.
            if (task.Status != TaskStatus.RanToCompletion || task.Result?.Grid == null)
                throw new InvalidOperationException("building the sea lanes failed", task.Exception?.GetBaseException());

            var r = task.Result;
            if (r.Warning != null) Plugin.Log.LogWarning(r.Warning);

            // All three are swapped together, so Grid, Ports and Obstacles always come from the
            // same build.
            Obstacles = r.Obstacles;
            Ports = r.Ports;
            Grid = r.Grid;
            Plugin.Detail($"Sea lanes built: {_gatherMs:F1} ms on the main thread, {r.Ms:F0} ms in the background. " +
                      $"{Grid.Summary}. " +
                      $"Ports: {string.Join(", ", Ports.Select(p => p.Name))}.");
            return true;
        }

        private static Task<BuildResult> _build;
        private static int _generation;
        private static double _gatherMs;
        private static int _buildGeneration;

        /// <summary>
        /// Sets obstacle cells to land and never clears one, so later marks add to earlier ones.
        /// </summary>
        private static void Mark(bool[] land, Vector2 origin, float cell, int w, int h, Obstacle o, Rect? rect)
        {
            // When a rect is given it replaces the square of side 2*HalfExtent around the centre.
            var r = rect ?? new Rect(o.Centre.x - o.HalfExtent, o.Centre.y - o.HalfExtent, o.HalfExtent * 2f, o.HalfExtent * 2f);
            // Cell ranges are clamped to the grid so indexing stays in bounds.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((r.xMin - origin.x) / cell), 0, w - 1);
            int x1 = Mathf.Clamp(Mathf.FloorToInt((r.xMax - origin.x) / cell), 0, w - 1);
            for (int gz = Mathf.Clamp(Mathf.FloorToInt((r.yMin - origin.y) / cell), 0, h - 1);
                 gz <= Mathf.Clamp(Mathf.FloorToInt((r.yMax - origin.y) / cell), 0, h - 1); gz++)
                for (int gx = x0; gx <= x1; gx++)
                {
                    if (o.Round)
                    {
                        var q = origin + new Vector2((gx + 0.5f) * cell, (gz + 0.5f) * cell) - o.Centre;
                        // A round obstacle takes a cell only when the cell centre is within
                        // HalfExtent plus half a cell. Example: with 200 m cells and a half-extent
                        // of 1500, cells centred up to 1600 m away are marked.
                        if (q.magnitude > o.HalfExtent + cell * 0.5f) continue;
                    }
                    land[gz * w + gx] = true;
                }
        }

        /// <summary>Terrain tiles still queued or being sampled.</summary>
        public static bool SamplingBusy => _currentTile != null || PendingTiles.Count > 0;

        // the tile being sampled, and when to look for new terrains next
        private static SamplingJob _currentTile;
        /// <summary>
        /// Time.time after which QueueNewTiles runs again; 0 after Clear, so the next tick scans at
        /// once.
        /// </summary>
        private static float _nextTileScan;

        /// <summary>One sampling slice, bounded by <paramref name="budgetMs"/>.</summary>
        /// <returns> true if a finished tile disagrees with the current grid.</returns>
        public static bool TickSampling(double budgetMs)
        {
            // New terrains are looked for at most every 2 seconds.
            if (Time.time >= _nextTileScan)
            {
                _nextTileScan = Time.time + 2f;
                QueueNewTiles();
            }

            bool changed = false;
            var sw = Stopwatch.StartNew();
            // The budget is checked only between steps, so one step of up to 512 samples can run
            // past it.
            while (sw.Elapsed.TotalMilliseconds < budgetMs)
            {
                if (_currentTile == null)
                {
                    if (PendingTiles.Count == 0) break;
                    _currentTile = PendingTiles.Dequeue();
                }
                var job = _currentTile;
                var terrain = job.Terrain;
                // A terrain destroyed before it finished is dropped, and its key is freed so it
                // can be queued again if it reappears.
                if (terrain == null || terrain.terrainData == null)
                {
                    QueuedKeys.Remove(job.Key);
                    _currentTile = null;
                    continue;
                }

                // up to 512 samples per step
                var scene = GameWorld.Instance.FloatingOriginOffset;
                var baseY = terrain.transform.position.y;
                // A point counts as land when its ground is higher than 1 m below sea level.
                // Example: with sea level 0, ground at −0.5 m is land and at −1.5 m is water.
                float seaTest = SeaLevel - 1f;

                var tile = job.Sample;
                int total = tile.Nx * tile.Nz;
                int end = Math.Min(total, job.Next + 512);
                for (int i = job.Next; i < end; i++)
                {
                    int x = i % tile.Nx, z = i / tile.Nx;
                    var world = new Vector3(tile.Area.xMin + (x + 0.5f) * tile.Resolution, 0,
                                            tile.Area.yMin + (z + 0.5f) * tile.Resolution) - scene;
                    // SampleHeight is relative to the terrain's own position, so the terrain's y
                    // is added back.
                    float height = terrain.SampleHeight(world) + baseY;
                    tile.Land[i] = height + scene.y > seaTest;
                }
                job.Next = end;

                // A tile is cached only once all its points are sampled, so builds never see a
                // half-sampled tile.
                if (end >= total)
                {
                    TileCache[job.Key] = tile;
                    // The count changes only when a tile finishes.
                    TerrainCount = TileCache.Count;
                    _currentTile = null;

                    // a tile that agrees with the current grid can't change it
                    if (Grid == null || TileChangesGrid(tile, Grid))
                        changed = true;
                }
            }

            // True if any tile finished in this call would change the grid, or finished while
            // there was no grid yet.
            return changed;
        }

        private static void QueueNewTiles()
        {
            // Keys are built from world positions, so a terrain keeps its key when the floating
            // origin shifts.
            var scene = GameWorld.Instance.FloatingOriginOffset;
            foreach (var terrain in AllTerrains())
            {
                try
                {
                    var corner = terrain.transform.position + scene;
                    var size = terrain.terrainData.size;
                    // Corner and size are rounded to whole metres.
                    var key = $"{corner.x:F0},{corner.z:F0},{size.x:F0},{size.z:F0}";
                    if (TileCache.ContainsKey(key) || QueuedKeys.Contains(key)) continue;

                    // about 160 samples across the terrain, 25 to 100 m apart
                    float res = Mathf.Clamp(Mathf.Max(size.x, size.z) / 160f, 25f, 100f);
                    int nx = Mathf.Max(1, Mathf.CeilToInt(size.x / res));
                    int nz = Mathf.Max(1, Mathf.CeilToInt(size.z / res));

                    var sample = new TileSample
                    {
                        Area = new Rect(corner.x, corner.z, size.x, size.z),
                        Resolution = res, Nx = nx, Nz = nz, Land = new bool[nx * nz],
                    };
                    PendingTiles.Enqueue(new SamplingJob { Terrain = terrain, Key = key, Sample = sample });
                    QueuedKeys.Add(key);
                }
                catch (Exception e)
                {
                    // One broken terrain is logged and skipped, and the rest are still queued.
                    Plugin.Log.LogWarning($"Couldn't queue terrain '{terrain.name}': {e.Message}");
                }
            }
        }

        /// <summary>
        /// Compares a tile with the grid cell by cell and stops at the first disagreement.
        /// </summary>
        private static bool TileChangesGrid(TileSample t, NavGrid grid)
        {
            // cell centres on the grid's own alignment
            float cell = grid.Cell;
            // The first cell centre on the grid's own alignment. Example: with the origin at x 0,
            // 200 m cells and a tile starting at x 1050, floor(5.25) = 5 gives x = 1000 + 100 =
            // 1100.
            for (float z = Mathf.Floor((t.Area.yMin - grid.Origin.y) / cell) * cell + grid.Origin.y + cell * 0.5f;
                 z < t.Area.yMax; z += cell)
                for (float x = Mathf.Floor((t.Area.xMin - grid.Origin.x) / cell) * cell + grid.Origin.x + cell * 0.5f;
                     x < t.Area.xMax; x += cell)
                {
                    var p = new Vector2(x, z);
                    // Only cell centres inside the tile are compared, which matches the cells
                    // ApplyTile writes.
                    if (!t.Area.Contains(p)) continue;
                    // A tile reaching past the grid always counts as a change, since only a
                    // rebuild can cover it.
                    if (!grid.Contains(p)) return true;
                    // Every sample within half a cell of the centre is looked at, clamped to the
                    // tile's own points.
                    int x0 = Mathf.Clamp(Mathf.FloorToInt((p.x - cell * 0.5f - t.Area.xMin) / t.Resolution), 0, t.Nx - 1);
                    int x1 = Mathf.Clamp(Mathf.FloorToInt((p.x + cell * 0.5f - t.Area.xMin) / t.Resolution), 0, t.Nx - 1);
                    int z0 = Mathf.Clamp(Mathf.FloorToInt((p.y - cell * 0.5f - t.Area.yMin) / t.Resolution), 0, t.Nz - 1);
                    int z1 = Mathf.Clamp(Mathf.FloorToInt((p.y + cell * 0.5f - t.Area.yMin) / t.Resolution), 0, t.Nz - 1);
                    bool anyLand = false;
                    for (int zz = z0; zz <= z1 && !anyLand; zz++) for (int xx = x0; xx <= x1; xx++)
                        if (t.Land[zz * t.Nx + xx]) { anyLand = true; break; }
                    // A cell counts as land in the grid when its clearance is zero or less; any
                    // mismatch with the samples means the grid is out of date.
                    if (anyLand != grid.ClearanceAt(p) <= 0f) return true;
                }
            return false;
        }

        /// <summary>
        /// Unlike Mark, this writes both ways. Each cell whose centre lies in the tile becomes land
        /// if any sample in its footprint is land, and water otherwise. Cells outside the tile are
        /// left alone.
        /// </summary>
        private static void ApplyTile(TileSample t, bool[] land, Vector2 origin, float cell, int w, int h)
        {
            int gx0 = Mathf.Clamp(Mathf.FloorToInt((t.Area.xMin - origin.x) / cell), 0, w - 1);
            int gx1 = Mathf.Clamp(Mathf.FloorToInt((t.Area.xMax - origin.x) / cell), 0, w - 1);
            int gz0 = Mathf.Clamp(Mathf.FloorToInt((t.Area.yMin - origin.y) / cell), 0, h - 1);
            int gz1 = Mathf.Clamp(Mathf.FloorToInt((t.Area.yMax - origin.y) / cell), 0, h - 1);
            for (int z = gz0; z <= gz1; z++)
                for (int x = gx0; x <= gx1; x++)
                {
                    var p = origin + new Vector2((x + 0.5f) * cell, (z + 0.5f) * cell);
                    if (!t.Area.Contains(p)) continue;
                    // The footprint is the cell's full width around its centre, converted to
                    // sample indices.
                    int sx0 = Mathf.Clamp(Mathf.FloorToInt((p.x - cell * 0.5f - t.Area.xMin) / t.Resolution), 0, t.Nx - 1);
                    int sx1 = Mathf.Clamp(Mathf.FloorToInt((p.x + cell * 0.5f - t.Area.xMin) / t.Resolution), 0, t.Nx - 1);
                    int sz0 = Mathf.Clamp(Mathf.FloorToInt((p.y - cell * 0.5f - t.Area.yMin) / t.Resolution), 0, t.Nz - 1);
                    int sz1 = Mathf.Clamp(Mathf.FloorToInt((p.y + cell * 0.5f - t.Area.yMin) / t.Resolution), 0, t.Nz - 1);
                    bool anyLand = false;
                    for (int zz = sz0; zz <= sz1 && !anyLand; zz++)
                        for (int xx = sx0; xx <= sx1; xx++)
                            if (t.Land[zz * t.Nx + xx]) { anyLand = true; break; }
                    land[z * w + x] = anyLand;
                }
        }

        /// <summary>Port positions (world) for the main island and every other island.</summary>
        internal static List<Port> CollectPorts()
        {
            // Main-island ports come first, then each island's ports in the order of Islands.
            var ports = new List<Port>();

            // 1. main island
            foreach (var p in MainIslandPorts)
                ports.Add(new Port { Name = p.Name, Position = new Vector2(p.X, p.Z) });

            // 2. per-island ports, shifted from each island's anchor
            foreach (var (guid, section, _, _, anchor, locals) in Islands)
            {
                // Islands that are disabled or have no configured centre add no ports.
                if (!TryIsland(guid, section, out var centre)) continue;
                foreach (var (port, at) in locals)
                    ports.Add(new Port { Name = port, Position = centre + (at - anchor) });
            }

            return ports;
        }
    }
}
