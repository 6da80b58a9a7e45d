using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ClassicIslands.Core;
using UnityEngine;

namespace Maywar
{
    /// <summary>
    /// The ground under the Cochran copy: levelled to the pad's height within <see cref="Pad"/> m of a runway centre
    /// line and blended back to the island's own ground over <see cref="Blend"/> m, with trees kept off it. The
    /// footprint is the copy's runway geometry, so the weights need no Unity calls and are safe on a worker.
    /// </summary>
    internal sealed class AirportGround
    {
        private const float Pad = 150f;
        private const float Blend = 250f;
        private const float TreeMargin = 50f;

        private static readonly (string label, Vector2 a, Vector2 b, string ea, string eb)[] RunwayList = CochranAirport.Runways();

        private readonly Dictionary<int, (int cx, int cy, float height)[]> _levelled = new Dictionary<int, (int, int, float)[]>();

        /// <summary>The ground of that copy; its footprint comes from the copy's runway geometry.</summary>
        public AirportGround(CochranAirport airport) { }

        /// <summary>The levelling needs no precomputed grid: the weights come straight from the runway geometry.</summary>
        public bool HasGrid { get; private set; }

        public IEnumerator EnsureGrid(Transform group, Vector2 tileOrigin, float cell, string cacheDir)
        {
            HasGrid = true;
            yield break;
        }

        /// <summary>Metres from p to the nearest runway centre line, and that runway's label.</summary>
        private static float Distance(Vector2 p, out string runway)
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

        public bool OnFootprint(Vector2 p) => Distance(p, out _) <= Pad;

        /// <summary>1 on the footprint, easing to 0 at Blend metres beyond it.</summary>
        public float LevellingWeight(Vector2 p) => 1f - Geometry.SmoothStep01((Distance(p, out _) - Pad) / Blend);

        public string NoTreeZone(Vector2 p) => Distance(p, out var runway) <= Pad + TreeMargin ? "runway " + runway : null;

        public static bool NearAirport(CochranAirport airport, Vector2 p) => Distance(p, out _) <= Pad + Blend;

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

        public IEnumerator Reshape(Terrain terrain, Vector2 tileOrigin, Transform group, bool urgent, string cacheDir)
        {
            var td = terrain.terrainData;
            int res = td.heightmapResolution;
            var size = td.size;
            float cell = size.x / (res - 1);
            float reach = Pad + Blend;
            var ends = RunwayList.SelectMany(r => new[] { r.a, r.b }).ToArray();
            int x0 = Mathf.Clamp(Mathf.FloorToInt((ends.Min(e => e.x) - reach - tileOrigin.x) / cell), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((ends.Max(e => e.x) + reach - tileOrigin.x) / cell), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((ends.Min(e => e.y) - reach - tileOrigin.y) / cell), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((ends.Max(e => e.y) + reach - tileOrigin.y) / cell), 0, res - 1);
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
            yield return Background.Run(() =>
            {
                for (int z = 0; z < h; z++)
                    for (int x = 0; x < w; x++)
                    {
                        float weight = LevellingWeight(tileOrigin + new Vector2((x0 + x) * cell, (z0 + z) * cell));
                        if (weight <= 0f) continue;
                        float original = tileY + heights[z, x] * size.y;
                        float next = Mathf.Lerp(original, CochranAirport.Level, weight);
                        if (Mathf.Abs(next - original) < 0.002f) continue;
                        heights[z, x] = Mathf.Clamp01((next - tileY) / size.y);
                        deepest = Mathf.Max(deepest, original - next);
                        highest = Mathf.Max(highest, next - original);
                        changed.Add((x0 + x, z0 + z));
                    }
            }, null);

            if (changed.Count > 0)
            {
                td.SetHeightsDelayLOD(x0, z0, heights);
                td.SyncHeightmap();
            }
            int stride = Mathf.Max(1, changed.Count / 48);
            _levelled[td.GetInstanceID()] = changed.Where((c, i) => i % stride == 0).Take(48)
                .Select(c => (c.cx, c.cy, td.GetHeight(c.cx, c.cy))).ToArray();
            IslandPlugin.Log.LogInfo($"Maywar airport: levelled {changed.Count} heights on '{td.name}' to the {CochranAirport.Level:F0} m " +
                                     $"plateau (deepest cut {deepest:F1} m, highest fill {highest:F1} m){(urgent ? ", at once" : "")}.");
        }
    }
}
