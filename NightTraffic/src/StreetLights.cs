/*
 * Places street lamps along a RoadGraph's segments and draws them each frame. Build runs Place
 * once: it walks every lit segment at a style's spacing, drops lamps that would land on another
 * road, beside a game lamp or beside another of its own, and stores the rest in parallel arrays
 * regrouped into 300 m chunks. Update then culls chunks against the camera, builds at most three
 * pole meshes per frame, fills glow and pool particle buffers from lamps in reach, and hands the
 * nearest lamps to real lights. EvictChunkMeshes and Dispose free the chunk meshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NightTraffic
{
    // Lamp posts along city streets, placed from RoadGraph's own waypoints: the graph's
    // per-waypoint side normals and segment types. Only the nearest eight lamps also drive
    // real point lights.
    internal sealed class StreetLights : IDisposable
    {
        /// <summary>
        /// Each distinct style in the order first seen; a lamp's entry in _style is its index here,
        /// and Template reads Height and Arm from it.
        /// </summary>
        private readonly List<Style> _styles = new List<Style>();

        // Chunks are fixed 300 m cells.
        private const float ChunkSize = 300f;
        /// <summary>
        /// Least horizontal gap in metres between two of our lamps within 6 m of height; it is also
        /// the cell size of the grid that Near checks against.
        /// </summary>
        private const float DedupeRadius = 9f;
        /// <summary>
        /// Cell size in metres of RoadIndex's grid; OnOtherRoad uses the same size when it looks up
        /// a point.
        /// </summary>
        private const float GridCell = 32f;
        // The cap stops a busy camera building many meshes in one frame.
        private const int MaxChunkBuildsPerFrame = 3;
        /// <summary>
        /// Resident mesh count above which EvictChunkMeshes also frees chunks that have not been
        /// drawn recently.
        /// </summary>
        private const int MaxChunkMeshes = 160;

        /// <summary>
        /// Zero until Place has filled the arrays.
        /// </summary>
        public int PoleCount => _base?.Length ?? 0;
        /// <summary>
        /// Glow sprites written in the last Update.
        /// </summary>
        public int LampsDrawn { get; private set; }
        /// <summary>
        /// Poles in chunks that were drawn and in view in the last Update, counted a whole chunk at
        /// a time.
        /// </summary>
        public int PolesDrawn { get; private set; }
        /// <summary>
        /// Pool particles written in the last Update.
        /// </summary>
        public int PoolsDrawn { get; private set; }
        /// <summary>
        /// Real lights set in the last Update, at most eight.
        /// </summary>
        public int RealLightsOn { get; private set; }
        /// <summary>
        /// Chunk meshes alive now; raised when a build succeeds and lowered by eviction, and
        /// Dispose sets it back to zero.
        /// </summary>
        public int ChunkMeshes { get; private set; }
        /// <summary>
        /// Text report built at the end of Place.
        /// </summary>
        public string Summary { get; private set; } = "";

        // Placed lamps, parallel arrays.
        private UnityEngine.Vector3[] _base, _lens, _pool;
        /// <summary>
        /// Pool rotation as Euler angles in degrees: pitch, yaw and zero roll.
        /// </summary>
        private UnityEngine.Vector3[] _poolRotation;
        /// <summary>
        /// Pool width and depth in metres, 1.9 times the pole height.
        /// </summary>
        private float[] _poolSize;
        private bool[] _led;
        private byte[] _style;
        private Chunk[] _chunks;
        /// <summary>
        /// Last chunk that eviction checked; it wraps round the chunk array.
        /// </summary>
        private int _evictCursor;

        /// <summary>
        /// Matching is by substring on the lowercased type, and the order of the tests decides the
        /// result: exclusions first, then "big city" before "city", "one way" before "city", and
        /// "primary" before "road". For example "Primary Road" becomes "primary road", which
        /// matches "primary" first and gets 45 m spacing, not the secondary style. A null or empty
        /// type gets no lamps.
        /// </summary>
        private static Style? StyleFor(string type)
        {
            // Bridges, tunnels, rail, tracks and parking get no lamps.
            string t = (type ?? "").ToLowerInvariant();
            if (t.Length == 0 || t.Contains("tunnel") || t.Contains("bridge") || t.Contains("rail") ||
                t.Contains("train") || t.Contains("race") || t.Contains("dirt") || t.Contains("gravel") ||
                t.Contains("track") || t.Contains("trail") || t.Contains("offroad") || t.Contains("off-road") ||
                t.Contains("parking"))
            {
                return null;
            }
            if (t.Contains("big city")) return new Style { Name = "big city", Spacing = 34f, Sides = 2, Height = 9.0f, Arm = 1.8f, LedShare = 0.65f };
            if (t.Contains("motorway") || t.Contains("highway") || t.Contains("freeway") || t.Contains("interstate"))
                return new Style { Name = "motorway", Spacing = 40f, Sides = 3, Height = 11.0f, Arm = 2.2f, LedShare = 0.2f };
            if (t.Contains("one way")) return new Style { Name = "one way", Spacing = 42f, Sides = 1, Height = 8.0f, Arm = 1.5f, LedShare = 0.4f };
            if (t.Contains("city") || t.Contains("street") || t.Contains("avenue") || t.Contains("urban") || t.Contains("downtown"))
                return new Style { Name = "city", Spacing = 40f, Sides = 3, Height = 8.5f, Arm = 1.6f, LedShare = 0.45f };
            if (t.Contains("primary")) return new Style { Name = "primary", Spacing = 45f, Sides = 1, Height = 9f, Arm = 1.6f, LedShare = 0.3f, MinUrban = 0.6f, CountrySpacing = 65f };
            if (t.Contains("road") || t.Contains("secondary")) return new Style { Name = "secondary", Spacing = 50f, Sides = 1, Height = 8f, Arm = 1.3f, LedShare = 0.3f, MinUrban = 1.5f, CountrySpacing = 80f };
            return null;
        }

        /// <summary>
        /// Lamp layout for one kind of road; values are metres apart from LedShare, MinUrban and
        /// Sides.
        /// </summary>
        private struct Style
        {
            /// <summary>
            /// Also the identity of the style: StyleId and the per-style counts in Summary go by
            /// this name alone.
            /// </summary>
            public string Name;
            /// <summary>
            /// Spacing is metres along the road; Height is pole height and Arm the reach from the
            /// pole to the lens.
            /// </summary>
            public float Spacing, Height, Arm;
            /// <summary>
            /// Share of segments that get LED lamps when the colour setting is Mixed, compared
            /// against a per-segment hash.
            /// </summary>
            public float LedShare;
            // Lamps stand only where the town is at least this dense, unless the road is marked
            // lit; 0 lights the whole road.
            public float MinUrban;
            // With country roads on, the spacing used where the town is thinner than MinUrban;
            // 0 leaves those stretches dark.
            public float CountrySpacing;
            /// <summary>
            /// Placement rule for kerbs: 2, 3 or any other value, which keeps to one kerb.
            /// </summary>
            public int Sides;
        }

        // Integer hash to [0, 1).
        private static float Hash01(int x)
        {
            // Wrapping multiplies scramble the bits; the top 24 bits of the result times 2^-24
            // give a value from 0 up to just under 1, the same for the same input every run.
            unchecked
            {
                uint h = (uint)x * 0x9E3779B1u;
                h = (h ^ (h >> 15)) * 0x85EBCA77u;
                h = (h ^ (h >> 13)) * 0xC2B2AE3Du;
                h ^= h >> 16;
                return (h >> 8) * (1f / (1 << 24));
            }
        }

        /// <summary>
        /// Packs the floored x cell into the high 32 bits and the z cell, zero-extended, into the
        /// low 32. With cell 300, x = 650 and z = -10 give cells 2 and -1, so the key is (2
        /// &lt;&lt; 32) ^ 0xFFFFFFFF.
        /// </summary>
        private static long Key(float x, float z, float cell) =>
            ((long)Mathf.FloorToInt(x / cell) << 32) ^ (uint)Mathf.FloorToInt(z / cell);

        /// <summary>
        /// Placement happens once, here; the returned object is ready for Update with no other
        /// setup.
        /// </summary>
        public static StreetLights Build(RoadGraph g, float spacingScale, LampColour colour,
            bool countryRoads, List<UnityEngine.Vector3> existingPoles)
        {
            var lights = new StreetLights();
            lights.Place(g, spacingScale, colour, countryRoads, existingPoles);
            return lights;
        }

        /// <summary>
        /// The three rejection tests use separate structures: a segment index for roads, a 30 m
        /// grid of the game's lamps and a 9 m grid of lamps placed so far. So lamps placed earlier,
        /// in lower segment numbers, win over later ones in a clash.
        /// </summary>
        private void Place(RoadGraph g, float spacingScale, LampColour colour, bool countryRoads,
            List<UnityEngine.Vector3> existing)
        {
            int segCount = g.SegmentCount;
            // A scale of zero or less would give a step of zero or less, and the placement loop
            // would never move past its first point; the floor keeps every step at least a quarter
            // of the style's spacing.
            spacingScale = Mathf.Max(0.25f, spacingScale);

            // Every waypoint's own segment, plus the short links at junctions, so that no lamp
            // is placed on another road.
            var roads = new RoadIndex();
            for (int i = 0; i < g.WaypointCount; i++)
            {
                int si = g.Seg[i];
                int next = g.Next[i];
                // Only two waypoints in a row on the same segment make a stored piece, so nothing
                // spans a gap between segments.
                if (next >= 0 && g.Seg[next] == si)
                {
                    roads.Add(g.Pos[i], g.Pos[next], g.SegHalfWidth[si], si);
                }
                int cs = g.ConnStart[i], cc = g.ConnCount[i];
                for (int c = cs; c < cs + cc; c++)
                {
                    int o = g.ConnTarget[c];
                    // Connections longer than 60 m are left out of the index.
                    if ((g.Pos[o] - g.Pos[i]).sqrMagnitude > 60f * 60f)
                    {
                        continue;
                    }
                    // Junction links carry segment -1, which matches no real segment, so
                    // OnOtherRoad treats them as another road for every lamp; they take the wider
                    // half-width of the two roads.
                    roads.Add(g.Pos[i], g.Pos[o],
                        Mathf.Max(g.SegHalfWidth[si], g.SegHalfWidth[g.Seg[o]]), -1);
                }
            }

            // Lamp posts the game already placed; a lamp next to one of those is skipped.
            var existingGrid = new Dictionary<long, List<UnityEngine.Vector3>>();
            if (existing != null)
            {
                foreach (UnityEngine.Vector3 p in existing)
                {
                    // The cell size must equal the 30 m radius used with Near below, so that the
                    // 3×3 cell search finds every point within range.
                    AddPoint(existingGrid, p, 30f);
                }
            }

            var poles = new List<UnityEngine.Vector3>();
            var lens = new List<UnityEngine.Vector3>();
            var pool = new List<UnityEngine.Vector3>();
            var poolRot = new List<UnityEngine.Vector3>();
            var poolSize = new List<float>();
            var led = new List<bool>();
            var styleOf = new List<byte>();
            var grid = new Dictionary<long, List<UnityEngine.Vector3>>();
            var byStyle = new Dictionary<string, int>();
            int skippedRoad = 0, skippedNear = 0, skippedExisting = 0;

            for (int seg = 0; seg < segCount; seg++)
            {
                Style? style = StyleFor(g.SegType[seg]);
                int first = g.SegFirst[seg];
                if (style == null || first < 0)
                {
                    continue;
                }
                Style st = style.Value;
                // A style lit only in town is skipped whole when country roads are off and it
                // has no country spacing.
                if (st.MinUrban > 0f && !countryRoads && st.CountrySpacing <= 0f)
                {
                    continue;
                }
                // Turns the style into a small index stored per lamp; all styles with the same
                // name carry the same numbers, so the first one stored serves them all.
                int sid = StyleId(st);
                int segId = g.SegId[seg];
                // The LED or sodium choice is made once per segment, so a whole road shares one
                // lamp colour.
                bool isLed = colour == LampColour.LED
                    || (colour == LampColour.Mixed && Hash01(segId * 7919 + 13) < st.LedShare);
                // One-kerb roads keep to one side chosen by hash, +1 or -1, for the whole segment.
                int alt = Hash01(segId * 31 + 7) < 0.5f ? 1 : -1;
                // A road marked lit keeps its lamps wherever it runs.
                bool asLit = g.SegLit != null && g.SegLit[seg];
                // Lamps stand 0.9 m beyond the road's half-width.
                float halfWidth = g.SegHalfWidth[seg] + 0.9f;

                float cum = 0f;
                float spacing = st.Spacing * spacingScale;
                // The first lamp starts a hashed distance from 0 up to one spacing into the
                // segment, so lamps on neighbouring segments do not line up.
                float next = Hash01(segId) * spacing;
                // Caps the walk at 100,000 waypoints in case the Next chain loops.
                int guard = 0;
                int stagger = 0;

                // Walks the segment's waypoints through Next; cum is the length of road already
                // walked before piece i to j, and next is the arc length of the next lamp.
                for (int i = first; i >= 0 && g.Seg[i] == seg && guard++ < 100_000; i = g.Next[i])
                {
                    int j = g.Next[i];
                    // The last waypoint of the segment has no piece after it.
                    if (j < 0 || g.Seg[j] != seg)
                    {
                        break;
                    }
                    UnityEngine.Vector3 a = g.Pos[i], b = g.Pos[j];
                    float len = (b - a).magnitude;
                    // Places every lamp whose arc length falls on this piece; pieces of 1 cm or
                    // less are skipped. For example, with cum 30, len 20 and next 40, f is 0.5 and
                    // the lamp sits halfway from a to b.
                    while (len > 0.01f && next <= cum + len)
                    {
                        float f = (next - cum) / len;
                        UnityEngine.Vector3 centre = UnityEngine.Vector3.Lerp(a, b, f);
                        float step = spacing;
                        bool emit = true;
                        // The town-density test applies only to styles with MinUrban and only
                        // where the road is not marked lit.
                        if (st.MinUrban > 0f && !asLit && g.Urban(centre) < st.MinUrban)
                        {
                            if (countryRoads && st.CountrySpacing > 0f)
                            {
                                step = st.CountrySpacing * spacingScale;
                            }
                            else
                            {
                                emit = false;
                            }
                        }
                        // The position moves on even when the point is left dark, so dark
                        // stretches are still sampled at normal spacing.
                        next += step;
                        if (!emit)
                        {
                            continue;
                        }
                        // The side direction is blended between the two waypoints and flattened; a
                        // near-vertical result gives no usable side, and the point is dropped
                        // without moving the stagger on.
                        UnityEngine.Vector3 right = UnityEngine.Vector3.Lerp(g.Right[i], g.Right[j], f);
                        right.y = 0f;
                        if (right.sqrMagnitude < 1e-6f)
                        {
                            continue;
                        }
                        right.Normalize();
                        // Unit heading of the piece, slope included; used only to orient the pool.
                        UnityEngine.Vector3 forward = (b - a) / len;
                        int sides = st.Sides;
                        for (int row = 0; row < 2; row++)
                        {
                            // Sides: 2 is both kerbs, 3 alternates kerbs lamp by lamp, 1 keeps
                            // to one kerb per segment.
                            float side;
                            if (sides == 2)
                            {
                                side = row == 0 ? 1f : -1f;
                            }
                            else
                            {
                                if (row > 0) break;
                                if (sides == 3)
                                {
                                    // Every other lamp.
                                    side = (stagger & 1) == 0 ? 1f : -1f;
                                }
                                else
                                {
                                    side = alt;
                                }
                            }
                            // Stands the pole on the chosen kerb, halfWidth out from the centre
                            // line.
                            UnityEngine.Vector3 pos = centre + right * (side * halfWidth);
                            // Another road at this point, a lamp the game already placed here,
                            // or another of our lamps here.
                            if (roads.OnOtherRoad(pos, seg, 0.5f))
                            {
                                skippedRoad++;
                                continue;
                            }
                            if (Near(existingGrid, pos, 30f))
                            {
                                skippedExisting++;
                                continue;
                            }
                            if (Near(grid, pos, DedupeRadius))
                            {
                                skippedNear++;
                                continue;
                            }
                            AddPoint(grid, pos, DedupeRadius);
                            // Points from the pole back across the kerb toward the road, so the
                            // arm and the pool reach over the road.
                            UnityEngine.Vector3 outward = -right * side;
                            poles.Add(pos);
                            // The lens hangs 0.35 m below the pole top at the arm's end plus 5 cm.
                            lens.Add(pos + UnityEngine.Vector3.up * (st.Height - 0.35f) + outward * (st.Arm + 0.05f));
                            // The pool centre is 0.6 m beyond the lens, just 12 cm above the
                            // pole's base.
                            pool.Add(pos + outward * (st.Arm + 0.6f) + UnityEngine.Vector3.up * 0.12f);
                            // The pool is turned to the road's heading and slope.
                            float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
                            // The slope is clamped to ±0.4, so pitch stays within about 23.6
                            // degrees either way, with the sign flipped.
                            float pitch = -Mathf.Asin(Mathf.Clamp(forward.y, -0.4f, 0.4f)) * Mathf.Rad2Deg;
                            poolRot.Add(new UnityEngine.Vector3(pitch, yaw, 0f));
                            // For example, a city lamp of 8.5 m gives a pool 16.15 m across.
                            poolSize.Add(st.Height * 1.9f);
                            led.Add(isLed);
                            styleOf.Add((byte)sid);
                            // Counts lamps per style name for Summary; a missing name reads as
                            // zero.
                            byStyle.TryGetValue(st.Name, out int c);
                            byStyle[st.Name] = c + 1;
                        }
                        stagger++;
                    }
                    cum += len;
                }
            }

            // Bucket the lamps into chunks, stored contiguously per chunk.
            var bucket = new Dictionary<long, List<int>>();
            for (int i = 0; i < poles.Count; i++)
            {
                // Each lamp goes into the 300 m chunk that holds its base.
                long key = Key(poles[i].x, poles[i].z, ChunkSize);
                if (!bucket.TryGetValue(key, out List<int> ids))
                {
                    bucket[key] = ids = new List<int>();
                }
                ids.Add(i);
            }

            int n = poles.Count;
            _base = new UnityEngine.Vector3[n];
            _lens = new UnityEngine.Vector3[n];
            _pool = new UnityEngine.Vector3[n];
            _poolRotation = new UnityEngine.Vector3[n];
            _poolSize = new float[n];
            _led = new bool[n];
            _style = new byte[n];
            // Lamps are copied chunk by chunk into the final arrays, so each chunk owns the run
            // from Start to Start plus Count.
            _chunks = new Chunk[bucket.Count];
            int k = 0, ci = 0;
            foreach (var pair in bucket)
            {
                // The box takes its lower corner from the pole bases and its upper corner from 1 m
                // above the lenses.
                UnityEngine.Vector3 min = new UnityEngine.Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                UnityEngine.Vector3 max = new UnityEngine.Vector3(float.MinValue, float.MinValue, float.MinValue);
                int startIndex = k;
                foreach (int i in pair.Value)
                {
                    _base[k] = poles[i];
                    _lens[k] = lens[i];
                    _pool[k] = pool[i];
                    _poolRotation[k] = poolRot[i];
                    _poolSize[k] = poolSize[i];
                    _led[k] = led[i];
                    _style[k] = styleOf[i];
                    min = UnityEngine.Vector3.Min(min, poles[i]);
                    max = UnityEngine.Vector3.Max(max, lens[i] + UnityEngine.Vector3.up);
                    k++;
                }
                // The sphere around the box centre gets 3 m of slack beyond half the box diagonal;
                // Update culls and draws by this sphere.
                UnityEngine.Vector3 c = (min + max) * 0.5f;
                _chunks[ci++] = new Chunk
                {
                    Start = startIndex,
                    Count = pair.Value.Count,
                    Centre = c,
                    Radius = (max - min).magnitude * 0.5f + 3f,
                };
            }

            var sb = new System.Text.StringBuilder();
            // Reports the total, the chunk count, the count per style and the skips by reason.
            sb.Append($"{n} street lights in {_chunks.Length} chunks (");
            bool firstStyle = true;
            foreach (var pair in byStyle)
            {
                sb.Append(firstStyle ? "" : ", ").Append($"{pair.Key} {pair.Value}");
                firstStyle = false;
            }
            sb.Append($"); skipped {skippedRoad} on other roads or junctions, {skippedNear} doubles");
            // The game-lamp count shows only when there were game lamps.
            if (existing != null && existing.Count > 0)
            {
                sb.Append($", {skippedExisting} next to the game's {existing.Count} lamp posts");
            }
            Summary = sb.ToString();
        }

        /// <summary>
        /// Linear search by name; a new name is appended, so an index never changes once given.
        /// </summary>
        private int StyleId(Style style)
        {
            for (int i = 0; i < _styles.Count; i++)
            {
                if (_styles[i].Name == style.Name)
                {
                    return i;
                }
            }
            _styles.Add(style);
            return _styles.Count - 1;
        }

        /// <summary>
        /// The cell must be the same radius that Near is later called with, or the 3×3 search can
        /// miss points.
        /// </summary>
        private static void AddPoint(Dictionary<long, List<UnityEngine.Vector3>> grid, UnityEngine.Vector3 p, float cell)
        {
            long key = Key(p.x, p.z, cell);
            if (!grid.TryGetValue(key, out List<UnityEngine.Vector3> pts))
            {
                grid[key] = pts = new List<UnityEngine.Vector3>(2);
            }
            pts.Add(p);
        }

        private static readonly UnityEngine.Color Sodium = new UnityEngine.Color(1f, 0.58f, 0.2f);
        private static readonly UnityEngine.Color Led = new UnityEngine.Color(0.8f, 0.88f, 1f);

        /// <summary>
        /// Flat store of road pieces in parallel lists, indexed in a 32 m grid for lookup near a
        /// lamp.
        /// </summary>
        private sealed class RoadIndex
        {
            public readonly List<UnityEngine.Vector3> A = new List<UnityEngine.Vector3>();
            public readonly List<UnityEngine.Vector3> B = new List<UnityEngine.Vector3>();
            public readonly List<float> HalfWidth = new List<float>();
            public readonly List<int> Seg = new List<int>();
            public readonly Dictionary<long, List<int>> Cells = new Dictionary<long, List<int>>();

            public void Add(UnityEngine.Vector3 a, UnityEngine.Vector3 b, float halfWidth, int seg)
            {
                int id = A.Count;
                A.Add(a); B.Add(b); HalfWidth.Add(halfWidth); Seg.Add(seg);
                // Each piece enters every cell its bounds touch, padded by its half-width plus 2
                // m.
                float pad = halfWidth + 2f;
                int minX = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - pad) / GridCell);
                int maxX = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + pad) / GridCell);
                int minZ = Mathf.FloorToInt((Mathf.Min(a.z, b.z) - pad) / GridCell);
                int maxZ = Mathf.FloorToInt((Mathf.Max(a.z, b.z) + pad) / GridCell);
                // One long diagonal can cover a whole district at this cell size.
                if ((maxX - minX + 1) * (maxZ - minZ + 1) > 400)
                {
                    return;
                }
                for (int x = minX; x <= maxX; x++)
                {
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        // Same packing as Key, built from cell numbers already computed.
                        long key = ((long)x << 32) ^ (uint)z;
                        if (!Cells.TryGetValue(key, out List<int> ids))
                        {
                            Cells[key] = ids = new List<int>(4);
                        }
                        ids.Add(id);
                    }
                }
            }

            // Within half a width and a level of a road that is not the one the lamp stands on.
            public bool OnOtherRoad(UnityEngine.Vector3 p, int ownSeg, float margin)
            {
                // Looks only in the point's own cell; this is enough because Add padded each piece
                // by 2 m beyond its half-width, more than the 0.5 m margin Place passes.
                if (!Cells.TryGetValue(StreetLights.Key(p.x, p.z, GridCell), out List<int> ids))
                {
                    return false;
                }
                foreach (int id in ids)
                {
                    // Pieces of the lamp's own segment are ignored, so only other segments and
                    // junction links can reject it.
                    if (Seg[id] == ownSeg)
                    {
                        continue;
                    }
                    UnityEngine.Vector3 a = A[id], b = B[id];
                    float dx = b.x - a.x, dz = b.z - a.z;
                    float d2 = dx * dx + dz * dz;
                    // t is the point's projection on the piece, clamped to its ends, so ex and ez
                    // give the flat distance to the nearest point on the piece.
                    float t = d2 > 1e-6f
                        ? Mathf.Clamp01(((p.x - a.x) * dx + (p.z - a.z) * dz) / d2)
                        : 0f;
                    float ex = a.x + dx * t - p.x, ez = a.z + dz * t - p.z;
                    float limit = HalfWidth[id] + margin;
                    if (ex * ex + ez * ez >= limit * limit)
                    {
                        continue;
                    }
                    // A road 5 m or more above or below at that spot, such as a flyover, does not
                    // count.
                    if (Mathf.Abs(a.y + (b.y - a.y) * t - p.y) >= 5f)
                    {
                        continue;
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Checks the 3×3 block of cells around the point; with the cell size equal to the radius,
        /// every point within range lies in one of them.
        /// </summary>
        private static bool Near(Dictionary<long, List<UnityEngine.Vector3>> grid, UnityEngine.Vector3 p, float radius)
        {
            if (grid.Count == 0)
            {
                return false;
            }
            int cx = Mathf.FloorToInt(p.x / radius), cz = Mathf.FloorToInt(p.z / radius);
            float r2 = radius * radius;
            for (int x = cx - 1; x <= cx + 1; x++)
            {
                for (int z = cz - 1; z <= cz + 1; z++)
                {
                    long key = ((long)x << 32) ^ (uint)z;
                    if (!grid.TryGetValue(key, out List<UnityEngine.Vector3> pts))
                    {
                        continue;
                    }
                    foreach (UnityEngine.Vector3 o in pts)
                    {
                        float dx = o.x - p.x, dz = o.z - p.z;
                        // Points closer in plan but 6 m or more apart in height do not count.
                        if (dx * dx + dz * dz < r2 && Mathf.Abs(o.y - p.y) < 6f)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // ------------------------------------------------------------ per-frame work

        public struct Frame
        {
            /// <summary>
            /// Passed to DrawChunk for drawing the pole meshes.
            /// </summary>
            public UnityEngine.Camera Camera;
            /// <summary>
            /// Added to every stored position when drawing; lamp positions are kept relative to it.
            /// </summary>
            public UnityEngine.Vector3 Origin;
            public UnityEngine.Vector3 CameraPos;
            public UnityEngine.Vector3 CameraForward;
            // Half the view cone angle, in radians.
            public float ConeAngle;
            /// <summary>
            /// Multiplied by distance to give the size of one pixel in metres at a lamp.
            /// </summary>
            public float MetresPerPixel;
            /// <summary>
            /// Wanted glow width in pixels before the 1.25 factor.
            /// </summary>
            public float LightPixels;
            /// <summary>
            /// Reach of the glows; also how far lamps are scanned for pools and real lights.
            /// </summary>
            public float MaxDistance;
            /// <summary>
            /// Above 0.001 counts as night; it also scales glow, pool and real-light brightness.
            /// </summary>
            public float Night;
            public float Brightness;
            /// <summary>
            /// Reach of the pole meshes; zero or less turns them off.
            /// </summary>
            public float PolesDistance;
            /// <summary>
            /// Reach of the light pools; zero or less turns them off.
            /// </summary>
            public float PoolsDistance;
            /// <summary>
            /// Wanted real lights, clamped to between 0 and 8.
            /// </summary>
            public int RealLights;
            /// <summary>
            /// Lets chunks out of view but within 250 m draw for shadows.
            /// </summary>
            public bool PoleShadows;
        }

        // Nearest candidates per frame for the real lights; sorted on insert.
        private readonly int[] _nearest = new int[8];
        /// <summary>
        /// Distances for _nearest, in the same slots, kept rising.
        /// </summary>
        private readonly float[] _nearestD = new float[8];

        /// <summary>
        /// One pole template per style index, built on first use.
        /// </summary>
        private readonly Dictionary<int, MeshData> _templates = new Dictionary<int, MeshData>();

        /// <summary>
        /// A run of lamps in the arrays, with a bounding sphere for culling and a lazily built
        /// mesh.
        /// </summary>
        private struct Chunk
        {
            /// <summary>
            /// First lamp index and lamp count in the parallel arrays.
            /// </summary>
            public int Start, Count;
            /// <summary>
            /// Sphere centre in Place's coordinates; mesh vertices are stored relative to it.
            /// </summary>
            public UnityEngine.Vector3 Centre;
            public float Radius;
            public UnityEngine.Mesh Mesh;
            /// <summary>
            /// Frame number of the last draw, used for stale eviction.
            /// </summary>
            public int LastDrawn;
            /// <summary>
            /// Set when a build threw; such a chunk gets no further build.
            /// </summary>
            public bool Failed;
            // Which lens groups the chunk's single mesh carries.
            public bool HasSodium, HasLed;
        }

        // Draws the poles, glows and light pools of the chunks in view and picks the nearest
        // lamps for real lights.
        public void Update(in Frame f, LampResources res)
        {
            // Counters reset first, so an early return leaves them at zero.
            LampsDrawn = 0;
            PolesDrawn = 0;
            PoolsDrawn = 0;
            RealLightsOn = 0;
            // Nothing is drawn before Place has run or without resources.
            if (_chunks == null || res == null)
            {
                return;
            }
            bool night = f.Night > 0.001f;
            // Glows and pools need night and their buffers ready; pole meshes need only a positive
            // pole distance and materials, so they also draw by day.
            bool glowOk = night && res.Glows.Ensure();
            bool poolOk = night && f.PoolsDistance > 0f && res.Pools.Ensure();
            bool polesOk = f.PolesDistance > 0f && res.EnsureMaterials();
            // Only the first realBudget slots of the nearest list are reset and used.
            int realBudget = night ? Mathf.Clamp(f.RealLights, 0, _nearest.Length) : 0;
            for (int i = 0; i < realBudget; i++)
            {
                _nearest[i] = -1;
                _nearestD[i] = float.MaxValue;
            }

            // gi and pi count the glow and pool slots written so far.
            ParticleSystem.Particle[] glows = res.Glows.Buffer, pools = res.Pools.Buffer;
            int gi = 0, pi = 0;
            // Glows fade over the last fifth of their reach, pools over the last three tenths.
            float fadeD = f.MaxDistance, fadeS = fadeD * 0.8f;
            float pFarD = f.PoolsDistance, pFarS = pFarD * 0.7f;
            UnityEngine.Vector3 cam = f.CameraPos, fwd = f.CameraForward, origin = f.Origin;
            // Cosine and sine of the half cone angle are computed once for the per-chunk and
            // per-lamp view tests.
            float cos = Mathf.Cos(f.ConeAngle), sin = Mathf.Sin(f.ConeAngle);
            // At or near a right angle the narrow-cone formula below no longer holds, so the
            // widened angle is tested directly.
            bool wideCone = f.ConeAngle > Mathf.PI * 0.5f - 0.01f;
            int chunkBuilds = 0;

            // Chunks beyond this distance, plus their radius, are skipped; by night it is the
            // wider of the glow and pole reaches, by day the pole reach or zero.
            float poleLimit = night ? Mathf.Max(fadeD, f.PolesDistance) : (polesOk ? f.PolesDistance : 0f);

            for (int c = 0; c < _chunks.Length; c++)
            {
                // A ref, so mesh, flag and frame changes are written back into the array.
                ref Chunk chunk = ref _chunks[c];
                // Squared first, so far chunks cost no Sqrt.
                UnityEngine.Vector3 d = chunk.Centre - cam;
                float d2 = d.sqrMagnitude;
                // For example, a limit of 500 m and a radius of 200 m skip a chunk whose centre
                // lies more than 700 m away.
                float reach = poleLimit + chunk.Radius;
                if (d2 > reach * reach)
                {
                    continue;
                }
                // By day with poles off there is nothing to draw, even for a chunk close enough to
                // pass the test above.
                if (!night && !polesOk)
                {
                    continue;
                }
                float dist = Mathf.Sqrt(d2);
                // Distance from the camera to the chunk's sphere; it is negative with the camera
                // inside.
                float perp = dist - chunk.Radius;
                if (perp > fadeD && perp > f.PolesDistance)
                {
                    continue;
                }
                // The cone test widens the cone by the angle the chunk's sphere covers.
                bool vis = true;
                // With the camera inside the sphere the chunk always counts as visible.
                if (dist > chunk.Radius)
                {
                    if (wideCone)
                    {
                        // cap is the half angle the sphere covers at this distance.
                        float cap = Mathf.Asin(Mathf.Clamp01(chunk.Radius / dist));
                        float ext = f.ConeAngle + cap;
                        // Past a right angle only the cosine of the widened angle tests
                        // correctly; past pi everything is in view.
                        vis = ext >= Mathf.PI || Vector3.Dot(d, fwd) >= Mathf.Cos(ext) * dist;
                    }
                    else
                    {
                        // Uses cos(a + b) = cos a cos b − sin a sin b with sin b = s. For a 0.5
                        // rad cone, radius 150 and distance 300, s is 0.5 and the bound is about
                        // 0.52 × 300, so the chunk is kept if its centre lies within about 59
                        // degrees of the forward direction.
                        float s = Mathf.Clamp01(chunk.Radius / dist);
                        float cosCap = Mathf.Sqrt(1f - s * s);
                        vis = Vector3.Dot(d, fwd) >= (cos * cosCap - sin * s) * dist;
                    }
                }
                // Out of view, a chunk still draws for shadows within 250 m.
                bool poleShadowRange = perp < PoleShadowDistance;
                // Real lights are gathered from every lamp within range, in view or not.
                bool realWanted = realBudget > 0 && perp < RealRange;
                // A chunk is kept if it is in view, draws for shadows, or may hold a candidate
                // real light.
                if (!(vis || (f.PoleShadows && poleShadowRange) || realWanted))
                {
                    continue;
                }
                // Meshes are drawn only within the pole distance and only when seen or used for
                // shadows; chunks kept only for real lights draw none.
                if (polesOk && perp < f.PolesDistance && (vis || (f.PoleShadows && poleShadowRange)))
                {
                    // Meshes are built a few per frame; a chunk whose build failed is not
                    // retried.
                    if (chunk.Mesh == null && !chunk.Failed && chunkBuilds < MaxChunkBuildsPerFrame)
                    {
                        chunkBuilds++;
                        BuildChunkMesh(ref chunk);
                        if (chunk.Mesh != null)
                        {
                            ChunkMeshes++;
                        }
                    }
                    if (chunk.Mesh != null)
                    {
                        // Marks the chunk as used, which keeps it from stale eviction.
                        chunk.LastDrawn = Time.frameCount;
                        // Placed at origin plus centre, matching the vertices BuildChunkMesh made
                        // relative to the centre; shadows are asked for only inside 250 m.
                        res.DrawChunk(chunk.Mesh, chunk.HasSodium, chunk.HasLed,
                            origin + chunk.Centre, f.Camera, f.PoleShadows && poleShadowRange);
                        if (vis)
                        {
                            PolesDrawn += chunk.Count;
                        }
                    }
                }
                // Lamp scanning is for night and for chunks that reach inside the glow distance.
                if (!night || perp > fadeD)
                {
                    continue;
                }
                // A chunk drawn only for shadows has no lamps to scan.
                if (!vis && !realWanted)
                {
                    continue;
                }
                int end = chunk.Start + chunk.Count;
                for (int i = chunk.Start; i < end; i++)
                {
                    UnityEngine.Vector3 p = _lens[i];
                    float lx = cam.x - p.x, ly = cam.y - p.y, lz = cam.z - p.z;
                    float ll = lx * lx + ly * ly + lz * lz;
                    // Skips lamps beyond the glow reach and any within 0.5 m of the camera, whose
                    // direction would be unreliable.
                    if (ll >= fadeD * fadeD || ll < 0.25f)
                    {
                        continue;
                    }
                    float ld = Mathf.Sqrt(ll);
                    float inv = 1f / ld;
                    float lxn = lx * inv, lyn = ly * inv, lzn = lz * inv;
                    // Real-light candidates are taken before any view test, so lamps behind the
                    // camera can still light the scene.
                    if (realBudget > 0 && ld < RealRange)
                    {
                        InsertNearest(i, ld, realBudget);
                    }
                    // Cosine between the camera forward and the direction from the camera to the
                    // lens.
                    float dot = -(lxn * fwd.x + lyn * fwd.y + lzn * fwd.z);
                    // A looser cone lets lamps just outside the view still cast pools that reach
                    // into it; the slack is 12 / distance, so 0.2 at 60 m.
                    if (dot < cos - 12f * inv)
                    {
                        continue;
                    }
                    Color color = _led[i] ? Led : Sodium;

                    // The pool lies on the road and fades over its own reach.
                    if (poolOk && ld < pFarD + 10f)
                    {
                        // Fades straight down from 1 at 70% of the pool reach to 0 at the reach;
                        // with a 100 m reach, a lamp at 85 m gets 0.5. Once the buffer is full,
                        // further pools are dropped.
                        float pk = ld > pFarS ? Mathf.Clamp01(1f - (ld - pFarS) / (pFarD - pFarS)) : 1f;
                        if (pk > 0.01f && pi < pools.Length)
                        {
                            UnityEngine.Vector3 pp = _pool[i];
                            float psize = _poolSize[i];
                            // Particles are positioned in world space, so the origin is added
                            // here.
                            pools[pi].position = new UnityEngine.Vector3(pp.x + origin.x, pp.y + origin.y, pp.z + origin.z);
                            pools[pi].rotation3D = _poolRotation[i];
                            pools[pi].startSize3D = new UnityEngine.Vector3(psize, 1f, psize);
                            pools[pi].startColor = Rgb(color, pk);
                            pi++;
                        }
                    }

                    // Glows use the true cone, not the loose one.
                    if (!glowOk || dot < cos || gi >= glows.Length)
                    {
                        continue;
                    }
                    // The distance fade is multiplied by a dimming of up to 30%. With a 1000 m
                    // reach, a lamp at 900 m gets 0.5 × 0.73, about 0.37.
                    float kk = (ld > fadeS ? 1f - (ld - fadeS) / (fadeD - fadeS) : 1f) * (1f - 0.3f * ld / fadeD);
                    if (kk <= 0.01f)
                    {
                        continue;
                    }
                    // The sprite is pulled a little toward the camera and shrunk to match, so it
                    // is not hidden inside the lamp.
                    float px = ld * f.MetresPerPixel;
                    // Glows are at least 0.9 m wide.
                    float size = Mathf.Max(0.9f, px * f.LightPixels * 1.25f);
                    // The pull toward the camera is 1 m plus half the size, and at most a quarter
                    // of the distance.
                    float t = Mathf.Min(1f + size * 0.5f, ld * 0.25f);
                    // Shrinks the size by the ratio of the new distance to the old, so the sprite
                    // keeps its apparent size. For example, at 40 m a 1 m glow pulled 1.5 m
                    // becomes about 0.96 m.
                    size *= (ld - t) * inv;
                    glows[gi].position = new UnityEngine.Vector3(
                        p.x + origin.x + lxn * t, p.y + origin.y + lyn * t, p.z + origin.z + lzn * t);
                    glows[gi].startSize = size;
                    glows[gi].startColor = Rgb(color, kk);
                    gi++;
                }
            }

            // With poles off the distance passed is zero, which lets eviction free every mesh it
            // checks.
            EvictChunkMeshes(cam, polesOk ? f.PolesDistance : 0f);

            LampsDrawn = gi;
            PoolsDrawn = pi;
            // Particle colours hold only the per-lamp fade; the overall brightness and night level
            // go in as one tint at submit time.
            float gain = f.Brightness * f.Night;
            if (glowOk)
            {
                res.Glows.Submit(gi, new Color(gain, gain, gain, 1f));
            }
            else
            {
                res.Glows.Hide();
            }
            if (poolOk)
            {
                // Pools get 0.32 of the glow gain.
                float poolGain = 0.32f * gain;
                res.Pools.Submit(pi, new Color(poolGain, poolGain, poolGain, 1f));
            }
            else
            {
                res.Pools.Hide();
            }
            if (polesOk)
            {
                // Lens brightness is updated only while pole meshes are in use.
                res.UpdateLensColours(f.Night, f.Brightness);
            }

            // The nearest lamps drive real lights, fading out between 80 and 160 m.
            int real = 0;
            // The list is sorted and its empty slots are -1, so the first -1 ends it.
            for (int k = 0; k < realBudget; k++)
            {
                int i = _nearest[k];
                if (i < 0)
                {
                    break;
                }
                // Full strength to 80 m, falling to zero at 160 m; at 120 m it is 0.5.
                float fade = Mathf.Clamp01(1f - (_nearestD[k] - 80f) / 80f);
                // Placed 25 cm below the lens point, in world space.
                UnityEngine.Vector3 lens = _lens[i] + origin - UnityEngine.Vector3.up * 0.25f;
                res.SetRealLight(real++, lens, _led[i] ? Led : Sodium,
                    fade * f.Night * f.Brightness, _poolSize[i]);
            }
            // Called with the number of real lights set this frame.
            res.HideRealLights(real);
            RealLightsOn = real;
        }

        // Checks a few chunks per frame and destroys their meshes when they lie far beyond the
        // pole distance or, past the resident cap, were not drawn for 600 frames.
        private void EvictChunkMeshes(UnityEngine.Vector3 cam, float polesDistance)
        {
            // With no meshes alive there is nothing to check.
            if (ChunkMeshes == 0 || _chunks.Length == 0)
            {
                return;
            }
            // Meshes are kept out to twice the pole distance beyond the chunk's sphere; with 400
            // m, a chunk 800 m out still keeps its mesh.
            float keepDistance = 2f * polesDistance;
            int now = Time.frameCount;
            for (int step = 0; step < EvictChecksPerFrame; step++)
            {
                // The cursor moves before each check, so 32 checks a frame go round the whole
                // array over time.
                _evictCursor = (_evictCursor + 1) % _chunks.Length;
                ref Chunk chunk = ref _chunks[_evictCursor];
                if (chunk.Mesh == null)
                {
                    continue;
                }
                float gap = (chunk.Centre - cam).magnitude - chunk.Radius;
                // With poles turned off, every mesh checked counts as far off.
                bool farOff = polesDistance <= 0f || gap > keepDistance;
                // Staleness counts only while more than 160 meshes are alive.
                bool stale = ChunkMeshes > MaxChunkMeshes && chunk.LastDrawn < now - 600;
                if (!farOff && !stale)
                {
                    continue;
                }
                // The build marked the mesh as no longer readable, so it has to be destroyed, not
                // reused.
                UnityEngine.Object.Destroy(chunk.Mesh);
                chunk.Mesh = null;
                ChunkMeshes--;
            }
        }

        /// <summary>
        /// Chunks checked for eviction each frame.
        /// </summary>
        private const int EvictChecksPerFrame = 32;

        /// <summary>
        /// Distance beyond a chunk's sphere within which it draws for shadows when out of view.
        /// </summary>
        private const float PoleShadowDistance = 250f;
        /// <summary>
        /// Lamps closer than this are real-light candidates; it is also where the real-light fade
        /// reaches zero.
        /// </summary>
        private const float RealRange = 160f;

        // Keeps the nearest lamps sorted on insert.
        private void InsertNearest(int index, float d, int count)
        {
            // count must be at least 1; a lamp no nearer than the current last slot is dropped.
            if (d >= _nearestD[count - 1])
            {
                return;
            }
            int p = count - 1;
            // Insertion sort that drops the last slot. Equal distances stay ahead of the new lamp,
            // so the earlier-found lamp wins a tie.
            while (p > 0 && _nearestD[p - 1] > d)
            {
                _nearestD[p] = _nearestD[p - 1];
                _nearest[p] = _nearest[p - 1];
                p--;
            }
            _nearestD[p] = d;
            _nearest[p] = index;
        }

        // Scales the colour by k, with full alpha.
        private static Color32 Rgb(Color c, float k) => new Color32(
            ToByte(c.r * k), ToByte(c.g * k), ToByte(c.b * k), 255);

        /// <summary>
        /// Clamps to 0–255 and truncates. For example, sodium at 0.5 gives 127, 73 and 25.
        /// </summary>
        private static byte ToByte(float v) => v <= 0f ? (byte)0 : v >= 1f ? (byte)255 : (byte)(v * 255f);

        // Submeshes per pole: the pole itself plus the sodium or the LED lens group.
        private static readonly int[] Submeshes = { 0, 1 };
        /// <summary>
        /// Passed to MeshData.Append together with the template.
        /// </summary>
        private static readonly int[] SubmeshesLed = { 0, 2 };

        /// <summary>
        /// Merges one pole template per lamp into a single mesh with three submeshes. The vertices
        /// are relative to the chunk centre, so the floats stay small.
        /// </summary>
        private void BuildChunkMesh(ref Chunk chunk)
        {
            try
            {
                var all = new MeshData(3);
                int end = chunk.Start + chunk.Count;
                for (int i = chunk.Start; i < end; i++)
                {
                    // Templates are cached per style, so each style's pole shape is built only
                    // once.
                    MeshData pole = Template(_style[i]);
                    UnityEngine.Vector3 dir = _lens[i] - _base[i];
                    dir.y = 0f;
                    // Turns the template about the vertical only, facing the flat direction from
                    // base to lens; a lamp with no flat offset keeps the template's own facing.
                    UnityEngine.Quaternion q = dir.sqrMagnitude > 1e-6f
                        ? UnityEngine.Quaternion.LookRotation(dir.normalized, UnityEngine.Vector3.up)
                        : UnityEngine.Quaternion.identity;
                    UnityEngine.Matrix4x4 m = UnityEngine.Matrix4x4.TRS(_base[i] - chunk.Centre, q, UnityEngine.Vector3.one);
                    all.Append(pole, m, _led[i] ? SubmeshesLed : Submeshes);
                }
                // Sodium and LED lenses are separate materials.
                chunk.HasSodium = all.T[1].Count > 0;
                chunk.HasLed = all.T[2].Count > 0;

                var mesh = all.ToMesh("NightTraffic Poles");
                // Upload and drop the CPU copy.
                mesh.UploadMeshData(true);
                chunk.Mesh = mesh;
            }
            catch (Exception e)
            {
                // The chunk is marked failed so Update never builds it again; the log call is
                // keyed "chunk".
                chunk.Failed = true;
                Plugin.LogOnce(
                    "chunk",
                    $"Street light pole mesh failed: {e}");
            }
        }

        /// <summary>
        /// Built on demand with the style's height and arm.
        /// </summary>
        private MeshData Template(int styleId)
        {
            if (!_templates.TryGetValue(styleId, out MeshData template))
            {
                Style s = _styles[styleId];
                template = Shapes.Pole(s.Height, s.Arm);
                _templates[styleId] = template;
            }
            return template;
        }

        /// <summary>
        /// Destroys every chunk mesh and zeroes the count; the lamp arrays remain.
        /// </summary>
        public void Dispose()
        {
            if (_chunks == null)
            {
                return;
            }
            for (int i = 0; i < _chunks.Length; i++)
            {
                if (_chunks[i].Mesh != null)
                {
                    UnityEngine.Object.Destroy(_chunks[i].Mesh);
                }
                _chunks[i].Mesh = null;
            }
            ChunkMeshes = 0;
        }
    }
}
