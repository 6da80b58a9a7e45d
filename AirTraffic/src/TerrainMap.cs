using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Assets.Scripts.Environment.Wind;
using Unity.Collections;
using UnityEngine;

namespace AirTraffic;

// Terrain heights from the game's wind heightmap (WindHeightmapSource), read as MipLevelInfo +
// HeightmapData.
internal static class TerrainMap
{
    // Which of the heightmap's two orientations matches the runway elevations.
    private enum State { Unchecked, FlippedV, Straight, Unusable }

    /// <summary>
    /// The heightmap source this calibration belongs to. A different instance resets the state to
    /// Unchecked, so a new map is calibrated again.
    /// </summary>
    private static object _source;
    private static State _state;

    // The higher of the loaded terrain and the heightmap, or whichever of them is known.
    public static float? Height(Vector2 xz, IList<RunwayEnd> runways)
    {
        var loaded = Plugin.GroundHeight(new Vector3(xz.x, 6000f, xz.y), null, 0f, 8000f);
        float? map = null;
        try { map = MapHeight(xz, runways); }
        catch (Exception e)
        {
            Plugin.LogOnce("terrain-map", $"Can't read the terrain heightmap ({e.Message}); using loaded terrain only.");
            // Stays Unusable until a different heightmap source instance appears.
            _state = State.Unusable;
        }
        // Takes the higher height when both are known, otherwise whichever one is non-null.
        // Returns null only when both are unknown.
        return loaded is { } a && map is { } b ? Mathf.Max(a, b) : loaded ?? map;
    }

    // The map term of Height on its own.
    public static float? MapOnly(Vector2 xz, IList<RunwayEnd> runways)
    {
        try { return MapHeight(xz, runways); }
        catch (Exception e)
        {
            Plugin.LogOnce("terrain-map", $"Can't read the terrain heightmap ({e.Message}); using loaded terrain only.");
            _state = State.Unusable;
            return null;
        }
    }

    // Kept out of line so the runtime only pays for resolving WindHeightmapSource when
    // this code is actually reached.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float? MapHeight(Vector2 xz, IList<RunwayEnd> runways)
    {
        var source = WindHeightmapSource.Instance;
        if (source == null) return null;
        if (!ReferenceEquals(source, _source)) { _source = source; _state = State.Unchecked; }
        if (!source.HeightmapData.IsCreated || source.HeightmapData.Length == 0
            || !source.MipLevels.IsCreated || source.MipLevels.Length == 0) return null;
        // With fewer than three runways, Calibrate leaves the state Unchecked, so it is tried
        // again on a later call.
        if (_state == State.Unchecked) Calibrate(source, runways);
        if (_state == State.Unchecked || _state == State.Unusable) return null;
        return Sample(source, xz, _state == State.FlippedV);
    }

    // Evaluate both orientations on the runway ends' elevations.
    private static void Calibrate(WindHeightmapSource source, IList<RunwayEnd> runways)
    {
        if (runways == null || runways.Count < 3) return;
        // For every runway end: terrain height under the surveyed threshold, as the median absolute gap.
        float MedianError(bool flip)
        {
            // Ends that fall outside the map give NaN and are dropped. Gaps 2, 5 and 90 give 5;
            // with four gaps, index 2, the upper middle, is used.
            return (from e in from r in runways
                        let h = Sample(source, new Vector2(r.Threshold.x, r.Threshold.z), flip, nearestOnly: true)
                        let gap = h is { } hh ? Mathf.Abs(hh - r.Threshold.y) : float.NaN
                        where !float.IsNaN(gap)
                        select gap
                    orderby e
                    select e).ToList() is var gaps && gaps.Count >= 3 ? gaps[gaps.Count / 2] : float.MaxValue;
        }
        float flippedError = MedianError(true), straightError = MedianError(false);
        // If both errors are over 40 m, or fewer than three ends could be sampled, the map is not
        // used. A tie picks the game orientation.
        _state = Mathf.Min(flippedError, straightError) > 40f ? State.Unusable
               : flippedError <= straightError ? State.FlippedV : State.Straight;
        Plugin.Log.LogInfo($"Terrain heightmap: median runway error {flippedError:F0} m (game orientation) / {straightError:F0} m (other); " +
                           (_state == State.Unusable ? "not used." : "using " + (_state == State.FlippedV ? "game" : "other") + " orientation."));
    }

    private static float? Sample(WindHeightmapSource source, Vector2 xz, bool flipV, bool nearestOnly = false)
    {
        Vector2 worldSize = source.WorldSize;
        // Keeps the division below from blowing up on a degenerate map size.
        if (worldSize.x <= 1f || worldSize.y <= 1f) return null;
        var uv = new Vector2((xz.x - source.WorldOrigin.x) / worldSize.x, (xz.y - source.WorldOrigin.y) / worldSize.y);
        if (flipV) uv.y = 1f - uv.y;
        if (uv.x < 0f || uv.x > 1f || uv.y < 0f || uv.y > 1f) return null;
        MipLevelInfo level = source.MipLevels[0];
        var data = source.HeightmapData;
        // uv 0..1 spans posts 0..Width-1. For example, Width 1025 and uv 0.5 give px 512.
        var px = uv.x * (level.Width - 1);
        var py = uv.y * (level.Height - 1);
        int ix = Mathf.FloorToInt(px), iy = Mathf.FloorToInt(py);

        if (nearestOnly)
        {
            int nx = Mathf.Clamp(Mathf.RoundToInt(px), 0, level.Width - 1);
            int ny = Mathf.Clamp(Mathf.RoundToInt(py), 0, level.Height - 1);
            return data[level.Offset + ny * level.Width + nx];
        }

        // Highest of the 4x4 grid posts around the sample point.
        var best = float.MinValue;
        // Clamping repeats the edge posts at the map border, so the index stays inside this mip
        // level.
        for (int y = iy - 1; y <= iy + 2; y++)
            for (int x = ix - 1; x <= ix + 2; x++)
                best = Mathf.Max(best, data[level.Offset + Mathf.Clamp(y, 0, level.Height - 1) * level.Width + Mathf.Clamp(x, 0, level.Width - 1)]);
        return best;
    }
}
