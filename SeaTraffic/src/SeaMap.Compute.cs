using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace SeaTraffic
{
    // The background half of the sea-lane build: the land/water grid and the ports' anchorages, from plain inputs only.
    internal static partial class SeaMap
    {
        private static BuildResult Compute(BuildInput input)
        {
            var sw = Stopwatch.StartNew();
            float cell = input.Cell;
            var origin = new Vector2(Mathf.Floor(input.Cover.xMin / cell) * cell, Mathf.Floor(input.Cover.yMin / cell) * cell);
            int w = Mathf.Max(1, Mathf.CeilToInt((input.Cover.xMax - origin.x) / cell));
            int h = Mathf.Max(1, Mathf.CeilToInt((input.Cover.yMax - origin.y) / cell));
            var land = new bool[w * h];
            string warning = null;

            // The world heightmap decides the cells it covers; without it the main island's outline stands in.
            if (input.Wind != null)
            {
                float seaTest = input.Sea - ShallowDepth;
                for (int z = 0; z < h; z++)
                    for (int x = 0; x < w; x++)
                    {
                        float? height = WindHeight(input, origin + new Vector2((x + 0.5f) * cell, (z + 0.5f) * cell));
                        if (height.HasValue && height.Value > seaTest) land[z * w + x] = true;
                    }
            }
            else if (input.Cover.Overlaps(MainIsland))
            {
                Mark(land, origin, cell, w, h, new Obstacle { Name = "Main island" }, MainIsland);
                warning = "The world heightmap isn't readable; the sea lanes use the loaded terrain and the main island's outline.";
            }

            // Sampled terrain is the truth where it was read; the obstacles go after it, as places to keep off even where
            // the terrain read sea.
            foreach (var t in input.Tiles) ApplyTile(t, land, origin, cell, w, h);
            foreach (var o in input.Obstacles) Mark(land, origin, cell, w, h, o, null);

            var grid = new NavGrid(origin, cell, w, h, land);
            int anchored = 0;
            foreach (var port in input.Ports)
            {
                // Ports beyond this grid have no anchorage until a grid covers them.
                if (!grid.Contains(port.Position)) continue;
                port.Anchorage = grid.NearestNavigable(port.Position, input.Clearance, input.Clearance + 8000f);
                if (port.Anchorage.HasValue) anchored++;
            }
            grid.Summary = $"{w}×{h} cells of {cell:F0} m, {grid.LandCells} land, {input.Tiles.Count} terrain tile(s)" +
                           (input.Wind != null ? ", world heightmap" : "") +
                           $", {input.Obstacles.Count} obstacle(s), {anchored} of {input.Ports.Count} ports reachable";
            return new BuildResult { Grid = grid, Ports = input.Ports, Obstacles = input.Obstacles, Warning = warning, Ms = sw.Elapsed.TotalMilliseconds };
        }
    }
}
