using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ClassicIslands.Core;

namespace Maywar
{
    // The ground under Maywar's roads: cells under a road are cut or filled to the
    // road's deck, cells beside it are blended toward the ground over a shoulder,
    // and trees on the road strip are removed.
    internal sealed class RoadGround
    {
        /// <summary>
        /// Ground under the road sits this far below the interpolated deck height, so the surface
        /// stays just under the road.
        /// </summary>
        private const float Below = 0.12f;
        private const float FlatBeyond = 7.5f;
        private const float ShoulderMin = 15f;
        private const float ShoulderMax = 30f;
        private const float MaxChange = 30f;
        private const float Reach = 32f;        // beyond this from every line, the ground is untouched
        private const float Cell = 32f;         // the grid the road segments are sorted into
        private const int Patch = 128;

        private readonly RoadNetwork _network;

        // The road segments, sorted into an even grid so a terrain cell asks about the
        // few segments near it rather than all of them.
        private Vector3[] _a, _b;
        private float[] _inner;   // to this distance from the centre line, the road is the level
        private int[] _line;
        private Dictionary<long, List<int>> _cells;
        private Rect _bounds;

        public RoadGround(RoadNetwork network) { _network = network; }

        public void Reset() { _cells = null; }

        // Whether the ground information exists for the current network.
        public bool Ready => _cells != null;

        // The airport's own ground; cells on its footprint are left alone.
        public AirportGround Airport { get; set; }

        /// <summary>
        /// Flattens every line into parallel per-segment arrays. One line's segments stay
        /// consecutive, and Influence relies on that when it compares neighbours. A line with fewer
        /// than two points adds no segment but still uses up a line number.
        /// </summary>
        public void Prepare()
        {
            var a = new List<Vector3>(); var b = new List<Vector3>();
            var inner = new List<float>(); var line = new List<int>();
            int count = 0;
            foreach (var ln in _network.Lines)
            {
                // The walk-way is the half width plus 0.6 plus the flat band: a half width of 4
                // gives 12.1 m.
                float walk = ln.Spec.HalfWidth + RoadNetwork.SkirtOut + FlatBeyond;
                for (int i = 0; i + 1 < ln.P.Length; i++)
                {
                    a.Add(ln.P[i]); b.Add(ln.P[i + 1]);
                    inner.Add(walk); line.Add(count);
                }
                count++;
            }
            _a = a.ToArray(); _b = b.ToArray();
            _inner = inner.ToArray(); _line = line.ToArray();

            var cells = new Dictionary<long, List<int>>();
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            for (int i = 0; i < _a.Length; i++)
            {
                // A segment is listed in every grid cell its widened box touches. Because of that,
                // a point within reach always finds the segment in its own cell's list.
                float reach = _inner[i] + Reach;
                float x0 = Mathf.Min(_a[i].x, _b[i].x) - reach, x1 = Mathf.Max(_a[i].x, _b[i].x) + reach;
                float z0 = Mathf.Min(_a[i].z, _b[i].z) - reach, z1 = Mathf.Max(_a[i].z, _b[i].z) + reach;
                minX = Mathf.Min(minX, x0); minZ = Mathf.Min(minZ, z0);
                maxX = Mathf.Max(maxX, x1); maxZ = Mathf.Max(maxZ, z1);
                for (int gx = Mathf.FloorToInt(x0 / Cell); gx <= Mathf.FloorToInt(x1 / Cell); gx++)
                    for (int gz = Mathf.FloorToInt(z0 / Cell); gz <= Mathf.FloorToInt(z1 / Cell); gz++)
                    {
                        long key = Key(gx, gz);
                        if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<int>(8);
                        list.Add(i);
                    }
            }
            _bounds = Rect.MinMaxRect(minX, minZ, maxX, maxZ);
            _cells = cells;
        }

        /// <summary>
        /// gz is masked to 32 bits so a negative value does not sign-extend over gx: (1, -1)
        /// becomes 0x1_FFFFFFFF.
        /// </summary>
        private static long Key(int gx, int gz) => ((long)gx << 32) ^ (gz & 0xFFFFFFFFL);

        // The road's influence at a point: 1 inside the road's walk-way, falling to 0
        // over a shoulder that widens with the height difference.  Where several
        // segments reach a point, the target is their weighted mean.
        private bool Influence(Vector2 p, float original, out float weight, out float target, out float distance)
        {
            weight = 0; target = original; distance = float.MaxValue;
            // Only the point's own cell is searched; Prepare already listed every segment that can
            // reach it there.
            if (!_cells.TryGetValue(Key(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.y / Cell)), out var list))
                return false;
            float wSum = 0, tSum = 0;
            int n = _a.Length;
            foreach (int i in list)
            {
                float d2 = SegmentDistanceSq(p, i, out var t);
                float reach = _inner[i] + Reach;
                if (d2 >= reach * reach) continue;
                // Count a point once per line: a neighbouring segment of the same line
                // that is nearer takes it.
                if (i > 0 && _line[i - 1] == _line[i] && SegmentDistanceSq(p, i - 1, out float ta) < d2) continue;
                // The previous segment is skipped only when strictly nearer, the next one also on
                // a tie. At a shared vertex this leaves only the later segment counting.
                if (i + 1 < n && _line[i + 1] == _line[i] &&
                    SegmentDistanceSq(p, i + 1, out float tb) <= d2) continue;
                float d = Mathf.Sqrt(d2);
                // t is the projection along the segment, so the deck height is interpolated
                // between its two end heights.
                float deck = _a[i].y + (_b[i].y - _a[i].y) * t - Below;
                float w;
                if (d <= _inner[i]) w = 1f;
                else
                {
                    // 15 m plus 1.5 m per metre of height difference, capped at 30: a 4 m
                    // difference gives 21 m, and 10 m or more gives 30.
                    float shoulder = Mathf.Clamp(ShoulderMin + 1.5f * Mathf.Abs(original - deck), ShoulderMin, ShoulderMax);
                    w = 1f - Geometry.SmoothStep01((d - _inner[i]) / shoulder);
                }
                if (w <= 0f) continue;
                // A segment's share falls as the inverse cube of its distance beyond
                // the walk-way, so the nearer line dominates.
                float beyond = Mathf.Max(0f, d - _inner[i]) + 1f;
                float uw = w / (beyond * beyond * beyond);
                wSum += uw; tSum += uw * deck;
                weight = Mathf.Max(weight, w);
                distance = Mathf.Min(distance, d);
            }
            // With no reaching segment, target stays the original height and the caller skips the
            // cell.
            if (wSum <= 0) return false;
            target = tSum / wSum;
            return true;
        }

        private float SegmentDistanceSq(Vector2 p, int i, out float t)
            => Geometry.DistanceSq(p, new Vector2(_a[i].x, _a[i].z), new Vector2(_b[i].x, _b[i].z), out t);

        // Whether the heights recorded for this tile are still what it holds.
        public bool IsApplied(TerrainData td)
        {
            if (td == null || !_applied.TryGetValue(td.GetInstanceID(), out var marks)) return false;
            float step = td.size.y / 32766f * 0.5f;   // half a uint16 step
            foreach (var m in marks)
                if (Mathf.Abs(td.GetHeight(m.cx, m.cy) - m.height) > step) return false;
            return true;
        }

        private void Remember(TerrainData td, List<(int cx, int cy)> changed)
        {
            var stamps = new List<(int cx, int cy, float height)>();
            // A strided handful of what was cut or filled, enough for IsApplied.
            if (changed != null && changed.Count > 0)
            {
                // At most 48 stamps, evenly strided: 1000 changes give stride 20. With no changes
                // the entry is empty and IsApplied reports true.
                int stride = Mathf.Max(1, changed.Count / 48);
                for (int i = 0; i < changed.Count && stamps.Count < 48; i += stride)
                {
                    var (cx, cy) = changed[i];
                    stamps.Add((cx, cy, td.GetHeight(cx, cy)));
                }
            }
            _applied[td.GetInstanceID()] = stamps.ToArray();
        }

        private readonly Dictionary<int, (int cx, int cy, float height)[]> _applied =
            new Dictionary<int, (int cx, int cy, float height)[]>();

        /// <summary>
        /// Applies only the patches the road reaches. The fully-shaped cells are recorded, and
        /// trees on the strip are removed at the end.
        /// </summary>
        public IEnumerator Apply(Terrain terrain, Vector2 tileOrigin, Transform group, bool urgent)
        {
            if (!Ready) yield break;
            // A viewer beside the road gets all of this without time slicing.
            bool lastUnlimited = Slice.Unlimited;
            // The previous setting is restored in the finally block on every exit, including the
            // early yield breaks.
            Slice.Unlimited |= urgent;
            try
            {
            var td = terrain.terrainData;
            int res = td.heightmapResolution;
            var size = td.size;
            // Samples include both edges: a 1000 m tile at resolution 513 has 1.953 m between
            // samples.
            float cell = size.x / (res - 1);

            int x0 = Mathf.Clamp(Mathf.FloorToInt((_bounds.xMin - tileOrigin.x) / cell), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((_bounds.yMin - tileOrigin.y) / cell), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((_bounds.xMax - tileOrigin.x) / cell), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((_bounds.yMax - tileOrigin.y) / cell), 0, res - 1);
            // Both ends clamp to the same edge when the road bounds miss the tile. An empty record
            // still makes IsApplied true for the tile.
            if (x1 <= x0 || z1 <= z0) { Remember(td, null); yield break; }

            // 128-cell patches, only those the road actually reaches.
            var patches = new List<RectInt>();
            for (int pz = z0; pz <= z1; pz += Patch)
                for (int px = x0; px <= x1; px += Patch)
                {
                    // The last patch in a row or column is trimmed so it ends at x1 or z1.
                    var rect = new RectInt(px, pz, Mathf.Min(Patch, x1 - px + 1), Mathf.Min(Patch, z1 - pz + 1));
                    if (Touches(rect, tileOrigin, cell)) patches.Add(rect);
                }
            if (patches.Count == 0) { Remember(td, null); yield break; }

            // Three stages: read and write on the main thread, the decision on a worker.
            float tileY = group.InverseTransformPoint(terrain.transform.position).y;
            float sizeY = size.y;
            var airport = Airport;
            // Stage one: READ, spread across frames.
            double readMs = 0;
            // The heights are copied to flat arrays so the worker reads no Unity object.
            // GetHeights is indexed [z, x].
            var heights = new float[patches.Count][];
            for (int pi = 0; pi < patches.Count; pi++)
            {
                var pt = patches[pi];
                double s = Slice.NowMs;
                var arr = td.GetHeights(pt.x, pt.y, pt.width, pt.height);
                var flat = new float[pt.width * pt.height];
                for (int cz = 0; cz < pt.height; cz++)
                    for (int cx = 0; cx < pt.width; cx++)
                        flat[cz * pt.width + cx] = arr[cz, cx];
                heights[pi] = flat;
                readMs += Slice.NowMs - s;
                if (Slice.Over) yield return null;
            }
            // Stage two: DECIDE, on the worker, with no Unity read inside it.
            int changed = 0, clamped = 0;
            float maxCut = 0, maxFill = 0;
            var dirty = new bool[patches.Count];
            var marks = new List<(int cx, int cy)>();
            double computeMs = 0;
            // Only changes of at least 0.25 m or four height steps are stamped. A stamp then
            // differs by far more than IsApplied's half-step tolerance from unshaped ground.
            float markAbove = Mathf.Max(0.25f, sizeY / 32766f * 4f);
            yield return Background.Run(() =>
            {
                for (int pi = 0; pi < patches.Count; pi++)
                {
                    var pt = patches[pi];
                    var hs = heights[pi];
                    for (int cz = 0; cz < pt.height; cz++)
                        for (int cx = 0; cx < pt.width; cx++)
                        {
                            int gx = pt.x + cx;
                            int gz = pt.y + cz;
                            var p = tileOrigin + new Vector2(gx * cell, gz * cell);
                            float original = tileY + hs[cz * pt.width + cx] * sizeY;
                            if (!Influence(p, original, out float w, out float target, out _)) continue;
                            // The airport's own ground is left as it is.
                            if (airport != null && airport.OnFootprint(p)) continue;
                            float goal = target - original;
                            // The pull toward the road is limited to 30 m either way, and each
                            // limited cell is counted for the log.
                            if (Mathf.Abs(goal) > MaxChange) { goal = Mathf.Sign(goal) * MaxChange; clamped++; }
                            float next = original + goal * w;
                            // Changes under 2 mm are dropped and do not mark the patch dirty.
                            if (Mathf.Abs(next - original) < 0.002f) continue;
                            // The height is normalised back to the tile's height range; anything
                            // outside it is pinned to 0 or 1.
                            hs[cz * pt.width + cx] = Mathf.Clamp01((next - tileY) / sizeY);
                            dirty[pi] = true;
                            changed++;
                            // Only fully-shaped cells feed the cut and fill figures, so shoulder
                            // blends do not affect them.
                            if (w >= 0.999f) { maxCut = Mathf.Max(maxCut, original - next); maxFill = Mathf.Max(maxFill, next - original); }
                            if (Mathf.Abs(next - original) > markAbove)
                                marks.Add((gx, gz));
                        }
                }
            }, ms => computeMs = ms);
            // Stage three: WRITE, one patch a yield, then a single LOD sync.
            double writeMs = 0;
            int written = 0;
            if (changed > 0)
            {
                for (int pi = 0; pi < patches.Count; pi++)
                {
                    if (!dirty[pi]) continue;
                    var pt = patches[pi];
                    double s = Slice.NowMs;
                    var hs = heights[pi];
                    var block = new float[pt.height, pt.width];
                    for (int cz = 0; cz < pt.height; cz++)
                        for (int cx = 0; cx < pt.width; cx++)
                            block[cz, cx] = hs[cz * pt.width + cx];
                    // The LOD rebuild is deferred per patch and done once by SyncHeightmap below.
                    // Without that call, the LOD would not reflect these heights.
                    td.SetHeightsDelayLOD(pt.x, pt.y, block);
                    written++;
                    writeMs += Slice.NowMs - s;
                    if (Slice.Over) yield return null;
                }
                double t = Slice.NowMs;
                td.SyncHeightmap();
                writeMs += Slice.NowMs - t;
            }

            // This runs after the write, so the stamps read the heights just set.
            Remember(td, marks);
            int trees = RemoveTrees(terrain, tileOrigin);
            IslandPlugin.Log.LogInfo(
                $"Maywar roads: shaped {changed} heights on '{td.name}' under and beside the roads " +
                $"({written} of {patches.Count} patches; deepest cut {maxCut:F1} m, highest fill {maxFill:F1} m" +
                $"{(clamped > 0 ? $", {clamped} limited to {MaxChange:F0} m" : "")}); " +
                $"removed {trees} trees on the roads. " +
                $"Read {readMs:F1} ms, maths {computeMs:F0} ms (worker), write and sync {writeMs:F1} ms" +
                $"{(urgent ? ", done at once (viewer next to the roads)" : "")}.");
            }
            finally { Slice.Unlimited = lastUnlimited; }
        }

        private bool Touches(RectInt r, Vector2 tileOrigin, float cell)
        {
            // RectInt.xMax is exclusive, so xMax - 1 is the patch's last sample.
            float minX = tileOrigin.x + r.xMin * cell, maxX = tileOrigin.x + (r.xMax - 1) * cell;
            float minZ = tileOrigin.y + r.yMin * cell, maxZ = tileOrigin.y + (r.yMax - 1) * cell;
            // This is a coarse test: a listed grid cell keeps the patch, even if no sample in it
            // ends up changing.
            for (int gx = Mathf.FloorToInt(minX / Cell); gx <= Mathf.FloorToInt(maxX / Cell); gx++)
                for (int gz = Mathf.FloorToInt(minZ / Cell); gz <= Mathf.FloorToInt(maxZ / Cell); gz++)
                    if (_cells.ContainsKey(Key(gx, gz))) return true;
            return false;
        }

        // Trees standing on the road strip are removed from the tile.
        public int RemoveTrees(Terrain terrain, Vector2 tileOrigin)
        {
            if (!Ready || terrain == null || terrain.terrainData == null) return 0;
            var td = terrain.terrainData;
            if (td.treeInstanceCount == 0) return 0;
            var size = td.size;
            var tile = new Rect(tileOrigin.x, tileOrigin.y, size.x, size.z);
            if (!tile.Overlaps(_bounds)) return 0;

            var trees = td.treeInstances;
            var kept = new List<TreeInstance>(trees.Length);
            foreach (var tree in trees)
            {
                // Tree positions are normalised to the tile; the height is ignored.
                var p = tileOrigin + new Vector2(tree.position.x * size.x, tree.position.z * size.z);
                bool clear = false;
                // A tree's own cell is enough: segments are listed out to the walk-way plus 32 m,
                // beyond the 2 m strip margin.
                if (_cells.TryGetValue(Key(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.y / Cell)), out var candidates))
                    clear = OnRoadStrip(p, candidates);
                if (!clear) kept.Add(tree);
            }
            int removed = trees.Length - kept.Count;
            if (removed > 0) TreeEdits.Set(td, null, kept.ToArray(), false, "trees off Maywar's roads");
            return removed;
        }

        // A tree is on the strip when it is within the walk-way plus two metres of a
        // segment, measured to the segment rather than to its end points.
        private bool OnRoadStrip(Vector2 p, List<int> candidates)
        {
            foreach (int i in candidates)
            {
                // With a half width of 4 the strip is 14.1 m from the centre line.
                float inner = _inner[i] + 2f;
                if (Geometry.DistanceSq(p, new Vector2(_a[i].x, _a[i].z), new Vector2(_b[i].x, _b[i].z), out _) < inner * inner) return true;
            }
            return false;
        }
    }
}
