using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeaTraffic;

internal sealed partial class NavGrid
{
    /// <summary>The shortest navigable route between two points, or null where none is found.</summary>
    public List<Vector2> FindPath(Vector2 from, Vector2 to, float clearance)
    {
        // Both ends are first moved onto navigable points up to 8000 m away; if either fails,
        // there is no route.
        var start = NearestNavigable(from, clearance, 8000f);
        var goal = NearestNavigable(to, clearance, 8000f);
        if (start == null || goal == null) return null;

        // A straight run that keeps the clearance needs no search.
        if (SegmentClear(start.Value, goal.Value, clearance))
            return Finish(new List<Vector2> { start.Value, goal.Value }, from, to, clearance);

        // An end outside the grid enters it at the first point along the line to the other end.
        var fromEntry = Contains(start.Value) ? start.Value : EntryPoint(start.Value, goal.Value, clearance);
        var toEntry = Contains(goal.Value) ? goal.Value : EntryPoint(goal.Value, start.Value, clearance);
        // The start cell is never tested for clearance, and Search exempts the goal cell.
        var cells = AStar(CellOf(fromEntry), CellOf(toEntry), clearance);
        if (cells == null) return null;
        // Each entry point sits between its off-grid end and the cell centres, so the legs outside
        // the grid are straight.
        var path = new List<Vector2> { start.Value };
        if (fromEntry != start.Value) path.Add(fromEntry);
        foreach (var i in cells) path.Add(CellCentre(i));
        if (toEntry != goal.Value) path.Add(toEntry);
        path.Add(goal.Value);
        // Every cell centre becomes a waypoint; Smooth then drops those that a straight run can
        // skip.
        return Finish(Smooth(path, clearance), from, to, clearance);
    }

    /// <summary>
    /// The first point of the segment toward <paramref name="towards"/> that lies inside the
    /// grid, moved to the nearest navigable point. Where the whole segment is outside the grid,
    /// its last point stands.
    /// </summary>
    private Vector2 EntryPoint(Vector2 outside, Vector2 towards, float clearance)
    {
        var answer = outside;
        var length = (towards - outside).magnitude;
        // One sample per cell length along the line.
        var steps = Mathf.Max(1, Mathf.CeilToInt(length / Cell));
        for (var i = 1; i <= steps; i++)
        {
            var p = Vector2.Lerp(outside, towards, i / (float)steps);
            // If no navigable point lies within 4000 m of the first inside sample, the last
            // outside sample stands.
            if (Contains(p)) return NearestNavigable(p, clearance, 4000f) ?? answer;
            answer = p;
        }

        return answer;
    }

    private List<Vector2> Finish(List<Vector2> path, Vector2 from, Vector2 to, float clearance)
    {
        // The caller's start replaces the snapped one only where the run from it to the next
        // waypoint stays clear. A one-point route tests the run to that point.
        if (path.Count > 0 && path[0] != from && SegmentClear(from, path.Count > 1 ? path[1] : path[0], clearance))
            path[0] = from;
        var end = path.Count - 1;
        // The same applies at the end. A one-point route keeps its point here.
        if (end > 0 && path[end] != to && SegmentClear(path[end - 1], to, clearance))
            path[end] = to;
        return path;
    }

    /// <summary>
    /// String pull: from each kept point, jump to the farthest later point it can reach in a
    /// straight clear run, so the route is as few straight legs as the clearance allows.
    /// </summary>
    private List<Vector2> Smooth(List<Vector2> points, float clearance)
    {
        // Expects at least one point. The first and last points always survive.
        var output = new List<Vector2> { points[0] };
        var anchor = 0;
        var last = points.Count - 1;

        // Each anchor is tested at doubling distances, then the last clear one is refined by
        // bisection toward the first that failed.
        while (anchor < last)
        {
            // The next point is accepted without a test, so each pass advances at least one and
            // the loop stops on the last point. For example, if runs to +2 and +4 are clear and +8
            // fails, bisection works between 4 and 8.
            var good = anchor + 1;
            var step = 2;
            while (anchor + step <= last && SegmentClear(points[anchor], points[anchor + step], clearance))
            {
                good = anchor + step;
                step *= 2;
            }

            var lo = good;
            // When doubling ran past the end, hi is capped at last and that point was never
            // tested.
            var hi = Math.Min(last, anchor + step);
            while (hi - lo > 1)
            {
                var mid = (lo + hi) / 2;
                if (SegmentClear(points[anchor], points[mid], clearance)) lo = mid;
                else hi = mid;
            }

            // Bisection never probes hi itself, so this catches a clear run to that untested cap.
            if (hi != lo && hi <= last && SegmentClear(points[anchor], points[hi], clearance)) lo = hi;
            output.Add(points[lo]);
            anchor = lo;
        }

        return output;
    }

    /// <summary>Search cap in cells expanded.</summary>
    private const int SearchCap = 600000;

    /// <summary>
    /// Start and goal must be cell indices within W * H.
    /// </summary>
    private List<int> AStar(int start, int goal, float clearance)
    {
        var size = W * H;
        var sc = _scratch;
        // Reallocated when this grid's cell count differs from the last grid searched on this
        // thread.
        if (sc == null || sc.G.Length != size) _scratch = sc = new Scratch(size);
        if (sc.Stamp >= int.MaxValue - 1)
        {
            // Reset the visit stamps before they wrap round.
            Array.Clear(sc.Seen, 0, size);
            Array.Clear(sc.Closed, 0, size);
            sc.Stamp = 0;
        }

        // Stamps start at 1, so the zeroed arrays of a new Scratch read as untouched.
        var stamp = ++sc.Stamp;
        var g = sc.G;
        var came = sc.Came;
        var seen = sc.Seen;
        var closed = sc.Closed;
        var open = sc.Heap;
        open.Clear();
        try
        {
            return Search(sc, stamp, g, came, seen, closed, open, start, goal, clearance);
        }
        finally
        {
            // Release a heap that grew very large rather than keep it for later searches.
            if (open.Capacity > 524288) sc.Heap = new MinHeap(4096);
        }
    }

    private List<int> Search(Scratch sc, int stamp, float[] g, int[] came, int[] seen, int[] closed,
        MinHeap open, int start, int goal, float clearance)
    {
        var goalX = goal % W;
        var goalY = goal / W;
        // Cells with less than this clearance cost up to three times their length.
        var comfortable = clearance * 2.5f;
        g[start] = 0;
        seen[start] = stamp;
        came[start] = -1;
        open.Push(Heuristic(start % W, start / W, goalX, goalY), start);
        var expanded = 0;
        while (open.Count > 0)
        {
            var cell = open.Pop();
            // A cell can sit in the heap several times once a cheaper route reaches it; the stale
            // copies are skipped here.
            if (closed[cell] == stamp) continue;
            // The goal is recognised when popped, not when pushed, so its cost is final.
            if (cell == goal)
            {
                var path = new List<int>();
                for (var c = goal; c != -1; c = came[c]) path.Add(c);
                path.Reverse();
                return path;
            }

            closed[cell] = stamp;
            // After SearchCap expansions the search gives up, and FindPath reports that as no
            // route.
            if (++expanded > SearchCap) return null;
            var cx = cell % W;
            var cy = cell / W;
            for (var d = 0; d < 8; d++)
            {
                var x = cx + Dx[d];
                var y = cy + Dy[d];
                if (x < 0 || y < 0 || x >= W || y >= H) continue;
                var ni = y * W + x;
                if (closed[ni] == stamp) continue;
                var nc = _clearance[ni];
                // The goal cell is exempt from the clearance test.
                if (nc < clearance && ni != goal) continue;

                // Diagonal moves may not cut a corner: both orthogonal cells must be clear.
                if (d >= 4 && (_clearance[cy * W + x] < clearance || _clearance[y * W + cx] < clearance)) continue;
                // The penalty grows linearly from 1 at `comfortable` to 3 at the bare clearance.
                float penalty = nc >= comfortable ? 1f : 1f + 2f * (1f - (nc - clearance) / (comfortable - clearance));
                var step = (d < 4 ? Cell : Cell * 1.41421356f) * penalty;
                var tg = g[cell] + step;
                // Keeps the earlier cost unless the new one is strictly lower.
                if (seen[ni] == stamp && tg >= g[ni]) continue;
                g[ni] = tg;
                seen[ni] = stamp;
                came[ni] = cell;
                open.Push(tg + Heuristic(x, y, goalX, goalY), ni);
            }
        }

        return null;
    }

    /// <summary>Octile distance in metres.</summary>
    private float Heuristic(int x, int y, int gx, int gy)
    {
        var dx = Math.Abs(x - gx);
        var dy = Math.Abs(y - gy);
        // For example, dx 5 and dy 2 give Cell × 5.83. Penalties never fall below 1, so this never
        // overestimates the remaining cost.
        return Cell * (Math.Max(dx, dy) + 0.41421357f * Math.Min(dx, dy));
    }
}
