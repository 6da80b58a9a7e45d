using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ClassicIslands.Core;
using ClassicIslands.Shared;
using Assets.Scripts.Multiplayer.FlightObjects;
using UnityEngine;

namespace Maywar;

/// <summary>
/// A working airport made of SP2's own: Cochran is copied whole (pavement, buildings, runway lighting) into the Maywar group.
/// Scripts that would make the copy a second, networked Cochran are removed, the runway mesh's low edge skirt is lifted to just
/// below the pad, the runway end numbers are repainted with the copy's own headings, and each runway end gets a spawn point
/// whose position on the pavement is checked and logged.
/// </summary>
internal class CochranAirport
{
    private const string VisualPrefab = "Flight/Locations/SPN/Cochran/CochranBase";
    private const string GameplayPrefab = "Flight/Locations/SPN/Cochran/Cochran";

    /// <summary>Where the copy's centre goes in the Maywar group frame.</summary>
    public static readonly Vector2 Site = new(70_375f, -32_875f);

    /// <summary>The copy's rotation about the group's up axis.</summary>
    public const float Yaw = 205f;

    /// <summary>The height the copy's pad sits at in the group frame.</summary>
    public const float Level = 165f;

    /// <summary>The rotation of Cochran's airport frame in SP2's world; taken off his world offsets and headings to bring them into his local frame.</summary>
    public const float CochranFrameYaw = 45f;

    /// <summary>How far from each runway end, along its landing heading, the spawn point sits.</summary>
    private const float SpawnInset = 30f;

    /// <summary>The layer of the copy's pavement colliders.</summary>
    private const int PavementLayer = 20;

    /// <summary>
    /// A probe ray starts this high above the pad's group frame and reaches SurfaceProbeReach down.
    /// </summary>
    private const float SurfaceProbeAbove = 225f;
    private const float SurfaceProbeReach = 120f;
    private const float NearCheckRadius = 4000f;

    private static bool _keptTypesLogged;

    private GameObject _container;

    /// <summary>
    /// This buffer is shared by TopHit and Probe. Hits beyond 32 are dropped by RaycastNonAlloc,
    /// and neither method may run inside the other.
    /// </summary>
    private readonly RaycastHit[] _hits = new RaycastHit[32];

    /// <summary>Whether the copy has been built.</summary>
    public bool Ready => _container != null;

    /// <summary>The copy's footprint in the group frame, from its renderers' bounds.</summary>
    public Rect Bounds { get; private set; }

    /// <summary>A point in Cochran's local airport frame into the group frame.</summary>
    public static Vector2 ToGroup(Vector2 cochranLocal)
    {
        // Unity's yaw maps local (x, z) to (x·cos + z·sin, −x·sin + z·cos). (0, 100) at 205°
        // becomes (−42.3, −90.6) before Site is added. Dir below uses the same convention: heading
        // 0 is +z, 90 is +x.
        var w = Quaternion.Euler(0f, Yaw, 0f) * new Vector3(cochranLocal.x, 0f, cochranLocal.y);
        return Site + new Vector2(w.x, w.z);
    }

    /// <summary>An offset in Cochran's world frame, relative to his centre, into the group frame.</summary>
    public static Vector2 FromCochranWorld(Vector2 worldOffset)
    {
        var w = Quaternion.Euler(0f, -CochranFrameYaw, 0f) * new Vector3(worldOffset.x, 0f, worldOffset.y);
        return ToGroup(new Vector2(w.x, w.z));
    }

    /// <summary>A heading in Cochran's world frame onto the copy.</summary>
    public static float HeadingOnCopy(float cochranWorldHeading) => Mathf.Repeat(cochranWorldHeading - CochranFrameYaw + Yaw, 360f);

    private static Vector2 EndPoint(int i) => FromCochranWorld(Ends[i].pos);

    private static Vector2 Dir(float heading) => new(Mathf.Sin(heading * Mathf.Deg2Rad), Mathf.Cos(heading * Mathf.Deg2Rad));

    /// <summary>One spawn point per runway end, <see cref="SpawnInset"/> along the landing heading from the end.</summary>
    public static Sp1Spawn[] Spawns() => Ends.Select((e, i) =>
    {
        var heading = HeadingOnCopy(e.heading);
        // The spawn sits 30 m from end 0 along 205°.
        var pos = EndPoint(i) + Dir(heading) * SpawnInset;        // inward is the heading's own direction
        // 1.5 m above the pad, so the aircraft doesn't spawn inside the pavement.
        return new Sp1Spawn("Classic_MaywarAirport" + e.painted, "Maywar Airport " + e.painted, new Vector3(pos.x, Level + 1.5f, pos.y), heading);
    }).ToArray();

    /// <summary>The two long runways' approach points: the runway end, with the direction opposite its landing heading.</summary>
    public static (Vector2 pos, Vector2 travel)[] MainRunwayApproaches() => MainApproachList;

    /// <summary>The end points of every runway.</summary>
    public static (Vector2 a, Vector2 b)[] RunwayCentrelines() => RunwayList.Select(r => (r.a, r.b)).ToArray();

    /// <summary>The runways with each end's number, for the log line.</summary>
    public static (string label, Vector2 a, Vector2 b, string ea, string eb)[] Runways() => RunwayList;

    public void Build(Transform group)
    {
        var visualPrefab = Resources.Load<GameObject>(VisualPrefab);
        var gameplayPrefab = Resources.Load<GameObject>(GameplayPrefab);
        if (visualPrefab == null || gameplayPrefab == null)
        {
            IslandPlugin.Log.LogWarning("Couldn't load Cochran from SP2's resources; no airport on Maywar.");
            return;
        }

        // Instantiate with the container inactive, so the parts only wake once the unwanted scripts are gone and the copy is in place.
        _container = new GameObject("Maywar_CochranCopy");
        _container.SetActive(false);
        _container.transform.SetParent(group, false);
        _container.transform.localPosition = new Vector3(Site.x, Level, Site.y);
        _container.transform.localRotation = Quaternion.Euler(0f, Yaw, 0f);

        var visual = UnityEngine.Object.Instantiate(visualPrefab, _container.transform);
        var gameplay = UnityEngine.Object.Instantiate(gameplayPrefab, _container.transform);
        foreach (var part in new[] { visual, gameplay })
        {
            // Both prefab roots are zeroed so their contents line up on the container's origin,
            // whatever pose the prefab roots carry.
            part.transform.localPosition = Vector3.zero;
            part.transform.localRotation = Quaternion.identity;
        }

        var kept = StripCochranOnlyScripts(_container, _container, visual, gameplay);
        FlattenRunwaySkirt(visual.transform.Find("RunwayCochran"));
        RepaintRunwayNumbers(_container);

        _container.SetActive(true);
        // Without this, raycasts in the same frame would still see the colliders' old poses.
        Physics.SyncTransforms(); // push the copy's transforms into the physics world before anything raycasts against it

        // Without pavement-layer colliders, Probe never returns 2 and every start is reported off
        // the pavement.
        if (!_container.GetComponentsInChildren<Collider>().Any(c => c.gameObject.layer == PavementLayer))
            IslandPlugin.Log.LogWarning($"Maywar airport: no colliders on layer {PavementLayer} (pavement) in the Cochran copy; a game update "
                + "may have changed the layers. The ground under the runways won't be sunk below the pavement.");
        var renderers = _container.GetComponentsInChildren<Renderer>();
        Vector2 min = new(float.MaxValue, float.MaxValue), max = new(float.MinValue, float.MinValue);
        foreach (var r in renderers)
        {
            var b = r.bounds;
            // All four xz corners are taken, because the group frame may be turned against the
            // world axes and min/max alone would miss the footprint's extent.
            foreach (Vector3 c in new[] { b.min, b.max, new Vector3(b.min.x, 0f, b.max.z), new Vector3(b.max.x, 0f, b.min.z) })
            {
                var l = group.InverseTransformPoint(c);
                min = Vector2.Min(min, new Vector2(l.x, l.z));
                max = Vector2.Max(max, new Vector2(l.x, l.z));
            }
        }
        Bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);

        IslandPlugin.Log.LogInfo($"Maywar airport: Cochran copy placed at {Site} (turned {Yaw}°, {Level} m), removed Cochran-only parts: {kept}; "
            + $"area {Bounds.width:F0} x {Bounds.height:F0} m. Runways: {string.Join(", ", Spawns().Select(s => s.Name))}");

        // The near check is rearmed on every build, since a rebuild replaces the copy it checked.
        _startsCheckedNear = false;   // the start point check runs again once the viewer comes near
        _nearTries = 0;
        CheckRunwayStarts(group, "as placed");
    }

    private bool _startsCheckedNear;    // the near check reached a verdict or gave up
    private int _nearTries;             // near checks so far; the check gives up after twelve
    private float _nextStartCheck;      // the earliest time for the next near check

    /// <summary>Logs whether every runway start sits on the copy's pavement near the pavement's middle with enough paved runway ahead.</summary>
    /// <returns>True once a verdict was logged; false while none of the copy's colliders answer, so the check is repeated.</returns>
    private bool CheckRunwayStarts(Transform group, string when)
    {
        try
        {
        Physics.SyncTransforms();
        var report = new List<string>();
        int ok = 0, bad = 0;
        foreach (var s in Spawns())
        {
            var origin = new Vector2(s.Position.x, s.Position.z);
            // "Maywar Airport 21L" becomes "21L" for the report.
            var endName = s.Name.Replace("Maywar Airport ", "");
            var ahead = Dir(s.Euler.y);
            // For heading 0 (+z) this gives +x, the aircraft's right-hand side. leftEdge is
            // measured along its negative, rightEdge along it.
            var right = new Vector2(ahead.y, -ahead.x);
            var top = TopHit(group, origin);
            if (top == null)
            {
                report.Add($"{endName}: no airport collider");
                bad++;
                continue;
            }
            ok++;

            var point = top.Value.point;
            var y = group.InverseTransformPoint(point).y - Level;
            var onPavement = top.Value.collider.gameObject.layer == PavementLayer;
            var surface = onPavement ? "pavement" : $"layer {top.Value.collider.gameObject.layer}";

            // The paved strip's width and offset across this heading: out from the start point each way until the pavement runs out.
            float leftEdge = 0f, rightEdge = 0f;
            while (leftEdge < 100f && Probe(group, origin - right * (leftEdge + 2f)) == 2) leftEdge += 2f;
            while (rightEdge < 100f && Probe(group, origin + right * (rightEdge + 2f)) == 2) rightEdge += 2f;

            // How far the pavement runs ahead, bridging gaps shorter than 40 m.
            float lastPaved = onPavement ? 0f : -1f;
            int misses = 0;
            // Pavement ahead is sampled every 10 m up to 4 km. Four misses in a row (40 m) end the
            // run, and lastPaved keeps the last paved distance.
            for (float t = 10f; t <= 4000f && misses < 4; t += 10f)
                if (Probe(group, origin + ahead * t) == 2) { lastPaved = t; misses = 0; } else misses++;
            var paved = Mathf.Max(0f, lastPaved);

            // mid > 0 means more pavement to the right, so the start sits left of the middle.
            // Example: leftEdge 20, rightEdge 30 gives 5 m left.
            var mid = onPavement ? (rightEdge - leftEdge) / 2f : 0f;
            // An end is bad when it's off pavement, has under 1500 m paved ahead, or sits over 15
            // m from the middle.
            if (!onPavement || paved < 1500f || Mathf.Abs(mid) > 15f) bad++;

            report.Add($"{endName} (hdg {s.Euler.y:F1}): {surface} '{top.Value.collider.name}' at {y:+0.00;-0.00} m"
                + (onPavement ? $", {Mathf.Abs(mid):F0} m {(mid >= 0 ? "left" : "right")} of the pavement's middle ({leftEdge + rightEdge:F0} m wide), {paved:F0} m paved ahead" : ""));
        }
        // ok counts starts that hit any collider of the copy. Zero means no verdict, and the near
        // check repeats.
        if (ok == 0)
        {
            // No ray answered at all: the copy's colliders are not loaded yet, so give no verdict and ask again later.
            var enabled = _container.GetComponentsInChildren<Collider>().Count(c => c.enabled);
            IslandPlugin.Log.LogInfo("Maywar airport: runway start points (" + when + "): none of the copy's colliders answered "
                + $"({enabled} enabled in the copy); not loaded yet, so no verdict. Checked again when you're within {NearCheckRadius / 1000f:F0} km.");
            return false;
        }
        var verdict = bad == 0 ? "all on their runway centre lines with the runway ahead" : $"WARNING: {bad} of them not on a runway centre line with the runway ahead (Air Traffic will fly to the wrong place)";
        IslandPlugin.Log.LogInfo($"Maywar airport: runway start points ({when}): {verdict}. {string.Join("; ", report)}.");
        return true;
        }
        catch (Exception e) { IslandPlugin.Log.LogWarning($"Maywar airport: checking the runway start points failed: {e.Message}"); return true; }
    }

    /// <summary>Repeats the start point check every five seconds while the viewer is within 4 km, until it reaches a verdict or twelve tries have passed.</summary>
    public void TickRunwayStartCheck(Transform group, Vector2? viewer)
    {
        if (_container == null || group == null || _startsCheckedNear || !viewer.HasValue
            || Time.unscaledTime < _nextStartCheck) return;
        if ((viewer.Value - Site).magnitude > NearCheckRadius) return;
        _nextStartCheck = Time.unscaledTime + 5f;
        // The || short-circuits: tries are counted only when no verdict came. Twelve tries five
        // seconds apart give up after about a minute near the copy.
        _startsCheckedNear = CheckRunwayStarts(group, $"you within {NearCheckRadius / 1000f:F0} km")
            || ++_nearTries >= 12;   // a verdict was reached, or the tries are used up
    }

    /// <summary>The nearest hit on the copy's own colliders straight below a group-frame point.</summary>
    private RaycastHit? TopHit(Transform group, Vector2 p)
    {
        // The ray starts 225 m up in the group frame and reaches 120 m down, so it sees 105 to 225
        // m: the pad at Level 165 ± 60 m.
        int count = Physics.RaycastNonAlloc(group.TransformPoint(new Vector3(p.x, SurfaceProbeAbove, p.y)), Vector3.down, _hits, SurfaceProbeReach, ~0, QueryTriggerInteraction.Ignore);
        RaycastHit? top = null;
        for (int i = 0; i < count; i++)
            if (_hits[i].collider.transform.IsChildOf(_container.transform) && (top == null || _hits[i].distance < top.Value.distance)) top = _hits[i];
        return top;
    }

    /// <summary>Removes everything that would make the copy a second, networked Cochran: networked props go with their objects
    /// (except the roots), Cochran-only scripts and network objects go on their own. Returns a summary of what was removed.</summary>
    private static string StripCochranOnlyScripts(GameObject container, params GameObject[] roots)
    {
        var removed = new Dictionary<string, int>();
        void Count(string what) => removed[what] = removed.TryGetValue(what, out var n) ? n + 1 : 1;

        // Networked props: destroying the whole object takes its networking with it.
        foreach (var m in container.GetComponentsInChildren<MonoBehaviour>(true).ToList())
        {
            if (m == null) continue;
            var t = m.GetType();
            // The roots are kept. Destroying visual or gameplay would take the whole half of the
            // copy with it.
            if (IsNetworkedProp(t) && !roots.Contains(m.gameObject))
            {
                Count(t.Name + " (object)");
                UnityEngine.Object.DestroyImmediate(m.gameObject);
            }
        }

        // The list is taken again for each predicate, because the earlier passes destroyed
        // components. Cochran-only scripts go before network objects.
        foreach (var predicate in new Func<Type, bool>[] { IsCochranOnlyScript, t => ContentGuard.DerivesFrom(t, "FishNet.Object.NetworkObject") })
            foreach (var m in container.GetComponentsInChildren<MonoBehaviour>(true).ToList())
                if (m != null && predicate(m.GetType()))
                {
                    Count(m.GetType().Name);
                    UnityEngine.Object.DestroyImmediate(m);
                }

        // This is static, so the kept types are logged once per process, not once per build.
        if (!_keptTypesLogged)
        {
            _keptTypesLogged = true;
            var kept = container.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b != null).Select(b => b.GetType().Name).Distinct().OrderBy(n => n, StringComparer.Ordinal);
            IslandPlugin.Log.LogInfo("Maywar airport: script types kept in the Cochran copy: " + string.Join(", ", kept) + ".");
        }

        return removed.Count == 0 ? "none" : string.Join(", ", removed.OrderBy(r => r.Key).Select(r => $"{r.Key} x{r.Value}"));
    }

    /// <summary>Networked area items and randomly spawned props, which need networking the copy doesn't have.</summary>
    private static bool IsNetworkedProp(Type type) => ContentGuard.DerivesFrom(type, "Assets.Scripts.Multiplayer.FlightObjects.NetworkedAreaItemScript")
        || typeof(Assets.Scripts.Multiplayer.FlightObjects.IRandomSpawnHandler).IsAssignableFrom(type);

    /// <summary>A script that belongs to Cochran's own airport rather than to the copy: the networked area machinery, spawners,
    /// discoverable areas, occlusion scripts, and anything networked that is not a network object itself.</summary>
    private static bool IsCochranOnlyScript(Type type)
    {
        return ContentGuard.DerivesFrom(type, "Assets.Scripts.Multiplayer.FlightObjects.NetworkedAreaScript")
            || ContentGuard.DerivesFrom(type, "Assets.Scripts.Multiplayer.FlightObjects.Spawners.NetworkFlightObjectSpawnerClientScript")
            || ContentGuard.DerivesFrom(type, "Assets.Scripts.Multiplayer.FlightObjects.RandomSpawnerScript")
            || typeof(Assets.Scripts.Multiplayer.FlightObjects.INetworkedArea).IsAssignableFrom(type)
            || typeof(Assets.Scripts.Multiplayer.FlightObjects.INetworkedAreaItem).IsAssignableFrom(type)
            || ContentGuard.DerivesFrom(type, "Assets.Scripts.Flight.Discoverables.DiscoverableAreaScript")
            || type.Name.Contains("Occludable")
            || (ContentGuard.IsNetworked(type) && !ContentGuard.DerivesFrom(type, "FishNet.Object.NetworkObject"));
    }

    /// <summary>Replaces Cochran's runway mesh with a copy whose edge skirt, every vertex more than 10 cm below the pad,
    /// is lifted to 2 cm below the pad.</summary>
    private static void FlattenRunwaySkirt(Transform runway)
    {
        var filter = runway != null ? runway.GetComponent<MeshFilter>() : null;
        if (filter == null || filter.sharedMesh == null) { IslandPlugin.Log.LogWarning("Maywar airport: Cochran's runway mesh wasn't found; its edge skirt stays as it is."); return; }
        try
        {
        var sw = Stopwatch.StartNew();
        var original = filter.sharedMesh;
        if (!RunwayMesh.TryRead(original, out var verts, out var uvs, out var subTris, out var readVia)) { IslandPlugin.Log.LogWarning($"Maywar airport: couldn't read Cochran's runway mesh ({readVia}); its edge skirt stays as it is."); return; }

        int cut = 0;
        for (int i = 0; i < verts.Length; i++)
            if (verts[i].y < -0.1f) { verts[i] = new Vector3(verts[i].x, -0.02f, verts[i].z); cut++; }
        // With nothing moved, the original shared mesh stays in place untouched.
        if (cut == 0) { IslandPlugin.Log.LogInfo("Maywar airport: Cochran's runway mesh has no edge skirt to flatten (game changed?); left as it is."); return; }

        // 16-bit indices reach only 65535 vertices, so larger meshes need 32-bit ones.
        var flat = new Mesh { name = original.name + " (flush)", indexFormat = verts.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
        flat.vertices = verts;
        if (uvs != null) flat.uv = uvs;
        flat.subMeshCount = subTris.Length;
        for (int i = 0; i < subTris.Length; i++) flat.SetTriangles(subTris[i], i, false);
        flat.RecalculateNormals();
        flat.RecalculateTangents();
        flat.RecalculateBounds();
        filter.sharedMesh = flat;
        IslandPlugin.Log.LogInfo($"Maywar airport: runway edge skirt flattened ({cut} of {verts.Length} vertices; mesh {readVia}) in {sw.Elapsed.TotalMilliseconds:F1} ms.");
        }
        catch (Exception e) { IslandPlugin.Log.LogWarning($"Maywar airport: flattening the runway edge failed; it stays as it is: {e.Message}"); }
    }

    /// <summary>Replaces Cochran's runway end numbers on the lines mesh with the copy's own, built from the glyphs Cochran's mesh already has.</summary>
    private static void RepaintRunwayNumbers(GameObject container)
    {
        var src = container.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.name == "RunwayCochranLines");
        // Only the frame yaw is taken off. The lines mesh sits in Cochran's local frame under the
        // container, so the copy's Yaw and Site don't apply here.
        Vector2 ToMesh(Vector2 worldOffset) { var w = Quaternion.Euler(0f, -CochranFrameYaw, 0f) * new Vector3(worldOffset.x, 0f, worldOffset.y); return new Vector2(w.x, w.z); }   // his world frame onto the lines mesh's local frame
        if (src == null || src.sharedMesh == null) { IslandPlugin.Log.LogWarning("Maywar airport: Cochran's runway lines mesh wasn't found; the runway numbers stay Cochran's."); return; }
        try
        {
        var mesh = src.sharedMesh;
        if (!RunwayMesh.TryRead(mesh, out var vertices, out var uvs, out var subTris, out var readVia) || uvs == null || subTris.Length != 1)
        { IslandPlugin.Log.LogWarning($"Maywar airport: couldn't read Cochran's runway lines mesh ({readVia}); the runway numbers stay Cochran's."); return; }
        var tris = subTris[0];
        var origin = new Vector2[Ends.Length]; var inward = new Vector2[Ends.Length]; var right = new Vector2[Ends.Length];
        for (int i = 0; i < Ends.Length; i++)
        {
            origin[i] = ToMesh(Ends[i].pos);
            inward[i] = ToMesh(Dir(Ends[i].heading));              // inward along the landing heading
            // This is the same perpendicular as `right` in CheckRunwayStarts. For inward (0,1) it
            // gives (1,0), the aircraft's right-hand side.
            right[i] = new Vector2(inward[i].y, -inward[i].x);
        }
        // A mesh point in a runway end's frame: across the runway, and inward from the end.
        (float u, float v) InRun(int end, Vector3 p) => (Vector2.Dot(new Vector2(p.x, p.z) - origin[end], right[end]), Vector2.Dot(new Vector2(p.x, p.z) - origin[end], inward[end]));
        IEnumerable<int> Corners(int t) => new[] { tris[t], tris[t + 1], tris[t + 2] };

        // Connected pieces of the mesh, with vertices welded on a centimetre grid.
        var index = new Dictionary<long, int>();                // welded vertex to id
        var id = new int[vertices.Length];
        var parent = new List<int>();
        // Path halving keeps the chains short. A root is an id whose parent is itself.
        int Root(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }
        for (int v = 0; v < vertices.Length; v++)
        {
            // The weld key puts x in centimetres in the high 32 bits and z in the low 32. The uint
            // cast keeps a negative z from sign-extending over the x half: z = -0.5 becomes -50,
            // which is 0xFFFFFFCE in the low word only. y is ignored, so vertices stacked at one
            // x,z weld together.
            var key = ((long)Mathf.RoundToInt(vertices[v].x * 100f) << 32) ^ (uint)Mathf.RoundToInt(vertices[v].z * 100f);
            if (!index.TryGetValue(key, out int r)) { r = parent.Count; parent.Add(r); index[key] = r; }
            id[v] = r;
        }
        // Union-find: each triangle joins its three corners, so every connected piece of the lines
        // mesh ends up under one root.
        for (int t = 0; t < tris.Length; t += 3) { parent[Root(id[tris[t]])] = Root(id[tris[t + 1]]); parent[Root(id[tris[t + 1]])] = Root(id[tris[t + 2]]); }
        var byGlyph = new Dictionary<int, List<int>>();        // component -> triangles
        for (int t = 0; t < tris.Length; t += 3) { int r = Root(id[tris[t]]); if (!byGlyph.TryGetValue(r, out var g)) byGlyph[r] = g = new List<int>(); g.Add(t); }
        var glyphs = new List<(List<int> tris, Vector2 c)>();
        foreach (var glyphTris in byGlyph.Values)
        {
            // Pieces outside 10–120 triangles, or outside 3–14.5 m on either axis, are taken as
            // lines rather than glyphs.
            if (glyphTris.Count < 10 || glyphTris.Count > 120) continue;   // digits and letters have between 10 and 120 triangles
            var lo = new Vector2(float.MaxValue, float.MaxValue); var hi = -lo;
            foreach (var t in glyphTris) for (int k = 0; k < 3; k++) { var p = vertices[tris[t + k]]; lo = Vector2.Min(lo, new Vector2(p.x, p.z)); hi = Vector2.Max(hi, new Vector2(p.x, p.z)); }
            if (hi.x - lo.x < 3f || hi.y - lo.y < 3f) continue; if (hi.x - lo.x > 14.5f || hi.y - lo.y > 14.5f) continue;   // between 3 and 14.5 m both ways
            glyphs.Add((glyphTris, (lo + hi) / 2f));
        }
        // Glyphs whose centres are under 20 m apart form one number, chained through union-find,
        // so "22R" stays together.
        var block = Enumerable.Range(0, glyphs.Count).ToArray();                          // glyphs within 20 m of each other form one number
        int BlockRoot(int a) { while (block[a] != a) { block[a] = block[block[a]]; a = block[a]; } return a; }
        for (int a = 0; a < glyphs.Count; a++)
            for (int b = a + 1; b < glyphs.Count; b++)
                if ((glyphs[a].c - glyphs[b].c).magnitude < 20f) block[BlockRoot(a)] = BlockRoot(b);
        var groups = new List<int>[Ends.Length];
        foreach (var b in Enumerable.Range(0, glyphs.Count).GroupBy(BlockRoot))
        {
            var centre = b.Aggregate(Vector2.zero, (s, g) => s + glyphs[g].c) / b.Count();
            int owner = -1; float best = 300f;
            for (int i = 0; i < Ends.Length; i++)
            {
                float across = Vector2.Dot(centre - origin[i], right[i]);
                float along = Vector2.Dot(centre - origin[i], inward[i]);
                // A block belongs to the end it lies inward of, within 15 m of its centre line and
                // nearest along it. Blocks more than 300 m in belong to no end.
                if (Mathf.Abs(across) < 15f && along > 0f && along < best) { owner = i; best = along; }
            }
            // A second block claiming an end clears that end and stops the scan. The count check
            // below then finds null for it and leaves all numbers as Cochran's.
            if (owner >= 0 && groups[owner] == null) groups[owner] = b.ToList();
            else if (owner >= 0) { groups[owner] = null; owner = -2; }    // two numbers claim one end: don't guess
            if (owner == -2) break;
        }
        for (int i = 0; i < Ends.Length; i++)
            if (groups[i] == null || groups[i].Count != CochranNumbers[i].Length)
            { IslandPlugin.Log.LogWarning($"Maywar airport: found {groups[i]?.Count ?? 0} number glyphs at Cochran end {Ends[i].airport}, expected {CochranNumbers[i].Length}; the runway numbers stay Cochran's (game changed?)."); return; }

        // One template per character, taken from the first glyph that shows it, centred in its runway end's frame.
        var templates = new Dictionary<char, (Vector3[] v, Vector2[] uv, int[] tris, float width)>();
        var placement = new (float u, float digitsV, float letterV, bool letter)[Ends.Length];
        var involved = new HashSet<int>();   // triangles of every number glyph, taken out of the mesh
        for (int i = 0; i < Ends.Length; i++)
        {
            var c = CochranNumbers[i];
            // Whether an end has a letter comes from Cochran's number. The letter is the glyph
            // nearest the end (smallest v), and the digits are ordered by u across the runway, so
            // ordered[n] lines up with c[n].
            bool letter = char.IsLetter(c[^1]);
            var found = groups[i].Select(g => glyphs[g]).Select(g => { var (gu, gv) = InRun(i, new Vector3(g.c.x, 0f, g.c.y)); return (g.tris, u: gu, v: gv); }).ToList();
            var letterGlyph = letter ? found.OrderBy(m => m.v).First() : default;
            // This compares list references, so only the letter glyph itself is excluded, even
            // when a digit has the same shape.
            var digits = found.Where(m => !letter || m.tris != letterGlyph.tris).OrderBy(m => m.u).ToList();
            var ordered = digits.Concat(letter ? new[] { letterGlyph } : Array.Empty<(List<int> tris, float u, float v)>()).ToList();
            for (int n = 0; n < ordered.Count; n++)
            {
                var glyphTris = ordered[n].tris;
                foreach (var t in glyphTris) involved.Add(t);
                var ch = c[n];
                // Only the first glyph of a character becomes its template. The '2' of "22R"
                // serves every later '2'.
                if (!templates.ContainsKey(ch))
                {
                    var used = glyphTris.SelectMany(Corners).Distinct().ToList();
                    var local = used.Select(v => InRun(i, vertices[v])).ToList();
                    float u0 = local.Min(p => p.u), u1 = local.Max(p => p.u), v0 = local.Min(p => p.v), v1 = local.Max(p => p.v);
                    float cu = (u0 + u1) / 2f, cv = (v0 + v1) / 2f;
                    // Template vertices keep their original height and are centred on their own
                    // box in the end's frame, so they can be placed by centre.
                    templates[ch] = (local.Select((p, k) => new Vector3(p.u - cu, vertices[used[k]].y, p.v - cv)).ToArray(),
                                     used.Select(v => uvs[v]).ToArray(),
                                     glyphTris.SelectMany(t => new[] { used.IndexOf(tris[t]), used.IndexOf(tris[t + 1]), used.IndexOf(tris[t + 2]) }).ToArray(),
                                     u1 - u0);
                }
            }
            // With a letter, the number is centred on the letter's column; without one, on the
            // mean of the digits. Digits and letter keep their own distances from the end.
            placement[i] = (letter ? letterGlyph.u : digits.Average(m => m.u), digits.Average(m => m.v), letter ? letterGlyph.v : 0f, letter);
        }

        // Leading zeros are dropped to match Cochran's style ("4L", not "04L"): "03R" is painted
        // as "3R", "21L" stays "21L".
        var painted = Ends.Select(e => e.painted.TrimStart('0')).ToArray();
        var missing = painted.SelectMany(t => t).Where(ch => !templates.ContainsKey(ch)).Distinct().ToList();
        if (missing.Count > 0)
        { IslandPlugin.Log.LogWarning("Maywar airport: no Cochran glyph to copy for '" + string.Join("", missing) + "'; the runway numbers stay Cochran's."); return; }

        var newVertices = new List<Vector3>(vertices);
        var newUvs = new List<Vector2>(uvs);
        var newTris = new List<int>();
        for (int t = 0; t < tris.Length; t += 3)
            if (!involved.Contains(t)) newTris.AddRange(new[] { tris[t], tris[t + 1], tris[t + 2] });

        // Places a character's template at (u, v) in a runway end's frame.
        void PaintGlyph(int end, char ch, float u, float v)
        {
            var tpl = templates[ch];
            var first = newVertices.Count;
            for (int k = 0; k < tpl.v.Length; k++)
            {
                var tv = tpl.v[k];
                var w = origin[end] + right[end] * (u + tv.x) + inward[end] * (v + tv.z);
                newVertices.Add(new Vector3(w.x, tv.y, w.y)); newUvs.Add(tpl.uv[k]);
            }
            newTris.AddRange(tpl.tris.Select(k => first + k));
        }

        for (int i = 0; i < Ends.Length; i++)
        {
            var digitsText = placement[i].letter ? painted[i].Substring(0, painted[i].Length - 1) : painted[i];
            // Worked example: "21" is width('2') + width('1') + 1.2 m. Painting starts half that
            // to the left of the centre.
            float width = digitsText.Sum(ch => templates[ch].width) + 1.2f * (digitsText.Length - 1);   // digits 1.2 m apart, centred where Cochran's were
            float u = placement[i].u - width / 2f;
            foreach (var ch in digitsText)
            {
                PaintGlyph(i, ch, u + templates[ch].width / 2f, placement[i].digitsV);
                u += templates[ch].width + 1.2f;
            }
            if (placement[i].letter) PaintGlyph(i, painted[i][^1], placement[i].u, placement[i].letterV);
        }

        var repainted = new Mesh(); repainted.name = mesh.name + " (renumbered)";
        repainted.indexFormat = newVertices.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        repainted.SetVertices(newVertices);
        repainted.SetUVs(0, newUvs);
        repainted.SetTriangles(newTris, 0, false);
        repainted.RecalculateNormals();
        repainted.RecalculateTangents();
        repainted.RecalculateBounds();

        src.sharedMesh = repainted;
        IslandPlugin.Log.LogInfo($"Maywar airport: runway numbers repainted ({string.Join(", ", painted)}; lines mesh {readVia}).");
        }
        catch (Exception e) { IslandPlugin.Log.LogWarning($"Maywar airport: repainting the runway numbers failed; they stay Cochran's: {e.Message}"); }
    }

    /// <summary>What's straight below a group-frame point: the copy's pavement no more than 0.5 m above the pad (2),
    /// any other part of the copy (1), or nothing (0).</summary>
    public int Probe(Transform group, Vector2 p)
    {
        if (_container == null) return 0;
        int count = Physics.RaycastNonAlloc(group.TransformPoint(new Vector3(p.x, SurfaceProbeAbove, p.y)),
            Vector3.down, _hits, SurfaceProbeReach, ~0, QueryTriggerInteraction.Ignore);
        int result = 0;
        for (int i = 0; i < count; i++)
        {
            var h = _hits[i];
            if (!h.collider.transform.IsChildOf(_container.transform)) continue;
            var y = group.InverseTransformPoint(h.point).y - Level;
            // Pavement counts only near the pad's height. Pavement colliders more than 0.5 m above
            // it fall to 1.
            if (h.collider.gameObject.layer == PavementLayer && y < 0.5f) return 2;
            result = 1;
        }
        return result;
    }

    // Cochran's runway ends: his own number, the end's position in his world frame relative to his centre,
    // the heading an aircraft lands on at that end, and the number painted on the copy.
    private static readonly (string airport, Vector2 pos, float heading, string painted)[] Ends =
    [
        ("04L", new Vector2(-1244f, -1189f), 45f, "21L"),
        ("22R", new Vector2(864.6f, 919.6f), 225f, "03R"),
        ("04R", new Vector2(-993.3f, -1133.3f), 45f, "21R"),
        ("22L", new Vector2(947f, 807f), 225f, "03L"),
        ("18", new Vector2(360f, 1749f), 180f, "34"),
        ("36", new Vector2(360f, -627f), 0f, "16"),
    ];
    private static readonly (int a, int b)[] RunwayPairs = [(0, 1), (2, 3), (4, 5)];

    /// <summary>
    /// Static fields are initialised in textual order, so this and RunwayList must stay below Ends.
    /// Moved above it, EndPoint would read a null Ends and the type would fail to initialise.
    /// </summary>
    private static readonly (Vector2 pos, Vector2 travel)[] MainApproachList = new[] { 0, 2 }.Select(i => (EndPoint(i), -Dir(HeadingOnCopy(Ends[i].heading)))).ToArray();
    private static readonly (string label, Vector2 a, Vector2 b, string ea, string eb)[] RunwayList =
        RunwayPairs.Select(p =>
        {
            var (a, b) = (Ends[p.a].painted, Ends[p.b].painted);
            return (string.CompareOrdinal(a, b) < 0 ? $"{a}/{b}" : $"{b}/{a}", EndPoint(p.a), EndPoint(p.b), a, b);
        }).ToArray();
    private static readonly string[] CochranNumbers = ["4L", "22R", "4R", "22L", "18", "36"];   // the numbers as painted on Cochran's mesh, in Ends' order
}
