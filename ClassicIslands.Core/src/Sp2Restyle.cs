/*
 * Turns an island terrain's existing paint and trees into the SP2 look, spread over many yields so
 * the work can be sliced across frames. Apply is the entry point. It runs Prepare, which builds a
 * Prepared result from the disk cache or by reading the old blend maps, sampling heights, blending
 * on a worker and scattering trees. It then runs Upload, which writes that result into the
 * TerrainData, and finally attaches MicroSplat. A Prepared result waiting to be uploaded is kept
 * per TerrainData, so an upload that stops partway can be finished on the next Apply. Scattered
 * trees are remembered per tile origin, so other terrains at the same origin reuse them instead of
 * scattering again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Assets.Scripts;
using JBooth.MicroSplat;
using Unity.Collections;
using UnityEngine;

namespace ClassicIslands.Core
{
    /// <summary>
    /// Restyles an island terrain to the SP2 look. It installs SP2's layers and remaps the original paint onto them.
    /// Rock, beach and fringe are blended in by slope and height. Trees are rescattered and MicroSplat is attached.
    /// </summary>
    internal class Sp2Restyle
    {
        private readonly IslandStyle _style;
        /// <summary>
        /// Called with a world-space position during scattering; returning true rejects that
        /// candidate tree.
        /// </summary>
        private readonly Func<Vector2, bool> _keepTreesAway;
        /// <summary>
        /// Returns a zone name for a world position inside a no-tree zone and null elsewhere; when
        /// the whole delegate is null, no tree is dropped.
        /// </summary>
        private readonly Func<Vector2, string> _noTreeZone;
        /// <summary>
        /// Folder of the disk cache; left null, Prepare neither reads nor writes cache entries.
        /// </summary>
        public string CacheDir;
        /// <summary>
        /// Appended last to every cache key, so a different salt makes older entries miss.
        /// </summary>
        public Func<string> CacheSalt = () => "";

        /// <summary>
        /// Keyed by TerrainData instance id. An entry exists from the end of Prepare until Upload
        /// completes, so it marks an upload still owed.
        /// </summary>
        private readonly Dictionary<int, Prepared> _pending = new Dictionary<int, Prepared>();

        public Sp2Restyle(IslandStyle style, Func<Vector2, bool> keepTreesAway, Func<Vector2, string> noTreeZone = null)
        {
            _style = style;
            _keepTreesAway = keepTreesAway;
            _noTreeZone = noTreeZone;
        }

        /// <summary>
        /// Drops trees that fall in a no-tree zone and counts them per zone in <paramref name="removed"/>.
        /// <paramref name="size"/> is the tile's <see cref="TerrainData.size"/>.
        /// </summary>
        private IEnumerable<TreeInstance> OutsideZones(
            IEnumerable<TreeInstance> trees, Vector2 tileOrigin, Vector3 size, Dictionary<string, int> removed)
        {
            foreach (var tree in trees)
            {
                var instance = tree;
                // Tree positions are normalized 0-1 across the tile, so scaling by the tile size
                // and adding the origin gives world x and z. For example, x 0.25 on a 1000-wide
                // tile at origin 2000 gives world x 2250.
                var zone = _noTreeZone?.Invoke(tileOrigin + new Vector2(
                    instance.position.x * size.x, instance.position.z * size.z));
                if (zone != null)
                {
                    // The iterator is lazy: counts in removed appear only as the sequence is
                    // enumerated. Upload therefore forces it with ToArray before reading the
                    // dictionary.
                    removed[zone] = removed.TryGetValue(zone, out var n) ? n + 1 : 1;
                    continue;
                }

                yield return instance;
            }
        }

        /// <summary>Forgets pending uploads and the trees scattered per tile.</summary>
        public void ClearScene()
        {
            _pending.Clear();
            _treesByTile.Clear();
        }

        /// <summary>The trees this scattered onto each tile, by the tile's origin.</summary>
        private readonly Dictionary<string, List<TreeInstance>> _treesByTile = new Dictionary<string, List<TreeInstance>>();

        /// <summary>
        /// Rounds the origin to whole units, so origins within half a unit share one key. For
        /// example, (1000.4, -250.6) becomes "1000_-251".
        /// </summary>
        private static string TileKey(Vector2 tileOrigin) =>
            $"{Mathf.RoundToInt(tileOrigin.x)}_{Mathf.RoundToInt(tileOrigin.y)}";

        /// <summary>
        /// Removes the remembered trees of one tile that stand on any of the given spots.
        /// </summary>
        public void ForgetTrees(Vector2 tileOrigin, HashSet<Vector2> spots)
        {
            string tileKey = TileKey(tileOrigin);
            if (_treesByTile.TryGetValue(tileKey, out var placed))
                _treesByTile[tileKey] = placed.Where(t => !spots.Contains(new Vector2(t.position.x, t.position.z))).ToList();
        }

        /// <summary>
        /// Whether a terrain already wears the SP2 look: the same layers, compared by name.
        /// </summary>
        private static bool IsRestyled(TerrainData td, Sp2Reference reference)
        {
            var layers = td.terrainLayers;
            // Layers are compared by position as well as by name, so the same layers in another
            // order count as not restyled.
            if (layers == null || layers.Length != reference.Layers.Length)
                return false;

            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i] == null || reference.Layers[i] == null || layers[i].name != reference.Layers[i].name)
                    return false;
            }

            return true;
        }

        public IEnumerator Apply(Job job, Terrain terrain, Sp2Reference reference, Vector2 tileOrigin)
        {
            var td = terrain.terrainData;
            int id = td.GetInstanceID();

            // An upload that was interrupted is finished from what was already prepared.
            if (_pending.TryGetValue(id, out var resume))
            {
                job.Notes.Add("resuming an interrupted upload");
                yield return Upload(job, td, reference, resume, tileOrigin);
                _pending.Remove(id);
            }
            else if (!IsRestyled(td, reference))
            {
                // ---- Prepare ----------------------------------------------------------------------
                var prepared = new Prepared();
                yield return Prepare(job, terrain, reference, tileOrigin, prepared);
                // Registered only after Prepare completes. Stopping during Prepare leaves no
                // entry, and the next Apply starts over.
                _pending[id] = prepared;
                yield return Upload(job, td, reference, prepared, tileOrigin);
                _pending.Remove(id);
            }
            else
            {
                job.Notes.Add("data already has the SP2 look");
            }

            // ---- Attach MicroSplat ------------------------------------------------------------
            job.Phase = "microsplat";
            // Reached on all three paths, so MicroSplat is attached even when the data was already
            // restyled.
            var attached = Slice.NowMs;
            AttachMicroSplat(terrain, reference);
            if (_style.Trees && td.treeInstanceCount > 0)
            {
                terrain.drawTreesAndFoliage = true;
                // Both distances are only ever raised here, never lowered below what the terrain
                // already had.
                terrain.treeDistance = Mathf.Max(terrain.treeDistance, 3000f);
                terrain.treeBillboardDistance = Mathf.Max(terrain.treeBillboardDistance, _style.MeshTreeDistance);
            }
            job.Notes.Add($"material {Slice.NowMs - attached:F1} ms");
        }

        /// <summary>Everything a finished upload depends on, as the key of its disk cache entry.</summary>
        private string CacheKey(TerrainData td, Prepared p, Sp2Reference reference,
            int rock, int beach, int fringe, float seaLevel, float baseY, Vector2 tileOrigin)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var s = new StringBuilder();
            // Fields are joined with '|' in a fixed order. Prepare must already have filled
            // OriginalNames, Map, Res and, when trees are on, Set, because all of them feed the
            // key.
            s.Append("v1|").Append(RestyleCache.BuildId).Append('|')
                .Append(Application.version).Append('|').Append(Application.unityVersion);
            s.Append('|').Append(td.name).Append('|').Append(td.heightmapResolution).Append('|')
                .Append(td.alphamapWidth).Append('x').Append(td.alphamapHeight);
            s.Append('|').Append(td.size.ToString("F2")).Append('|')
                .Append(string.Join(",", p.OriginalNames));
            s.Append('|').Append(string.Join(",", reference.LayerNames)).Append('|').Append(string.Join(",", p.Map));
            s.Append('|').Append(rock).Append(',').Append(beach).Append(',').Append(fringe).Append('|').Append(p.Res);
            // Floats go through the invariant culture so the key text does not change with the
            // user's locale.
            s.Append('|').Append(seaLevel.ToString("R", inv)).Append('|').Append(baseY.ToString("F3", inv));
            s.Append('|').Append(_style.RockSlopeFrom.ToString(inv)).Append(',').Append(_style.RockSlopeTo.ToString(inv));
            s.Append(',').Append(_style.BeachHeight.ToString(inv)).Append('|').Append(_style.Trees);
            // Tree settings, prototypes and the tile origin enter the key only when trees are on,
            // so paint-only entries are shared regardless of those.
            if (_style.Trees)
            {
                s.Append('|').Append(IslandPlugin.TreeSpacing.Value.ToString("R", inv)).Append(',')
                    .Append(IslandPlugin.TreeDensity.Value.ToString("R", inv));
                s.Append(',').Append(_style.TreeMinHeight.ToString(inv)).Append(',').Append(_style.TreeMaxHeight.ToString(inv));
                s.Append(',').Append(_style.TreeMaxSlope.ToString(inv)).Append(',')
                    .Append(_style.GroveThreshold.ToString(inv));
                s.Append(',').Append(_style.NoTreeLayerKeywords).Append(',').Append(_style.KeepOriginalTrees);
                s.Append('|').Append(string.Join(",", p.Set.Prototypes.Select(t => t.prefab != null ? t.prefab.name : "")));
                s.Append('|').Append(tileOrigin.x.ToString("F1", inv)).Append(',')
                    .Append(tileOrigin.y.ToString("F1", inv));
            }

            s.Append('|').Append(CacheSalt());

            // A sparse hash of the heightmap, so a terrain whose heights changed gets a new key.
            int res = td.heightmapResolution;
            long h = 17;
            // Samples a 33 by 33 grid, 1089 heights. The index x*(res-1)/32 reaches the last row
            // and column. For example, with res 513 and x 32 it gives 512.
            for (int y = 0; y <= 32; y++)
                for (int x = 0; x <= 32; x++)
                {
                    h = h * 31 + td.GetHeight(x * (res - 1) / 32, y * (res - 1) / 32).GetHashCode();
                }

            s.Append("|h").Append(h);
            return s.ToString();
        }

        /// <summary>The terrain's original splat map.</summary>
        private sealed class Splat
        {
            /// <summary>
            /// Layers is the count of original layers. Textures holds (Layers+3)/4 arrays of
            /// Width*Height*4 bytes each.
            /// </summary>
            public int Width, Height, Layers;

            // Packed 0-255 weights, four layers per RGBA texel.
            public byte[][] Textures;
            /// <summary>
            /// Layer n lives in array n&gt;&gt;2 at channel n&amp;3. For example, layer 6 is array
            /// 1, channel 2, and byte 255 reads as 1.
            /// </summary>
            public float Get(int y, int x, int layer) => Textures[layer >> 2][(y * Width + x) * 4 + (layer & 3)] / 255f;

            /// <summary>Returns the buffers to the pool.</summary>
            public void Release()
            {
                if (Textures == null)
                    return;
                foreach (var t in Textures)
                    Pool.Return(t);
                // Cleared after returning the buffers, so a second Release is a no-op.
                Textures = null;
            }
        }

        /// <summary>
        /// Everything the restyle computes before touching the terrain: the paint, the trees and the read-back
        /// checks.
        /// </summary>
        private sealed class Prepared
        {
            /// <summary>
            /// Res is the square paint resolution and Slots the SP2 layer count; Textures is laid
            /// out like Splat's but at Res by Res.
            /// </summary>
            public int Res, Slots;
            public byte[][] Textures;
            public string[] OriginalNames;
            /// <summary>
            /// For each original layer, the SP2 slot it is painted into.
            /// </summary>
            public int[] Map;
            /// <summary>
            /// The terrain's original trees, kept alongside the scatter only when the style keeps
            /// originals; otherwise empty.
            /// </summary>
            public TreeInstance[] OwnTrees;
            public TreeSet Set;
            public List<TreeInstance> Added;
            /// <summary>
            /// Texels Upload reads back after a direct write. Starts empty so a Prepared result
            /// that never picked any checks nothing.
            /// </summary>
            public (int X, int Y)[] Checks = Array.Empty<(int, int)>();
            /// <summary>
            /// TreesScattered is true only when this Prepare ran Scatter itself; with FromCache it
            /// selects the wording of Upload's tree log line.
            /// </summary>
            public bool FromCache, TreesScattered;
            public double PaintMs, TreesMs;
        }

        /// <summary>
        /// Computes the new paint and trees, from the disk cache when possible, otherwise by reading the
        /// original paint, sampling the terrain, blending on a worker and scattering trees.
        /// </summary>
        private IEnumerator Prepare(Job job, Terrain terrain, Sp2Reference reference, Vector2 tileOrigin, Prepared prepared)
        {
            var td = terrain.terrainData;

            job.Phase = "setup";
            prepared.OriginalNames = td.terrainLayers.Select(l => l != null ? l.name : "").ToArray();
            // Read before Upload replaces anything, so the original trees survive the layer and
            // tree swap.
            prepared.OwnTrees = _style.KeepOriginalTrees ? td.treeInstances : Array.Empty<TreeInstance>();
            var sp2Names = reference.LayerNames;
            int slots = reference.Layers.Length;
            var map = prepared.OriginalNames.Select(n =>
                Mathf.Max(0, FindSlot(sp2Names, _style.LayerKeywords(n)))).ToArray();
            int rock = FindSlot(sp2Names, _style.RockKeywords);
            int beach = FindSlot(sp2Names, _style.BeachKeywords);
            int fringe = FindSlot(sp2Names, _style.FringeKeywords);

            // The setting is clamped to 256-2048, then snapped to a power of two. For example,
            // 1500 becomes 1024.
            int res = Mathf.ClosestPowerOfTwo(Mathf.Clamp(IslandPlugin.PaintResolution.Value, 256, 2048));
            // Without a GameWorld instance, heights are measured from 0.
            float seaLevel = GameWorld.Instance?.SeaLevel ?? 0f;

            // The terrain's base height, corrected for the game's floating origin.
            float baseY = terrain.transform.position.y + (GameWorld.Instance?.FloatingOriginOffset.y ?? 0f);

            prepared.Res = res;
            prepared.Slots = slots;
            prepared.Map = map;

            if (_style.Trees)
            {
                job.Phase = "vegetation";
                var srcProtos = td.treePrototypes;
                var converted = new TreePrototype[srcProtos.Length];
                for (int i = 0; i < srcProtos.Length; i++)
                {
                    converted[i] = UrpTrees.Convert(srcProtos[i]);
                    if (Slice.Over)
                        yield return null;
                }

                // Converted originals come first and the reference's prototypes are appended, so
                // the prototype indices in OwnTrees still point at their own converted prototypes.
                prepared.Set = new TreeSet(converted.Concat(reference.TreePrototypes).ToArray());
            }

            string tileKey = TileKey(tileOrigin);
            _treesByTile.TryGetValue(tileKey, out var placed);

            job.Phase = "cache";
            string key = CacheKey(td, prepared, reference, rock, beach, fringe, seaLevel, baseY, tileOrigin);
            string path = CacheDir != null ? RestyleCache.FileName(CacheDir, td.name, key) : null;
            if (path != null && System.IO.File.Exists(path))
            {
                RestyleCache.Entry entry = null;
                yield return Background.Run(() => entry = RestyleCache.Read(path, key), ms => job.BackgroundMs += ms);
                // An entry is used only if its shape matches this run: same resolution and slot
                // count, (slots+3)/4 textures of res*res*4 bytes each. When trees are wanted, it
                // must also hold trees or the tile must already have a remembered scatter.
                if (entry != null && entry.Res == res && entry.Slots == slots
                    && entry.Textures.Length == (slots + 3) / 4
                    && entry.Textures.All(t => t.Length == res * res * 4)
                    && !(_style.Trees && placed == null && entry.Trees == null))
                {
                    prepared.Textures = entry.Textures;
                    prepared.FromCache = true;
                    if (_style.Trees)
                    {
                        // A scatter already remembered for this tile takes precedence over the
                        // trees stored in the cache entry.
                        prepared.Added = placed ?? entry.Trees;
                        _treesByTile[tileKey] = prepared.Added;
                    }

                    yield return Background.Run(() => prepared.Checks = PickChecks(prepared.Textures, res),
                        ms => job.BackgroundMs += ms);
                    job.Notes.Add("from disk cache");
                    // Ends Prepare early; the remaining fields were filled earlier, so Upload has
                    // everything it needs.
                    yield break;
                }
            }

            job.Phase = "read SP1 paint";
            var original = new Splat();
            yield return ReadAlphamaps(job, td, original);

            job.Phase = "sample terrain";
            var sampleStart = Slice.NowMs;
            var heights = Pool.Rent<float>(res * res);
            // Only the rock blend reads steepness.
            var steepness = rock >= 0 ? Pool.Rent<float>(res * res) : null;
            yield return Sample(td, res, heights, steepness);
            double sampleMs = Slice.NowMs - sampleStart;

            job.Phase = "paint maths";
            double paintBg = 0;
            yield return Background.Run(
                () =>
                {
                    prepared.Textures = ComputePaint(original, map, rock, beach, fringe, slots,
                        res, heights, steepness, baseY, seaLevel, _style);
                    // Runs on the same worker right after the blend, so PickChecks sees the final
                    // textures.
                    prepared.Checks = PickChecks(prepared.Textures, res);
                },
                ms => paintBg = ms);
            job.BackgroundMs += paintBg;
            Pool.Return(heights);
            Pool.Return(steepness);
            prepared.PaintMs = paintBg;
            job.Notes.Add($"sampling took {sampleMs / 1000.0:F1} s wall, blend maths {paintBg:F0} ms on a worker");

            // ---- Scatter trees, unless this tile already has its scatter ------------------------
            if (_style.Trees)
            {
                // Another terrain at the same origin may have scattered already; its list is
                // reused as is.
                if (placed == null)
                {
                    job.Phase = "scatter trees";
                    var treesStart = Slice.NowMs;
                    var scattered = new List<TreeInstance>();
                    yield return Scatter(td, original, prepared.OriginalNames, prepared.Set, tileOrigin, baseY, scattered);
                    placed = scattered;
                    _treesByTile[tileKey] = scattered;
                    prepared.TreesScattered = true;
                    prepared.TreesMs = Slice.NowMs - treesStart;
                }

                prepared.Added = placed;
            }

            // ---- Cache the result --------------------------------------------------------------
            original.Release();
            if (path != null)
                Background.Detach(
                    () => RestyleCache.Write(path, key, new RestyleCache.Entry
                    {
                        Res = res,
                        Slots = slots,
                        Textures = prepared.Textures,
                        Trees = _style.Trees ? prepared.Added : null,
                    }),
                    IslandPlugin.Log, $"Caching '{td.name}'");
        }

        /// <summary>
        /// Reads the terrain's blend maps, via the underlying textures when they can be read back and match,
        /// otherwise via the API in sliced row bands.
        /// </summary>
        private static IEnumerator ReadAlphamaps(Job job, TerrainData td, Splat splat)
        {
            int w = td.alphamapWidth;
            int h = td.alphamapHeight;
            int layers = td.alphamapLayers;
            // Four layers per RGBA texture. For example, 6 layers need 2 textures.
            int texCount = (layers + 3) / 4;
            splat.Width = w;
            splat.Height = h;
            splat.Layers = layers;
            splat.Textures = new byte[texCount][];
            for (int t = 0; t < texCount; t++)
                splat.Textures[t] = Pool.Rent<byte>(w * h * 4);

            var textures = td.alphamapTextures;
            // The direct path needs every blend-map texture readable, RGBA32 and exactly w by h;
            // anything else goes through GetAlphamaps.
            bool direct = textures != null && textures.Length == texCount
                && textures.All(texture => texture != null && texture.isReadable
                    && texture.format == TextureFormat.RGBA32 && texture.width == w && texture.height == h);

            if (direct)
            {
                for (int t = 0; t < texCount && direct; t++)
                    for (int offset = 0; offset < w * h * 4; offset += 1048576)
                    {
                        var pixels = textures[t].GetPixelData<byte>(0);
                        // A pixel buffer shorter than the map abandons the direct path; the API
                        // path below then overwrites every byte.
                        if (pixels.Length < w * h * 4)
                        {
                            direct = false;
                            break;
                        }

                        NativeArray<byte>.Copy(pixels, offset, splat.Textures[t], offset,
                            Math.Min(1048576, w * h * 4 - offset));
                        if (Slice.Over)
                            yield return null;
                    }

                // Guard against a stale readback: spot-check a few cells against GetAlphamaps.
                if (direct)
                    for (int i = 0; i < 16 && direct; i++)
                    {
                        // Sixteen spots: y steps evenly down the map while x advances by a fixed
                        // fraction wrapped modulo 1, spreading the spots across columns.
                        int x = (int)((i * 0.618034f % 1f) * (w - 1));
                        int y = (int)(((i + 0.5f) / 16f) * (h - 1));
                        var cell = td.GetAlphamaps(x, y, 1, 1);
                        for (int s = 0; s < layers; s++)
                        {
                            // Tolerance is half of one 1/255 step, so any difference beyond
                            // rounding counts as a mismatch.
                            if (Mathf.Abs(cell[0, 0, s] - splat.Get(y, x, s)) > 0.5f / 255f)
                            {
                                direct = false;
                                break;
                            }
                        }
                    }

                if (!direct)
                    IslandPlugin.Log.LogInfo(
                        $"'{td.name}': blend-map textures didn't match GetAlphamaps; reading through the API instead.");
            }

            if (direct)
            {
                job.Notes.Add($"SP1 paint {w}x{h}x{layers} copied from textures");
                yield break;
            }

            // Reads bands of about 16384 cells per call. For example, w 1024 gives 16 rows per
            // GetAlphamaps call, and a very wide map still reads one row.
            int rows = Mathf.Max(1, 16384 / w);
            for (int y = 0; y < h; y += rows)
            {
                int n = Math.Min(rows, h - y);
                var cells = td.GetAlphamaps(0, y, w, n);
                for (int r = 0; r < n; r++)
                    for (int x = 0; x < w; x++)
                    {
                        int o = ((y + r) * w + x) * 4;
                        for (int s = 0; s < layers; s++)
                        {
                            splat.Textures[s >> 2][o + (s & 3)] =
                                (byte)(Mathf.Clamp01(cells[r, x, s]) * 255f + 0.5f);
                        }
                    }

                if (Slice.Over)
                    yield return null;
            }

            job.Notes.Add($"SP1 paint {w}x{h}x{layers} read via API");
        }

        /// <summary>
        /// Fills the heightmap, sampled at cell centres, and the steepness grid when one is given. Uses one
        /// <see cref="TerrainData.GetInterpolatedHeights"/> call per row when that matches per-point sampling.
        /// </summary>
        private IEnumerator Sample(TerrainData td, int res, float[] heights, float[] steepness)
        {
            var rowBuf = new float[1, res];
            // Samples sit at cell centres. For example, with res 1024 the first u is 0.5/1024 and
            // the step is 1/1024.
            float step = 1f / res;
            float first = 0.5f / res;
            for (int y = 0; y < res; y++)
            {
                float v = (y + 0.5f) / res;
                int rowStart = y * res;

                // The comparison runs once per instance, on the first row it samples; every later
                // row and terrain reuses the verdict.
                if (_batchHeightsMatch == null)
                {
                    td.GetInterpolatedHeights(rowBuf, 0, 0, first, v, res, 1, step, 0);
                    bool match = true;
                    // Compares every max(1, res/61)th column. For example, res 1024 checks every
                    // 16th of 1024 columns, and any difference above 1e-4 falls back to per-point
                    // sampling.
                    for (int x = 0; x < res && match; x += Mathf.Max(1, res / 61))
                    {
                        match = Mathf.Abs(rowBuf[0, x] - td.GetInterpolatedHeight((x + 0.5f) / res, v)) <= 1e-4f;
                    }

                    _batchHeightsMatch = match;
                    if (!match)
                        IslandPlugin.Log.LogInfo(
                            "Batched terrain height sampling differs slightly from per-point sampling; using per-point.");
                }

                if (_batchHeightsMatch == true)
                {
                    td.GetInterpolatedHeights(rowBuf, 0, 0, first, v, res, 1, step, 0);
                    for (int x = 0; x < res; x++)
                        heights[rowStart + x] = rowBuf[0, x];
                }
                else
                {
                    for (int x = 0; x < res; x++)
                    {
                        heights[rowStart + x] = td.GetInterpolatedHeight((x + 0.5f) / res, v);
                        // Checks the slice after every 256 heights, and after every 128 steepness
                        // samples below, since the per-point calls are the slow path.
                        if ((x & 0xFF) == 0xFF && Slice.Over)
                            yield return null;
                    }
                }

                if (steepness != null)
                    for (int x = 0; x < res; x++)
                    {
                        steepness[rowStart + x] = td.GetSteepness((x + 0.5f) / res, v);
                        if ((x & 0x7F) == 0x7F && Slice.Over)
                            yield return null;
                    }

                if (Slice.Over)
                    yield return null;
            }
        }

        /// <summary>
        /// Null until Sample first compares batched and per-point heights; then holds the verdict
        /// for this instance.
        /// </summary>
        private bool? _batchHeightsMatch;

        /// <summary>
        /// Clamps to 0-1 and rounds. For example, 0.5 gives 128 and 1.2 gives 255.
        /// </summary>
        private static byte Quantize(float weight) => (byte)(Mathf.Clamp01(weight) * 255f + 0.5f);

        /// <summary>
        /// Blends the new paint: the original layers, bilinearly resampled and moved to their SP2 slots, with rock
        /// laid over steep ground, beach over low ground and the fringe in a band just above the beach.
        /// </summary>
        private static byte[][] ComputePaint(Splat original, int[] map, int rock, int beach, int fringe, int slots,
            int res, float[] heights, float[] steepness, float baseY, float seaLevel, IslandStyle style)
        {
            int texCount = (slots + 3) / 4;
            var textures = new byte[texCount][];
            for (int t = 0; t < texCount; t++)
                textures[t] = new byte[res * res * 4];

            int srcW = original.Width;
            int srcH = original.Height;
            int layers = original.Layers;
            var weights = new float[slots];
            // The slot that takes all the weight when a texel ends with no weight at all; slot 0
            // if there are no original layers.
            int fallback = map.Length != 0 ? map[0] : 0;

            for (int y = 0; y < res; y++)
            {
                float v = (y + 0.5f) / res;
                for (int x = 0; x < res; x++)
                {
                    float u = (x + 0.5f) / res;
                    int cell = y * res + x;
                    Array.Clear(weights, 0, slots);

                    // Maps the new texel centre onto the old grid. With srcW 512 and res 1024, x 0
                    // gives srcX -0.25; the cast truncates to 0 and fx clamps to 0, so edges
                    // repeat the border texel.
                    float srcX = u * srcW - 0.5f;
                    float srcY = v * srcH - 0.5f;
                    int x0 = Mathf.Clamp((int)srcX, 0, srcW - 1);
                    int y0 = Mathf.Clamp((int)srcY, 0, srcH - 1);
                    int x1 = Mathf.Min(x0 + 1, srcW - 1);
                    int y1 = Mathf.Min(y0 + 1, srcH - 1);
                    float fx = Mathf.Clamp01(srcX - x0);
                    float fy = Mathf.Clamp01(srcY - y0);
                    for (int layer = 0; layer < layers; layer++)
                    {
                        float top = Mathf.Lerp(original.Get(y0, x0, layer), original.Get(y0, x1, layer), fx);
                        float bottom = Mathf.Lerp(original.Get(y1, x0, layer), original.Get(y1, x1, layer), fx);
                        // Several original layers can map to one slot; their weights add up there.
                        weights[map[layer]] += Mathf.Lerp(top, bottom, fy);
                    }

                    // The original weight total, floored at 0.001, so rock, beach and fringe are
                    // added on the same scale as the existing paint.
                    float total = Mathf.Max(Sum(weights), 0.001f);
                    // Height above sea level in world units, so the beach and fringe bands follow
                    // the sea rather than the terrain's own origin.
                    float height = baseY + heights[cell] - seaLevel;
                    float rockWeight = rock >= 0
                        ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(style.RockSlopeFrom, style.RockSlopeTo, steepness[cell]))
                        : 0f;
                    float beachWeight = beach >= 0
                        ? (1f - Mathf.SmoothStep(0f, 1f,
                            Mathf.InverseLerp(style.BeachHeight - 1.5f, style.BeachHeight + 2f, height))) * (1f - rockWeight)
                        : 0f;
                    float fringeWeight = fringe >= 0
                        ? Mathf.Clamp01(1f - Mathf.Abs(height - (style.BeachHeight + 4f)) / 3f) * 0.6f
                            * (1f - beachWeight) * (1f - rockWeight)
                        : 0f;
                    // Scales the old paint down by what the overlays take. In the example above,
                    // keep is 0.4: old weights shrink to 0.4 of total and the fringe gets 0.6 of
                    // total, so the sum still equals total.
                    float keep = (1f - rockWeight) * (1f - beachWeight) * (1f - fringeWeight);
                    for (int s = 0; s < slots; s++)
                        weights[s] *= keep;
                    if (rock >= 0)
                        weights[rock] += total * rockWeight;
                    if (beach >= 0)
                        weights[beach] += total * beachWeight;
                    if (fringe >= 0)
                        weights[fringe] += total * fringeWeight;

                    float sum = Sum(weights);
                    int o = cell * 4;
                    for (int s = 0; s < slots; s++)
                        textures[s >> 2][o + (s & 3)] = Quantize(sum > 0f ? weights[s] / sum : s == fallback ? 1f : 0f);
                }
            }

            return textures;
        }

        /// <summary>
        /// Up to twelve texels whose paint differs from their mirrored and transposed counterparts, to check a
        /// direct write by reading them back.
        /// </summary>
        private static (int X, int Y)[] PickChecks(byte[][] textures, int res)
        {
            var found = new List<(int, int)>();
            // Tests a grid with a step of res/64, at least 1. For example, res 1024 tests every
            // 16th texel, starting half a step down and a third of a step in.
            int margin = Mathf.Max(1, res / 64);
            for (int y = margin / 2; y < res && found.Count < 12; y += margin)
                for (int x = margin / 3; x < res && found.Count < 12; x += margin)
                {
                    // A texel must differ from both its vertical mirror and its transpose, so a
                    // flipped or transposed write would fail the read-back.
                    if (Differs(textures, res, x, y, x, res - 1 - y) && Differs(textures, res, x, y, y, x))
                    {
                        found.Add((x, y));
                        // After a hit, skips four more grid rows (plus the loop's own step) so the
                        // checks spread down the map. Uniform paint can leave the list empty.
                        y += margin * 4;
                        break;
                    }
                }

            return found.ToArray();
        }

        private static bool Differs(byte[][] textures, int res, int x0, int y0, int x1, int y1)
        {
            int a = (y0 * res + x0) * 4;
            int b = (y1 * res + x1) * 4;
            foreach (var texture in textures)
                for (int c = 0; c < 4; c++)
                {
                    // Any channel differing by more than 8 of 255 counts; smaller gaps could be
                    // lost in read-back rounding.
                    if (Math.Abs(texture[a + c] - texture[b + c]) > 8)
                        return true;
                }

            return false;
        }

        private static float Sum(float[] values)
        {
            float total = 0;
            for (int i = 0; i < values.Length; i++)
                total += values[i];
            return total;
        }

        /// <summary>First layer whose name contains any of the keywords (pipe-separated, case-insensitive).</summary>
        private static int FindSlot(string[] names, string keywords)
        {
            // Null or empty keywords mean no slot, returned as -1.
            if (string.IsNullOrEmpty(keywords))
                return -1;

            // Keywords are tried in order, and for each keyword the first matching name wins, so
            // earlier keywords have priority over later ones.
            foreach (var keyword in keywords.Split('|'))
            {
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i].IndexOf(keyword.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                        return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Scatters trees over one terrain on a jittered grid: within the style's height and slope limits, off
        /// no-tree layers and kept-away areas, in noise-driven groves.
        /// </summary>
        private IEnumerator Scatter(TerrainData td, Splat original, string[] originalNames, TreeSet set,
            Vector2 tileOrigin, float baseY, List<TreeInstance> trees)
        {
            // Layers that carry no trees, matched case-insensitively by name.
            var noTreeKeys = (_style.NoTreeLayerKeywords ?? "").Split('|')
                .Where(k => k.Length > 0).ToArray();
            // Indices of original layers whose names contain any no-tree keyword; with no
            // keywords, no layer blocks trees.
            var noTreeLayers = Enumerable.Range(0, originalNames.Length)
                .Where(i => noTreeKeys.Any(k => originalNames[i].IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToArray();

            int srcW = original.Width;
            int srcH = original.Height;
            float seaLevel = GameWorld.Instance?.SeaLevel ?? 0f;
            // Spacing is converted to the normalized 0-1 range by the tile's x size. For example,
            // 8 units on a 1000-unit tile gives 0.008, about 125 by 125 candidates.
            float spacing = IslandPlugin.TreeSpacing.Value / td.size.x;
            float density = Mathf.Clamp01(IslandPlugin.TreeDensity.Value);
            // Seeded from the tile origin, so the same tile with the same inputs scatters the same
            // trees on every run.
            var random = new System.Random(4242 + Mathf.RoundToInt(tileOrigin.x * 0.37f + tileOrigin.y * 0.11f));

            int counter = 0;
            for (float gridV = spacing * 0.5f; gridV < 1f; gridV += spacing)
                for (float gridU = spacing * 0.5f; gridU < 1f; gridU += spacing)
                {
                    // Checks the slice once every 256 candidates.
                    if ((++counter & 0xFF) == 0 && Slice.Over)
                        yield return null;

                    // Jitter is up to 0.45 of a spacing either way, so neighbouring candidates
                    // never swap grid cells.
                    float u = gridU + ((float)random.NextDouble() - 0.5f) * spacing * 0.9f;
                    float v = gridV + ((float)random.NextDouble() - 0.5f) * spacing * 0.9f;
                    // Three draws per candidate happen before any rejection, so the rejection
                    // tests never shift the random sequence of later candidates.
                    float sample = (float)random.NextDouble();
                    if (u <= 0f || v <= 0f || u >= 1f || v >= 1f)
                        continue;

                    float height = baseY + td.GetInterpolatedHeight(u, v) - seaLevel;
                    if (height < _style.TreeMinHeight || height > _style.TreeMaxHeight
                        || td.GetSteepness(u, v) > _style.TreeMaxSlope)
                        continue;

                    int srcX = Mathf.Clamp((int)(u * srcW), 0, srcW - 1);
                    int srcY = Mathf.Clamp((int)(v * srcH), 0, srcH - 1);
                    bool onNoTree = false;
                    foreach (int layer in noTreeLayers)
                    {
                        // Uses the nearest original texel; a no-tree layer weighing more than 0.2
                        // there rejects the spot.
                        if (original.Get(srcY, srcX, layer) > 0.2f)
                        {
                            onNoTree = true;
                            break;
                        }
                    }

                    if (onNoTree)
                        continue;

                    var worldPos = tileOrigin + new Vector2(u * td.size.x, v * td.size.z);
                    if (_keepTreesAway(worldPos))
                        continue;

                    // Drops from 1 at sea level to 0 at TreeMaxHeight; SmoothStep clamps its
                    // input, so it never goes below 0.
                    float flatness = 1f - Mathf.SmoothStep(0f, 1f, height / _style.TreeMaxHeight);
                    float grove = Mathf.Clamp01((Mathf.PerlinNoise(worldPos.x / 375f + 11.3f,
                        worldPos.y / 375f + 7.9f) - _style.GroveThreshold) * 2.5f);
                    // Keeps the tree when sample is at most density times grove times flatness,
                    // with flatness floored at 0.35 so high ground still gets some trees.
                    if (sample > density * grove * Mathf.Max(0.35f, flatness))
                        continue;

                    int proto = _style.PickTree(height, random, set);
                    // A negative index from PickTree means no prototype suits this height, and the
                    // spot stays empty.
                    if (proto < 0)
                        continue;

                    float width = 0.8f + (float)random.NextDouble() * 0.45f;
                    trees.Add(new TreeInstance
                    {
                        prototypeIndex = proto,
                        position = new Vector3(u, 0, v),
                        widthScale = width,
                        heightScale = width * (0.9f + (float)random.NextDouble() * 0.2f),
                        rotation = (float)(random.NextDouble() * Math.PI * 2),
                        color = Color.white,
                        lightmapColor = Color.white,
                    });
                }
        }

        private IEnumerator Upload(Job job, TerrainData td, Sp2Reference reference, Prepared p, Vector2 tileOrigin)
        {
            job.Phase = "upload paint";
            int res = p.Res;
            int slots = p.Slots;
            int texCount = (slots + 3) / 4;

            double applyMs = 0;
            var previous = Slice.Unlimited;
            // Slice.Unlimited is only ever widened here, by job.Near(), and is restored in the
            // finally block once the paint upload finishes.
            Slice.Unlimited |= job.Near();
            try
            {
                var layersStart = Slice.NowMs;
                // The layers go in first; the resolution change then resizes the blend maps, and
                // the textures fetched below must already have that size to pass the direct check.
                td.terrainLayers = reference.Layers;
                td.alphamapResolution = res;
                double setsMs = Slice.NowMs - layersStart;
                yield return null;

                var writeStart = Slice.NowMs;

                // Write straight into the blend-map textures when they are readable RGBA32 of the right size.
                var textures = td.alphamapTextures;
                bool direct = textures != null && textures.Length == texCount && textures.All(texture => texture != null
                    && texture.isReadable && texture.format == TextureFormat.RGBA32 && texture.width == res && texture.height == res);
                if (direct)
                {
                    int bytes = res * res * 4;
                    for (int t = 0; t < texCount && direct; t++)
                        for (int offset = 0; offset < bytes; offset += 1048576)
                        {
                            // A destination shorter than res*res*4 bytes drops to SetAlphamaps,
                            // which rewrites the whole map.
                            var dst = textures[t].GetPixelData<byte>(0);
                            if (dst.Length < bytes)
                            {
                                direct = false;
                                break;
                            }

                            NativeArray<byte>.Copy(p.Textures[t], offset, dst, offset,
                                Math.Min(1048576, bytes - offset));
                            if (Slice.Over)
                                yield return null;
                        }

                    if (direct)
                    {
                        for (int t = 0; t < texCount; t++)
                        {
                            var applyStart = Slice.NowMs;
                            // Rebuilds mipmaps only when the texture has them, and keeps the
                            // texture readable so later direct reads and writes still work.
                            textures[t].Apply(textures[t].mipmapCount > 1, false);
                            applyMs = Math.Max(applyMs, Slice.NowMs - applyStart);
                            if (Slice.Over)
                                yield return null;
                        }

                        // After the direct write, marks the base map dirty.
                        td.SetBaseMapDirty();

                        // Read a few texels back to confirm the direct write took.
                        foreach (var (cx, cy) in p.Checks)
                        {
                            var cell = td.GetAlphamaps(cx, cy, 1, 1);
                            int o = (cy * res + cx) * 4;
                            for (int s = 0; s < slots && direct; s++)
                            {
                                // Same half-step tolerance as the read spot-check; the first texel
                                // that differs switches to SetAlphamaps for the whole map.
                                direct = Mathf.Abs(cell[0, 0, s] - p.Textures[s >> 2][o + (s & 3)] / 255f) <= 0.5f / 255f;
                            }

                            if (!direct)
                            {
                                IslandPlugin.Log.LogWarning(
                                    $"'{td.name}': direct blend-map write didn't read back as expected; using SetAlphamaps.");
                                break;
                            }
                        }
                    }
                }

                if (!direct)
                {
                    // Writes bands of about 16384 cells. The last, shorter band gets its own
                    // array, since SetAlphamaps takes the array's size as the region.
                    int bandRows = Mathf.Max(1, 16384 / res);
                    var block = new float[bandRows, res, slots];
                    for (int y = 0; y < res; y += bandRows)
                    {
                        int rows = Math.Min(bandRows, res - y);
                        if (rows != bandRows)
                            block = new float[rows, res, slots];
                        for (int row = 0; row < rows; row++)
                            for (int x = 0; x < res; x++)
                            {
                                int o = ((y + row) * res + x) * 4;
                                for (int s = 0; s < slots; s++)
                                {
                                    byte q = p.Textures[s >> 2][o + (s & 3)];
                                    // Decodes bytes with 0 and 255 exact and others nudged a
                                    // quarter step up. For example, 128 becomes about 0.50294,
                                    // which rounds back to 128.
                                    block[row, x, s] = q == 255 ? 1f : q == 0 ? 0f : (q + 0.25f) / 255f;
                                }
                            }

                        td.SetAlphamaps(0, y, block);
                        if (Slice.Over)
                            yield return null;
                    }
                }

                double wallMs = Slice.NowMs - writeStart;
                string paintLabel = p.FromCache ? "from cache" : $"computed (blend maths {p.PaintMs:F0} ms on a worker)";
                IslandPlugin.Log.LogInfo($"Repainted '{td.name}' ({res}x{res}, {paintLabel}) with SP2 textures: " +
                    string.Join(", ", p.OriginalNames.Select((n, i) => $"{n}->{reference.LayerNames[p.Map[i]].Replace("microsplat_layer_", "")}")) +
                    $". Upload: layers {setsMs:F1} ms, write {(direct ? "direct" : "SetAlphamaps")} {wallMs:F1} ms wall " +
                    $"(largest texture apply {applyMs:F1} ms).");
            }
            finally
            {
                Slice.Unlimited = previous;
            }

            // ---- Upload the trees ----------------------------------------------------------------
            if (_style.Trees)
            {
                job.Phase = "upload trees";
                yield return null;
                double treeStart = Slice.NowMs;
                var removed = new Dictionary<string, int>();
                // Original trees come first, then the scatter; both pass through the no-tree
                // zones, and ToArray fills removed before the log below reads it.
                var allTrees = OutsideZones(p.OwnTrees.Concat(p.Added), tileOrigin, td.size, removed).ToArray();
                int setResult = TreeEdits.Set(td, p.Set.Prototypes, allTrees, true, "restyle");
                double treeUploadMs = Slice.NowMs - treeStart;
                var cachedRescatter = p.TreesScattered
                    ? $"scattered over {p.TreesMs / 1000.0:F1} s wall (sliced)"
                    : p.FromCache ? "from cache" : "shared with another detail level";
                IslandPlugin.Log.LogInfo(
                    $"Scattered {p.Added.Count} trees over tile at {tileOrigin} ('{td.name}'), {cachedRescatter}; " +
                    $"set {p.Set.Prototypes.Length} prototypes and {allTrees.Length - Mathf.Max(0, setResult)} instances " +
                    $"({p.OwnTrees.Length} of them SP1's own) " +
                    (setResult < 0 ? "queued for the next frame" : $"{treeUploadMs:F1} ms") +
                    (removed.Count > 0
                        ? $"; kept {removed.Values.Sum()} off runways and their surroundings: {IslandPlugin.DescribeZones(removed)}."
                        : "."));
            }
        }

        private static void AttachMicroSplat(Terrain terrain, Sp2Reference reference)
        {
            // Copies the reference's render settings; pixel error is only ever lowered, never
            // raised.
            terrain.basemapDistance = reference.BasemapDistance;
            terrain.heightmapPixelError = Mathf.Min(terrain.heightmapPixelError, reference.PixelError);
            terrain.drawInstanced = reference.DrawInstanced;

            var microSplat = terrain.GetComponent<MicroSplatTerrain>();
            if (microSplat == null)
            {
                // Field values from the reference are copied only onto a newly added component; an
                // existing one keeps its settings.
                microSplat = terrain.gameObject.AddComponent<MicroSplatTerrain>();
                foreach (var field in reference.MicroSplatFields)
                    field.Key.SetValue(microSplat, field.Value);
                microSplat.terrain = terrain;
            }

            // Sync runs on every call, whether or not the component was just added.
            microSplat.Sync();
        }
    }
}
