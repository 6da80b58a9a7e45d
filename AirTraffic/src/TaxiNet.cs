/*
 * Maps the ground around an airfield's runways onto a grid and plans taxi routes across it. Build
 * runs as a coroutine spread over frames. It turns runway ends into centreline segments, sizes a
 * grid under a cell budget and raycasts down once per cell to classify it. It then derives two
 * distance maps and picks stands, and sets Ready only after all of that. Solve runs on a worker
 * task and only reads those grid arrays. It runs A* on them, then straightens, smooths, densifies
 * and height-blends the route, and writes points and runway holds back into the TaxiRequest.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Logging;
using UnityEngine;
using Assets.Scripts;
using Assets.Scripts.Craft;

namespace AirTraffic
{
    /// <summary>
    /// Ground layout around an airfield. The area around the runways is rasterised, and the physics scene
    /// is asked once per cell what lies under it. Terrain counts as grass and any other flat static surface
    /// as paved. Anything standing well above the surface makes the cell an obstacle. Stands are picked
    /// from open pavement. Taxi routes are planned on the grid with A*, then thinned, smoothed and given
    /// heights and runway holds.
    /// </summary>
    internal sealed class TaxiNet
    {
        /// <summary>
        /// Cell codes kept in _type. None is left for cells with no hit at all, a surface far below
        /// the runway, or a surface too steep to count.
        /// </summary>
        private const byte None = 0, Grass = 1, Paved = 2, Obstacle = 3;

        // Half-width of the strip counted as belonging to a runway (for holds).
        private const float AreaHalf = 62f;
        // Half-width of the runway core that routes only cross when they must.
        private const float CoreHalf = 32f;
        /// <summary>
        /// The grid reaches this many metres past the bounding box of all runway segments on every
        /// side.
        /// </summary>
        private const float Margin = 600f;
        // Something this far above the surface makes the cell an obstacle.
        private const float ObstacleHeight = 2f;
        // Hits further than this above the runway height are not taken as surface.
        private const float LevelAbove = 5f;
        /// <summary>
        /// Cap on _w * _h. Build grows the cell size from 10 m in 2 m steps until the grid fits.
        /// For example, a 4200 m by 1200 m box gives 420 x 120 = 50400 cells at 10 m, which already
        /// fits.
        /// </summary>
        private const int MaxCells = 160000;

        /// <summary>
        /// Filled by FindStands, which stops at 8.
        /// </summary>
        public readonly List<Stand> Stands = new List<Stand>();
        /// <summary>
        /// One end per runway when Reciprocal links are set. The index plus one is what _rw stores,
        /// and _segments shares the same order.
        /// </summary>
        public readonly List<RunwayEnd> Runways = new List<RunwayEnd>();
        /// <summary>
        /// Ready is set only after the grid, both distance maps and the stands exist. Usable needs
        /// at least 100 paved cells.
        /// </summary>
        public bool Ready, Usable;
        public string Airport, Summary = "";
        public List<RunwayEnd> Ends;
        public int RouteFailures;
        /// <summary>Game time the grid finished building.</summary>
        public float BuiltAt;

        /// <summary>
        /// Per runway: threshold xz, far end xz, length, threshold height, and far-end height (the
        /// reciprocal threshold's height, or the threshold's own height without one).
        /// </summary>
        private readonly List<(Vector2, Vector2, float, float, float)> _segments =
            new List<(Vector2, Vector2, float, float, float)>();
        /// <summary>
        /// Shared by every Probe call. RaycastNonAlloc reports at most 24 hits into it.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[24];

        /// <summary>
        /// Cells are indexed c = j * _w + i. Vector2 .y fields on the grid stand for world z.
        /// </summary>
        private int _w, _h;
        private float _cell;
        private Vector2 _origin;                       // centre of cell 0
        private byte[] _type;
        private float[] _y;
        /// <summary>
        /// Orthogonal steps add 3 and diagonal steps add 4, so 3 means one cell away.
        /// </summary>
        private ushort[] _dObs;                        // Chamfer distance transforms, in thirds of a cell
        private ushort[] _dPave;
        private byte[] _rw;                            // 1 + runway index, 0 outside every runway strip
        private byte[] _core;                          // inside a runway core

        /// <summary>
        /// Outer edges of the grid, half a cell beyond the outermost cell centres.
        /// </summary>
        public Vector2 Min => _origin - Vector2.one * (_cell / 2f);
        public Vector2 Max => _origin + new Vector2(_w, _h) * _cell - Vector2.one * (_cell / 2f);
        /// <summary>
        /// Strictly inside the grid, and false until Build has finished.
        /// </summary>
        public bool Covers(Vector3 p) => Ready && p.x > Min.x && p.x < Max.x && p.z > Min.y && p.z < Max.y;

        /// <summary>
        /// Probing pauses for a frame each time 1.5 ms of work has passed. It quits without setting
        /// Ready if GameWorld.Instance disappears in between.
        /// </summary>
        public IEnumerator Build(List<RunwayEnd> ends, List<Vector3> startLocations)
        {
            yield return null;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var budget = System.Diagnostics.Stopwatch.StartNew();
            Ends = ends;

            foreach (var e in ends)
            {
                // An end is skipped only when its reciprocal was added before it. Ends without a
                // Reciprocal are each added as their own runway.
                if (e.Reciprocal != null && Runways.Contains(e.Reciprocal)) continue;
                Runways.Add(e);
                // Without a known far end the length is capped at 1.5 km.
                float len = e.FarEndKnown ? e.Length : Mathf.Min(e.Length, 1500f);
                var far = e.Threshold + e.Forward * len;
                _segments.Add((new Vector2(e.Threshold.x, e.Threshold.z),
                               new Vector2(far.x, far.z), len, e.Threshold.y,
                               e.Reciprocal != null ? e.Reciprocal.Threshold.y : e.Threshold.y));
            }

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var s in _segments)
            {
                minX = Mathf.Min(minX, Mathf.Min(s.Item1.x, s.Item2.x)); maxX = Mathf.Max(maxX, Mathf.Max(s.Item1.x, s.Item2.x));
                minY = Mathf.Min(minY, Mathf.Min(s.Item1.y, s.Item2.y)); maxY = Mathf.Max(maxY, Mathf.Max(s.Item1.y, s.Item2.y));
            }
            // With no runway ends the bounds stay at the float extremes, so callers pass at least
            // one end.
            minX -= Margin; minY -= Margin; maxX += Margin; maxY += Margin;

            _cell = 10f;
            while (Mathf.CeilToInt((maxX - minX) / _cell) * Mathf.CeilToInt((maxY - minY) / _cell) > MaxCells)
                _cell += 2f;
            _w = Mathf.CeilToInt((maxX - minX) / _cell);
            _h = Mathf.CeilToInt((maxY - minY) / _cell);
            // Cell 0 sits half a cell in from the minimum corner, so CellCentre and Cell both
            // round against cell centres.
            _origin = new Vector2(minX + _cell / 2f, minY + _cell / 2f);

            int n = _w * _h;
            _type = new byte[n]; _y = new float[n]; _rw = new byte[n]; _core = new byte[n];

            int paved = 0, grass = 0, obstacles = 0;
            for (int j = 0; j < _h; j++)
                for (int i = 0; i < _w; i++)
                {
                    if (budget.Elapsed.TotalMilliseconds > 1.5)
                    {
                        yield return null;
                        budget.Restart();
                        if (GameWorld.Instance is null) yield break;
                    }

                    int c = j * _w + i;
                    var p = CellCentre(i, j);

                    float refY = RefHeight(p, out int which, out float across, out float along, out float length);
                    // Runway strip: within 62 m of the centreline, from 60 m before the threshold
                    // to 60 m past the far end. The core test below is narrower: 32 m, and 10 m
                    // beyond each end.
                    if (which >= 0 && across < AreaHalf && along > -60f && along < length + 60f)
                        _rw[c] = (byte)(which + 1);
                    if (which >= 0 && across < CoreHalf && along > -10f && along < length + 10f)
                        _core[c] = 1;

                    Probe(p, refY, out _type[c], out _y[c]);
                    switch (_type[c])
                    {
                        case Paved: paved++; break;
                        case Grass: grass++; break;
                        case Obstacle: obstacles++; break;
                    }
                }

            if (GameWorld.Instance is null) yield break;
            // Both maps read the finished _type array, so they must follow the probe loop. _dObs
            // is the distance to the nearest obstacle cell. _dPave is the distance to the nearest
            // non-paved cell, which is 0 on anything not paved.
            _dObs = Chamfer(c => _type[c] == Obstacle);
            yield return null;
            _dPave = Chamfer(c => _type[c] != Paved);
            yield return null;

            // FindStands reads both distance maps, so it comes after them.
            FindStands(startLocations);

            Usable = paved >= 100;
            Ready = true;
            BuiltAt = Time.time;
            Summary = Usable
                ? $"{_w}x{_h} cells of {_cell:F0} m: {paved} paved, {grass} grass, {obstacles} obstacles, {Stands.Count} stands"
                : $"no usable taxiways found ({paved} paved cells)";

            Plugin.Log.LogInfo($"Ground traffic at {Airport}: {Summary} ({watch.Elapsed.TotalSeconds:F1} s)." +
                               (Usable ? "" : " Departures there start on the runway as before."));
        }

        private Vector2 CellCentre(int i, int j) => _origin + new Vector2(i * _cell, j * _cell);

        /// <summary>
        /// The height of the nearest runway centreline at a point, interpolated between its thresholds,
        /// together with which runway that is and where across and along it the point lies.
        /// </summary>
        private float RefHeight(Vector2 p, out int runway, out float across, out float along, out float length)
        {
            // With no segments it returns height 0 and runway -1, and across stays at MaxValue.
            runway = -1; across = float.MaxValue; along = 0; length = 0;
            float result = 0;
            for (int r = 0; r < _segments.Count; r++)
            {
                var s = _segments[r];
                var d = s.Item2 - s.Item1;
                float len = Mathf.Max(d.magnitude, 1f);
                var u = d / len;
                // aAlong is not clamped. It is negative before the threshold and greater than len
                // past the far end, which is what the strip tests in Build compare against.
                float aAlong = Vector2.Dot(p - s.Item1, u);
                float t = Mathf.Clamp01(aAlong / len);
                float aAcross = (s.Item1 + d * t - p).magnitude;
                // The closest clamped segment wins, the first one on ties. Its height is lerped
                // between the two end heights at the clamped t.
                if (aAcross < across)
                {
                    across = aAcross; runway = r; along = aAlong; length = len;
                    result = Mathf.Lerp(s.Item4, s.Item5, t);
                }
            }
            if (runway >= 0)
            {
                var s = _segments[runway];
                var d = s.Item2 - s.Item1;
                // Perpendicular distance from the infinite line rather than the clamped segment.
                var u = d / Mathf.Max(d.magnitude, 1f);
                // Past an end this gives a smaller across than the clamped distance. For example,
                // a point 100 m beyond the far end and 20 m to the side gets across 20 and along
                // len + 100.
                across = Mathf.Abs(u.x * (p.y - s.Item1.y) - u.y * (p.x - s.Item1.x));
            }
            return result;
        }

        /// <summary>
        /// What's under a cell. One ray goes down from well above the runway height. The highest static hit
        /// that is no more than LevelAbove over that height counts as the surface. Traffic, moving bodies
        /// and aircraft are ignored. Terrain is grass, and any other level surface is paved. Anything
        /// standing higher above the surface, or hits only above the surface band, make an obstacle.
        /// </summary>
        private static void Probe(Vector2 p, float refY, out byte type, out float y)
        {
            type = None;
            y = refY;
            var gw = GameWorld.Instance;
            if (gw is null) return;
            var origin = gw.FloatingOriginOffset;

            // The ray starts 60 m above the reference height and runs 140 m, so it reaches 80 m
            // below it. World positions are shifted by the floating origin, and hit heights are
            // shifted back.
            Vector3 start = new Vector3(p.x, refY + 60f, p.y) - origin;
            int count = Physics.RaycastNonAlloc(start, Vector3.down, Hits, 140f, ~0,
                                                QueryTriggerInteraction.Ignore);

            float bestH = float.MinValue;
            float highest = float.MinValue;
            Collider best = null;
            Vector3 bestNormal = Vector3.up;
            for (int i = 0; i < count; i++)
            {
                var h = Hits[i];
                var c = h.collider;
                // Each slot is cleared as it is read, so the buffer keeps no collider references
                // between calls.
                Hits[i] = default;                     // the static buffer would keep references otherwise
                if (c == null || PathFlyer.IsTraffic(c)) continue;
                var rb = c.attachedRigidbody;
                if (rb != null && !rb.isKinematic) continue;
                if (c.GetComponentInParent<AircraftScript>() != null) continue;

                float hy = h.point.y + origin.y;
                highest = Mathf.Max(highest, hy);
                // Hits above the band only raise highest. Among the rest, the highest one becomes
                // the surface.
                if (hy > refY + LevelAbove || hy <= bestH) continue;
                bestH = hy; best = c; bestNormal = h.normal;
            }

            if (best == null)
            {
                // Hits existed, but all of them were above the band.
                if (highest > float.MinValue) type = Obstacle;
                return;
            }
            y = bestH;
            // A surface more than 8 m below the runway height keeps its height but stays None.
            if (bestH < refY - 8f) return;
            if (highest > bestH + ObstacleHeight)
            {
                type = Obstacle;
                return;
            }
            // A normal with y below 0.94 (a slope of roughly 20 degrees or more) leaves the cell
            // None.
            if (bestNormal.y < 0.94f) return;
            type = IsTerrain(best) ? Grass : Paved;
        }

        private static bool IsTerrain(Collider c) =>
            c != null && c.GetType().Name == "TerrainCollider";

        /// <summary>
        /// Two-pass 3-4 chamfer transform. Source cells start at 0 and all others at 60000. The
        /// first pass pulls from left and upper neighbours, and the second from right and lower
        /// ones. A cell two steps sideways from a source ends at 6 and one diagonal step at 4.
        /// Without any source cell every value stays 60000.
        /// </summary>
        private ushort[] Chamfer(Func<int, bool> source)
        {
            int n = _w * _h;
            var d = new ushort[n];
            for (int i = 0; i < n; i++) d[i] = source(i) ? (ushort)0 : (ushort)60000;

            for (int j = 0; j < _h; j++)
                for (int i = 0; i < _w; i++)
                {
                    int c = j * _w + i;
                    int a = d[c];
                    if (i > 0) a = Math.Min(a, d[c - 1] + 3);
                    if (j > 0)
                    {
                        a = Math.Min(a, d[c - _w] + 3);
                        if (i > 0) a = Math.Min(a, d[c - _w - 1] + 4);
                        if (i < _w - 1) a = Math.Min(a, d[c - _w + 1] + 4);
                    }
                    // Capping at 60000 keeps the sum within ushort range.
                    d[c] = (ushort)Math.Min(a, 60000);
                }
            for (int j = _h - 1; j >= 0; j--)
                for (int i = _w - 1; i >= 0; i--)
                {
                    int c = j * _w + i;
                    int a = d[c];
                    if (i < _w - 1) a = Math.Min(a, d[c + 1] + 3);
                    if (j < _h - 1)
                    {
                        a = Math.Min(a, d[c + _w] + 3);
                        if (i < _w - 1) a = Math.Min(a, d[c + _w + 1] + 4);
                        if (i > 0) a = Math.Min(a, d[c + _w - 1] + 4);
                    }
                    d[c] = (ushort)Math.Min(a, 60000);
                }
            return d;
        }

        /// <summary>
        /// Metres from this cell's centre to the near edge of the nearest obstacle cell. With 10 m
        /// cells, a distance of 9 gives 30 - 5 = 25 m.
        /// </summary>
        private float ObstacleMetres(int c) => _dObs[c] / 3f * _cell - _cell / 2f;

        // ------------------------------------------------------------------ stands

        private void FindStands(List<Vector3> startLocations)
        {
            // Paved cells off the runways and well inside the pavement, 22-65 m from the nearest obstacle.
            // Cells nearer to buildings rank higher.
            var found = new List<(int, float)>();
            for (int c = 0; c < _type.Length; c++)
            {
                // _dPave below 9 means within three cells of a non-paved cell.
                if (_type[c] != Paved || _rw[c] != 0 || _dPave[c] < 9) continue;
                float m = ObstacleMetres(c);
                if (m < 22f || m > 65f) continue;
                var p = CellCentre(c % _w, c / _w);

                // Nothing within 110 m of a runway or of its extension out to 400 m.
                RefHeight(p, out _, out float across, out float along, out float length);
                if (across < 110f && along > -400f && along < length + 400f)
                    continue;

                if (startLocations != null && startLocations.Any(s =>
                    new Vector2(s.x - p.x, s.z - p.y).magnitude < 130f)) continue;

                // Score is minus the clearance plus a per-cell jitter of 0 to 4.95. Nearer
                // obstacles rank higher, and equal cells are ordered the same way on every build.
                found.Add((c, -m + (Hash(c) % 100) * 0.05f));
            }

            // Spread them out: at least 55 m apart.
            foreach (var f in found.OrderByDescending(x => x.Item2))
            {
                int c = f.Item1;
                if (Stands.Count >= 8) break;
                var p = CellCentre(c % _w, c / _w);
                if (Stands.Any(s => new Vector2(s.Ground.x - p.x, s.Ground.z - p.y).magnitude < 55f)) continue;

                // Stands face the nearest obstacle cell. A cell with none within 80 m is skipped.
                float heading = NearestObstacleHeading(c, 80f);
                if (float.IsNaN(heading)) continue;

                Stands.Add(new Stand
                {
                    Airport = Airport,
                    Ground = new Vector3(p.x, _y[c], p.y),
                    Heading = heading,
                    FitHalfSpan = ObstacleMetres(c) - 3f,
                    Label = $"{Airport} stand {Stands.Count + 1}"
                });
            }
        }

        private float NearestObstacleHeading(int c, float radius)
        {
            int ci = c % _w, cj = c / _w;
            // Searches a square of n cells each way, where n is radius over cell size rounded up,
            // and ranks by squared cell distance. The first nearest cell in row order wins.
            int n = Mathf.CeilToInt(radius / _cell);
            float best = float.MaxValue;
            Vector2 dir = Vector2.zero;
            for (int j = Math.Max(0, cj - n); j <= Math.Min(_h - 1, cj + n); j++)
                for (int i = Math.Max(0, ci - n); i <= Math.Min(_w - 1, ci + n); i++)
                {
                    if (_type[j * _w + i] != Obstacle) continue;
                    float d = (i - ci) * (i - ci) + (j - cj) * (j - cj);
                    if (d < best) { best = d; dir = new Vector2(i - ci, j - cj); }
                }
            // A zero direction happens only when the cell itself is an obstacle.
            if (best == float.MaxValue || dir.sqrMagnitude < 0.5f) return float.NaN;
            // Degrees clockwise from +z toward +x, wrapped to 0-360, matching Forward.
            return Mathf.Repeat(Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg, 360f);
        }

        /// <summary>
        /// Scrambles the cell index into a non-negative int. FindStands only uses it modulo 100.
        /// </summary>
        private static int Hash(int c) => (int)(unchecked((uint)c * 0x9E3779B1u) >> 8) & 0x7FFFFFFF;

        // ------------------------------------------------------------------ routing

        private bool Cell(Vector3 p, out int c)
        {
            // Rounds to the nearest cell centre. c is written even when the point is outside, so
            // callers index with it only after checking the return value.
            int i = Mathf.RoundToInt((p.x - _origin.x) / _cell);
            int j = Mathf.RoundToInt((p.z - _origin.y) / _cell);
            c = j * _w + i;
            return i >= 0 && j >= 0 && i < _w && j < _h;
        }

        /// <summary>The runway whose strip a point lies in, if any.</summary>
        public RunwayEnd RunwayAt(Vector3 p)
        {
            if (!Ready || !Cell(p, out int c) || _rw[c] == 0) return null;
            return Runways[_rw[c] - 1];
        }

        public bool Fits(Vector3 p, float halfSpan, bool grass)
        {
            if (!Ready || !Cell(p, out int c)) return false;
            // Requires at least 1.5 m beyond halfSpan to the nearest obstacle. Solve uses the same
            // clearance rule.
            return (_type[c] == Paved || (grass && _type[c] == Grass)) && ObstacleMetres(c) >= halfSpan + 1.5f;
        }

        /// <summary>Height of the paved/grass surface at a point, NaN off it.</summary>
        public float GroundAt(Vector3 p)
        {
            if (!Ready || !Cell(p, out int c) || _type[c] == None || _type[c] == Obstacle) return float.NaN;
            return _y[c];
        }

        /// <summary>
        /// Solve indexes the grid arrays without checking Ready, so this is called only after Build
        /// completes. Done is set in every case, and Error carries any failure message.
        /// </summary>
        public void SolveAsync(TaxiRequest q) =>
            Task.Run(() =>
            {
                try { Solve(q); }
                catch (Exception e) { q.Error = "route planning failed: " + e.Message; }
                finally { q.Done = true; }
            });

        private void Solve(TaxiRequest q)
        {
            int n = _w * _h;
            var blocked = new bool[n];
            foreach (var d in q.Discs)
            {
                // Bounding box of the circle clips to grid cells; the distance test then rounds the
                // corners off the square it came from.
                float r = d.z + q.HalfSpan + 2f;
                int ci = Mathf.RoundToInt((d.x - _origin.x) / _cell);
                int cj = Mathf.RoundToInt((d.y - _origin.y) / _cell);
                int rc = Mathf.CeilToInt(r / _cell);
                for (int j = Math.Max(0, cj - rc); j <= Math.Min(_h - 1, cj + rc); j++)
                    for (int i = Math.Max(0, ci - rc); i <= Math.Min(_w - 1, ci + rc); i++)
                    {
                        var cd = CellCentre(i, j) - new Vector2(d.x, d.y);
                        if (cd.magnitude < r) blocked[j * _w + i] = true;
                    }
            }

            float clearance = q.HalfSpan + 1.5f;

            // Straight legs off the start and goal along their headings, where the ground allows them.
            var a = q.Start; var z = q.Goal;
            var (entry, exit) = (a, z);
            bool fromLeg = false, toLeg = false;
            // The straight legs run HalfLength + 12 m from the start and goal. The check skips the
            // first half of the aircraft length. For HalfLength 20, the checked stretch is from 10
            // m to 32 m.
            float leg = q.HalfLength + 12f;
            if (!float.IsNaN(q.StartHeading))
            {
                var t = a + Forward(q.StartHeading) * leg;
                if (PassableLine(a + Forward(q.StartHeading) * (q.HalfLength * 0.5f), t)) { entry = t; fromLeg = true; }
            }
            if (!float.IsNaN(q.GoalHeading))
            {
                var t = z - Forward(q.GoalHeading) * leg;
                if (PassableLine(t, z - Forward(q.GoalHeading) * (q.HalfLength * 0.5f))) { exit = t; toLeg = true; }
            }

            // Each endpoint may snap up to 9 cells away to the nearest passable cell.
            int start = Snap(entry, p => Passable(p), 9);
            int goal = Snap(exit, p => Passable(p), 9);
            if (start < 0) { q.Error = "no taxiway near the start"; return; }
            if (goal < 0) { q.Error = "no taxiway near the destination"; return; }

            var g = new float[n];
            var prev = new int[n];
            var closed = new bool[n];
            for (int i = 0; i < n; i++) { g[i] = float.MaxValue; prev[i] = -1; }
            var h = new Heap();
            int gi = goal % _w;
            int gj = goal / _w;
            g[start] = 0f;
            h.Push(H(start), start);

            int expanded = 0; bool found = false;
            while (h.Count > 0)
            {
                int c = h.Pop();
                // Pushes are never updated in place, so older duplicate entries are discarded here
                // once their cell is closed.
                if (closed[c]) continue;
                closed[c] = true;
                if (c == goal) { found = true; break; }
                // Stops after as many expansions as there are cells.
                if (++expanded > n) break;                 // no progress possible

                int ci = c % _w, cj = c / _w;
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        if (di == 0 && dj == 0) continue;
                        int ni = ci + di, nj = cj + dj;
                        if (ni < 0 || nj < 0 || ni >= _w || nj >= _h) continue;
                        int nc = nj * _w + ni;
                        if (closed[nc] || !Passable(nc)) continue;
                        // Height step limit: with 10 m cells, 1.5 + 0.3 = 1.8 m orthogonally and
                        // about 2.42 m diagonally.
                        if (Mathf.Abs(_y[nc] - _y[c]) > 0.15f * _cell * (di != 0 && dj != 0 ? 1.414f : 1f) + 0.3f)
                            continue;   // no steeper than pavement would ever be made

                        float d = (di != 0 && dj != 0 ? 1.414f : 1f) * _cell;
                        // Dearer near the pavement's edge, on a runway core and on grass.
                        float adjacency = 1 + 1.5f / (1 + _dPave[nc] / 3f);
                        float cost = d * adjacency * (_core[nc] != 0 ? 5f : 1f) * (_type[nc] == Grass ? 3f : 1f);
                        float ng = g[c] + cost;
                        if (ng >= g[nc]) continue;
                        g[nc] = ng; prev[nc] = c;
                        // Every step costs at least its plain length and H is the octile distance,
                        // so H never overestimates the remaining cost.
                        h.Push(ng + H(nc), nc);
                    }
            }

            if (!found) { q.Error = "no taxi route"; return; }

            var cells = new List<int>();
            // The start cell's prev stays -1, which ends the walk.
            for (int c = goal; c >= 0; c = prev[c]) cells.Add(c);
            cells.Reverse();

            // Greedy line of sight: keep the cell chain but let a segment skip ahead while the straight
            // between its endpoints stays over passable surface, off the runway cores and across no more
            // runway strips than the endpoints themselves.
            var chain = new List<int> { cells[0] };
            // From each kept cell, looks up to 40 cells ahead and takes the farthest one in line
            // of sight. It always advances at least one cell. When start equals goal the chain is
            // that single cell.
            for (int i = 0, best = 0; i < cells.Count - 1; i = best)
            {
                best = i + 1;
                for (int j = Math.Min(cells.Count - 1, i + 40); j > i + 1; j--)
                    if (LineOfSight(cells[i], cells[j])) { best = j; break; }
                chain.Add(cells[best]);
            }

            var points = new List<Vector3> { a };
            if (fromLeg) points.Add(entry);
            foreach (int c in chain) points.Add(WayPoint(c));
            if (toLeg) points.Add(exit);
            points.Add(z);
            // The After point, when present, is appended beyond the goal. It becomes the route's
            // last point and sets the final height.
            if (q.HasAfter) points.Add(q.After);

            // Kill micro-steps, then soften the corners a line of cells turns at.
            var sparse = new List<Vector3> { points[0] };
            // Points closer than 0.8 of a cell to the last kept point are dropped. The final point
            // is always kept.
            for (int i = 1; i < points.Count; i++)
            {
                if (i != points.Count - 1)
                {
                    var seg = new Vector2(points[i].x - sparse[sparse.Count - 1].x, points[i].z - sparse[sparse.Count - 1].z);
                    if (seg.magnitude < _cell * 0.8f) continue;
                }
                sparse.Add(points[i]);
            }

            // Two corner-cutting passes. Each pass replaces every inner corner with points a
            // quarter and three quarters along the adjoining segments, and keeps both ends.
            for (int pass = 0; pass < 2 && sparse.Count > 2; pass++)
            {
                var smooth = new List<Vector3> { sparse[0] };
                for (int i = 0; i < sparse.Count - 1; i++)
                {
                    var cp = sparse[i]; var np = sparse[i + 1];
                    if (i > 0) smooth.Add(Vector3.Lerp(cp, np, 0.25f));
                    if (i < sparse.Count - 2) smooth.Add(Vector3.Lerp(cp, np, 0.75f));
                }
                smooth.Add(sparse[sparse.Count - 1]);
                sparse = smooth;
            }

            // A point every 4 m or less.
            var dense = new List<Vector3>();
            for (int i = 0; i < sparse.Count - 1; i++)
            {
                var cp = sparse[i]; var np = sparse[i + 1];
                var seg = new Vector2(np.x - cp.x, np.z - cp.z);
                // A 10 m segment gets 3 steps of about 3.3 m. The last point is added once after
                // the loop.
                int steps = Mathf.Max(1, Mathf.CeilToInt(seg.magnitude / 4f));
                for (int s = 0; s < steps; s++) dense.Add(Vector3.Lerp(cp, np, s / (float)steps));
            }
            dense.Add(sparse[sparse.Count - 1]);

            // Heights from the grid, carried over cells that aren't surface; the ends keep their own.
            var heights = new float[dense.Count];
            for (int i = 0; i < dense.Count; i++)
            {
                float gy = Cell(dense[i], out int c) && (_type[c] == Paved || _type[c] == Grass)
                         ? _y[c] : float.NaN;
                // Points over None or Obstacle cells take the previous point's height. The first
                // point falls back to its own height.
                heights[i] = float.IsNaN(gy) ? (i > 0 ? heights[i - 1] : dense[i].y) : gy;
            }
            heights[0] = a.y;
            heights[heights.Length - 1] = dense[dense.Count - 1].y;

            // Average over seven points, then blend in from the end heights over the first and last four.
            var smoothed = new float[heights.Length];
            for (int i = 0; i < heights.Length; i++)
            {
                float sum = 0; int count = 0;
                for (int k = Math.Max(0, i - 3); k <= Math.Min(heights.Length - 1, i + 3); k++) { sum += heights[k]; count++; }
                smoothed[i] = sum / count;
            }
            for (int i = 0; i < dense.Count; i++)
            {
                // t is 0 at each end and reaches 1 four points in. Point 2 is half end height,
                // half smoothed. The first half blends from the start height and the second half
                // from the final height.
                float t = Mathf.Clamp01(Mathf.Min(i, dense.Count - 1 - i) / 4f);
                float end = i < dense.Count / 2 ? heights[0] : heights[heights.Length - 1];
                dense[i] = new Vector3(dense[i].x, Mathf.Lerp(end, smoothed[i], t), dense[i].z);
            }

            // A hold 2 m short of every point where the route enters a runway strip.
            var holds = new List<TaxiHold>();
            float along = 0f;
            // The strip the route starts in counts as already entered, so it gets no hold.
            int current = Cell(dense[0], out int hc) ? _rw[hc] : 0;
            TaxiHold open = null;
            for (int i = 1; i < dense.Count; i++)
            {
                var stepV = new Vector2(dense[i].x - dense[i - 1].x, dense[i].z - dense[i - 1].z);
                float step = stepV.magnitude;
                along += step;
                int sr = Cell(dense[i], out int sc) ? _rw[sc] : 0;
                if (open != null)
                {
                    if (sr == current) open.Inside += step;
                    else open = null;
                }
                // Moving from no strip, or straight from one strip into another, opens a hold. Its
                // S is the distance travelled before this step minus 2 m, clamped at 0. Inside
                // grows while the route stays in that strip.
                if (sr != 0 && sr != current)
                {
                    open = new TaxiHold { S = Mathf.Max(0f, along - step - 2f), Runway = Runways[sr - 1], Inside = step };
                    holds.Add(open);
                }
                current = sr;
            }

            q.Points = dense;
            q.Holds = holds;

            bool Passable(int c)
            {
                if (c < 0 || c >= n || blocked[c]) return false;
                // Paved, but not the outermost pavement unless grass is allowed too.
                if (_type[c] == Paved ? _dPave[c] < 6 && !q.Grass : !(q.Grass && _type[c] == Grass)) return false;
                return ObstacleMetres(c) >= clearance;
            }

            bool PassableLine(Vector3 u, Vector3 v)
            {
                float dist = new Vector2(v.x - u.x, v.z - u.z).magnitude;
                // Samples every half cell, both ends included.
                int steps = Mathf.Max(1, Mathf.CeilToInt(dist / (_cell * 0.5f)));
                for (int s = 0; s <= steps; s++)
                    if (!Cell(Vector3.Lerp(u, v, s / (float)steps), out int c) || !Passable(c)) return false;
                return true;
            }

            float H(int c)
            {
                int di = Math.Abs(c % _w - gi), dj = Math.Abs(c / _w - gj);
                // Octile distance to the goal cell, in metres.
                return (Math.Max(di, dj) + 0.4142f * Math.Min(di, dj)) * _cell;
            }

            Vector3 WayPoint(int c)
            {
                var p = CellCentre(c % _w, c / _w);
                return new Vector3(p.x, _y[c], p.y);
            }

            // Samples from just past u through v. The line may enter a runway core only if one of
            // its ends lies in a core. It may change strips only once, and only when u and v lie
            // in different strips. Leaving a strip and coming back into it counts as two changes.
            bool LineOfSight(int u, int v)
            {
                var p0 = WayPoint(u); var p1 = WayPoint(v);
                float dist = new Vector2(p1.x - p0.x, p1.z - p0.z).magnitude;
                int steps = Mathf.Max(1, Mathf.CeilToInt(dist / (_cell * 0.5f)));
                int changes = 0, rw = _rw[u];
                bool core = _core[u] != 0 || _core[v] != 0;
                for (int s = 1; s <= steps; s++)
                {
                    if (!Cell(Vector3.Lerp(p0, p1, s / (float)steps), out int c) || !Passable(c)) return false;
                    if (!core && _core[c] != 0) return false;       // no shortcuts over a runway
                    if (_rw[c] != rw) { changes++; rw = _rw[c]; }
                }
                return changes <= (_rw[u] != _rw[v] ? 1 : 0);
            }
        }

        private static Vector3 Forward(float heading)
        {
            // Heading 0 points along +z and 90 along +x.
            float r = heading * Mathf.Deg2Rad;
            return new Vector3((float)Math.Sin(r), 0f, (float)Math.Cos(r));
        }

        /// <summary>The cell at a point if passable, else the nearest passable one within the radius; -1 if none.</summary>
        private int Snap(Vector3 p, Func<int, bool> passable, int radius)
        {
            if (!Cell(p, out int c)) return -1;
            if (passable(c)) return c;
            int ci = c % _w, cj = c / _w;
            int result = -1;
            float best = float.MaxValue;
            // Scans a square of radius cells each way. The nearest by squared cell distance wins,
            // the first one in row order on ties.
            for (int j = Math.Max(0, cj - radius); j <= Math.Min(_h - 1, cj + radius); j++)
                for (int i = Math.Max(0, ci - radius); i <= Math.Min(_w - 1, ci + radius); i++)
                {
                    int k = j * _w + i;
                    if (!passable(k)) continue;
                    float d = (i - ci) * (i - ci) + (j - cj) * (j - cj);
                    if (d < best) { best = d; result = k; }
                }
            return result;
        }

        /// <summary>
        /// Binary min-heap on the first tuple value. Duplicate cells are allowed.
        /// </summary>
        private sealed class Heap
        {
            readonly List<(float, int)> _items = new List<(float, int)>();
            public int Count => _items.Count;

            public void Push(float f, int c)
            {
                _items.Add((f, c));
                int i = _items.Count - 1;
                while (i > 0)
                {
                    int parent = (i - 1) >> 1;
                    if (_items[parent].Item1 <= _items[i].Item1) break;
                    var tmp = _items[parent]; _items[parent] = _items[i]; _items[i] = tmp;
                    i = parent;
                }
            }

            /// <summary>
            /// Pop assumes a non-empty heap. Solve checks Count before each call.
            /// </summary>
            public int Pop()
            {
                int result = _items[0].Item2, last = _items.Count - 1;
                // The last item moves to the root and sifts down toward the smaller child until
                // neither child is smaller.
                _items[0] = _items[last]; _items.RemoveAt(last);
                int i = 0;
                while (true)
                {
                    int l = 2 * i + 1, r = l + 1, best = i;
                    if (l < _items.Count && _items[l].Item1 < _items[best].Item1) best = l;
                    if (r < _items.Count && _items[r].Item1 < _items[best].Item1) best = r;
                    if (best == i) break;
                    var tmp = _items[best]; _items[best] = _items[i]; _items[i] = tmp;
                    i = best;
                }
                return result;
            }
        }
    }
}
