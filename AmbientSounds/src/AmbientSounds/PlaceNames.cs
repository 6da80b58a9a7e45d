/*
 * Builds three kinds of place data for the map: runway segments from the game's start locations,
 * hand-placed harbour points, and a road-density grid. LoadRunways keeps the runway-named start
 * locations, pairs each end with its reciprocal, and stores one segment per pair.
 * RoadDensity.Build reads the waypoint network's private road list by reflection and sums the
 * weighted road length in each 400 m cell. Build must succeed before Urban can score anything;
 * Build returns null when there is no usable road data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Flight.StartLocations;
using Valdaren.Shared;
using UnityEngine;

namespace AmbientSounds;

// Harbours and runways. Runways are read from the game's own start locations; harbours are
// placed by hand.
internal struct Place
{
    public string Name;
    public Vector2 Position;      // x, z

    public Place(string name, float x, float z)
    {
        Name = name;
        Position = new Vector2(x, z);
    }
}

internal struct Runway
{
    public string Airport;
    public Vector2 A;             // one end
    public Vector2 B;             // the other end

    /// <summary>
    /// Projects p onto segment AB with t clamped to 0..1, so points beyond an end measure to that
    /// end. A segment under 1 m is treated as the point A. Example: A=(0,0), B=(100,0), p=(150,20)
    /// gives t=1.5, clamped to 1, closest=(100,0), distance about 53.9.
    /// </summary>
    public float Distance(Vector2 p, out Vector2 closest)
    {
        Vector2 d = B - A;
        float t = d.sqrMagnitude > 1f ? Mathf.Clamp01(Vector2.Dot(p - A, d) / d.sqrMagnitude) : 0f;
        closest = A + d * t;
        return Vector2.Distance(p, closest);
    }
}

internal static class Places
{
    public const string MainMapId = "DefaultMap";

    public static List<Runway> LoadRunways(string mapId)
    {
        // Dynamic start locations are left out. The heading is the rotation's y angle in degrees.
        List<(string Airport, Vector3 Position, float Heading)> starts = StartLocations
            .ForMap(mapId, m => Plugin.Log.LogWarning(m))
            .Where(l => !l.IsDynamicLocation && RunwayNames.IsRunway(l.DisplayName))
            .Select(l => (RunwayNames.Airport(l.DisplayName), l.Position, l.Rotation.y))
            .ToList();
        // pair each runway end with its reciprocal; an end without one gets a point 1500 m
        // along its heading
        (int Neighbour, float Angle)[] pairing = RunwayNames.PairReciprocals(starts,
            s => s.Airport, s => s.Position, s => s.Heading);
        var runways = new List<Runway>();
        for (int i = 0; i < starts.Count; i++)
        {
            int n = pairing[i].Neighbour;
            // A pair is added only at its higher index, when the neighbour's index is lower, so
            // both ends don't produce the same segment twice.
            if (n >= 0 && n < i)
            {
                continue; // each pair once
            }
            (string airport, Vector3 position, float heading) = starts[i];
            Vector2 xz = position.XZ();
            // Rotating forward by the heading gives a unit step on the ground plane. A heading of
            // 90 puts the far end 1500 m along +x.
            Vector2 other = n >= 0 ? starts[n].Position.XZ()
                : xz + (Quaternion.Euler(0f, heading, 0f) * Vector3.forward).XZ() * 1500f;
            runways.Add(new Runway { Airport = airport, A = xz, B = other });
        }
        Plugin.Log.LogInfo($"{runways.Count} runways on {mapId}: {string.Join(", ", runways.Select(r => r.Airport).Distinct())}");
        return runways;
    }

    /// <summary>
    /// Drops the height, so y maps to nothing and z becomes the Vector2's y.
    /// </summary>
    private static Vector2 XZ(this Vector3 v) => new Vector2(v.x, v.z);

    public static readonly Place[] Harbours =
    {
        // Hand-placed from the map
        new("New Yoke",          5900f,  -24600f),
        new("Cochran",          16117f,  -29694f),
        new("Bannock",           7461f,  -37999f),
        new("Bannock Industrial",5490f,  -37760f),
        new("Kunimitsu",        13290f,   -4278f),
        new("Daland",            8666f,     686f),
        new("Coughinton",       10940f,    5260f),
        new("Vetusta",           3500f,   -5400f),
    };

    /// <summary>
    /// This is null if the private field isn't there, and then Build always returns null;
    /// CanReadRoads reports which case holds.
    /// </summary>
    private static readonly System.Reflection.FieldInfo RoadsField =
        typeof(Assets.Scripts.Environment.Roads.RoadNetworkWaypoints)
            .GetField("_roads", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    public static bool CanReadRoads => RoadsField != null;

    // Built from the game's own waypoint network: a 400 m grid holding the road length in each
    // cell, weighted by road type. Urban() turns the cell it's in into a score, unity on the
    // median cell of the network and above it where the roads thicken.
    internal sealed class RoadDensity
    {
        public const float CellSize = 400f;
        public float Reference = 1f;
        public Assets.Scripts.Environment.Roads.RoadNetworkWaypoints Source;
        private Dictionary<long, float> _cells;

        public int CellCount => _cells?.Count ?? 0;

        public static RoadDensity Build(Assets.Scripts.Environment.Roads.RoadNetworkWaypoints network, Vector3 floatingOrigin)
        {
            if (network == null || RoadsField == null)
            {
                return null;
            }
            var roads = RoadsField.GetValue(network) as System.Collections.Generic.IList<Assets.Scripts.Environment.Roads.RoadNetworkWaypoints.RoadSegment>;
            if (roads == null || roads.Count == 0)
            {
                return null;
            }
            // Waypoint positions are relative to the network, so the cells use the network's
            // position shifted by the floating origin. Urban must be given points in that same
            // frame.
            Vector3 origin = network.transform.position + floatingOrigin;
            var sums = new Dictionary<long, float>();
            foreach (Assets.Scripts.Environment.Roads.RoadNetworkWaypoints.RoadSegment segment in roads)
            {
                Assets.Scripts.Environment.Roads.Data.RoadTypeData.RoadType type = segment?.RoadType;
                // Road types with no spacing between cars are skipped, along with segments that
                // have no waypoints.
                if (type is null || type.minDistanceBetweenCars <= 0f || segment.Waypoints == null)
                {
                    continue; // no cars on it, so it isn't a road that counts
                }
                float weight = Weight(type.id);
                Assets.Scripts.Environment.Roads.RoadNetworkWaypoints.RoadWaypoint prev = null;
                foreach (Assets.Scripts.Environment.Roads.RoadNetworkWaypoints.RoadWaypoint wp in segment.Waypoints)
                {
                    if (wp == null)
                    {
                        continue;
                    }
                    if (prev != null)
                    {
                        // Each step between consecutive waypoints goes wholly into the cell
                        // holding its midpoint, even when the step crosses a cell boundary.
                        Vector3 mid = origin + (wp.Position + prev.Position) * 0.5f;
                        // Floor division keeps negative coordinates in their own cells: mid.x=-10
                        // gives cell -1, not 0.
                        long key = Key(Mathf.FloorToInt(mid.x / CellSize), Mathf.FloorToInt(mid.z / CellSize));
                        sums.TryGetValue(key, out float meters);
                        sums[key] = meters + (wp.Position - prev.Position).magnitude * weight;
                    }
                    prev = wp;
                }
            }
            if (sums.Count == 0)
            {
                return null;
            }
            var sorted = sums.Values.ToList();
            sorted.Sort();
            // The median is sorted[Count/2], so with four cells the upper middle value is used.
            // The floor of 100 m stops a sparse network from scoring every cell as dense.
            var d = new RoadDensity { Source = network, _cells = sums, Reference = Mathf.Max(100f, sorted[sorted.Count / 2]) };
            Plugin.Log.LogInfo($"Road density: {sums.Count} cells of {CellSize:0} m, median {d.Reference:0} m of road per cell, "
                + $"busiest {sorted[sorted.Count - 1]:0} m.");
            return d;
        }

        // Road length around the point from the four nearest cells (by bilinear interpolation),
        // relative to the network's own median
        public float Urban(Vector2 p)
        {
            if (_cells == null)
            {
                return 0f;
            }
            // Subtracting half a cell makes cell centres the sample points. Example: p.x=600 gives
            // fx=1.0, ix=1, tx=0, so the value comes wholly from cell 1, whose centre is 600.
            float fx = p.x / CellSize - 0.5f;
            float fz = p.y / CellSize - 0.5f;
            int ix = Mathf.FloorToInt(fx);
            int iz = Mathf.FloorToInt(fz);
            float tx = fx - ix;
            float tz = fz - iz;
            // A cell with no roads counts as zero, so scores fade towards the network's edge.
            float Cell(int x, int z) => _cells.TryGetValue(Key(x, z), out float m) ? m : 0f;
            float a = Mathf.Lerp(Cell(ix, iz), Cell(ix + 1, iz), tx);
            float b = Mathf.Lerp(Cell(ix, iz + 1), Cell(ix + 1, iz + 1), tx);
            // A result of 1 matches the median cell; 0 means no road nearby or no grid built.
            return Mathf.Lerp(a, b, tz) / Reference;
        }

        /// <summary>
        /// x fills the high 32 bits and z the low 32 bits, read as unsigned so a negative z doesn't
        /// sign-extend over x. For example, z=-1 becomes 0xFFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) ^ (z & 0xFFFFFFFFL);

        // How heavily a segment counts, by keywords in its road type's id.
        private static float Weight(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return 1f;
            }
            string s = id.ToLowerInvariant();
            if (s.Contains("dirt") || s.Contains("gravel") || s.Contains("track") || s.Contains("trail") || s.Contains("parking"))
            {
                return 0.3f;
            }
            if (s.Contains("rural") || s.Contains("country") || s.Contains("mountain") || s.Contains("narrow"))
            {
                return 0.5f;
            }
            if (s.Contains("highway") || s.Contains("freeway") || s.Contains("motorway") || s.Contains("interstate"))
            {
                return 0.8f;
            }
            if (s.Contains("city") || s.Contains("street") || s.Contains("urban") || s.Contains("avenue") || s.Contains("downtown"))
            {
                return 1.4f;
            }
            return 1f;
        }
    }
}
