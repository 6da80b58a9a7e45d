/*
 * Holds the road data model. RoadSpec describes the four road looks. RoadLine carries one road
 * from its table points to the resampled line RoadNetwork builds. RoadTable parses the embedded
 * CSV into RoadLine objects, and RoadProximity indexes the table's raw segments in a 64 m grid for
 * near-road queries. Load runs once when the network is created and its Hash feeds the plugin's
 * cache salt; the profile step later fills P, Right, S and the ribbon and cap fields on the same
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ClassicIslands.Core;
using UnityEngine;

namespace Maywar
{
    /// <summary>A road type: its material, prefab, width, speed and the U ranges of its texture.</summary>
    internal sealed class RoadSpec
    {
        public string Name;
        /// <summary>
        /// Material is the name searched among loaded materials; Resource and Prefab are the paths
        /// Resources.Load tries when that search fails.
        /// </summary>
        public string Material;
        public string Resource;
        public string Prefab;
        /// <summary>
        /// The look to use when this spec's own material isn't found. Only Primary sets one.
        /// </summary>
        public RoadSpec Alternate;
        public float Width;
        public float SpeedMph;
        /// <summary>
        /// U coordinates across the texture for the ribbon's six columns. UPlain0 to UPlain1 is the
        /// range pads use.
        /// </summary>
        public float USkirtL;
        public float UEdgeL;
        public float UEdgeR;
        public float USkirtR;
        public float UPlain0;
        public float UPlain1;
        /// <summary>
        /// One texture repeat every 5 m along the road.
        /// </summary>
        public const float VPerMetre = 0.2f;

        public float HalfWidth => Width * 0.5f;

        /// <summary>
        /// Matches case-insensitively, with "primary" tested first, so "Primary Street" gives
        /// Primary. Null or unknown types give Secondary, and PrimaryMotorway is never returned
        /// here.
        /// </summary>
        public static RoadSpec ForType(string type)
        {
            string t = (type ?? "").ToLowerInvariant();
            if (t.Contains("primary")) return Primary;
            if (t.Contains("city") || t.Contains("street")) return City;
            return Secondary;
        }

        /// <summary>
        /// Declared before Primary because static initialisers run in text order; declared after,
        /// Primary's Alternate would still be null.
        /// </summary>
        public static readonly RoadSpec PrimaryMotorway = new RoadSpec
        {
            Name = "Primary Road", Material = "Motorway 2x2", Resource = "materials/roads/motorway 2x2",
            Prefab = "custom prefabs/primary_t_intersection_er", Width = 8f, SpeedMph = 50f,
            USkirtL = 0f, UEdgeL = 0.0579f, UEdgeR = 0.4468f, USkirtR = 0.5f, UPlain0 = 0.1f, UPlain1 = 0.22f,
        };

        public static readonly RoadSpec Primary = new RoadSpec
        {
            Name = "Primary Road", Material = "Primary Road", Resource = "materials/roads/primary road",
            Width = 8f, SpeedMph = 50f,
            USkirtL = 0f, UEdgeL = 0.035f, UEdgeR = 0.965f, USkirtR = 1f, UPlain0 = 0.15f, UPlain1 = 0.4f,
            Alternate = PrimaryMotorway,
        };

        /// <summary>
        /// Look falls back to this spec's material when a road's own look and its alternate are
        /// both missing.
        /// </summary>
        public static readonly RoadSpec Secondary = new RoadSpec
        {
            Name = "Secondary Road", Material = "Secondary Road", Resource = "materials/roads/secondary road",
            Prefab = "custom prefabs/secondary tertairy new t l_er_v3.1", Width = 7f, SpeedMph = 40f,
            USkirtL = 0f, UEdgeL = 0.0753f, UEdgeR = 0.9248f, USkirtR = 1f, UPlain0 = 0.15f, UPlain1 = 0.4f,
        };

        /// <summary>
        /// Its look occupies a narrow U range of the texture, about 0.375 to 0.486.
        /// </summary>
        public static readonly RoadSpec City = new RoadSpec
        {
            Name = "City Street", Material = "City Street", Resource = "materials/roads/city street",
            Prefab = "custom prefabs/citystreetintersectiont_er", Width = 7f, SpeedMph = 30f,
            USkirtL = 0.375f, UEdgeL = 0.387f, UEdgeR = 0.4855f, USkirtR = 0.486f, UPlain0 = 0.395f, UPlain1 = 0.43f,
        };
    }

    /// <summary>One road of the table: its raw points and ground heights, and the line built from them.</summary>
    internal sealed class RoadLine
    {
        public string Id;
        public string Name;
        public string Type;
        public RoadSpec Spec;
        /// <summary>
        /// Raw and Ground hold the table's points and their fourth column. Raw is never changed
        /// after loading.
        /// </summary>
        public Vector3[] Raw;
        public float[] Ground;
        /// <summary>
        /// P is Raw after bending and resampling, Right is the unit plan right vector at each
        /// sample, and S is the distance along P.
        /// </summary>
        public Vector3[] P;
        public Vector3[] Right;
        public float[] S;
        /// <summary>
        /// Ribbons cover samples RibbonStart to RibbonEnd; ComputeProfile cuts these back at
        /// junctions.
        /// </summary>
        public int RibbonStart;
        public int RibbonEnd;
        public bool CapStart;
        public bool CapEnd;

        /// <summary>
        /// Zero until ComputeProfile has filled S.
        /// </summary>
        public float Length => S == null || S.Length == 0 ? 0f : S[S.Length - 1];

        /// <summary>The line's points thinned to roughly one per `step` metres, always keeping the last.</summary>
        public Vector3[] Decimated(float step)
        {
            var kept = new List<Vector3>();
            if (P == null || P.Length == 0) return kept.ToArray();
            float next = 0f;
            for (int i = 0; i < P.Length; i++)
            {
                // With 4 m samples and step 50, it keeps S = 0, 52, 104 and so on, since 48 < 50.
                // The last point is always added.
                if (S[i] >= next || i == P.Length - 1)
                {
                    kept.Add(P[i]);
                    next = S[i] + step;
                }
            }
            return kept.ToArray();
        }
    }

    /// <summary>
    /// The embedded road table: a "road,id,type,name" line starts a road, each following "x,y,z,ground" line is one
    /// of its points; blank lines and lines starting with '#' are skipped.
    /// </summary>
    internal static class RoadTable
    {
        private const string ResourceName = "Maywar.Data.maywar_roads.csv";

        /// <summary>
        /// "none" until Load runs; after that it is the hash of the table's text.
        /// </summary>
        public static string Hash { get; private set; } = "none";

        public static List<RoadLine> Load()
        {
            var lines = new List<RoadLine>();
            string text;
            using (Stream stream = typeof(RoadTable).Assembly.GetManifestResourceStream(ResourceName))
            {
                // Thrown, not logged, so Plugin.Awake reports it and runs without roads.
                if (stream == null) throw new InvalidOperationException("embedded road table '" + ResourceName + "' is missing");
                using (var reader = new StreamReader(stream)) text = reader.ReadToEnd();
            }
            Hash = RestyleCache.Hash(text);

            CultureInfo inv = CultureInfo.InvariantCulture;
            RoadLine current = null;
            var points = new List<Vector3>();
            var ground = new List<float>();

            // Saves the road in progress only if it has at least two points. It always clears the
            // point buffers for the next road.
            void Finish()
            {
                if (current != null && points.Count >= 2)
                {
                    current.Raw = points.ToArray();
                    current.Ground = ground.ToArray();
                    lines.Add(current);
                }
                points.Clear();
                ground.Clear();
            }

            // Splitting on '\n' and trimming each line also handles "\r\n" endings.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] cells = line.Split(',');
                // A new "road" row closes the previous road. Missing cells fall back to "?",
                // "Secondary Road" and an empty name.
                if (cells[0] == "road")
                {
                    Finish();
                    current = new RoadLine
                    {
                        Id   = cells.Length > 1 ? cells[1] : "?",
                        Type = cells.Length > 2 ? cells[2] : "Secondary Road",
                        Name = cells.Length > 3 ? cells[3] : "",
                    };
                    current.Spec = RoadSpec.ForType(current.Type);
                }
                else if (current != null && cells.Length >= 4)
                {
                    // Point rows before any "road" row, or with fewer than four cells, are
                    // ignored. A malformed number throws.
                    points.Add(new Vector3(float.Parse(cells[0], inv), float.Parse(cells[1], inv), float.Parse(cells[2], inv)));
                    ground.Add(float.Parse(cells[3], inv));
                }
            }
            // Closes the last road, which no later "road" row would close.
            Finish();
            return lines;
        }
    }

    /// <summary>
    /// A grid over the roads' segments (in plan) for quick "is this point near a road" queries up to `maxRadius`.
    /// </summary>
    internal sealed class RoadProximity
    {
        private const float Cell = 64f;
        /// <summary>
        /// Every segment is filed in all cells within _pad of its bounding box, so one cell lookup
        /// finds every segment within _pad of a point.
        /// </summary>
        private readonly float _pad;
        private readonly List<(Vector2, Vector2)> _segments = new List<(Vector2, Vector2)>();
        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();

        public RoadProximity(IEnumerable<RoadLine> lines, float maxRadius)
        {
            _pad = maxRadius;
            foreach (RoadLine line in lines)
            {
                for (int i = 0; i + 1 < line.Raw.Length; i++)
                {
                    var a = new Vector2(line.Raw[i].x, line.Raw[i].z);
                    var b = new Vector2(line.Raw[i + 1].x, line.Raw[i + 1].z);
                    int index = _segments.Count;
                    _segments.Add((a, b));
                    // For segment (0,0)–(100,0) with pad 64: x from floor(-64/64) = -1 to
                    // floor(164/64) = 2, z from -1 to 1, which gives 12 cells.
                    int x0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - _pad) / Cell);
                    int x1 = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + _pad) / Cell);
                    int z0 = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - _pad) / Cell);
                    int z1 = Mathf.FloorToInt((Mathf.Max(a.y, b.y) + _pad) / Cell);
                    for (int x = x0; x <= x1; x++)
                    {
                        for (int z = z0; z <= z1; z++)
                        {
                            long key = Key(x, z);
                            if (!_cells.TryGetValue(key, out List<int> list)) _cells[key] = list = new List<int>(4);
                            list.Add(index);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// x goes in the high 32 bits and z in the low 32, masked so a negative z doesn't overwrite
        /// x with its sign bits.
        /// </summary>
        private static long Key(int x, int z) => ((long) x << 32) ^ (z & 0xFFFFFFFFL);

        public bool Near(Vector2 p, float radius)
        {
            // Only the point's own cell is read, so answers are complete only for radius up to
            // maxRadius. An empty cell means no road is that close.
            if (!_cells.TryGetValue(Key(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.y / Cell)), out List<int> list))
                return false;
            float radiusSq = radius * radius;
            foreach (int index in list)
            {
                (Vector2 a, Vector2 b) = _segments[index];
                if (Geometry.DistanceSq(p, a, b, out _) < radiusSq) return true;
            }
            return false;
        }
    }
}
