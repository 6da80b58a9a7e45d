using System;
using System.Collections.Generic;
using Assets.Scripts;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace SeaTraffic;

// Shore and water probing: rays against static colliders plus direct sampling
// of the scene's terrains.
internal static class Shore
{
    /// <summary>
    /// Counts probes since the last ClearScene.
    /// </summary>
    public static long Rays { get; private set; }  // for the perf log

    private const float RayTop = 300f;
    private const float RayBelow = 80f;

    /// <summary>
    /// One buffer shared by every probe, so calls must not overlap.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[64];
    private static readonly Func<Collider, bool> Counts = c => KindOf(c) != IgnoreKind;
    // Collider classification cache, keyed by instance id.
    private static readonly Dictionary<int, byte> Kinds = new();
    private const byte IgnoreKind = 0, TerrainKind = 1, StructureKind = 2;

    /// <summary>
    /// Instance ids belong to the loaded scene, so the cache is dropped. A zero timestamp makes the
    /// next Terrains() call rebuild the list.
    /// </summary>
    public static void ClearScene()
    {
        Kinds.Clear();
        _terrains = new List<Terrain>();
        _nextTerrainList = 0f;
        Rays = 0L;
    }

    private static byte KindOf(Collider c)
    {
        var id = c.GetInstanceID();
        if (Kinds.TryGetValue(id, out var k)) return k;
        if (c is TerrainCollider) k = TerrainKind;
        // Dynamic bodies are not shore.
        else if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) k = IgnoreKind;
        // Neither are ship hulls, kinematic ones included.
        else if (c.GetComponentInParent<Ship>() != null) k = IgnoreKind;
        else
        {
            var size = c.bounds.size;
            // A collider spanning more than 6000 m on both X and Z is not counted as a structure.
            k = size.x > 6000f && size.z > 6000f ? IgnoreKind : StructureKind;
        }
        // Caps memory. The whole cache is dropped at once and then refilled as colliders are met
        // again.
        if (Kinds.Count > 20000) Kinds.Clear();
        Kinds[id] = k;
        return k;
    }

    // Nearest accepted hit along the ray. When the hit buffer fills up, the
    // ray is instead walked with single casts, each starting just past the
    // previous hit, so the walk terminates.
    public static bool NearestHit(Vector3 origin, Vector3 dir, float length,
        RaycastHit[] buffer, Func<Collider, bool> accept, out RaycastHit nearest)
    {
        nearest = default;
        if (length <= 0f) return false;
        // Hits come back unordered. A full buffer may mean some were cut off, so that case falls
        // through to the walk below.
        var count = Physics.RaycastNonAlloc(origin, dir, buffer, length, ~0, QueryTriggerInteraction.Ignore);
        if (count < buffer.Length)
        {
            var found = false;
            for (var i = 0; i < count; i++)
            {
                var h = buffer[i];
                if (h.collider == null) continue;
                // Farther hits are skipped before accept runs, which saves classifying them.
                if (found && h.distance >= nearest.distance) continue;
                if (!accept(h.collider)) continue;
                nearest = h;
                found = true;
            }
            return found;
        }
        var advanced = 0f;
        // The walk stops after at most 128 casts. Each recast starts 0.05 m past the last hit, so
        // it cannot hit the same face again at distance zero.
        for (var pierce = 0; pierce < 128 && advanced < length; pierce++)
        {
            if (!Physics.Raycast(origin + dir * advanced, dir, out var h, length - advanced,
                ~0, QueryTriggerInteraction.Ignore)) return false;
            if (h.collider != null && accept(h.collider))
            {
                // Make the distance relative to the original origin.
                h.distance += advanced;
                nearest = h;
                return true;
            }
            advanced += h.distance + 0.05f;
        }
        return false;
    }

    private static List<Terrain> _terrains = new();
    private static float _nextTerrainList;
    private static List<Terrain> Terrains()
    {
        if (Time.time >= _nextTerrainList)
        {
            // The list is rebuilt at most every 3 s. If that fails, it stays empty until the next
            // rebuild.
            _nextTerrainList = Time.time + 3f;
            try { _terrains = SeaMap.AllTerrains(); }
            catch (Exception) { _terrains = new List<Terrain>(); }
        }
        return _terrains;
    }

    // Distance along dir to the nearest shore, 'length' if clear. skip leaves
    // the first skip metres of the ray out of this judgement.
    public static float Reach(Vector3 from, Vector3 dir, float length, float skip)
    {
        var reach = length;
        // When skip covers the whole ray, it is reported clear.
        if (length <= skip) return reach;
        Rays++;
        if (NearestHit(from + dir * skip, dir, length - skip, Hits, Counts, out var h))
            reach = Mathf.Min(reach, h.distance + skip);
        // Terrains are walked only up to the range already found.
        var a = from;
        var b = from + dir * reach;
        var minX = Mathf.Min(a.x, b.x);
        var maxX = Mathf.Max(a.x, b.x);
        var minZ = Mathf.Min(a.z, b.z);
        var maxZ = Mathf.Max(a.z, b.z);
        foreach (var t in Terrains())
        {
            if (t == null || t.terrainData == null) continue;
            var o = t.transform.position;
            var size = t.terrainData.size;
            if (maxX < o.x || minX > o.x + size.x || maxZ < o.z || minZ > o.z + size.z) continue;
            // Samples fall at skip+20, then every 40 m below reach. For example, skip 10 and reach
            // 100 sample at 30 and 70. Land thinner than a step can pass unseen.
            for (var d = skip + 20f; d < reach; d += 40f)
            {
                var p = from + dir * d;
                if (p.x < o.x || p.z < o.z || p.x > o.x + size.x || p.z > o.z + size.z) continue;
                // A point counts as shore once the terrain is at or above the ray's height there.
                if (t.SampleHeight(p) + o.y <= p.y) continue;
                reach = d;
                break;
            }
        }
        return reach;
    }

    // Surface height at a world XZ point, corrected for the floating origin;
    // terrain tells whether the surface is terrain. Returns false when the
    // world is unavailable or nothing lies under the point.
    public static bool SurfaceAt(Vector2 p, out float height, out bool terrain)
    {
        height = float.NegativeInfinity;
        terrain = false;
        var world = GameWorld.Instance;
        if (world is null) return false;
        var off = world.FloatingOriginOffset;
        var sea = SeaMap.SeaLevel;
        // The ray starts RayTop above sea in floating-origin space and runs 380 m, down to 80 m
        // below sea.
        var origin = new Vector3(p.x - off.x, sea - off.y + RayTop, p.y - off.z);
        Rays++;
        if (NearestHit(origin, Vector3.down, RayTop + RayBelow, Hits, Counts, out var h))
        {
            // Add the offset back to return a world height.
            height = h.point.y + off.y;
            terrain = KindOf(h.collider) == TerrainKind;
            return true;
        }
        // Fall back to sampling the terrains directly.
        var xz = new Vector3(p.x - off.x, 0f, p.y - off.z);
        foreach (var t in Terrains())
        {
            if (t == null || t.terrainData == null) continue;
            var o = t.transform.position;
            var size = t.terrainData.size;
            if (xz.x < o.x || xz.z < o.z || xz.x > o.x + size.x || xz.z > o.z + size.z) continue;
            height = t.SampleHeight(xz) + o.y + off.y;
            terrain = true;
            return true;
        }
        return false;
    }

    // Water depth at a point. With nothing under the point, the nav grid's
    // clearance decides: open sea, shallow water or land.
    public static float Depth(Vector2 p)
    {
        var sea = SeaMap.SeaLevel;
        // Positive means water above the surface, and negative means land.
        if (SurfaceAt(p, out var h, out _)) return sea - h;
        var grid = SeaMap.Grid;
        if (grid == null) return 100f;
        var clearance = grid.ClearanceAt(p);
        // Grid fallback: clearance of 250 or more counts as 100 m deep, any other positive
        // clearance as 2 m, and none as land.
        if (clearance >= 250f) return 100f;
        return clearance > 0f ? 2f : -1f;
    }

    public static bool IsWater(Vector2 p, float depth) => Depth(p) >= depth;

    public static bool SegmentWater(Vector2 a, Vector2 b, float depth, float step = 40f)
    {
        // For example, 130 m at step 40 gives 4 checks 32.5 m apart. Steps are at least 10 m and
        // checks at most 48, so long segments are sampled sparsely. Point a itself is never
        // checked.
        var n = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / Mathf.Max(10f, step)), 1, 48);
        for (var i = 1; i <= n; i++)
            if (!IsWater(Vector2.Lerp(a, b, (float)i / n), depth)) return false;
        return true;
    }

    public static bool RingWater(Vector2 p, float radius, float depth)
    {
        for (var i = 0; i < 8; i++)
        {
            var a = i * 45f * Mathf.Deg2Rad;
            // Bearings run clockwise from +Z in 45° steps.
            if (!IsWater(p + new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * radius, depth)) return false;
        }
        return true;
    }

    // Nearest shore, 8 bearings to maxDistance. Returns the surface point and
    // the outward bearing. beach is true when low terrain follows the shore
    // point.
    public static bool NearestShore(Vector2 p, float maxDistance, float step,
        out Vector2 shore, out Vector2 direction, out bool beach)
    {
        direction = shore = default;
        beach = false;
        var best = float.MaxValue;
        var sea = SeaMap.SeaLevel;
        for (var i = 0; i < 8; i++)
        {
            var a = i * 45f * Mathf.Deg2Rad;
            var dir = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
            // The d < best condition stops later bearings at the nearest shore found so far.
            for (var d = step; d <= maxDistance && d < best; d += step)
            {
                var q = p + dir * d;
                // A surface within 0.5 m below sea level already counts as shore.
                if (!SurfaceAt(q, out var h, out var terrain) || h < sea - 0.5f) continue;
                best = d;
                shore = q;
                direction = dir;
                var b = terrain;
                // A beach needs low terrain 40 m past the shore and ground under sea+16 at 120 m.
                // When a probe finds nothing, the earlier verdict stands.
                if (b && SurfaceAt(q + dir * 40f, out var h1, out var t1)) b = t1 && h1 < sea + 5f;
                if (b && SurfaceAt(q + dir * 120f, out var h2, out _)) b = h2 < sea + 16f;
                beach = b;
                break;
            }
        }
        return best < float.MaxValue;
    }
}
