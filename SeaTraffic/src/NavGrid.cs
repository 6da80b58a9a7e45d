using System;
using UnityEngine;

namespace SeaTraffic;

/// <summary>
/// A raster of the play area holding, for every cell, the distance in metres to the nearest
/// land cell. It answers whether a point or a straight run keeps a required clearance from
/// land. It also finds routes that keep that clearance: an A* search over the cells, with
/// eight directions and an octile heuristic. Corners are not cut on diagonal moves, and moves
/// through cells with little spare clearance cost more. The resulting route is then smoothed
/// into as few straight legs as the clearance allows.
/// </summary>
internal sealed partial class NavGrid
{
    public readonly Vector2 Origin;
    public readonly float Cell;
    public readonly int W;
    public readonly int H;
    public readonly int LandCells;

    /// <summary>
    /// Approximate distance in metres to the nearest land cell, one value per cell; 1e7 where
    /// the grid holds no land at all.
    /// </summary>
    private readonly float[] _clearance;

    /// <summary>
    /// One Scratch per thread, so searches on different threads never share arrays. Any grid with
    /// the same cell count reuses it on that thread.
    /// </summary>
    [ThreadStatic] private static Scratch _scratch;

    public string Summary = "";

    public NavGrid(Vector2 origin, float cell, int w, int h, bool[] land)
    {
        Origin = origin;
        Cell = cell;
        W = w;
        H = h;
        _clearance = new float[w * h];
        for (var i = 0; i < land.Length; i++)
            if (land[i])
                LandCells++;
        DistanceTransform(land);
    }

    public Vector2 Max => Origin + new Vector2(W * Cell, H * Cell);
    /// <summary>
    /// Half-open on the far edges, matching the flooring in ClearanceAt and CellOf, so a point
    /// exactly at Max lies outside.
    /// </summary>
    public bool Contains(Vector2 p) => p.x >= Origin.x && p.y >= Origin.y
                                       && p.x < Origin.x + W * Cell && p.y < Origin.y + H * Cell;

    public float ClearanceAt(Vector2 p)
    {
        var x = Mathf.FloorToInt((p.x - Origin.x) / Cell);
        var y = Mathf.FloorToInt((p.y - Origin.y) / Cell);
        // Anything off the grid counts as open water with unlimited clearance.
        if (x < 0 || y < 0 || x >= W || y >= H) return 1e7f;
        return _clearance[y * W + x];
    }

    private Vector2 CellCentre(int index) =>
        Origin + new Vector2((index % W + 0.5f) * Cell, (index / W + 0.5f) * Cell);

    private int CellOf(Vector2 p)
    {
        // Clamping snaps a point outside the grid to the nearest edge cell rather than failing.
        var x = Mathf.Clamp(Mathf.FloorToInt((p.x - Origin.x) / Cell), 0, W - 1);
        var y = Mathf.Clamp(Mathf.FloorToInt((p.y - Origin.y) / Cell), 0, H - 1);
        return y * W + x;
    }

    /// <summary>
    /// A two-pass chamfer distance transform of the land mask: straight neighbours cost one
    /// cell side, diagonal ones the side times √2.
    /// </summary>
    private void DistanceTransform(bool[] land)
    {
        var D = Cell;
        // For example, with 10 m cells a straight step adds 10 and a diagonal 14.14.
        var DD = Cell * 1.41421356f;
        var d = _clearance;
        for (var i = 0; i < d.Length; i++)
            d[i] = land[i] ? 0.0f : 1e7f;
        // With no land every cell keeps 1e7 and the edge adjustment below is skipped, so that
        // value stays exact.
        if (LandCells == 0)
            return;

        // Forward pass: each cell takes the cheapest distance carried from its
        // already-visited neighbours.
        for (var y = 0; y < H; y++)
        for (var x = 0; x < W; x++)
        {
            var i = y * W + x;
            var best = d[i];
            if (best == 0) continue;
            // Left, up-left, up and up-right are the neighbours already final in row-major order.
            if (x > 0) best = Math.Min(best, d[i - 1] + D);
            if (y > 0)
            {
                best = Math.Min(best, d[i - W] + D);
                if (x > 0) best = Math.Min(best, d[i - W - 1] + DD);
                if (x < W - 1) best = Math.Min(best, d[i - W + 1] + DD);
            }

            d[i] = best;
        }

        // Backward pass, mirrored: the same neighbours from the other side.
        for (var y = H - 1; y >= 0; y--)
        for (var x = W - 1; x >= 0; x--)
        {
            var i = y * W + x;
            var best = d[i];
            if (best == 0) continue;
            if (x < W - 1) best = Math.Min(best, d[i + 1] + D);
            if (y < H - 1)
            {
                best = Math.Min(best, d[i + W] + D);
                if (x < W - 1) best = Math.Min(best, d[i + W + 1] + DD);
                if (x > 0) best = Math.Min(best, d[i + W - 1] + DD);
            }

            d[i] = best;
        }

        // Measure from the land cell's edge rather than its centre, never below one metre.
        for (var i = 0; i < d.Length; i++)
            if (d[i] > 0) d[i] = Math.Max(1, d[i] - Cell * 0.5f);
    }

    /// <summary>
    /// Whether a straight run keeps the clearance throughout, sampled every half cell.
    /// </summary>
    public bool SegmentClear(Vector2 a, Vector2 b, float clearance)
    {
        var length = (b - a).magnitude;
        // Samples half a cell apart so a run cannot step over a one-cell strip of land. For
        // example, 35 m at 10 m cells gives 7 steps, 8 samples counting both ends.
        var steps = Mathf.Max(1, Mathf.CeilToInt(length / (Cell * 0.5f)));
        for (var i = 0; i <= steps; i++)
            if (ClearanceAt(Vector2.Lerp(a, b, i / (float)steps)) < clearance) return false;
        return true;
    }

    /// <summary>
    /// The nearest point with the required clearance — the point itself where the grid already
    /// answers for it, else the closest cell centre found by a ring search out to
    /// <paramref name="maxDistance"/>.
    /// </summary>
    public Vector2? NearestNavigable(Vector2 p, float clearance, float maxDistance)
    {
        // Points off the grid always return here, because ClearanceAt treats them as clear.
        if (ClearanceAt(p) >= clearance) return p;
        if (!Contains(p)) return null;
        var px = Mathf.FloorToInt((p.x - Origin.x) / Cell);
        var py = Mathf.FloorToInt((p.y - Origin.y) / Cell);
        // Rings are square shells one cell wide. For example, 8000 m at 10 m cells allows up to
        // 800 rings.
        var rings = Mathf.CeilToInt(maxDistance / Cell);
        for (var r = 1; r <= rings; r++)
        {
            var best = float.MaxValue;
            Vector2? found = null;
            for (var dy = -r; dy <= r; dy++)
            for (var dx = -r; dx <= r; dx++)
            {
                // Keeps only the border of the square; earlier rings already covered its interior.
                if (Math.Abs(dx) != r && Math.Abs(dy) != r) continue;
                var cx = px + dx;
                var cy = py + dy;
                Vector2 centre;
                float cellClearance;
                // Cells beyond the grid count as clear, so a point near the edge can be moved off
                // the grid.
                if (cx < 0 || cy < 0 || cx >= W || cy >= H)
                {
                    centre = Origin + new Vector2((cx + 0.5f) * Cell, (cy + 0.5f) * Cell);
                    cellClearance = 1e7f;
                }
                else
                {
                    var i = cy * W + cx;
                    centre = CellCentre(i);
                    cellClearance = _clearance[i];
                }

                if (cellClearance < clearance) continue;
                var d = (centre - p).sqrMagnitude;
                // Within one ring the closest centre wins; on a tie the first one scanned is kept.
                if (d >= best) continue;
                best = d;
                found = centre;
            }

            // The first ring holding any clear cell ends the search.
            if (found.HasValue) return found;
        }

        return null;
    }

    // --- A* search -------------------------------------------------------------------------
    //
    // 8-way neighbours with corner-cut prevention on diagonal moves, an octile-distance
    // heuristic, open set kept in a binary heap, revisits allowed where they score better,
    // and the search capped at a number of expanded cells.

    private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
    private static readonly int[] Dy = { 0, 0, 1, -1, 1, -1, 1, -1 };

    /// <summary>The search's working storage, reused from one request to the next on the same thread.</summary>
    private sealed class Scratch
    {
        public readonly float[] G;
        public readonly int[] Came;
        /// <summary>
        /// Seen and Closed hold the stamp of the search that last touched a cell, so nothing is
        /// cleared between searches. G and Came are read only where Seen matches.
        /// </summary>
        public readonly int[] Seen;
        public readonly int[] Closed;
        public int Stamp;
        public MinHeap Heap = new(4096);

        public Scratch(int n)
        {
            G = new float[n];
            Came = new int[n];
            Seen = new int[n];
            Closed = new int[n];
        }
    }
}
