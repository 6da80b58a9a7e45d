using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using ClassicIslands.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;
using Object = UnityEngine.Object;

namespace Maywar
{
    internal sealed class RoadNetwork
    {
        /// <summary>
        /// Spacing in metres of the resampled points P. PadHeight's search windows and the chunk
        /// sizes are counted in these samples.
        /// </summary>
        private const float Step = 4f;
        /// <summary>
        /// A ribbon piece covers at most this many metres of S, about 100 samples. The only
        /// exception is a single sample step that is longer than this.
        /// </summary>
        private const float ChunkLength = 400f;
        /// <summary>
        /// The skirt edges sit SkirtOut metres outside the road edge and SkirtDown metres below it,
        /// on both ribbons and pads.
        /// </summary>
        public const float SkirtOut = 0.6f;
        public const float SkirtDown = 0.25f;
        /// <summary>
        /// Pad vertices are raised this far above the heights PadHeight blends from the member
        /// roads.
        /// </summary>
        private const float PadLift = 0.03f;
        /// <summary>
        /// A road end counts as a junction only if another road passes within 20 m of it in plan.
        /// </summary>
        private const float JunctionSearch = 20f;
        /// <summary>
        /// Over the first 60 m from a junction, a road's heights are eased toward the trunk's
        /// height at the join.
        /// </summary>
        private const float JunctionBlend = 60f;
        /// <summary>
        /// The LOD size and cull fraction given to every piece's LODGroup. Below that screen
        /// fraction the piece's renderer is culled.
        /// </summary>
        private const float LodSize = 40f;
        private const float LodCull = 0.003f;
        private const int RoadLayer = 12;
        /// <summary>
        /// When several loaded materials share a wanted name, FindMaterials prefers the one using
        /// this shader.
        /// </summary>
        private const string RoadShader = "Game/Lit With Offset";

        private readonly List<RoadLine> _lines;
        public readonly RoadProximity Proximity;
        public readonly RoadGround Ground;
        private Transform _group;
        private GameObject _root;
        private Material _fallback;
        /// <summary>
        /// True only after a full Ensure pass. Together with _root it makes Ready, and it is
        /// cleared by Teardown.
        /// </summary>
        private bool _complete;
        /// <summary>
        /// Stops Tick from searching: set when all wanted materials are found, when Primary,
        /// Secondary and City are, or after 30 searches.
        /// </summary>
        private bool _lookFinal;
        /// <summary>
        /// Counts Ensure attempts since the last Reset; from the third on, Ensure gives up.
        /// </summary>
        private int _attempts;
        /// <summary>
        /// Unscaled time of Tick's next material search, and the number of searches made so far.
        /// </summary>
        private float _nextLookSearch;
        private int _lookSearches;

        /// <summary>
        /// Rebuilt by every ComputeProfile call. Junction pads are added first and end caps after
        /// them.
        /// </summary>
        private readonly List<RoadPad> _pads = new List<RoadPad>();
        private readonly List<Piece> _pieces = new List<Piece>();
        private readonly List<Mesh> _meshes = new List<Mesh>();
        /// <summary>
        /// Materials found so far, keyed by the RoadSpec.Material name they stand for, not always
        /// by their own name.
        /// </summary>
        private readonly Dictionary<string, Material> _found = new Dictionary<string, Material>();

        /// <summary>
        /// Three plan positions, x and z in the first and third components, with a fourth value.
        /// They are passed unchanged to Roads.Publish.
        /// </summary>
        private static readonly Vector4[] Towns = new Vector4[]
        {
            new Vector4(76000f, 0f, -33300f, 1700f),
            new Vector4(71098f, 0f, -33300f, 1000f),
            new Vector4(61443f, 0f, -36479f, 1100f)
        };

        /// <summary>
        /// Road ids passed to Roads.Publish as its lit set.
        /// </summary>
        private static readonly HashSet<string> LitRoads = new HashSet<string> { "R1", "R2", "R3" };

        /// <summary>
        /// Every look FindMaterials looks for. PrimaryMotorway is here because it is Primary's
        /// alternate.
        /// </summary>
        private static readonly RoadSpec[] AllLooks = new RoadSpec[]
        {
            RoadSpec.Primary, RoadSpec.PrimaryMotorway, RoadSpec.Secondary, RoadSpec.City
        };

        public IReadOnlyList<RoadLine> Lines => _lines;

        public IReadOnlyList<RoadPad> Pads => _pads;

        /// <summary>
        /// True only between a completed Ensure and the next Teardown.
        /// </summary>
        public bool Ready => _root != null && _complete;

        /// <summary>
        /// Measured on the raw table points, because S, and with it Length, exists only after
        /// ComputeProfile. That lets Awake report kilometres before anything is built.
        /// </summary>
        public float TotalKm => _lines.Sum(l => l.Raw.Length > 1 ? PolylineLength(l.Raw) : 0f) / 1000f;

        public string Status { get; private set; } = "Waiting for the island to load.";

        /// <summary>
        /// Lines, the proximity grid and Ground are built once. Later rebuilds reuse the same
        /// RoadLine objects and overwrite their profile fields.
        /// </summary>
        public RoadNetwork()
        {
            _lines = RoadTable.Load();
            // The grid's 64 m reach matches NearRoad's threshold. Above it the grid can't answer,
            // since it only holds segments within 64 m of each cell.
            Proximity = new RoadProximity(_lines, 64f);
            Ground = new RoadGround(this);
        }

        public bool NearRoad(Vector2 p, float radius)
        {
            if (radius <= 64f)
            {
                return Proximity.Near(p, radius);
            }
            float radiusSq = radius * radius;
            foreach (RoadLine line in _lines)
            {
                // Above 64 m only every fifth raw point is tested against the radius, not the
                // segments between them.
                for (int i = 0; i < line.Raw.Length; i += 5)
                {
                    float dx = line.Raw[i].x - p.x;
                    float dz = line.Raw[i].z - p.y;
                    if (dx * dx + dz * dz < radiusSq)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike Teardown, this also forgets the group and the attempt count and clears what was
        /// published to Roads. It is called on a new scene or when Ensure sees a different group.
        /// </summary>
        public void Reset()
        {
            Teardown();
            _group = null;
            _attempts = 0;
            Roads.Clear();
            Status = "Waiting for the island to load.";
        }

        private void Teardown()
        {
            foreach (Mesh mesh in _meshes)
            {
                if (mesh != null)
                {
                    Object.Destroy(mesh);
                }
            }
            _meshes.Clear();
            _pieces.Clear();
            if (_root != null)
            {
                Object.Destroy(_root);
            }
            _root = null;
            _complete = false;
            _lookFinal = false;
            _lookSearches = 0;
            _found.Clear();
            Ground.Reset();
        }

        public IEnumerator Ensure(Transform group, AirportGround airport, bool airportOn, Vector2 tileOrigin, float cell, string cacheDir, bool urgent)
        {
            // A different group means the island was placed again, so everything including the
            // attempt count starts fresh.
            if (_group != group)
            {
                Reset();
            }
            // Already built for this group: nothing to do.
            if (_complete && _root != null)
            {
                yield break;
            }
            // After three attempts Ensure gives up until the next Reset. The finally block then
            // leaves the status at "Failed".
            if (_attempts >= 3)
            {
                yield break;
            }
            _attempts++;
            // An interrupted earlier attempt can leave a half-built root, and this clears it
            // before building again.
            Teardown();
            Roads.Clear();
            _group = group;
            Status = "Building...";
            // Slice.Unlimited is switched on for urgent builds and restored to its earlier value
            // in finally, even if the coroutine is abandoned.
            bool previous = Slice.Unlimited;
            Slice.Unlimited |= urgent;
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                if (airportOn)
                {
                    // When the airport is on, its grid is made ready first. useAirport then
                    // requires HasGrid, so a failed grid makes the profile ignore the airport.
                    yield return airport.EnsureGrid(group, tileOrigin, cell, cacheDir);
                }
                bool useAirport = airportOn && airport.HasGrid;
                (Vector2, Vector2)[] runways = CochranAirport.RunwayCentrelines();
                (Vector2, Vector2)[] approaches = CochranAirport.MainRunwayApproaches();
                string report = null;
                double profileMs = 0d;
                // ComputeProfile fills P, S, Right, the ribbon bounds and the pads. The meshes are
                // built only after it has finished, and its elapsed time comes back through the
                // second callback.
                yield return Background.Run(
                    () => { report = ComputeProfile(useAirport ? airport : null, runways, approaches); },
                    ms => { profileMs = ms; });

                // The root is placed at the group's origin with no rotation, so each piece's
                // localPosition, taken from P, is in the group's frame.
                _root = new GameObject("Maywar_Roads");
                _root.transform.SetParent(group, false);
                _root.transform.localPosition = Vector3.zero;
                _root.transform.localRotation = Quaternion.identity;
                FindMaterials();

                double meshStart = Slice.NowMs;
                double meshMs = 0d;
                int vertices = 0;
                foreach (RoadLine line in _lines)
                {
                    // Only samples between RibbonStart and RibbonEnd get a ribbon; the part cut
                    // off at a junction is covered by the pad.
                    int from = line.RibbonStart;
                    while (from < line.RibbonEnd)
                    {
                        int to = from;
                        float start = line.S[from];
                        // Grows the chunk while the next sample is still within 400 m of the
                        // chunk's start. With 4 m samples, a chunk starting at S = 0 ends at the
                        // sample at 400 m, about 100 steps.
                        while (to < line.RibbonEnd && line.S[to + 1] - start <= ChunkLength)
                        {
                            to++;
                        }
                        // A single step longer than ChunkLength would leave the chunk empty, so it
                        // is forced to one segment.
                        if (to == from)
                        {
                            to = from + 1;
                        }
                        double pieceStart = Slice.NowMs;
                        vertices += BuildRibbon(line, from, to);
                        meshMs += Slice.NowMs - pieceStart;
                        // The next chunk starts on this chunk's last sample, so neighbouring
                        // pieces share that row and meet without a gap.
                        from = to;
                        if (Slice.Over)
                        {
                            yield return null;
                        }
                    }
                }
                foreach (RoadPad pad in _pads)
                {
                    double pieceStart = Slice.NowMs;
                    vertices += BuildPad(pad);
                    meshMs += Slice.NowMs - pieceStart;
                    if (Slice.Over)
                    {
                        yield return null;
                    }
                }
                double meshWall = Slice.NowMs - meshStart;

                // Pushes the new transforms to the physics scene, so the colliders answer queries
                // before the next simulation step.
                Physics.SyncTransforms();
                Roads.Publish(group, _lines, Towns, LitRoads, 0.5f);
                Ground.Prepare();
                // Set only here, after every piece and pad exists. An interrupted run leaves it
                // false, so the next Ensure call retries.
                _complete = true;
                float km = _lines.Sum(l => l.Length) / 1000f;
                Status = string.Format("{0} roads, {1:F1} km; {2}.", _lines.Count, km, LookSummary());
                IslandPlugin.Log.LogInfo(
                    string.Format("Maywar roads: built {0} roads ({1:F1} km), ", _lines.Count, km)
                    + string.Format("{0} mesh pieces, {1} vertices, {2} junctions, ", _pieces.Count, vertices, _pads.Count(p => !p.IsCap))
                    + string.Format("{0} end caps; profile {1:F0} ms (worker), meshes and colliders ", _pads.Count(p => p.IsCap), profileMs)
                    + string.Format("{0:F0} ms main thread ({1:F0} ms wall){2}, ", meshMs, meshWall, urgent ? ", at once (viewer next to the roads)" : "")
                    + string.Format("{0:F1} s in all. Materials: {1}.\n{2}", clock.Elapsed.TotalSeconds, LookSummary(), report));
            }
            finally
            {
                // Runs on completion, on an exception and when the coroutine is stopped early, so
                // the slice setting never stays raised.
                Slice.Unlimited = previous;
                if (!_complete)
                {
                    Status = _attempts >= 3 ? "Failed (see the log)." : "Building (interrupted; will try again).";
                }
            }
        }

        /// <summary>
        /// Keeps searching for road materials that load after the roads were built, at most once
        /// every 10 s of unscaled time.
        /// </summary>
        public void Tick()
        {
            if (_root == null || _lookFinal || Time.unscaledTime < _nextLookSearch)
            {
                return;
            }
            _nextLookSearch = Time.unscaledTime + 10f;
            // After 30 searches, about five minutes, the current looks are kept for good.
            if (++_lookSearches > 30)
            {
                _lookFinal = true;
                IslandPlugin.Log.LogWarning("Maywar roads: some of SP2's road materials never loaded; keeping " + LookSummary() + ".");
                return;
            }
            int before = _found.Count;
            FindMaterials();
            // Only a newly found material makes every piece re-run ApplyLook. This matters because
            // UVs depend on which look, and hence which U ranges, Look picks.
            if (_found.Count != before)
            {
                foreach (Piece piece in _pieces)
                {
                    ApplyLook(piece);
                }
                IslandPlugin.Log.LogInfo("Maywar roads: SP2 road materials found later; now " + LookSummary() + ".");
                Status = string.Format("{0} roads, {1:F1} km; {2}.", _lines.Count, _lines.Sum(l => l.Length) / 1000f, LookSummary());
            }
        }

        /// <summary>
        /// Runs in five passes: bend each road's points onto the airport ground and trim ends on
        /// its pavement; find junctions and blend heights into them; resample and set right
        /// vectors; size the pads and cut ribbons back; add end caps. A final pass checks runway
        /// and approach clearance and writes the report.
        /// </summary>
        private string ComputeProfile(AirportGround airport, (Vector2, Vector2)[] runways, (Vector2, Vector2)[] approaches)
        {
            StringBuilder report = new StringBuilder();
            _pads.Clear();
            Dictionary<RoadLine, List<Vector3>> points = new Dictionary<RoadLine, List<Vector3>>();
            float maxLift = 0f;
            int trimmed = 0;

            foreach (RoadLine line in _lines)
            {
                // A copy of Raw, so the table's points are never changed and every attempt starts
                // from the same plan.
                List<Vector3> pts = new List<Vector3>(line.Raw);
                if (airport != null)
                {
                    for (int i = 0; i < pts.Count; i++)
                    {
                        Vector3 pt = pts[i];
                        // Each point is pulled toward CochranAirport.Level by its weight. At
                        // weight 0.5 a point at 20 m with Level 30 m moves to 25 m, and maxLift
                        // records the 5 m change.
                        float weight = airport.LevellingWeight(new Vector2(pt.x, pt.z));
                        if (weight > 0f)
                        {
                            float height = Mathf.Lerp(pt.y, CochranAirport.Level, weight);
                            maxLift = Mathf.Max(maxLift, Mathf.Abs(height - pt.y));
                            pts[i] = new Vector3(pt.x, height, pt.z);
                        }
                    }
                    // Points on the airport footprint are dropped from either end while more than
                    // two remain, so the road stops at the pavement's edge and always keeps a
                    // segment.
                    while (pts.Count > 2 && airport.OnFootprint(new Vector2(pts[0].x, pts[0].z)))
                    {
                        pts.RemoveAt(0);
                        trimmed++;
                    }
                    while (pts.Count > 2 && airport.OnFootprint(new Vector2(pts[pts.Count - 1].x, pts[pts.Count - 1].z)))
                    {
                        pts.RemoveAt(pts.Count - 1);
                        trimmed++;
                    }
                }
                points[line] = pts;
            }

            // Maps each road end, as (line, atStart), to the junction pad it joins. An end missing
            // here gets an end cap.
            Dictionary<(RoadLine, bool), RoadPad> ends = new Dictionary<(RoadLine, bool), RoadPad>();
            foreach (RoadLine line in _lines)
            {
                foreach (bool atStart in new bool[] { true, false })
                {
                    List<Vector3> pts = points[line];
                    Vector3 end = atStart ? pts[0] : pts[pts.Count - 1];
                    RoadLine trunk = null;
                    float bestSq = JunctionSearch * JunctionSearch;
                    Vector3 bestPoint = default(Vector3);
                    bool continuation = false;
                    foreach (RoadLine other in _lines)
                    {
                        if (other == line)
                        {
                            continue;
                        }
                        List<Vector3> otherPts = points[other];
                        for (int i = 0; i + 1 < otherPts.Count; i++)
                        {
                            float t;
                            // Every segment of every other road is searched, and the nearest point
                            // within 20 m in plan wins.
                            float distSq = Geometry.DistanceSq(new Vector2(end.x, end.z), new Vector2(otherPts[i].x, otherPts[i].z), new Vector2(otherPts[i + 1].x, otherPts[i + 1].z), out t);
                            if (distSq < bestSq)
                            {
                                bestSq = distSq;
                                trunk = other;
                                bestPoint = Vector3.Lerp(otherPts[i], otherPts[i + 1], t);
                                // A join exactly at another road's first or last point counts as a
                                // continuation: the two roads meet end to end rather than as a T.
                                continuation = (i == 0 && t < 0.02f) || (i + 2 == otherPts.Count && t > 0.98f);
                            }
                        }
                    }
                    // No road within 20 m: this end stays free and gets a cap in a later pass.
                    if (trunk == null)
                    {
                        continue;
                    }

                    // The height difference to the trunk is faded in over 60 m with a smoothstep.
                    // At 30 m along, SmoothStep01(0.5) = 0.5, so the point moves half the lift;
                    // from 60 m on, heights are left as planned.
                    float lift = bestPoint.y - end.y;
                    float along = 0f;
                    int count = pts.Count;
                    for (int k = 0; k < count; k++)
                    {
                        int index = atStart ? k : count - 1 - k;
                        if (k > 0)
                        {
                            int prev = atStart ? index - 1 : index + 1;
                            along += Vector3.Distance(pts[index], pts[prev]);
                        }
                        if (along > JunctionBlend)
                        {
                            break;
                        }
                        float blend = 1f - Geometry.SmoothStep01(along / JunctionBlend);
                        pts[index] = new Vector3(pts[index].x, pts[index].y + lift * blend, pts[index].z);
                    }
                    // The end point is snapped onto the trunk itself, so the two roads share the
                    // join point exactly.
                    pts[atStart ? 0 : count - 1] = bestPoint;

                    // Ends that join within 5 m (25 = 5²) of an existing junction share its pad,
                    // so a crossroads gets one pad rather than several overlapping ones.
                    RoadPad pad = _pads.FirstOrDefault(p => !p.IsCap && new Vector2(p.Centre.x - bestPoint.x, p.Centre.z - bestPoint.z).sqrMagnitude < 25f);
                    if (pad == null)
                    {
                        pad = new RoadPad { Centre = bestPoint, Trunk = trunk, Continuation = continuation };
                        pad.Members.Add(trunk);
                        _pads.Add(pad);
                    }
                    if (!pad.Members.Contains(line))
                    {
                        pad.Members.Add(line);
                    }
                    ends[(line, atStart)] = pad;
                }
            }

            foreach (RoadLine line in _lines)
            {
                // From here on P, S and Right replace the edited points for every later use.
                Resample(points[line], Step, out line.P, out line.S);
                int count = line.P.Length;
                line.Right = new Vector3[count];
                for (int i = 0; i < count; i++)
                {
                    // The direction is taken from the neighbours on both sides (one side at the
                    // ends), and its plan perpendicular points to the right. A road heading +z
                    // gets right = +x; a zero-length direction falls back to Vector3.right.
                    Vector3 dir = line.P[Mathf.Min(i + 1, count - 1)] - line.P[Mathf.Max(i - 1, 0)];
                    Vector3 right = new Vector3(dir.z, 0f, -dir.x);
                    line.Right[i] = right.sqrMagnitude > 1e-08f ? right.normalized : Vector3.right;
                }
                line.RibbonStart = 0;
                line.RibbonEnd = count - 1;
                // A free end is one with no entry in ends. The ribbon bounds start at the full
                // line and are cut back below.
                line.CapStart = !ends.ContainsKey((line, true));
                line.CapEnd = !ends.ContainsKey((line, false));
            }

            foreach (RoadPad pad in _pads)
            {
                float trunkHalf = pad.Trunk.Spec.HalfWidth;
                // The starting radius covers the widest member plus 2 m, and at least the trunk's
                // half-width plus 2.5 m. A Primary trunk (half 4 m) with a Secondary branch (half
                // 3.5 m) gives max(6, 6.5) = 6.5 m.
                pad.Radius = Mathf.Max(pad.Members.Max(m => m.Spec.HalfWidth) + 2f, trunkHalf + 2.5f);
                // End-to-end joins keep their full ribbons, and the pad only covers the seam.
                if (pad.Continuation)
                {
                    continue;
                }
                foreach (RoadLine member in pad.Members)
                {
                    if (member == pad.Trunk)
                    {
                        continue;
                    }
                    RoadPad startPad;
                    // Tells which end of the branch meets this pad. A road with both ends on the
                    // same pad is treated as meeting it at the start.
                    bool atStart = ends.TryGetValue((member, true), out startPad) && startPad == pad;
                    int count = member.P.Length;
                    int inside = 0;
                    // Walks in from the branch end while its samples lie within the trunk's
                    // half-width plus 1 m. It looks at most a third of the branch, so a branch
                    // running along its trunk isn't cut away.
                    for (; inside < count / 3; inside++)
                    {
                        int index = atStart ? inside : count - 1 - inside;
                        if (DistanceToLine(pad.Trunk, member.P[index]) > trunkHalf + 1f)
                        {
                            break;
                        }
                    }
                    int cut = atStart ? inside : count - 1 - inside;
                    if (atStart)
                    {
                        // Clamped so at least one segment of ribbon always remains, whichever end
                        // is cut.
                        member.RibbonStart = Mathf.Min(cut, count - 2);
                    }
                    else
                    {
                        member.RibbonEnd = Mathf.Max(cut, 1);
                    }
                    // The pad grows to reach the cut point plus the branch's half-width and 0.5 m,
                    // but never beyond 25 m.
                    float reach = HorizontalDistance(member.P[cut], pad.Centre) + member.Spec.HalfWidth + 0.5f;
                    pad.Radius = Mathf.Min(25f, Mathf.Max(pad.Radius, reach));
                }
            }

            foreach (RoadLine line in _lines)
            {
                if (line.CapStart)
                {
                    AddCap(line, 0);
                }
                if (line.CapEnd)
                {
                    AddCap(line, line.P.Length - 1);
                }
            }

            int runwayHits = 0;
            int approachHits = 0;
            // The approach surface rises at 2.5 degrees (0.0436 rad), about 4.4 m per 100 m.
            float approachSlope = Mathf.Tan(0.04363323f);
            foreach (RoadLine line in _lines)
            {
                float minY = float.MaxValue;
                float maxY = float.MinValue;
                float steepest = 0f;
                for (int i = 0; i < line.P.Length; i++)
                {
                    Vector3 pt = line.P[i];
                    minY = Mathf.Min(minY, pt.y);
                    maxY = Mathf.Max(maxY, pt.y);
                    // The grade is measured over five samples, about 20 m. Runs of 1 m or less are
                    // skipped to avoid dividing by near zero.
                    if (i >= 5)
                    {
                        float run = line.S[i] - line.S[i - 5];
                        if (run > 1f)
                        {
                            steepest = Mathf.Max(steepest, Mathf.Abs(pt.y - line.P[i - 5].y) / run);
                        }
                    }
                    Vector2 flat = new Vector2(pt.x, pt.z);
                    foreach ((Vector2, Vector2) runway in runways)
                    {
                        Vector2 start = runway.Item1;
                        Vector2 dir = runway.Item2 - start;
                        float length = dir.magnitude;
                        dir /= length;
                        Vector2 offset = flat - start;
                        float along = Vector2.Dot(offset, dir);
                        float across = Mathf.Abs(offset.x * dir.y - offset.y * dir.x);
                        float beyond = Mathf.Max(0f, Mathf.Max(-along, along - length));
                        // The zone covers the runway and 600 m past each end, 140 m to either side
                        // and widening by 10% of the distance beyond the end. At 300 m past an
                        // end, a point up to 170 m off the centreline counts.
                        if (along > -600f && along < length + 600f && across < 140f + beyond * 0.1f)
                        {
                            runwayHits++;
                        }
                    }
                    foreach ((Vector2, Vector2) approach in approaches)
                    {
                        Vector2 threshold = approach.Item1;
                        Vector2 dir = approach.Item2;
                        Vector2 offset = flat - threshold;
                        float along = Vector2.Dot(offset, dir);
                        float across = Mathf.Abs(offset.x * dir.y - offset.y * dir.x);
                        // Within 1200 m of the threshold and inside a wedge widening from 120 m, a
                        // sample counts when a 4 m vehicle on it comes within 3 m of the 2.5°
                        // surface. Item2 is used as the direction as given.
                        if (along > 0f && along < 1200f && across < 120f + along * 0.12f && pt.y + 4f > CochranAirport.Level + approachSlope * along - 3f)
                        {
                            approachHits++;
                        }
                    }
                }
                report.Append(
                    string.Format("  {0} {1} ({2}, {3:F0} m): {4:F2} km, ", line.Id, line.Name, line.Spec.Name, line.Spec.Width, line.Length / 1000f)
                    + string.Format("{0} samples, height {1:F0}-{2:F0} m, steepest {3:F1}%, ", line.P.Length, minY, maxY, steepest * 100f)
                    + (line.CapStart ? "end cap" : "junction") + " at the start, "
                    + (line.CapEnd ? "end cap" : "junction") + " at the end\n");
            }

            foreach (RoadPad pad in _pads.Where(p => !p.IsCap))
            {
                report.Append(
                    string.Format("  junction at ({0:F0}, {1:F0}), {2:F1} m: ", pad.Centre.x, pad.Centre.z, pad.Centre.y)
                    + string.Format("{0}, pad radius {1:F1} m", string.Join(" + ", pad.Members.Select(m => m.Id)), pad.Radius)
                    + (pad.Continuation ? " (road continues)" : "")
                    + "\n");
            }

            report.Append(airport != null
                ? string.Format("  next to the airport the roads follow its levelled ground (up to {0:F1} m higher than planned); ", maxLift)
                  + string.Format("{0} planned points on the airport's own pavement left out\n", trimmed)
                : "  airport off or not placed: roads as planned\n");
            report.Append(runwayHits == 0
                ? "  runway clearance (600 m beyond each runway end): clear"
                : string.Format("  WARNING: {0} road samples inside a runway clearance zone", runwayHits));
            report.Append(approachHits == 0
                ? "; 21L/21R approach paths: clear"
                : string.Format("; WARNING: {0} road samples (with a 4 m vehicle) reach into the 21L/21R approach surface", approachHits));
            return report.ToString();
        }

        /// <summary>
        /// A cap is a round pad of the road's half-width at its last sample, with no trunk.
        /// </summary>
        private void AddCap(RoadLine line, int i)
        {
            RoadPad pad = new RoadPad { Centre = line.P[i], Radius = line.Spec.HalfWidth };
            pad.Members.Add(line);
            _pads.Add(pad);
        }

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Plan distance from p to the nearest segment of the resampled line.
        /// </summary>
        private static float DistanceToLine(RoadLine line, Vector3 p)
        {
            float best = float.MaxValue;
            Vector2 flat = new Vector2(p.x, p.z);
            for (int i = 0; i + 1 < line.P.Length; i++)
            {
                float t;
                float distSq = Geometry.DistanceSq(flat, new Vector2(line.P[i].x, line.P[i].z), new Vector2(line.P[i + 1].x, line.P[i + 1].z), out t);
                if (distSq < best)
                {
                    best = distSq;
                }
            }
            return Mathf.Sqrt(best);
        }

        /// <summary>
        /// Blends the member roads' heights under point p. For each road, the nearest sample in its
        /// window gives a height weighted by 1/(d² + 1): 1 at d = 0 and 0.1 at 3 m. Roads farther
        /// than Radius + 12 m are left out unless the pad has a single member. With no weight at
        /// all, the pad centre's height is used.
        /// </summary>
        public static float PadHeight(RoadPad pad, Vector3 p)
        {
            float weighted = 0f;
            float weights = 0f;
            float reach = pad.Radius + 12f;
            foreach (RoadLine line in pad.Members)
            {
                (int, int) window;
                // The window is computed once per road and pad and cached in pad.Windows. This
                // works because BuildPad asks for many points around the same centre.
                if (!pad.Windows.TryGetValue(line, out window))
                {
                    int nearest = 0;
                    float nearestDist = float.MaxValue;
                    for (int i = 0; i < line.P.Length; i++)
                    {
                        float dist = HorizontalDistance(line.P[i], pad.Centre);
                        if (dist < nearestDist)
                        {
                            nearestDist = dist;
                            nearest = i;
                        }
                    }
                    // The window covers samples within the pad's radius plus 40 m of the sample
                    // nearest the centre. For radius 6.5 m: ceil(46.5 / 4) + 2 = 14 samples either
                    // side.
                    int span = Mathf.CeilToInt((pad.Radius + 40f) / Step) + 2;
                    window = (Mathf.Max(0, nearest - span), Mathf.Min(line.P.Length - 1, nearest + span));
                    pad.Windows[line] = window;
                }
                float closest = float.MaxValue;
                float height = pad.Centre.y;
                for (int i = window.Item1; i <= window.Item2; i++)
                {
                    float dist = HorizontalDistance(line.P[i], p);
                    if (dist < closest)
                    {
                        closest = dist;
                        height = line.P[i].y;
                    }
                }
                // Written with ! so that a NaN distance still counts. A cap, with its one member,
                // always uses its own road.
                if (!(closest > reach) || pad.Members.Count <= 1)
                {
                    float weight = 1f / (closest * closest + 1f);
                    weighted += height * weight;
                    weights += weight;
                }
            }
            if (!(weights > 0f))
            {
                return pad.Centre.y;
            }
            return weighted / weights;
        }

        private static float PolylineLength(Vector3[] p)
        {
            float length = 0f;
            for (int i = 1; i < p.Length; i++)
            {
                length += Vector3.Distance(p[i - 1], p[i]);
            }
            return length;
        }

        /// <summary>
        /// Fits a Catmull-Rom spline through the points and places samples evenly by chord length
        /// along them. For example, 1000 m with step 4 gives ceil(250) + 1 = 251 samples, and never
        /// fewer than two.
        /// </summary>
        private static void Resample(List<Vector3> pts, float step, out Vector3[] samples, out float[] distance)
        {
            int count = pts.Count;
            float[] cumulative = new float[count];
            for (int i = 1; i < count; i++)
            {
                cumulative[i] = cumulative[i - 1] + Vector3.Distance(pts[i - 1], pts[i]);
            }
            float total = cumulative[count - 1];
            int sampleCount = Mathf.Max(2, Mathf.CeilToInt(total / step) + 1);
            samples = new Vector3[sampleCount];
            int segment = 0;
            for (int i = 0; i < sampleCount; i++)
            {
                float target = total * i / (sampleCount - 1);
                // The target only grows, so segment only moves forward and the whole pass is
                // linear. It stops at the last segment.
                while (segment < count - 2 && cumulative[segment + 1] < target)
                {
                    segment++;
                }
                float segLength = cumulative[segment + 1] - cumulative[segment];
                float t = segLength > 0.0001f ? Mathf.Clamp01((target - cumulative[segment]) / segLength) : 0f;
                // At the ends the missing neighbour is repeated, which keeps the curve defined on
                // the first and last segments.
                Vector3 p0 = pts[Mathf.Max(segment - 1, 0)];
                Vector3 p1 = pts[segment];
                Vector3 p2 = pts[segment + 1];
                Vector3 p3 = pts[Mathf.Min(segment + 2, count - 1)];
                float t2 = t * t;
                float t3 = t2 * t;
                samples[i] = 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
            }
            // The ends are pinned to the exact input points, so a snapped junction point survives
            // resampling.
            samples[0] = pts[0];
            samples[sampleCount - 1] = pts[count - 1];
            // S is the running length along the sampled curve, so it can differ slightly from the
            // chord total used for placing samples.
            distance = new float[sampleCount];
            for (int i = 1; i < sampleCount; i++)
            {
                distance[i] = distance[i - 1] + Vector3.Distance(samples[i - 1], samples[i]);
            }
        }

        /// <summary>
        /// Looks for each wanted material name first among loaded materials, then by its Resource
        /// path, then in its Prefab's renderers. Errors during the search are logged as a warning
        /// and the search goes on next time.
        /// </summary>
        private void FindMaterials()
        {
            RoadSpec[] looks = AllLooks;
            // Names already found are skipped. If none is missing, the search is final at once.
            HashSet<string> missing = new HashSet<string>(looks.Select(spec => spec.Material));
            missing.ExceptWith(_found.Keys);
            if (missing.Count == 0)
            {
                _lookFinal = true;
                return;
            }
            try
            {
                foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (material == null || !missing.Contains(material.name) || material.shader == null)
                    {
                        continue;
                    }
                    Material existing;
                    // A later match replaces an earlier one only when it swaps a different shader
                    // for RoadShader.
                    if (!_found.TryGetValue(material.name, out existing) || (existing.shader.name != RoadShader && material.shader.name == RoadShader))
                    {
                        _found[material.name] = material;
                    }
                }
                foreach (RoadSpec spec in looks)
                {
                    if (_found.ContainsKey(spec.Material))
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(spec.Resource))
                    {
                        Material loaded = Resources.Load<Material>(spec.Resource);
                        if (loaded != null && loaded.shader != null)
                        {
                            _found[spec.Material] = loaded;
                            IslandPlugin.Log.LogInfo("Maywar roads: '" + spec.Material + "' loaded from SP2's resources ('" + spec.Resource + "').");
                            continue;
                        }
                    }
                    if (!string.IsNullOrEmpty(spec.Prefab))
                    {
                        GameObject prefab = Resources.Load<GameObject>(spec.Prefab);
                        if (prefab != null)
                        {
                            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                            {
                                foreach (Material material in renderer.sharedMaterials)
                                {
                                    if (material != null && material.name == spec.Material && !_found.ContainsKey(spec.Material))
                                    {
                                        _found[spec.Material] = material;
                                    }
                                }
                            }
                            if (_found.ContainsKey(spec.Material))
                            {
                                IslandPlugin.Log.LogInfo("Maywar roads: '" + spec.Material + "' loaded from SP2's '" + spec.Prefab + "'.");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                IslandPlugin.Log.LogWarning("Maywar roads: looking for SP2's road materials failed: " + e.Message);
            }
            // PrimaryMotorway isn't required here, so the search can end with it still missing,
            // and Primary then falls to its own material or Secondary.
            if (new RoadSpec[] { RoadSpec.Primary, RoadSpec.Secondary, RoadSpec.City }.All(spec => _found.ContainsKey(spec.Material)))
            {
                _lookFinal = true;
            }
        }

        private (Material, RoadSpec) Look(RoadSpec spec)
        {
            Material material;
            if (_found.TryGetValue(spec.Material, out material))
            {
                return (material, spec);
            }
            if (spec.Alternate != null && _found.TryGetValue(spec.Alternate.Material, out material))
            {
                return (material, spec.Alternate);
            }
            if (_found.TryGetValue(RoadSpec.Secondary.Material, out material))
            {
                return (material, RoadSpec.Secondary);
            }
            return (Fallback(), spec);
        }

        private string LookSummary()
        {
            return string.Join(", ", new RoadSpec[] { RoadSpec.Primary, RoadSpec.Secondary, RoadSpec.City }.Select(spec =>
            {
                (Material material, RoadSpec used) = Look(spec);
                string shader = material != null && material.shader != null ? material.shader.name : "?";
                if (material != _fallback)
                {
                    return spec.Name + ": SP2 '" + material.name + "' (" + shader + ")" + (used != spec ? " (stand-in look)" : "");
                }
                return spec.Name + ": plain asphalt stand-in (SP2's '" + spec.Material + "' not loaded)";
            }));
        }

        /// <summary>
        /// Created on first use and kept across Teardown. It tries the URP Lit shader, then Simple
        /// Lit, and sets whichever colour and smoothness properties the shader has.
        /// </summary>
        private Material Fallback()
        {
            if (_fallback != null)
            {
                return _fallback;
            }
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit");
            _fallback = new Material(shader) { name = "Maywar Road (stand-in)" };
            Color colour = new Color(0.22f, 0.22f, 0.23f);
            if (_fallback.HasProperty("_BaseColor"))
            {
                _fallback.SetColor("_BaseColor", colour);
            }
            if (_fallback.HasProperty("_Color"))
            {
                _fallback.SetColor("_Color", colour);
            }
            if (_fallback.HasProperty("_Smoothness"))
            {
                _fallback.SetFloat("_Smoothness", 0.15f);
            }
            return _fallback;
        }

        /// <summary>
        /// Each row has six vertices: the left skirt edge (lowered), the left road edge twice, the
        /// right road edge twice, and the right skirt edge (lowered). Positions are relative to
        /// P[from], which becomes the piece's local position.
        /// </summary>
        private int BuildRibbon(RoadLine line, int from, int to)
        {
            int rows = to - from + 1;
            Vector3 origin = line.P[from];
            Vector3[] vertices = new Vector3[rows * 6];
            float half = line.Spec.HalfWidth;
            Vector3 down = Vector3.down * SkirtDown;
            for (int k = 0; k < rows; k++)
            {
                int index = from + k;
                Vector3 centre = line.P[index] - origin;
                Vector3 right = line.Right[index];
                int v = k * 6;
                vertices[v] = centre - right * (half + SkirtOut) + down;
                vertices[v + 1] = centre - right * half;
                vertices[v + 2] = centre - right * half;
                vertices[v + 3] = centre + right * half;
                vertices[v + 4] = centre + right * half;
                vertices[v + 5] = centre + right * (half + SkirtOut) + down;
            }
            int[] triangles = new int[(rows - 1) * 18];
            int t = 0;
            for (int k = 0; k + 1 < rows; k++)
            {
                int row = k * 6;
                int next = row + 6;
                // Three strips: the left skirt (columns 0–1), the surface (2–3) and the right
                // skirt (4–5). Columns 1 and 2 share a position but no triangle, so the surface
                // and skirts get separate normals and UVs.
                foreach (int column in new int[] { 0, 2, 4 })
                {
                    triangles[t++] = row + column;
                    triangles[t++] = next + column;
                    triangles[t++] = next + column + 1;
                    triangles[t++] = row + column;
                    triangles[t++] = next + column + 1;
                    triangles[t++] = row + column + 1;
                }
            }
            Piece piece = new Piece { Line = line, From = from, To = to, Origin = origin };
            Finish(piece, string.Format("{0} {1:F0}-{2:F0} m", line.Id, line.S[from], line.S[to]), vertices, triangles);
            return vertices.Length;
        }

        /// <summary>
        /// 85 vertices: the centre plus three rings of 28, at half the radius, at the radius, and
        /// SkirtOut beyond it. The outer ring is dropped a further 0.3 m. Each vertex takes its
        /// height from PadHeight.
        /// </summary>
        private int BuildPad(RoadPad pad)
        {
            float radius = pad.Radius;
            Vector3[] vertices = new Vector3[85];
            Vector3 centre = pad.Centre;
            vertices[0] = new Vector3(0f, PadHeight(pad, centre) + PadLift - centre.y, 0f);
            for (int i = 0; i < 28; i++)
            {
                float angle = i * Mathf.PI * 2f / 28f;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                for (int ring = 0; ring < 3; ring++)
                {
                    float distance = ring == 0 ? radius * 0.5f : ring == 1 ? radius : radius + SkirtOut;
                    Vector3 p = centre + dir * distance;
                    float height = PadHeight(pad, p) + PadLift - (ring == 2 ? 0.3f : 0f);
                    vertices[1 + ring * 28 + i] = new Vector3(p.x - centre.x, height - centre.y, p.z - centre.z);
                }
            }
            List<int> triangles = new List<int>(420);
            // Each of the 28 sectors adds a centre fan triangle and two quads out to the skirt: 3
            // + 12 indices, 420 in all, matching the list's capacity.
            for (int i = 0; i < 28; i++)
            {
                int next = (i + 1) % 28;
                triangles.Add(0);
                triangles.Add(1 + next);
                triangles.Add(1 + i);
                for (int ring = 0; ring < 2; ring++)
                {
                    int a = 1 + ring * 28 + i;
                    int b = 1 + ring * 28 + next;
                    int c = a + 28;
                    int d = b + 28;
                    triangles.Add(a);
                    triangles.Add(b);
                    triangles.Add(c);
                    triangles.Add(b);
                    triangles.Add(d);
                    triangles.Add(c);
                }
            }
            // A cap has no trunk, so it takes its look from its one member. A junction takes its
            // look from the trunk.
            RoadLine line = pad.Trunk ?? pad.Members[0];
            Piece piece = new Piece { Line = line, Pad = pad, Origin = centre };
            string name = pad.IsCap ? line.Id + " end cap" : "Junction " + string.Join("+", pad.Members.Select(m => m.Id));
            Finish(piece, name, vertices, triangles.ToArray());
            return vertices.Length;
        }

        /// <summary>
        /// Gives each piece its own object under the root, with a renderer, a mesh collider on the
        /// same mesh, and a one-level LOD group. It also records the mesh so Teardown can destroy
        /// it.
        /// </summary>
        private void Finish(Piece piece, string name, Vector3[] vertices, int[] triangles)
        {
            // 32-bit indices are used only above 65000 vertices; the pieces built here stay far
            // below that.
            Mesh mesh = new Mesh
            {
                name = "Maywar Road " + name,
                indexFormat = vertices.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            mesh.vertices = vertices;
            // Placeholder UVs sized to the vertices. ApplyLook replaces them a few lines later.
            mesh.uv = new Vector2[vertices.Length];
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            _meshes.Add(mesh);
            piece.Mesh = mesh;

            GameObject go = new GameObject(name) { layer = RoadLayer };
            go.transform.SetParent(_root.transform, false);
            go.transform.localPosition = piece.Origin;
            go.transform.localRotation = Quaternion.identity;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.Renderer = go.AddComponent<MeshRenderer>();
            piece.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            piece.Renderer.receiveShadows = true;
            piece.Renderer.lightProbeUsage = LightProbeUsage.Off;
            piece.Renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            ApplyLook(piece);
            piece.Collider = go.AddComponent<MeshCollider>();
            piece.Collider.sharedMesh = mesh;
            LODGroup lod = go.AddComponent<LODGroup>();
            lod.SetLODs(new LOD[] { new LOD(LodCull, new Renderer[] { piece.Renderer }) });
            lod.localReferencePoint = mesh.bounds.center;
            lod.size = LodSize;
            _pieces.Add(piece);
        }

        /// <summary>
        /// Rebuilds the UVs for the chosen look and reassigns the material. Tick calls it again
        /// when a better material turns up.
        /// </summary>
        private void ApplyLook(Piece piece)
        {
            (Material material, RoadSpec look) = Look(piece.Line.Spec);
            Mesh mesh = piece.Mesh;
            Vector3[] vertices = mesh.vertices;
            Vector2[] uv = new Vector2[vertices.Length];
            if (piece.Pad == null)
            {
                // V runs at 0.2 per metre, one repeat every 5 m. Subtracting a whole number keeps
                // values small without shifting the pattern: a piece starting at S = 412 m has
                // vStart = 82, so its first row gets v = 0.4.
                float vStart = Mathf.Floor(piece.Line.S[piece.From] * RoadSpec.VPerMetre);
                float[] columns = new float[] { look.USkirtL, look.UEdgeL, look.UEdgeL, look.UEdgeR, look.UEdgeR, look.USkirtR };
                for (int i = 0; i <= piece.To - piece.From; i++)
                {
                    float v = piece.Line.S[piece.From + i] * RoadSpec.VPerMetre - vStart;
                    for (int c = 0; c < 6; c++)
                    {
                        uv[i * 6 + c] = new Vector2(columns[c], v);
                    }
                }
            }
            else
            {
                // Pads map their local x across the look's plain U range and their local z to V,
                // so junctions show plain surface without lane markings.
                float extent = Mathf.Max(1f, piece.Pad.Radius + SkirtOut);
                for (int i = 0; i < vertices.Length; i++)
                {
                    float u = look.UPlain0 + Mathf.Clamp01(vertices[i].x / (2f * extent) + 0.5f) * (look.UPlain1 - look.UPlain0);
                    uv[i] = new Vector2(u, vertices[i].z * RoadSpec.VPerMetre);
                }
            }
            mesh.uv = uv;
            // Normals and tangents are recalculated after the UVs because tangents are derived
            // from both.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            piece.Renderer.sharedMaterial = material;
        }

        /// <summary>
        /// One built mesh, either a ribbon chunk covering samples From to To of Line, or a pad when
        /// Pad is set.
        /// </summary>
        private sealed class Piece
        {
            public RoadLine Line;
            public RoadPad Pad;
            public int From;
            public int To;
            public Vector3 Origin;
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public MeshCollider Collider;
        }
    }
}
