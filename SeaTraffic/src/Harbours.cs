/*
 * Docked ships, quays and harbour lights for each sea-lane port are worked out on the fly, driven
 * by Tick each frame. Tick builds areas from the port set, then rasters the nearest unscanned area
 * within 30 km, one time-limited slice per frame. When an area's raster completes, Finish runs
 * FindQuays, FindTowers, LayBerths, PlaceLights and LightGameShips in that order; each step reads
 * what the one before it left on the area. Ships are then spawned or removed at each scanned
 * area's berths, depending on the player's distance. All state is static: the area list, the last
 * port list seen, the crane counter and the status text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Sea;
using UnityEngine;

namespace SeaTraffic
{
    // The harbours at the sea lanes' ports: each area is rastered in small main-thread slices (surface heights under
    // 10 m cells), its quays found where built ground drops to water, berths laid along them for docked ships, and
    // its lights placed: lamps along the quays, pier-head flashers, crane and lighthouse tops.
    internal static class Harbours
    {
        /// <summary>
        /// AreaRadius and RasterCell are in metres; the Km values are multiplied by 1000 where
        /// used. A 1200 m radius at 10 m cells gives a 240 by 240 grid of 57,600 cells. The gap
        /// between ShipsInKm and ShipsOutKm is hysteresis: ships appear inside 15 km and are
        /// removed only beyond 22 km, so a player lingering near one mark does not spawn and remove
        /// them frame after frame.
        /// </summary>
        private const float AreaRadius = 1200f, RasterCell = 10f, ScanRangeKm = 30f, ShipsInKm = 15f, ShipsOutKm = 22f;
        /// <summary>
        /// A run under 60 m (six cells) is not kept as a quay, and LayBerths uses MinQuay - 20,
        /// which is 40 m, as the shortest berth. Lamps start 20 m in from a quay end and repeat
        /// every 40 m.
        /// </summary>
        private const float MinQuay = 60f, LampSpacing = 40f;

        private static readonly List<HarbourArea> AreaList = new List<HarbourArea>();
        private static List<Port> _ports;

        public static IReadOnlyList<HarbourArea> Areas => AreaList;
        /// <summary>
        /// These totals are recomputed on every read by walking all areas.
        /// </summary>
        public static int AreasScanned => AreaList.Count(a => a.Scanned);
        public static int QuayCount => AreaList.Sum(a => a.Quays.Count);
        /// <summary>
        /// Unlike the totals, this is a running counter that only FindTowers raises and only
        /// ClearScene resets.
        /// </summary>
        public static int CraneCount { get; private set; }
        public static int LighthouseCount => AreaList.Sum(a => a.Lighthouses);
        public static int DockedShips => AreaList.Sum(a => a.Docked);
        public static int LightTotal => AreaList.Sum(a => a.LightCount);
        public static string Status { get; private set; } = "";

        /// <summary>
        /// Areas are dropped here without destroying any spawned ships. Setting _ports to null
        /// makes the next Tick rebuild the area list from SeaMap.Ports.
        /// </summary>
        public static void ClearScene()
        {
            AreaList.Clear();
            _ports = null;
            CraneCount = 0;
            Status = "";
        }

        public static void Rescan()
        {
            // Despawning must come before clearing, because it needs the berths that ClearScene
            // throws away.
            DespawnAll();
            ClearScene();
            Status = "Harbours will be mapped again.";
        }

        public static void DespawnAll()
        {
            foreach (var area in AreaList) ShipsOut(area);
        }

        /// <summary>
        /// The active flag only decides whether docked ships are wanted; scanning goes on while a
        /// local player exists.
        /// </summary>
        public static void Tick(bool active)
        {
            var scene = FlightSceneScript.Instance;
            if (scene == null || scene.LocalPlayer == null) return;
            // A new set of ports (a finished sea-lane build) gives a new set of areas; mapped areas are kept by name.
            if (!ReferenceEquals(_ports, SeaMap.Ports))
            {
                _ports = SeaMap.Ports;
                foreach (var port in _ports)
                    if (!AreaList.Any(a => a.Name == port.Name))
                        AreaList.Add(new HarbourArea { Name = port.Name, Centre = port.Position, Radius = AreaRadius });
            }
            Vector3 player = scene.LocalPlayer.GlobalPosition;
            var at = new Vector2(player.x, player.z);

            // One area is rastered at a time, nearest first, within the frame budget.
            var next = AreaList.Where(a => !a.Scanned && Vector2.Distance(a.Centre, at) < ScanRangeKm * 1000f)
                               .OrderBy(a => Vector2.Distance(a.Centre, at)).FirstOrDefault();
            if (next != null)
            {
                var sw = Stopwatch.StartNew();
                // The frame's budget is passed in as the slice's time limit in milliseconds. The
                // time reported back includes Finish when the raster completes in this slice.
                if (Scan(next, FrameBudget.Take(1f))) Finish(next);
                FrameBudget.Spend(sw.Elapsed.TotalMilliseconds);
            }

            foreach (var area in AreaList)
            {
                if (!area.Scanned) continue;
                float d = Vector2.Distance(area.Centre, at);
                // ShipsIn runs every frame while ships are wanted, but it skips berths that
                // already hold a ship.
                bool want = active && Plugin.DockedShips.Value && d < ShipsInKm * 1000f;
                if (want) ShipsIn(area);
                else if (area.ShipsOut == false && (!active || !Plugin.DockedShips.Value || d > ShipsOutKm * 1000f)) ShipsOut(area);
                // A sinking ship gives up its berth and marks it Sunk, so ShipsIn never refills
                // it. The flag outlives ShipsOut, which clears only the ship reference; the
                // sinking ship itself is not destroyed here.
                foreach (var berth in area.Berths)
                    if (berth.Ship != null && berth.Ship.Sinking) { berth.Sunk = true; berth.Ship = null; }
            }
        }

        // One slice of an area's raster; true once every cell is read.
        private static bool Scan(HarbourArea area, double budgetMs)
        {
            var grid = area.Grid;
            if (grid == null)
            {
                // Example: 2 × 1200 / 10 = 240 cells a side.
                int n = Mathf.CeilToInt(2f * area.Radius / RasterCell);
                grid = area.Grid = new RasterGrid
                {
                    Origin = area.Centre - new Vector2(area.Radius, area.Radius), Cell = RasterCell, W = n, H = n,
                    Class = new byte[n * n], Height = new float[n * n], Mask = new bool[n * n], Sources = "surface rays",
                };
            }
            var sw = Stopwatch.StartNew();
            float sea = SeaMap.SeaLevel;
            grid.Frames++;
            // Cells are read in batches of 256 between clock checks, so a slice can run over its
            // budget by up to one batch. grid.Next carries progress over to the next frame.
            while (grid.Next < grid.Class.Length && sw.Elapsed.TotalMilliseconds < budgetMs)
            {
                int end = Math.Min(grid.Class.Length, grid.Next + 256);
                for (int i = grid.Next; i < end; i++)
                {
                    Vector2 p = grid.CentreOf(i);
                    grid.Tested++;
                    // Corner cells outside the circle stay unmasked and keep the array defaults
                    // for class and height.
                    if ((p - area.Centre).magnitude > area.Radius) continue;
                    grid.Mask[i] = true;
                    grid.MaskCount++;
                    CellClass c = CellClass.Water;
                    float h = sea;
                    // Example with the sea at 0: non-terrain ground at 5 m is Quay and at 12 m is
                    // Structure. Terrain at any height above the sea is Land. A miss, or a surface
                    // at or below sea level, stays Water at sea height.
                    if (Shore.SurfaceAt(p, out float surface, out bool terrain) && surface > sea)
                    {
                        h = surface;
                        // Built ground a little above the water is quay; taller building is structure.
                        c = terrain ? CellClass.Land : surface - sea < 8f ? CellClass.Quay : CellClass.Structure;
                    }
                    grid.Class[i] = (byte)c;
                    grid.Height[i] = h;
                }
                grid.Next = end;
            }
            grid.Ms += sw.Elapsed.TotalMilliseconds;
            return grid.Next >= grid.Class.Length;
        }

        private static void Finish(HarbourArea area)
        {
            area.Scanned = true;
            Status = "";
            FindQuays(area);
            FindTowers(area);
            LayBerths(area);
            PlaceLights(area);
            LightGameShips(area);
            Plugin.Detail($"Harbour {area.Name}: {area.Grid.MaskCount} cells mapped in {area.Grid.Frames} frames ({area.Grid.Ms:F0} ms), " +
                          $"{area.Quays.Count} quays, {area.Berths.Count} berths, {area.LightCount} lights.");
        }

        // A quay edge is a straight run of quay cells whose neighbour on one side is water with room for a hull.
        private static void FindQuays(HarbourArea area)
        {
            var g = area.Grid;
            // Each entry is the direction in which the water must lie from the quay.
            var sides = new[] { (x: 1, y: 0), (x: -1, y: 0), (x: 0, y: 1), (x: 0, y: -1) };
            foreach (var n in sides)
            {
                // Runs go along the edge, perpendicular to its sea normal.
                var along = (x: Math.Abs(n.y), y: Math.Abs(n.x));
                // For an east or west normal, lines are columns and runs go along y. For a north
                // or south normal, lines are rows and runs go along x.
                int lines = along.x == 1 ? g.H : g.W, length = along.x == 1 ? g.W : g.H;
                for (int line = 0; line < lines; line++)
                {
                    int start = -1;
                    float deck = 0f;
                    // k goes one step past the end, so a run that reaches the grid border is still
                    // closed and kept.
                    for (int k = 0; k <= length; k++)
                    {
                        int x = along.x == 1 ? k : line, y = along.x == 1 ? line : k;
                        bool edge = k < length && IsQuayEdge(g, x, y, n);
                        if (edge)
                        {
                            if (start < 0) { start = k; deck = 0f; }
                            deck = Mathf.Max(deck, g.Height[y * g.W + x]);
                            continue;
                        }
                        // Example: six edge cells × 10 m = 60 m passes; five cells fail.
                        if (start >= 0 && (k - start) * g.Cell >= MinQuay)
                        {
                            Vector2 normal = new Vector2(n.x, n.y);
                            // Face turns an index along the run into a point on the line between
                            // the quay cells and the water, half a cell out along the normal.
                            // Passing k, one past the last cell, gives the far end, so A to B
                            // spans the whole run. DeckY is the highest cell height in the run.
                            Vector2 Face(int kk) => g.Origin + new Vector2(
                                (along.x == 1 ? kk : line + 0.5f) * g.Cell, (along.x == 1 ? line + 0.5f : kk) * g.Cell) + normal * g.Cell * 0.5f;
                            area.Quays.Add(new Quay { A = Face(start), B = Face(k), Normal = normal, DeckY = deck, Terrain = false });
                        }
                        start = -1;
                    }
                }
            }
        }

        private static bool IsQuayEdge(RasterGrid g, int x, int y, (int x, int y) n)
        {
            if ((CellClass)g.Class[y * g.W + x] != CellClass.Quay) return false;
            // Three cells of open water off the face: room to lie alongside.
            for (int s = 1; s <= 3; s++)
            {
                // A neighbour outside the grid counts as no water, so a quay face at the raster
                // border is never an edge.
                int wx = x + n.x * s, wy = y + n.y * s;
                if (wx < 0 || wy < 0 || wx >= g.W || wy >= g.H || (CellClass)g.Class[wy * g.W + wx] != CellClass.Water) return false;
            }
            return true;
        }

        // Tall structures: slim ones are lighthouses, broad ones cranes.
        private static void FindTowers(HarbourArea area)
        {
            var g = area.Grid;
            float sea = SeaMap.SeaLevel;
            var seen = new bool[g.Class.Length];
            for (int i = 0; i < g.Class.Length; i++)
            {
                // Only structure cells at least 15 m above the sea seed a flood fill, and the fill
                // joins four-connected cells that meet the same test.
                if (seen[i] || (CellClass)g.Class[i] != CellClass.Structure || g.Height[i] - sea < 15f) continue;
                var cells = new List<int>();
                var open = new Stack<int>();
                open.Push(i);
                seen[i] = true;
                while (open.Count > 0)
                {
                    int c = open.Pop();
                    cells.Add(c);
                    int cx = c % g.W, cy = c / g.W;
                    foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                    {
                        int nx = cx + dx, ny = cy + dy, j = ny * g.W + nx;
                        if (nx < 0 || ny < 0 || nx >= g.W || ny >= g.H || seen[j]) continue;
                        if ((CellClass)g.Class[j] != CellClass.Structure || g.Height[j] - sea < 15f) continue;
                        seen[j] = true;
                        open.Push(j);
                    }
                }
                // The light sits 1 m above the group's highest cell.
                int top = cells.OrderByDescending(c => g.Height[c]).First();
                Vector2 p = g.CentreOf(top);
                var light = new Vector3(p.x, g.Height[top] + 1f, p.y);
                // Nine cells or fewer, about 900 m², counts as slim and becomes a lighthouse. It
                // flashes on a 10 s period with a random phase, so lighthouses do not flash in
                // step. Larger groups become cranes only if their top is at least 25 m up; larger
                // groups between 15 and 25 m get no light.
                if (cells.Count <= 9)
                    area.RasterLights.Add(new HarbourLight { Position = light, Kind = LightKind.Lighthouse, Phase = UnityEngine.Random.value * 10f, Period = 10f });
                else if (g.Height[top] - sea >= 25f)
                {
                    area.RasterLights.Add(new HarbourLight { Position = light, Kind = LightKind.CraneRed });
                    area.HasCranes = true;
                    CraneCount++;
                }
            }
        }

        // Berths along each quay, as many hulls as fit end to end, each a cargo ship sized to its berth.
        private static void LayBerths(HarbourArea area)
        {
            // Seeded from a hash of the name that is the same in every run (string.GetHashCode differs per process).
            var rng = new System.Random(area.Name.Aggregate(17, (h, c) => unchecked(h * 31 + c)));
            // Ship positions get the floating-origin offset added, which puts them in the same
            // absolute frame as the grid.
            var moored = UnityEngine.Object.FindObjectsOfType<SinkableShipScript>()
                .Select(s => s.transform.position + GameWorld.Instance.FloatingOriginOffset).Select(p => new Vector2(p.x, p.z)).ToList();
            foreach (var q in area.Quays)
            {
                // A 10 m margin is kept at the start of each quay and again at its far end.
                float used = 10f;
                // The cap counts berths across the whole area, so once it is reached, later quays
                // get none.
                while (area.Berths.Count < Plugin.DockedShipsPerPort.Value)
                {
                    int seed = rng.Next();
                    float full = ShipFactory.CargoLengthForSeed(seed);
                    // Example: a 200 m quay and a 150 m ship give min(150, 200 - 10 - 10) = 150 m,
                    // a beam of about 21.4 m, and used becomes 175 m. The next try has 200 - 175 -
                    // 10 = 15 m left, which is under 40 m, so the quay is done. A berth shorter
                    // than its ship's full length scales the hull by CargoScale.
                    float length = Mathf.Min(full, q.Length - used - 10f);
                    if (length < MinQuay - 20f) break;
                    float beam = length / 7f;
                    // The hull centre stands off the face by half its beam plus 2 m of clearance.
                    Vector2 centre = q.A + q.Direction * (used + length * 0.5f) + q.Normal * (beam * 0.5f + 2f);
                    // used and the seed both advance before the moored check, so a skipped berth
                    // still takes up its stretch of quay.
                    used += length + 15f;
                    // A berth where one of the game's own ships already lies, off this face and along this stretch, is not used.
                    if (moored.Any(m => Vector2.Distance(centre, m) < length * 0.5f + 20f && Vector2.Dot(m - q.A, q.Normal) > 0f)) continue;
                    area.Berths.Add(new Berth
                    {
                        Model = ShipFactory.CargoModel, Seed = seed, CargoScale = length / full, Centre = centre, Along = q.Direction,
                        Length = length, Beam = beam, Heading = Mathf.Atan2(q.Direction.x, q.Direction.y) * Mathf.Rad2Deg,
                    });
                }
            }
        }

        /// <summary>
        /// Tower lights from FindTowers are kept; only the quay-derived kinds are cleared and laid
        /// again.
        /// </summary>
        private static void PlaceLights(HarbourArea area)
        {
            area.RasterLights.RemoveAll(l => l.Kind == LightKind.DockLamp || l.Kind == LightKind.PierRed || l.Kind == LightKind.PierGreen);
            if (Plugin.HarbourLights.Value)
                foreach (var q in area.Quays)
                {
                    for (float s = LampSpacing * 0.5f; s < q.Length; s += LampSpacing)
                    {
                        // Lamps stand 3 m back from the face on the land side, 6 m above the deck.
                        Vector2 p = q.A + q.Direction * s - q.Normal * 3f;
                        area.RasterLights.Add(new HarbourLight { Position = new Vector3(p.x, q.DeckY + 6f, p.y), Kind = LightKind.DockLamp });
                    }
                    // The pier-head lights sit 1 m inland at each end, red at A and green at B,
                    // with a 4 s period and a random phase.
                    Vector2 a = q.A - q.Normal, b = q.B - q.Normal;
                    area.RasterLights.Add(new HarbourLight { Position = new Vector3(a.x, q.DeckY + 4f, a.y), Kind = LightKind.PierRed, Phase = UnityEngine.Random.value * 4f, Period = 4f });
                    area.RasterLights.Add(new HarbourLight { Position = new Vector3(b.x, q.DeckY + 4f, b.y), Kind = LightKind.PierGreen, Phase = UnityEngine.Random.value * 4f, Period = 4f });
                }
            area.RebuildLights();
        }

        // The game's own vessels moored in the area get anchor and deck lights from their hull bounds.
        private static void LightGameShips(HarbourArea area)
        {
            foreach (var game in UnityEngine.Object.FindObjectsOfType<SinkableShipScript>())
            {
                Vector3 abs = game.transform.position + GameWorld.Instance.FloatingOriginOffset;
                if (Vector2.Distance(new Vector2(abs.x, abs.z), area.Centre) > area.Radius) continue;
                var renderers = game.GetComponentsInChildren<Renderer>(false);
                if (renderers.Length == 0) continue;
                // The union starts from the first renderer's bounds rather than a default Bounds,
                // which would drag in the origin.
                Bounds world = renderers[0].bounds;
                foreach (var r in renderers) world.Encapsulate(r.bounds);
                // The centre is moved into the ship's local space; the size is taken as it stands.
                var local = new Bounds(game.transform.InverseTransformPoint(world.center), world.size);
                // This is sea level relative to the ship's pivot: absolute sea level, less the
                // floating origin's y, less the ship's scene y.
                float seaY = SeaMap.SeaLevel - GameWorld.Instance.FloatingOriginOffset.y - game.transform.position.y;
                SeaLights.AddGameShip(game.transform, ShipLightLayout.ForGameShip(local, seaY));
            }
        }

        private static void ShipsIn(HarbourArea area)
        {
            area.ShipsOut = false;
            foreach (var berth in area.Berths)
            {
                if (berth.Ship != null || berth.Sunk) continue;
                // Seeding with the berth's stored seed gives the same ship each time the berth is
                // refilled.
                var ship = ShipFactory.Create(berth.Model, "Docked " + area.Name, new System.Random(berth.Seed), false, berth.CargoScale);
                if (ship == null) continue;
                ship.Docked = true;
                ship.Place(berth.Centre, berth.Heading, 0f);
                // Out of the inactive staging parent, keeping her world pose.
                ship.transform.SetParent(null, true);
                berth.Ship = ship;
            }
        }

        private static void ShipsOut(HarbourArea area)
        {
            area.ShipsOut = true;
            foreach (var berth in area.Berths)
            {
                // Destroy takes effect at the end of the frame; the berth's reference is cleared
                // at once so ShipsIn can refill it.
                if (berth.Ship != null) UnityEngine.Object.Destroy(berth.Ship.gameObject);
                berth.Ship = null;
            }
        }
    }
}
