using System;
using System.Collections.Generic;
using System.Reflection;
using Assets.Scripts.Environment.Roads;
using UnityEngine;

namespace NightTraffic
{
    /// <summary>
    /// The lane graph the cars drive on and the street lights stand along, read from the game's road
    /// network (RoadNetworkWaypoints._roads: segments of a road type, each a line of waypoints) or from
    /// other mods' road lines. Built on a worker thread: no Unity object is touched, only the plain
    /// data. Positions are relative to the network's transform. Roads meet where their waypoints meet:
    /// a waypoint within a few metres of another road's waypoint joins it.
    /// </summary>
    internal sealed class RoadGraph
    {
        /// <summary>One road of another mod's island, in the anchor's frame.</summary>
        public sealed class Line
        {
            public string Id;
            public string Type;
            public float Width;
            public int Lanes;
            public float SpeedMph;
            public Vector3[] Points;
            public bool Lit;
        }

        private const float JoinRadius = 3f, JoinHeight = 2f, TurnShare = 0.35f, CellSize = 400f;
        private const float MphToMetres = 0.44704f;

        private static readonly FieldInfo RoadsField =
            typeof(RoadNetworkWaypoints).GetField("_roads", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>False when this game version has no readable road list.</summary>
        public static bool CanRead => RoadsField != null;

        /// <summary>The game's road segments, or null while the network has none loaded.</summary>
        public static IList<RoadNetworkWaypoints.RoadSegment> Segments(RoadNetworkWaypoints network)
        {
            if (ReferenceEquals(network, null) || RoadsField == null) return null;
            return RoadsField.GetValue(network) as IList<RoadNetworkWaypoints.RoadSegment>;
        }

        public RoadNetworkWaypoints Source { get; private set; }
        public string Report { get; private set; }
        public int SegmentCount => SegType.Length;
        public int WaypointCount => Pos.Length;
        public float RoadKm { get; private set; }
        public float TrafficKm { get; private set; }
        public float TrafficScale { get; private set; } = 1f;

        // Spawn weights: metres of lane per edge (its first waypoint), cumulative and ascending.
        public double SpawnTotal { get; private set; }
        public double[] SpawnCumulative;
        public int[] SpawnEdge;

        // Per waypoint.
        public Vector3[] Pos, Right;
        public int[] Next, Prev, Seg, ConnStart, ConnCount;

        // Per connection: where a car arriving at a waypoint (in ConnForReverse's direction) may go on.
        public int[] ConnTarget, ConnLane;
        public bool[] ConnForReverse, ConnReversed;
        public float[] ConnProbability;

        // Per segment.
        public string[] SegType;
        public int[] SegFirst, SegId;
        public float[] SegHalfWidth, SegSpeed, SegLane1;
        public bool[] SegOneWay;
        public bool[] SegLit;
        private float[] _segLane0;

        // Road metres per 400 m cell, relative to the median cell; towns as (x, y, z, radius).
        private Dictionary<long, float> _cells;
        private float _reference = 1f;
        private List<Vector4> _towns;

        /// <summary>Reads the game's network; null when none of its roads carries traffic.</summary>
        public static RoadGraph Build(RoadNetworkWaypoints network, bool busier)
        {
            var roads = Segments(network);
            if (roads == null) return null;
            var lines = new List<Line>();
            var traffic = new List<bool>();
            var segments = new List<RoadNetworkWaypoints.RoadSegment>(roads);
            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                if (segment?.Waypoints == null) continue;
                var points = new List<Vector3>(segment.Waypoints.Count);
                foreach (var wp in segment.Waypoints)
                {
                    if (wp != null) points.Add(wp.Position);
                }
                if (points.Count < 2) continue;
                string type = segment.RoadType?.id ?? "";
                lines.Add(new Line
                {
                    Id = i.ToString(),
                    Type = type,
                    Width = TypeWidth(type),
                    Lanes = TypeLanes(type),
                    SpeedMph = TypeSpeedMph(type),
                    Points = points.ToArray(),
                });
                // A road type without a spacing between its cars has no traffic.
                traffic.Add(segment.RoadType != null && segment.RoadType.minDistanceBetweenCars > 0f);
            }
            var graph = Make(lines, traffic, null, 1f, busier, "Road network", false);
            if (graph != null) graph.Source = network;
            return graph;
        }

        /// <summary>Builds a graph from other mods' road lines; every line carries traffic.</summary>
        public static RoadGraph FromLines(List<Line> lines, List<Vector4> towns, float trafficScale, bool busier, string title)
        {
            var traffic = new List<bool>(lines.Count);
            foreach (var unused in lines) traffic.Add(true);
            return Make(lines, traffic, towns, trafficScale, busier, title, true);
        }

        private static RoadGraph Make(List<Line> lines, List<bool> traffic, List<Vector4> towns, float trafficScale,
            bool busier, string title, bool withLit)
        {
            var g = new RoadGraph { TrafficScale = trafficScale, _towns = towns };
            int segs = lines.Count, wps = 0;
            foreach (var l in lines) wps += l.Points.Length;
            g.SegType = new string[segs];
            g.SegFirst = new int[segs];
            g.SegId = new int[segs];
            g.SegHalfWidth = new float[segs];
            g.SegSpeed = new float[segs];
            g.SegLane1 = new float[segs];
            g._segLane0 = new float[segs];
            g.SegOneWay = new bool[segs];
            g.SegLit = withLit ? new bool[segs] : null;
            g.Pos = new Vector3[wps];
            g.Right = new Vector3[wps];
            g.Next = new int[wps];
            g.Prev = new int[wps];
            g.Seg = new int[wps];

            int w = 0;
            double roadM = 0, trafficM = 0;
            var types = new SortedDictionary<string, int>();
            for (int s = 0; s < segs; s++)
            {
                var line = lines[s];
                string type = line.Type ?? "";
                bool oneWay = IsOneWay(type);
                int lanes = Mathf.Max(1, line.Lanes);
                int perDirection = oneWay ? lanes : Mathf.Max(1, lanes / 2);
                float laneWidth = Mathf.Max(2f, line.Width) / lanes;
                g.SegType[s] = type;
                g.SegFirst[s] = w;
                g.SegId[s] = StableId(line.Id);
                g.SegHalfWidth[s] = Mathf.Max(2f, line.Width) * 0.5f;
                g.SegSpeed[s] = Mathf.Max(2f, line.SpeedMph * MphToMetres);
                g.SegOneWay[s] = oneWay;
                // Offsets to the right of the direction of travel: two-way roads keep right of the
                // centre line, a one-way road's lanes straddle it.
                g._segLane0[s] = oneWay ? (perDirection > 1 ? -0.5f * laneWidth : 0f) : 0.5f * laneWidth;
                g.SegLane1[s] = perDirection > 1 ? (oneWay ? 0.5f : 1.5f) * laneWidth : 0f;
                if (g.SegLit != null) g.SegLit[s] = line.Lit;
                types.TryGetValue(type, out int count);
                types[type] = count + 1;

                var p = line.Points;
                for (int k = 0; k < p.Length; k++, w++)
                {
                    g.Pos[w] = p[k];
                    g.Seg[w] = s;
                    g.Next[w] = k + 1 < p.Length ? w + 1 : -1;
                    g.Prev[w] = k > 0 ? w - 1 : -1;
                    Vector3 dir = p[Math.Min(k + 1, p.Length - 1)] - p[Math.Max(k - 1, 0)];
                    g.Right[w] = new Vector3(dir.z, 0f, -dir.x).normalized;
                    if (k > 0)
                    {
                        float len = (p[k] - p[k - 1]).magnitude;
                        roadM += len;
                        if (traffic[s]) trafficM += len;
                    }
                }
            }
            g.RoadKm = (float)(roadM / 1000.0);
            g.TrafficKm = (float)(trafficM / 1000.0);
            g.BuildDensity();
            int links = g.Join(traffic);
            if (!g.BuildSpawn(traffic, busier)) return null;

            var typeList = new List<string>();
            foreach (var pair in types) typeList.Add($"{(pair.Key.Length > 0 ? pair.Key : "(no type)")} {pair.Value}");
            int trafficSegs = 0;
            foreach (bool t in traffic) if (t) trafficSegs++;
            g.Report = $"{title}: {segs} roads ({trafficSegs} with traffic), {wps} waypoints, {g.RoadKm:0.0} km " +
                       $"({g.TrafficKm:0.0} km with traffic), {links} junction links; types: {string.Join(", ", typeList)}.";
            return g;
        }

        // Joins waypoints that meet another road (or the far end of their own, closing a loop): a car
        // arriving there may go on along the other road, either way it runs.
        private int Join(List<bool> traffic)
        {
            var grid = new Dictionary<long, List<int>>();
            for (int i = 0; i < Pos.Length; i++)
            {
                long key = Key(Pos[i], JoinRadius);
                if (!grid.TryGetValue(key, out var ids)) grid[key] = ids = new List<int>(2);
                ids.Add(i);
            }
            var targets = new List<(int Target, bool Reversed)>();
            var target = new List<int>();
            var forReverse = new List<bool>();
            var reversed = new List<bool>();
            var probability = new List<float>();
            ConnStart = new int[Pos.Length];
            ConnCount = new int[Pos.Length];
            for (int i = 0; i < Pos.Length; i++)
            {
                ConnStart[i] = target.Count;
                targets.Clear();
                int cx = Mathf.FloorToInt(Pos[i].x / JoinRadius), cz = Mathf.FloorToInt(Pos[i].z / JoinRadius);
                for (int x = cx - 1; x <= cx + 1; x++)
                {
                    for (int z = cz - 1; z <= cz + 1; z++)
                    {
                        if (!grid.TryGetValue(((long)x << 32) ^ (uint)z, out var ids)) continue;
                        foreach (int u in ids)
                        {
                            if (u == i || (Seg[u] == Seg[i] && Math.Abs(u - i) < 2) || !traffic[Seg[u]]) continue;
                            Vector3 d = Pos[u] - Pos[i];
                            if (d.x * d.x + d.z * d.z > JoinRadius * JoinRadius || Math.Abs(d.y) > JoinHeight) continue;
                            if (Next[u] >= 0) targets.Add((Next[u], false));
                            if (Prev[u] >= 0 && !SegOneWay[Seg[u]]) targets.Add((Prev[u], true));
                        }
                    }
                }
                foreach (bool arrivingReversed in new[] { false, true })
                {
                    // Part way along a road a car turns off with a share; at its end it picks one.
                    bool through = (arrivingReversed ? Prev[i] : Next[i]) >= 0;
                    foreach (var t in targets)
                    {
                        target.Add(t.Target);
                        reversed.Add(t.Reversed);
                        forReverse.Add(arrivingReversed);
                        probability.Add(through ? TurnShare : 1f);
                    }
                }
                ConnCount[i] = target.Count - ConnStart[i];
            }
            ConnTarget = target.ToArray();
            ConnReversed = reversed.ToArray();
            ConnForReverse = forReverse.ToArray();
            ConnProbability = probability.ToArray();
            ConnLane = new int[ConnTarget.Length];
            for (int i = 0; i < ConnLane.Length; i++) ConnLane[i] = -1;
            return ConnTarget.Length;
        }

        // Every traffic edge, weighted by its length and its directions (and by how busy its place and
        // its kind of road are, with BusierCities).
        private bool BuildSpawn(List<bool> traffic, bool busier)
        {
            var cumulative = new List<double>();
            var edges = new List<int>();
            double total = 0;
            for (int i = 0; i < Pos.Length; i++)
            {
                int s = Seg[i];
                if (Next[i] < 0 || !traffic[s]) continue;
                Vector3 a = Pos[i], b = Pos[Next[i]];
                double weight = (b - a).magnitude * (SegOneWay[s] ? 1 : 2);
                if (busier)
                {
                    weight *= Mathf.Clamp(Mathf.Sqrt(Urban((a + b) * 0.5f)), 0.3f, 2f) * TypeBusyness(SegType[s]);
                }
                if (weight <= 0) continue;
                total += weight;
                cumulative.Add(total);
                edges.Add(i);
            }
            SpawnTotal = total;
            SpawnCumulative = cumulative.ToArray();
            SpawnEdge = edges.ToArray();
            return edges.Count > 0;
        }

        private void BuildDensity()
        {
            _cells = new Dictionary<long, float>();
            for (int i = 0; i < Pos.Length; i++)
            {
                if (Next[i] < 0) continue;
                Vector3 mid = (Pos[i] + Pos[Next[i]]) * 0.5f;
                long key = Key(mid, CellSize);
                _cells.TryGetValue(key, out float metres);
                _cells[key] = metres + (Pos[Next[i]] - Pos[i]).magnitude;
            }
            if (_cells.Count == 0) return;
            var sorted = new List<float>(_cells.Values);
            sorted.Sort();
            _reference = Mathf.Max(100f, sorted[sorted.Count / 2]);
        }

        /// <summary>
        /// How built-up a place is: the road length around it against the network's median cell (1),
        /// and at least 2 at a town's centre, falling to 0 at its radius.
        /// </summary>
        public float Urban(Vector3 p)
        {
            float score = 0f;
            if (_cells != null && _cells.Count > 0)
            {
                float fx = p.x / CellSize - 0.5f, fz = p.z / CellSize - 0.5f;
                int ix = Mathf.FloorToInt(fx), iz = Mathf.FloorToInt(fz);
                float tx = fx - ix, tz = fz - iz;
                float a = Mathf.Lerp(Cell(ix, iz), Cell(ix + 1, iz), tx);
                float b = Mathf.Lerp(Cell(ix, iz + 1), Cell(ix + 1, iz + 1), tx);
                score = Mathf.Lerp(a, b, tz) / _reference;
            }
            if (_towns != null)
            {
                foreach (var t in _towns)
                {
                    if (t.w <= 0f) continue;
                    float dx = p.x - t.x, dz = p.z - t.z;
                    float r = (dx * dx + dz * dz) / (t.w * t.w);
                    if (r < 1f) score = Mathf.Max(score, 2f * (1f - r));
                }
            }
            return score;
        }

        /// <summary>Where a car in <paramref name="lane"/> is at a waypoint, driving with or against the road's order.</summary>
        public Vector3 LanePosition(int wp, bool reversed, int lane)
        {
            int s = Seg[wp];
            float offset = lane == 1 && SegLane1[s] > 0f ? SegLane1[s] : _segLane0[s];
            return Pos[wp] + Right[wp] * (reversed ? -offset : offset);
        }

        private float Cell(int x, int z) => _cells.TryGetValue(((long)x << 32) ^ (uint)z, out float m) ? m : 0f;

        private static long Key(Vector3 p, float cell) =>
            ((long)Mathf.FloorToInt(p.x / cell) << 32) ^ (uint)Mathf.FloorToInt(p.z / cell);

        // FNV-1a: the same id gives the same number in every run (string hashes differ per process).
        private static int StableId(string id)
        {
            unchecked
            {
                uint h = 2166136261u;
                foreach (char c in id ?? "") h = (h ^ c) * 16777619u;
                return (int)(h & 0x7FFFFFFF);
            }
        }

        // The game's road types carry only a name; width, lanes and speed follow from it.
        private static bool Has(string type, params string[] words)
        {
            string t = type.ToLowerInvariant();
            foreach (string word in words) if (t.Contains(word)) return true;
            return false;
        }

        private static bool IsOneWay(string type) => Has(type, "one way", "oneway", "one_way", "one-way");
        private static bool IsMotorway(string type) => Has(type, "motorway", "highway", "freeway", "interstate");
        private static bool IsTown(string type) => Has(type, "city", "street", "urban", "avenue", "downtown");
        private static bool IsCountry(string type) => Has(type, "rural", "country", "mountain", "dirt", "gravel");

        private static float TypeWidth(string type) => IsMotorway(type) ? 15f : Has(type, "big city") ? 14f : IsTown(type) ? 9f : 7f;
        private static int TypeLanes(string type) => IsMotorway(type) || Has(type, "big city") ? 4 : 2;
        private static float TypeSpeedMph(string type) => IsMotorway(type) ? 65f : IsTown(type) ? 30f : IsCountry(type) ? 45f : 40f;
        private static float TypeBusyness(string type) => IsMotorway(type) ? 1.5f : IsTown(type) ? 1.2f : IsCountry(type) ? 0.6f : 1f;
    }
}
