using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClassicIslands.Core;
using UnityEngine;

namespace Maywar
{
    /// <summary>
    /// The ground under the Cochran copy. A grid over the copy's footprint is probed once (or read from the disk cache):
    /// every cell with any part of the copy below it is levelled to the pad, pavement cells a little lower so the
    /// ground stays under the pavement, and the ground around blends back to the island's own over <see cref="Blend"/> m.
    /// The grid is plain arrays, so the weights need no Unity calls and are safe on a worker.
    /// </summary>
    internal sealed class AirportGround
    {
        private const float Blend = 250f;
        private const float Sink = 0.3f;         // below the pad under the pavement
        private const float MinStep = 8f;        // the probe grid is no finer than this
        private const float RunwayZone = 100f;   // trees this close to a runway centre line count in its zone
        private const float TreeMargin = 20f;

        private static readonly (string label, Vector2 a, Vector2 b, string ea, string eb)[] RunwayList = CochranAirport.Runways();

        /// <summary>The probed footprint: per cell 0 (nothing), 1 (the copy) or 2 (its pavement), the levelling weight and height.</summary>
        private sealed class Grid
        {
            public Rect Bounds;
            public Vector2 Origin;
            public float Step;
            public int W, H;
            public byte[] Probe;
            public float[] Weight;
        }

        private readonly CochranAirport _airport;
        private readonly Dictionary<int, (int cx, int cy, float height)[]> _levelled = new Dictionary<int, (int, int, float)[]>();
        private Grid _grid;
        private bool _probing;

        public AirportGround(CochranAirport airport) { _airport = airport; }

        /// <summary>Whether the footprint grid exists (the copy was built and probed, or read from the cache).</summary>
        public bool HasGrid => _grid != null;

        /// <summary>
        /// Probes the copy's colliders on a grid aligned with the tile's height samples, over its bounds and the blend
        /// around them; the probes are cached on disk under a key of the copy's bounds and the grid.
        /// </summary>
        public IEnumerator EnsureGrid(Transform group, Vector2 tileOrigin, float cell, string cacheDir)
        {
            while (_probing) yield return null;
            // No copy this flight: no footprint. A copy placed elsewhere needs a new grid.
            if (!_airport.Ready) { _grid = null; yield break; }
            if (_grid != null && _grid.Bounds == _airport.Bounds) yield break;
            _probing = true;
            try
            {
                Rect b = _airport.Bounds;
                var grid = new Grid { Bounds = b, Step = cell * Mathf.Max(1, Mathf.CeilToInt(MinStep / cell)) };
                float reach = Blend + grid.Step;
                grid.Origin = tileOrigin + new Vector2(Mathf.Floor((b.xMin - reach - tileOrigin.x) / grid.Step),
                                                       Mathf.Floor((b.yMin - reach - tileOrigin.y) / grid.Step)) * grid.Step;
                grid.W = Mathf.CeilToInt((b.xMax + reach - grid.Origin.x) / grid.Step) + 1;
                grid.H = Mathf.CeilToInt((b.yMax + reach - grid.Origin.y) / grid.Step) + 1;

                string key = string.Format(CultureInfo.InvariantCulture, "airport grid|{0}|{1}|{2}|{3}x{4}|{5}",
                    b, grid.Origin, grid.Step, grid.W, grid.H, RestyleCache.BuildId);
                string path = string.IsNullOrEmpty(cacheDir) ? null : RestyleCache.FileName(cacheDir, "AirportGrid", key);
                byte[] cached = null;
                if (path != null) yield return Background.Run(() => cached = RestyleCache.ReadBlob(path, key), null);

                var sw = System.Diagnostics.Stopwatch.StartNew();
                bool fromCache = cached != null && cached.Length == grid.W * grid.H;
                if (fromCache) grid.Probe = cached;
                else
                {
                    grid.Probe = new byte[grid.W * grid.H];
                    for (int z = 0; z < grid.H; z++)
                    {
                        for (int x = 0; x < grid.W; x++)
                            grid.Probe[z * grid.W + x] = (byte)_airport.Probe(group, grid.Origin + new Vector2(x, z) * grid.Step);
                        if (Slice.Over) yield return null;
                    }
                    if (path != null)
                    {
                        var bytes = grid.Probe;
                        Background.Detach(() => RestyleCache.WriteBlob(path, key, bytes), IslandPlugin.Log, "the airport ground grid");
                    }
                }
                yield return Background.Run(() => grid.Weight = Weights(grid), null);
                _grid = grid;
                int footprint = grid.Probe.Count(p => p > 0), paved = grid.Probe.Count(p => p == 2);
                IslandPlugin.Log.LogInfo($"Maywar airport: ground grid {grid.W} x {grid.H} at {grid.Step:F1} m " +
                    $"({(fromCache ? "from cache" : $"probed in {sw.Elapsed.TotalMilliseconds:F0} ms")}): {footprint} cells " +
                    $"under the copy, {paved} of them paved.");
            }
            finally { _probing = false; }
        }

        /// <summary>1 on the footprint (with the holes in it filled), easing to 0 at Blend metres from it.</summary>
        private static float[] Weights(Grid g)
        {
            int n = g.W * g.H;
            // Ground the copy encloses (grass between the runways with no collider) is footprint too: whatever the
            // grid's border can't reach without crossing the copy.
            var outside = new bool[n];
            var queue = new Queue<int>();
            for (int i = 0; i < n; i++)
            {
                int x = i % g.W, z = i / g.W;
                if ((x == 0 || z == 0 || x == g.W - 1 || z == g.H - 1) && g.Probe[i] == 0) { outside[i] = true; queue.Enqueue(i); }
            }
            while (queue.Count > 0)
            {
                int i = queue.Dequeue(), x = i % g.W, z = i / g.W;
                foreach (int j in new[] { x > 0 ? i - 1 : -1, x + 1 < g.W ? i + 1 : -1, z > 0 ? i - g.W : -1, z + 1 < g.H ? i + g.W : -1 })
                    if (j >= 0 && !outside[j] && g.Probe[j] == 0) { outside[j] = true; queue.Enqueue(j); }
            }
            // Distance to the footprint in metres: two chamfer passes (1 and 1.41 cells).
            var d = new float[n];
            for (int i = 0; i < n; i++) d[i] = outside[i] ? float.MaxValue : 0f;
            const float Diagonal = 1.4142135f;
            for (int pass = 0; pass < 2; pass++)
            {
                int s = pass == 0 ? 1 : -1;
                for (int k = 0; k < n; k++)
                {
                    int i = pass == 0 ? k : n - 1 - k, x = i % g.W, z = i / g.W;
                    void Take(int dx, int dz, float cost)
                    {
                        int nx = x + dx, nz = z + dz;
                        if (nx >= 0 && nz >= 0 && nx < g.W && nz < g.H && d[nz * g.W + nx] + cost < d[i]) d[i] = d[nz * g.W + nx] + cost;
                    }
                    Take(-s, 0, 1f); Take(0, -s, 1f); Take(-s, -s, Diagonal); Take(s, -s, Diagonal);
                }
            }
            var weight = new float[n];
            for (int i = 0; i < n; i++) weight[i] = 1f - Geometry.SmoothStep01(d[i] * g.Step / Blend);
            return weight;
        }

        private static bool Cell(Grid g, Vector2 p, out int x, out int z)
        {
            x = Mathf.RoundToInt((p.x - g.Origin.x) / g.Step);
            z = Mathf.RoundToInt((p.y - g.Origin.y) / g.Step);
            return x >= 0 && z >= 0 && x < g.W && z < g.H;
        }

        /// <summary>Whether the copy (or ground it encloses) is at p; false without a grid.</summary>
        public bool OnFootprint(Vector2 p)
        {
            var g = _grid;
            return g != null && Cell(g, p, out int x, out int z) && g.Weight[z * g.W + x] >= 1f;
        }

        /// <summary>How far p is pulled to the pad: 1 on the footprint, 0 beyond the blend; bilinear between grid nodes.</summary>
        public float LevellingWeight(Vector2 p)
        {
            var g = _grid;
            if (g == null) return 0f;
            float fx = (p.x - g.Origin.x) / g.Step, fz = (p.y - g.Origin.y) / g.Step;
            int x = Mathf.FloorToInt(fx), z = Mathf.FloorToInt(fz);
            if (x < 0 || z < 0 || x + 1 >= g.W || z + 1 >= g.H) return 0f;
            float tx = fx - x, tz = fz - z;
            int i = z * g.W + x;
            return Mathf.Lerp(Mathf.Lerp(g.Weight[i], g.Weight[i + 1], tx), Mathf.Lerp(g.Weight[i + g.W], g.Weight[i + g.W + 1], tx), tz);
        }

        /// <summary>The pad's height at p: under the pavement a little lower.</summary>
        private static float Target(Grid g, Vector2 p)
            => CochranAirport.Level - (Cell(g, p, out int x, out int z) && g.Probe[z * g.W + x] == 2 ? Sink : 0f);

        /// <summary>Metres from p to the nearest runway centre line, and that runway's label.</summary>
        private static float RunwayDistance(Vector2 p, out string runway)
        {
            float best = float.MaxValue;
            runway = null;
            foreach (var r in RunwayList)
            {
                float d = Geometry.DistanceSq(p, r.a, r.b, out _);
                if (d < best) { best = d; runway = r.label; }
            }
            return Mathf.Sqrt(best);
        }

        /// <summary>
        /// "runway 03R/21L" near a runway, "the airfield" elsewhere on the footprint and within TreeMargin of it;
        /// before the grid exists, only the runways count.
        /// </summary>
        public string NoTreeZone(Vector2 p)
        {
            float d = RunwayDistance(p, out var runway);
            if (d <= RunwayZone) return "runway " + runway;
            var g = _grid;
            if (g == null || !Cell(g, p, out int x, out int z)) return null;
            return g.Weight[z * g.W + x] >= 1f - Geometry.SmoothStep01(TreeMargin / Blend) ? "the airfield" : null;
        }

        /// <summary>Near the copy: within its bounds and the blend, or (before it is built) near a runway.</summary>
        public static bool NearAirport(CochranAirport airport, Vector2 p)
        {
            Rect b = airport.Bounds;
            if (b.width > 0f) return p.x > b.xMin - Blend && p.x < b.xMax + Blend && p.y > b.yMin - Blend && p.y < b.yMax + Blend;
            return RunwayDistance(p, out _) <= Blend;
        }

        /// <summary>Whether the heights levelled on this tile are still what it holds.</summary>
        public bool IsLevelled(TerrainData td)
        {
            if (td == null || !_levelled.TryGetValue(td.GetInstanceID(), out var stamps)) return false;
            float step = td.size.y / 32766f * 0.5f;
            return stamps.All(s => Mathf.Abs(td.GetHeight(s.cx, s.cy) - s.height) <= step);
        }

        /// <summary>Takes the tile's current heights as levelled, after the roads were laid over them.</summary>
        public void Refresh(TerrainData td)
        {
            if (td != null && _levelled.TryGetValue(td.GetInstanceID(), out var stamps))
                _levelled[td.GetInstanceID()] = stamps.Select(s => (s.cx, s.cy, td.GetHeight(s.cx, s.cy))).ToArray();
        }

        /// <summary>Levels the tile's heights under the grid to the pad, blending back; the maths on a worker.</summary>
        public IEnumerator Reshape(Terrain terrain, Vector2 tileOrigin, Transform group, bool urgent, string cacheDir)
        {
            var td = terrain.terrainData;
            int res = td.heightmapResolution;
            var size = td.size;
            float cell = size.x / (res - 1);
            yield return EnsureGrid(group, tileOrigin, cell, cacheDir);
            var g = _grid;
            if (g == null || terrain == null) yield break;

            bool lastUnlimited = Slice.Unlimited;
            Slice.Unlimited |= urgent;
            try
            {
                int x0 = Mathf.Clamp(Mathf.FloorToInt((g.Origin.x - tileOrigin.x) / cell), 0, res - 1);
                int z0 = Mathf.Clamp(Mathf.FloorToInt((g.Origin.y - tileOrigin.y) / cell), 0, res - 1);
                int x1 = Mathf.Clamp(Mathf.CeilToInt((g.Origin.x + (g.W - 1) * g.Step - tileOrigin.x) / cell), 0, res - 1);
                int z1 = Mathf.Clamp(Mathf.CeilToInt((g.Origin.y + (g.H - 1) * g.Step - tileOrigin.y) / cell), 0, res - 1);
                if (x1 <= x0 || z1 <= z0)
                {
                    _levelled[td.GetInstanceID()] = new (int, int, float)[0];
                    yield break;
                }

                int w = x1 - x0 + 1, h = z1 - z0 + 1;
                var heights = td.GetHeights(x0, z0, w, h);
                float tileY = group.InverseTransformPoint(terrain.transform.position).y;
                var changed = new List<(int cx, int cy)>();
                float deepest = 0f, highest = 0f;
                double ms = 0;
                yield return Background.Run(() =>
                {
                    for (int z = 0; z < h; z++)
                        for (int x = 0; x < w; x++)
                        {
                            var p = tileOrigin + new Vector2((x0 + x) * cell, (z0 + z) * cell);
                            float weight = LevellingWeight(p);
                            if (weight <= 0f) continue;
                            float original = tileY + heights[z, x] * size.y;
                            float next = Mathf.Lerp(original, Target(g, p), weight);
                            if (Mathf.Abs(next - original) < 0.002f) continue;
                            heights[z, x] = Mathf.Clamp01((next - tileY) / size.y);
                            deepest = Mathf.Max(deepest, original - next);
                            highest = Mathf.Max(highest, next - original);
                            changed.Add((x0 + x, z0 + z));
                        }
                }, t => ms = t);
                if (terrain == null) yield break;

                if (changed.Count > 0)
                {
                    td.SetHeightsDelayLOD(x0, z0, heights);
                    td.SyncHeightmap();
                }
                int stride = Mathf.Max(1, changed.Count / 48);
                _levelled[td.GetInstanceID()] = changed.Where((c, i) => i % stride == 0).Take(48)
                    .Select(c => (c.cx, c.cy, td.GetHeight(c.cx, c.cy))).ToArray();
                IslandPlugin.Log.LogInfo($"Maywar airport: levelled {changed.Count} heights on '{td.name}' to the {CochranAirport.Level:F0} m " +
                                         $"pad (deepest cut {deepest:F1} m, highest fill {highest:F1} m; maths {ms:F0} ms on a worker)" +
                                         $"{(urgent ? ", at once" : "")}.");
            }
            finally { Slice.Unlimited = lastUnlimited; }
        }
    }
}
