using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Proximity;
using Assets.Scripts.Flight.StartLocations;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ClassicIslands.Core;

/// <summary>
/// Base for an island plugin: lifts an SP1 island out of the hidden SP1 group in the SP2 scene
/// and puts a copy at a chosen SP2 location, adds the island's own spawn points, and restyles its
/// terrain with SP2's textures and vegetation.
///
/// <para>Hooks: <see cref="OnIslandPlaced"/> runs once after the clone is in place (new content),
/// and <see cref="ReshapeTerrain"/> is a job step run on each loaded terrain tile before it is
/// styled.</para>
/// </summary>
public abstract class IslandPlugin : BaseUnityPlugin
{
    public const string MapId = "DefaultMap";

    internal static ManualLogSource Log = null!;

    // Restyle settings, shared by every island plugin.
    internal static ConfigEntry<int> PaintResolution = null!;
    internal static ConfigEntry<float> TreeSpacing = null!;
    internal static ConfigEntry<float> TreeDensity = null!;

    private ConfigEntry<bool> _enabled = null!;
    private ConfigEntry<bool> _restyle = null!;
    private ConfigEntry<bool> _trees = null!;
    private ConfigEntry<bool> _cache = null!;
    private ConfigEntry<float> _centerX = null!, _centerZ = null!;
    private ConfigEntry<float> _loadDistance = null!;
    private ConfigEntry<float> _frameBudget = null!, _nearbyBudget = null!;

    private readonly HashSet<int> _styled = new();
    private readonly List<Terrain> _activeTerrains = new();
    private JobRunner _runner = null!;
    private FlightSceneScript? _appliedTo;

    // The placed copy, in SP2 coordinates, and its proximity loaders for load diagnostics.
    private Transform? _clone;
    private ProximityLoadedObject[] _ownLoaders = [];
    private readonly List<(string obj, int frame, float km)> _loadedByGame = new();

    // SP2 looks, captured from the live scene.
    private Sp2Reference? _reference;
    private Sp2Restyle? _restyler;
    private IslandStyle? _style;

    private bool _locationsRegistered;
    private bool _referenceWarned;
    private bool _updateFailed;

    private float _nextScan;

    protected abstract string IslandName { get; }
    protected virtual string AreaName => IslandName;

    /// <summary>Name of the island loader under the SP1 group.</summary>
    protected abstract string LoaderName { get; }

    /// <summary>The island's centre in SP1's local space.</summary>
    protected abstract Vector2 LocalCenter { get; }

    /// <summary>Half the island's footprint, for terrain scans and distances.</summary>
    protected abstract float HalfExtent { get; }

    /// <summary>The island's centre in absolute SP2 coordinates.</summary>
    protected abstract Vector2 DefaultWorldCenter { get; }

    /// <summary>Where that is, for the config descriptions.</summary>
    protected abstract string PlacementDescription { get; }

    protected abstract Sp1Spawn[] Spawns { get; }

    /// <summary>This island's SP2 look: textures by terrain role plus its default vegetation.</summary>
    protected virtual IslandStyle? Style => null;

    /// <summary>
    /// Whether trees must stay off a horizontal position in SP1-local space (runways, taxiways,
    /// aprons).
    /// </summary>
    protected virtual bool KeepTreesAway(Vector2 local) => false;

    /// <summary>
    /// The name of the no-tree zone a horizontal position (SP1-local) lies in, or null. Trees in a
    /// zone are taken off when trees are cleared off the island's content. NearAny and NearRunway
    /// help describe zones.
    /// </summary>
    protected virtual string? NoTreeZone(Vector2 local) => null;

    /// <summary>
    /// Whether NoTreeZone defines any zones; if so, trees are cleared even when the island has no
    /// content colliders.
    /// </summary>
    protected virtual bool HasNoTreeZones => false;

    /// <summary>Called once, right after the island has been placed. Add your own content here.</summary>
    protected virtual void OnIslandPlaced(Transform group) { }

    /// <summary>
    /// Job step: reshape terrain just loaded in the cloned island before it is styled. Yield
    /// between pieces of work to keep frames smooth. Null when there is nothing to do.
    /// </summary>
    protected virtual IEnumerator ReshapeTerrain(Terrain terrain, Vector2 tileOrigin) => null;

    /// <summary>
    /// Extra key for the restyle disk cache, so a change to the island's edits invalidates copies
    /// cached before it. Empty by default.
    /// </summary>
    protected virtual string CacheSalt => "";

    /// <summary>The disk cache for this island's restyle, or null when disabled.</summary>
    protected string? CacheDirectory => _cache is { Value: true }
        ? Path.Combine(Paths.CachePath, "ClassicIslands", IslandName.Replace(" ", ""))
        : null;

    /// <summary>The viewer's position in the island mod's own local space (SP1's frame).</summary>
    protected Vector2? ViewerLocal()
    {
        Camera? camera = Camera.main;
        if (camera == null || _clone == null) return null;
        var local = _clone.InverseTransformPoint(camera.transform.position);
        return new Vector2(local.x, local.z);
    }

    /// <summary>Approximate distance (m) from the viewer to this island's footprint.</summary>
    protected float ViewerDistanceToIsland()
    {
        var viewer = ViewerLocal();
        if (viewer == null) return float.MaxValue;
        // This is the distance to the square footprint, which is 0 inside it. With LocalCenter (0,
        // 0), HalfExtent 5000 and the viewer at (8000, 3000), the result is 3000 m. With no viewer
        // it is MaxValue, so "nearby" is false.
        float dx = Mathf.Max(0, Mathf.Abs(viewer.Value.x - LocalCenter.x) - HalfExtent);
        float dz = Mathf.Max(0, Mathf.Abs(viewer.Value.y - LocalCenter.y) - HalfExtent);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The island's transform in SP2 space (null until placed), for subclasses adding content.</summary>
    protected Transform? Group => _clone;

    protected virtual void Awake()
    {
        Log = Logger;

        _enabled = Config.Bind("Island", "Enabled", true, new ConfigDescription(
            $"Bring SP1's {IslandName} into the SP2 world. Switching it off takes effect on the next flight.",
            null, new object[] { ClassicIslands.Shared.MenuTags.Label(IslandName), "valdaren:section=Islands" }));
        _centerX = Config.Bind("Island", "CenterX", DefaultWorldCenter.x, new ConfigDescription(
            $"World X of the island's centre. Default: {PlacementDescription}.", null,
            "valdaren:hidden"));
        _centerZ = Config.Bind("Island", "CenterZ", DefaultWorldCenter.y, new ConfigDescription(
            "World Z of the island's centre.", null,
            "valdaren:hidden"));
        _loadDistance = Config.Bind("Island", "LoadDistance", 100f,
            new ConfigDescription(
                "Start streaming the island in when you're this many km from its centre (SP1's " +
                "own setting was 42.5 km; SP2's main island uses 125 km). Further = it's there " +
                "before you can see it; nearer = less memory.",
                new AcceptableValueRange<float>(40f, 150f),
                "valdaren:hidden"));
        _runner = new JobRunner(Logger);
        // The restyle settings are bound only when Style is non-null. Without a style,
        // _frameBudget, _nearbyBudget, _cache, _restyle and _trees stay null, which is why they
        // are read through ?. or a pattern match.
        _style = Style;
        if (_style != null)
        {
            _frameBudget = Config.Bind("Loading", "FrameBudget", 2.5f,
                new ConfigDescription(
                    "Milliseconds per frame spent preparing islands while they load in the distance. " +
                    "One budget is shared by all islands: the largest value set in any installed " +
                    "island's config is used.",
                    new AcceptableValueRange<float>(0.5f, 10f),
                    "valdaren:hidden"));
            _nearbyBudget = Config.Bind("Loading", "NearbyFrameBudget", 8f,
                new ConfigDescription(
                    "Milliseconds per frame when you're on or next to an island (e.g. after " +
                    "spawning there), to finish sooner. Shared like FrameBudget (the largest value " +
                    "among the islands is used).",
                    new AcceptableValueRange<float>(1f, 30f),
                    "valdaren:hidden"));
            _cache = Config.Bind("Loading", "DiskCache", true, new ConfigDescription(
                "Keep the restyled ground textures and trees in BepInEx/cache/ClassicIslands, so " +
                "later loads only upload them.", null,
                "valdaren:hidden"));
            _restyle = Config.Bind("SP2 Look", "Enabled", true, new ConfigDescription(
                "Use SP2's terrain textures (and vegetation) instead of SP1's.", null,
                "valdaren:hidden"));
            PaintResolution = Config.Bind("SP2 Look", "PaintResolution", 1024,
                new ConfigDescription("Ground texture blend map resolution (rounded to a power of two: " +
                    "256, 512, 1024 or 2048).",
                    new AcceptableValueRange<int>(256, 2048),
                    "valdaren:hidden"));
            _trees = Config.Bind("SP2 Look", "Trees", _style.Trees, new ConfigDescription(
                "Add vegetation.", null, "valdaren:hidden"));
            TreeSpacing = Config.Bind("SP2 Look", "TreeSpacing", _style.TreeSpacing,
                new ConfigDescription("Minimum spacing between trees (metres). Bigger = sparser.",
                    new AcceptableValueRange<float>(4f, 100f),
                    "valdaren:hidden"));
            TreeDensity = Config.Bind("SP2 Look", "TreeDensity", _style.TreeDensity,
                new ConfigDescription("How full the groves are (0..1).",
                    new AcceptableValueRange<float>(0f, 1f),
                    "valdaren:hidden"));
            // _style.Trees is only set here, from the config value read at Awake.
            _style.Trees = _trees.Value;
            // Lambdas route through the virtual methods, so subclass overrides are used.
            _restyler = new Sp2Restyle(_style, v => KeepTreesAway(v), v => NoTreeZone(v))
            {
                CacheSalt = () => CacheSalt,
            };
        }

        Log.LogInfo($"{IslandName} {MetadataHelper.GetMetadata(this)?.Version} loaded.");
    }

    /// <summary>Where an SP1-local position lands after the island is moved to its SP2 spot.</summary>
    protected Vector3 ToAbsolute(Vector3 local)
    {
        // This is a translation only: no rotation, and y is kept. With LocalCenter (1000, -2000)
        // and a centre of (50000, 30000), local (1000, 5, -2000) maps to (50000, 5, 30000).
        Vector3 delta = new Vector3(_centerX.Value - LocalCenter.x, 0f, _centerZ.Value - LocalCenter.y);
        return local + delta;
    }

    protected virtual void Update()
    {
        try { Tick(); }
        catch (Exception e)
        {
            // This is logged once per plugin lifetime. Tick keeps running each frame regardless.
            if (!_updateFailed)
            {
                _updateFailed = true;
                Log.LogError($"{IslandName} update failed (further errors are not logged): {e}");
            }
        }
    }

    private void Tick()
    {
        if (!_enabled.Value) return;

        if (!_locationsRegistered) _locationsRegistered = TryRegisterLocations();

        FlightSceneScript? flight = FlightSceneScript.Instance;
        if (flight != null && flight == _appliedTo)
        {
            TreeEdits.ApplyPending();
            StyleLoadedTerrain();
            RunJobs();
            ClearTreesWhenDue();
            return;
        }

        // A new flight scene: wait for SP2's hidden SP1 group to be there, then clone the island.
        if (flight == null) return;
        if (Game.Instance?.CurrentMap?.MapId != MapId) return;
        if (GameWorld.Instance == null) return;

        // The wait timer and give-up flag reset for each new flight scene. The wait gives up after
        // 30 unscaled seconds.
        if (flight != _waitingIn)
        {
            _waitingIn = flight;
            _waitingSince = Time.unscaledTime;
            _gaveUp = false;
        }
        if (_gaveUp) return;

        GameObject? host = GameObject.Find("ProximityLoader");
        Transform? sp1 = host != null ? host.transform.Find("SP1") : null;
        if (sp1 == null)
        {
            if (Time.unscaledTime - _waitingSince > 30f)
            {
                _gaveUp = true;
                Log.LogWarning("SP2's hidden SP1 island group (ProximityLoader/SP1) wasn't found " +
                               $"in this flight; {IslandName} can't be added. A game update may " +
                               "have removed it.");
            }
            return;
        }

        // This is set before PlaceIsland. If the loader is missing, this scene is not tried again
        // every frame.
        _appliedTo = flight;
        _styled.Clear();
        _reference = null;
        _referenceWarned = false;
        _runner.Clear();
        _restyler?.ClearScene();
        Pool.Clear();
        _loadedByGame.Clear();
        _hitchReports = 0;
        _content.Clear();
        _clearTreesAt = -1f;
        _clearTreesAsked = -1f;
        OnNewScene();
        PlaceIsland(sp1);

        // Watch the game's own loads of objects near us, for diagnostics and tree clearing.
        try
        {
            var loader = ProximityLoader.Instance;
            if (loader != null) loader.ObjectProximityLoaded += OnProximityLoaded;
        }
        catch (Exception e)
        {
            Log.LogDebug($"Load diagnostics unavailable: {e.Message}");
        }
    }

    /// <summary>Called when a new flight scene replaces the island (per-scene state resets).</summary>
    protected virtual void OnNewScene() { }

    /// <summary>Called when the game's own loader instantiates something; attributes slow frames.</summary>
    private void OnProximityLoaded(GameObject obj)
    {
        try
        {
            if (obj == null || _clone == null || !_enabled.Value) return;
            Vector3 local = _clone.InverseTransformPoint(obj.transform.position);
            // Only loads within HalfExtent + 1 km of the centre on both axes are tracked.
            if (Mathf.Abs(local.x - LocalCenter.x) > HalfExtent + 1000 ||
                Mathf.Abs(local.z - LocalCenter.y) > HalfExtent + 1000) return;
            if (IsOurs(obj))
            {
                ClassicIslands.Shared.ContentGuard.RemoveNetworked(obj, Log, IslandName);
                _content.Add(obj);
                ClearTreesSoon();
            }

            Vector2? viewer = ViewerLocal();
            float km = viewer == null ? -1f : Vector2.Distance(viewer.Value, new Vector2(local.x, local.z)) / 1000f;
            _loadedByGame.Add((obj.name, Time.frameCount, km));
            _busyUntil = Time.unscaledTime + 2f;
        }
        catch (Exception e) { Log.LogDebug($"Load diagnostics: {e.Message}"); }
    }

    private bool IsOurs(GameObject obj)
    {
        Vector3 p = obj.transform.position;
        foreach (var l in _ownLoaders)
            if (l != null && (l.Position - p).sqrMagnitude < 1f) return true;
        return false;
    }

    private void ReportHitches()
    {
        float frame = Time.unscaledDeltaTime * 1000f;
        int last = Time.frameCount - 1;
        double mine = _workFrame == last ? _workMs : 0;

        // This walks backwards to remove while iterating. Loads from this frame wait, since their
        // cost shows in the next frame's delta.
        for (int i = _loadedByGame.Count - 1; i >= 0; i--)
        {
            var load = _loadedByGame[i];
            if (load.frame >= Time.frameCount) continue;
            Log.LogInfo($"The game loaded '{load.obj}' on {IslandName} (" +
                        $"{(load.km >= 0 ? $"{load.km:F1} km" : "?")} from the viewer); " +
                        $"that frame took {frame:F0} ms (game's own load/instantiate; " +
                        $"island-mod work in it: {mine:F1} ms).");
            _loadedByGame.RemoveAt(i);
        }

        if (frame > SlowFrameMs && Time.unscaledTime < _busyUntil &&
            _hitchReports < 40 && Time.frameCount > 10)
        {
            _hitchReports++;
            Log.LogInfo($"Slow frame while {IslandName} was loading: {frame:F0} ms " +
                        $"(island-mod work in it: {mine:F1} ms).");
        }
    }

    private const float SlowFrameMs = 50f;
    private int _workFrame, _hitchReports;
    private double _workMs;
    private float _busyUntil;

    private float _waitingSince;
    private float _clearTreesAt = -1f;
    private float _clearTreesAsked = -1f;
    private const float TreeCheckMaxWait = 4f;
    private FlightSceneScript? _waitingIn;
    private bool _gaveUp;
    private bool _clearTreesWarned;

    private void RunJobs()
    {
        ReportHitches();
        if (_runner.Idle) return;

        // All islands share one per-frame budget (FrameBudget.SharedBudget); the nearby budget
        // applies when the viewer is within 5 km of this island.
        bool nearby = ViewerDistanceToIsland() < 5000f;
        double before = FrameBudget.Used;
        // The fallbacks match the config defaults. Jobs still run without a style when
        // ReshapeTerrain returns work, and then the budget entries were never bound.
        _runner.Tick(FrameBudget.SharedBudget(IslandName, _frameBudget?.Value ?? 2.5f,
            _nearbyBudget?.Value ?? 8f, nearby));
        _workFrame = Time.frameCount;
        _workMs = FrameBudget.Used - before;
        _busyUntil = Time.unscaledTime + 2f;

        if (_runner.Idle)
        {
            Pool.Clear();
            Log.LogInfo($"{IslandName}: all loading work done.");
        }
    }

    /// <summary>Put a copy of SP1's island group at its SP2 location.</summary>
    private void PlaceIsland(Transform sp1)
    {
        if (sp1.Find(LoaderName) == null)
        {
            Log.LogWarning($"SP2 has no '{LoaderName}' in its SP1 group; can't add {IslandName}.");
            return;
        }

        var clock = System.Diagnostics.Stopwatch.StartNew();

        // Clone SP1's group rather than moving it. The source is deactivated while instantiating,
        // so the copy's components don't wake up before it has been trimmed.
        GameObject source = sp1.gameObject;
        bool wasActive = source.activeSelf;
        source.SetActive(false);
        GameObject copy = Object.Instantiate(source, sp1.parent);
        source.SetActive(wasActive);
        copy.name = "SP1_" + IslandName.Replace(" ", "");

        // Keep only the island's own loader; everything else in the copy goes.
        foreach (Transform child in copy.transform.Cast<Transform>().ToList())
        {
            if (child.name != LoaderName) DestroyImmediate(child.gameObject);
            else
            {
                // The copy is still inactive, because it was cloned from the deactivated source.
                // This loader only wakes when the copy is activated after positioning.
                child.gameObject.SetActive(true);
                SetLoadDistances(child);
            }
        }
        _clone = copy.transform;
        _ownLoaders = copy.GetComponentsInChildren<ProximityLoadedObject>(true);

        Vector3 target = ToAbsolute(Vector3.zero);
        // Scene positions are relative to the floating origin. With a target of (50000, 0, 30000)
        // and an offset of (40000, 0, 20000), the clone goes to (10000, 0, 10000).
        _clone.position = target - GameWorld.Instance.FloatingOriginOffset;
        copy.SetActive(true);
        Log.LogInfo($"{IslandName} enabled, centred at world ({_centerX.Value:F0}, " +
                    $"{_centerZ.Value:F0}) ({clock.Elapsed.TotalMilliseconds:F0} ms).");

        try
        {
            clock.Restart();
            OnIslandPlaced(_clone);
            Log.LogInfo($"{IslandName}: extra content took {clock.Elapsed.TotalMilliseconds:F0} ms.");
            // The clone root is added only if OnIslandPlaced succeeds. Colliders it added under
            // the root are then covered by the tree clear.
            _content.Add(_clone.gameObject);
            ClearTreesSoon(1f);
        }
        catch (Exception e)
        {
            Log.LogError($"Adding extra content to {IslandName} failed: {e}");
        }
    }

    /// <summary>
    /// These are private fields read by reflection. If one is not found, SetLoadDistances keeps
    /// SP1's values.
    /// </summary>
    private static readonly FieldInfo? SyncDistanceField = typeof(ProximityLoadedObject)
        .GetField("_syncLoadDistance", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? AsyncDistanceField = typeof(ProximityLoadedObject)
        .GetField("_asyncLoadDistance", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? UnloadDistanceField = typeof(ProximityLoadedObject)
        .GetField("_unloadDistance", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Push the island loader's async load distance out to LoadDistance (never in), with the
    /// unload distance at least 20 km beyond it. The sync distance is left as it is.
    /// </summary>
    private void SetLoadDistances(Transform island)
    {
        try
        {
            var loader = island.GetComponent<ProximityLoadedObject>();
            if (loader == null || SyncDistanceField == null ||
                AsyncDistanceField == null || UnloadDistanceField == null)
            {
                Log.LogWarning($"{IslandName}: couldn't find its loader settings; " +
                               "keeping SP1's load distances.");
                return;
            }

            float syncOld = (float)SyncDistanceField.GetValue(loader);
            float asyncOld = (float)AsyncDistanceField.GetValue(loader);
            float unloadOld = (float)UnloadDistanceField.GetValue(loader);

            // The config value is in km and is clamped again before converting to metres. At 100
            // km, async becomes 100000 m and unload becomes at least 120000 m.
            float async = Mathf.Clamp(_loadDistance.Value, 40f, 150f) * 1000f;
            // Keep the unload distance well past the load distance, so the island doesn't unload
            // the moment it loads.
            if (async > asyncOld) // never pull loading in
            {
                AsyncDistanceField.SetValue(loader, async);
                UnloadDistanceField.SetValue(loader, Mathf.Max(unloadOld, async + 20_000f));
            }

            Log.LogInfo($"{IslandName} streaming: SP1 loader had sync {syncOld / 1000f:F1} / " +
                        $"async {asyncOld / 1000f:F1} / unload {unloadOld / 1000f:F1} km; " +
                        $"now sync {(float)SyncDistanceField.GetValue(loader) / 1000f:F1} / " +
                        $"async {(float)AsyncDistanceField.GetValue(loader) / 1000f:F1} / " +
                        $"unload {(float)UnloadDistanceField.GetValue(loader) / 1000f:F1} km.");
        }
        catch (Exception e) { Log.LogWarning($"{IslandName}: changing load distances failed: {e.Message}"); }
    }

    // ---- terrain restyle ----

    private void StyleLoadedTerrain()
    {
        if (_clone == null || Time.unscaledTime < _nextScan) return;
        // The terrain scan runs at most every 0.25 s.
        _nextScan = Time.unscaledTime + 0.25f;

        Terrain.GetActiveTerrains(_activeTerrains);
        foreach (var t in _activeTerrains)
        {
            var td = t != null ? t.terrainData : null;
            if (td == null || _styled.Contains(t!.GetInstanceID())) continue;

            // Where the tile sits, in the mod's own spatial frame (SP1's local space), for the
            // job's ordering.
            Vector3 size = td.size;
            Vector3 corner = _clone.InverseTransformPoint(t.transform.position);
            // A terrain's transform is its corner, so half the size is added. A 2000 m tile at
            // local (4000, 6000) has its centre at (5000, 7000).
            Vector2 centre = new(corner.x + size.x / 2f, corner.z + size.z / 2f);
            if (Mathf.Abs(centre.x - LocalCenter.x) > HalfExtent + 100f ||
                Mathf.Abs(centre.y - LocalCenter.y) > HalfExtent + 100f) continue;

            // SPN_* terrains are left alone
            if (td.name.StartsWith("SPN_")) continue;

            // The tile is marked before its job runs, so a failed or slow job is never queued
            // twice in one scene.
            _styled.Add(t!.GetInstanceID());

            // Reshape first (optional: not every island needs it), so the paint pass then sees
            // the final heights. The tile's origin comes from its position in SP1's local space.
            Vector2 tileOrigin = new(corner.x, corner.z);

            var viewerNow = ViewerLocal();
            float distance = viewerNow.HasValue
                ? Vector2.Distance(viewerNow.Value, centre) : float.MaxValue;
            Log.LogInfo($"Terrain '{t!.terrainData.name}' loaded, " +
                        $"{(viewerNow.HasValue ? $"{distance / 1000f:F1} km" : "?")} from the viewer " +
                        $"(heightmap {t.terrainData.heightmapResolution}, blend map " +
                        $"{t.terrainData.alphamapResolution}); queued.");
            var job = new Job(
                $"{IslandName} '{t.terrainData.name}'",
                () =>
                {
                    // A destroyed tile sorts last. With no viewer, every tile gets 0.
                    if (t == null) return float.MaxValue;
                    var v = ViewerLocal();
                    return v == null ? 0f : Vector2.Distance(v.Value, centre);
                },
                () => t != null && t.terrainData != null)
            {
                // This uses the same 5 km threshold as the nearby budget in RunJobs.
                Near = () => ViewerDistanceToIsland() < 5000f,
            };
            job.Start(TerrainWork(job, t!, tileOrigin), Log);
            _runner.Add(job);
        }
    }

    private IEnumerator TerrainWork(Job job, Terrain terrain, Vector2 tileOrigin)
    {
        TerrainData td = terrain.terrainData;

        // 1) reshape (subclass-defined)
        job.Phase = "reshape";
        IEnumerator? reshape = null;
        // A throw from ReshapeTerrain itself is logged and styling still goes ahead.
        try { reshape = ReshapeTerrain(terrain, tileOrigin); }
        catch (Exception e) { Log.LogError($"Reshaping '{td.name}' failed: {e}"); }
        if (reshape != null)
            yield return Steps.Guard(reshape, e => Log.LogError($"Reshaping '{td.name}' failed: {e}"));

        // 2) restyle with SP2's textures and (optionally) vegetation
        if (_restyler == null || !_restyle.Value) { ClearTreesSoon(0f); yield break; }

        if (_reference == null)
        {
            job.Phase = "SP2 reference";
            var clock = System.Diagnostics.Stopwatch.StartNew();

            // Captured once per scene, frame-budgeted like every other step.
            Sp2Reference? captured = null;
            yield return Sp2Reference.Capture(r => captured = r);
            _reference = captured;
            // A failed capture stays null, so the next tile tries again. The warning is shown once
            // per scene.
            if (_reference == null)
            {
                if (!_referenceWarned)
                {
                    _referenceWarned = true;
                    Log.LogWarning("Couldn't find SP2's terrain setup to copy; leaving SP1 textures.");
                }
                yield break;
            }
            job.Notes.Add($"SP2 terrain reference {clock.Elapsed.TotalMilliseconds:F0} ms wall");
        }

        // Read per tile, so a DiskCache change reaches later tiles.
        _restyler.CacheDir = CacheDirectory;
        bool failed = false;
        yield return Steps.Guard(_restyler.Apply(job, terrain, _reference, tileOrigin),
                                 e => { failed = true;
                                        Log.LogWarning($"Restyling '{(terrain != null ? terrain.name : "?")}' failed: {e}"); });
        if (!failed) Log.LogInfo($"Styled '{terrain?.name}' ({td.name}).");
        ClearTreesSoon(0f);
    }

    private bool TryRegisterLocations()
    {
        try
        {
            var settings = Game.Instance?.Settings?.Cloud?.Locations;
            // Cloud settings are not ready yet; this returns false so it is retried next frame.
            if (settings == null) return false;

            var existing = settings.GetAvailableLocations(MapId)?.StartingLocations;
            foreach (var spawn in Spawns)
            {
                // Ids already present are skipped, so a repeat registration adds no duplicates.
                if (existing != null && existing.Any(l => l.Id == spawn.Id)) continue;

                // Full throttle only for a spawn moving faster than 1 m/s (sqrMagnitude above 1).
                var data = new StartLocationData(spawn.Id, spawn.Name, AreaName, StartLocationType.Runway,
                    ToAbsolute(spawn.Position), spawn.Euler, spawn.Velocity, spawn.OnGround)
                {
                    InitialSpeed = spawn.Velocity.magnitude,
                    InitialThrottle = spawn.Velocity.sqrMagnitude > 1f ? 1.0f : 0.0f,
                };
                settings.RegisterDefaultLocation(MapId, data);
            }

            Log.LogInfo($"Registered {Spawns.Length} {IslandName} spawn points.");
        }
        catch (Exception e)
        {
            Log.LogError($"Adding {IslandName}'s spawn points failed; the island is still placed, " +
                         $"but without start locations: {e}");
        }
        // This returns true even after an exception, so a failed registration is not retried every
        // frame.
        return true;
    }

    // ---- trees off the island's content ----
    //
    // Trees standing on the island's runways, buildings and other content, or in its no-tree
    // zones, are taken off the terrain once the terrain has settled.

    /// <summary>
    /// Ask for a tree clear after the given delay. Further asks push it back, but never more than
    /// TreeCheckMaxWait seconds past the first one.
    /// </summary>
    private void ClearTreesSoon(float delay = 1f)
    {
        float now = Time.unscaledTime;
        if (_clearTreesAt < 0f)
        {
            _clearTreesAsked = now;
            _clearTreesAt = now + delay;
            return;
        }
        // Example: a first ask at t=10 with delay 1 is due at 11. An ask at 12 moves it to 13. An
        // ask at 13.5 would give 14.5 but is capped at 14, which is first ask plus
        // TreeCheckMaxWait.
        _clearTreesAt = Mathf.Min(Mathf.Max(_clearTreesAt, now + delay), _clearTreesAsked + TreeCheckMaxWait);
    }

    /// <summary>Runs the tree clear once it is due.</summary>
    private void ClearTreesWhenDue()
    {
        if (_clearTreesAt < 0f || Time.unscaledTime < _clearTreesAt) return;
        _clearTreesAt = -1f;
        _clearTreesAsked = -1f;
        // the clear is no longer due before it runs: one that throws must not run and log again
        // every frame
        try { ClearTreesOffContent(); }
        catch (Exception e) { Log.LogWarning($"{IslandName}: taking trees off runways and " +
                                             $"buildings failed: {e.Message}"); }
    }

    /// <summary>Size (m) of the grid cells used to find trees near content colliders.</summary>
    const float ContentCell = 50f;
    const float TreeClearance = 6f;

    /// <summary>A collider longer than this in two dimensions is an area volume (e.g. an
    /// invisible boundary), not content to keep trees off.</summary>
    const float MaxContentFootprint = 3000f;

    private readonly HashSet<GameObject> _content = new();

    private void ClearTreesOffContent()
    {
        // Destroyed content objects are dropped first.
        _content.RemoveWhere(o => o == null);
        if (_clone == null) return;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var colliders = new HashSet<Collider>();
        var cells = new HashSet<long>(); // 50 m cells overlapping a collider (padded by the clearance)
        int volumes = 0;
        foreach (var obj in _content)
        {
            if (!obj.activeInHierarchy) continue;
            foreach (var c in obj.GetComponentsInChildren<Collider>())
            {
                // Disabled colliders, triggers and terrain colliders never count as content.
                if (c == null || !c.enabled || c.isTrigger || c.GetType().Name == "TerrainCollider") continue;
                // Area volumes would clear trees across the whole site.
                if (IsVolume(c)) { volumes++; continue; }
                var bounds = c.bounds;
                colliders.Add(c);
                // Bounds are padded by TreeClearance before finding cells. An x span of 120..180
                // becomes 114..186, which is cells 2..3.
                for (int cx = ContentCellOf(bounds.min.x - TreeClearance); cx <= ContentCellOf(bounds.max.x + TreeClearance); cx++)
                    for (int cz = ContentCellOf(bounds.min.z - TreeClearance); cz <= ContentCellOf(bounds.max.z + TreeClearance); cz++)
                        cells.Add(((long)cx << 32) ^ (uint)cz);
            }
        }
        if (colliders.Count == 0 && !HasNoTreeZones) return;
        // Raycasts in OnContent need the physics scene to match moved transforms, such as the
        // freshly placed clone.
        if (colliders.Count > 0) Physics.SyncTransforms();
        foreach (var terrain in Terrain.activeTerrains)
        {
            if (terrain == null || terrain.terrainData == null || terrain.terrainData.treeInstanceCount == 0) continue;
            var td = terrain.terrainData;
            if (td.name.StartsWith("SPN_")) continue;
            var size = td.size;
            var o = terrain.transform.position;
            var lp = _clone.InverseTransformPoint(o);
            float cx = lp.x + size.x / 2f, cz = lp.z + size.z / 2f;
            if (Mathf.Abs(cx - LocalCenter.x) > HalfExtent + 100f ||
                Mathf.Abs(cz - LocalCenter.y) > HalfExtent + 100f) continue;

            // Terrain whose trees were edited less than 2 s ago hasn't settled yet: check it
            // again once it has.
            float sinceEdit = TreeEdits.SinceLastEdit(td);
            if (sinceEdit < 2f)
            {
                // The check is moved to 0.1 s after the 2 s mark, or kept earlier if one is
                // already due. For example, an edit 0.5 s ago gives a check 1.6 s from now.
                float due = Time.unscaledTime + (2f - sinceEdit) + 0.1f;
                if (_clearTreesAt < 0f) _clearTreesAsked = Time.unscaledTime;
                _clearTreesAt = _clearTreesAt < 0f ? due : Mathf.Min(_clearTreesAt, due);
                continue;
            }

            var trees = td.treeInstances;
            var keep = new List<TreeInstance>(trees.Length);
            var cleared = new HashSet<Vector2>();
            var zones = new Dictionary<string, int>();
            int nearContentCells = 0, contentHits = 0;
            foreach (var tree in trees)
            {
                // A no-tree zone takes precedence.
                var zone = NoTreeZone(new Vector2(lp.x + tree.position.x * size.x,
                                                  lp.z + tree.position.z * size.z));
                if (zone != null)
                {
                    zones[zone] = zones.TryGetValue(zone, out var have) ? have + 1 : 1;
                    // Cleared trees are keyed by their normalized position within the tile.
                    cleared.Add(new Vector2(tree.position.x, tree.position.z));
                    continue;
                }

                float worldX = o.x + tree.position.x * size.x;
                float worldZ = o.z + tree.position.z * size.z;
                if (colliders.Count > 0 && cells.Contains(((long)ContentCellOf(worldX) << 32) ^ (uint)ContentCellOf(worldZ)))
                {
                    nearContentCells++;
                    float groundHeight = o.y + td.GetInterpolatedHeight(tree.position.x, tree.position.z);
                    // only a tree that stands on one of the content colliders goes
                    if (OnContent(worldX, groundHeight, worldZ, colliders))
                    {
                        contentHits++;
                        cleared.Add(new Vector2(tree.position.x, tree.position.z));
                        continue;
                    }
                }
                keep.Add(tree);
            }
            if (cleared.Count > 0)
            {
                // Safety: when too many trees look like they stand on content, something is off;
                // leave those and take off only the trees in no-tree zones.
                if (contentHits > 200 && contentHits > trees.Length / 4)
                {
                    if (!_clearTreesWarned)
                    {
                        _clearTreesWarned = true;
                        Log.LogWarning($"{IslandName}: {contentHits} of {trees.Length} trees on " +
                            $"'{td.name}' looked like they stand on runways or buildings; that's too " +
                            $"many to be right, so those were left alone.");
                    }
                    // With no zones, the tile keeps all its trees.
                    if (zones.Count == 0) continue;
                    keep.Clear(); cleared.Clear();
                    foreach (var tree in trees)
                    {
                        var pos = new Vector2(lp.x + tree.position.x * size.x, lp.z + tree.position.z * size.z);
                        if (NoTreeZone(pos) != null) cleared.Add(new Vector2(tree.position.x, tree.position.z));
                        else keep.Add(tree);
                    }
                    contentHits = 0;
                }
                TreeEdits.Set(td, null, keep.ToArray(), markDirty: false, label: "trees off runways and buildings");
                _restyler?.ForgetTrees(new Vector2(lp.x, lp.z), cleared);
                Log.LogInfo($"{IslandName}: took {cleared.Count} trees off runways, taxiways, " +
                            $"aprons and buildings on '{td.name}': " +
                            $"{(zones.Count > 0 ? DescribeZones(zones) + "; " : "")}" +
                            $"{contentHits} standing on the island's colliders " +
                            $"({nearContentCells} near them checked, {colliders.Count} colliders" +
                            $"{(volumes > 0 ? $", {volumes} area volumes ignored" : "")}; " +
                            $"{watch.Elapsed.TotalMilliseconds:F1} ms so far).");
            }
        }
    }

    /// <summary>Zone names with their counts, for the log.</summary>
    internal static string DescribeZones(Dictionary<string, int> zones)
        => string.Join(", ", zones.OrderBy(z => z.Key, StringComparer.Ordinal).Select(z => $"{z.Key} {z.Value}"));

    /// <summary>Length of the down-rays that look for content under a tree; they start 40 m above
    /// the ground.</summary>
    const float TreeProbeMax = 45f;
    static readonly RaycastHit[] TreeHits = new RaycastHit[16];

    private static bool IsVolume(Collider c)
    {
        Vector3 s;
        if (c is BoxCollider bx) s = bx.size;
        else if (c is MeshCollider mc && mc.sharedMesh != null) s = mc.sharedMesh.bounds.size;
        else if (c is SphereCollider sp) s = Vector3.one * sp.radius * 2f;
        else return Mathf.Min(c.bounds.size.x, c.bounds.size.z) > MaxContentFootprint; // unknown shape
        var ls = c.transform.lossyScale;
        // Abs undoes negative scale.
        s = new Vector3(Mathf.Abs(s.x * ls.x), Mathf.Abs(s.y * ls.y), Mathf.Abs(s.z * ls.z));
        // the middle dimension: a volume is long in two dimensions
        float a = s.x, b = s.y, c2 = s.z;
        float total = a + b + c2, min = Mathf.Min(a, Mathf.Min(b, c2));
        // Sum minus smallest minus largest is the middle size. A 4000×10×4000 box has a middle of
        // 4000, so it counts as a volume. A 3000×2×60 runway box has a middle of 60, so it counts
        // as content.
        return total - min - Mathf.Max(a, Mathf.Max(b, c2)) > MaxContentFootprint;
    }

    /// <summary>
    /// FloorToInt keeps negatives in the right cell: -10 m is cell -1, not 0.
    /// </summary>
    private static int ContentCellOf(float v) => Mathf.FloorToInt(v / ContentCell);

    private static bool OnContent(float x, float ground, float z, HashSet<Collider> colliders)
    {
        for (int i = 0; i < 5; i++)
        {
            // centre and four points 6 m out; any sample on content clears the tree
            float dx = i == 1 ? 6f : i == 2 ? -6f : 0f, dz = i == 3 ? 6f : i == 4 ? -6f : 0f;
            // Rays start 40 m above the ground and reach 5 m below it. With the ground at 100, a
            // ray runs from 140 down to 95. A hit only counts above 97, so colliders sunk in the
            // ground don't clear a tree. Hits beyond the 16-slot buffer are dropped.
            int n = Physics.RaycastNonAlloc(new Vector3(x + dx, ground + 40f, z + dz),
                Vector3.down, TreeHits, TreeProbeMax, ~0, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < n; k++)
                if (TreeHits[k].collider != null && TreeHits[k].point.y > ground - 3f && colliders.Contains(TreeHits[k].collider)) return true;
        }
        return false;
    }

    protected static bool NearAny(Vector2 p, float radius, params Vector2[] points)
        => points.Any(c => (p - c).sqrMagnitude < radius * radius);

    /// <summary>Whether p lies near a runway starting at threshold and running length metres along
    /// heading (degrees); checked up to 1200 m past either end.</summary>
    protected static bool NearRunway(Vector2 p, Vector2 threshold, float heading, float length = 2400f)
    {
        float h = heading * Mathf.Deg2Rad;
        // Heading 0 points along +local z and 90 along +x.
        var dir = new Vector2(Mathf.Sin(h), Mathf.Cos(h));
        var rel = p - threshold;
        float along = Vector2.Dot(rel, dir);
        float across = Mathf.Abs(rel.x * dir.y - rel.y * dir.x);
        // Only within 1200 m past either end.
        if (along < -1200f || along > length + 1200f) return false;
        float behind = along < 0 ? -along : Mathf.Max(0, along - length);
        // With length 2400, a point 600 m past the far end is accepted within 110 + 90 = 200 m
        // across.
        return across < 110f + behind * 0.15f; // widens past either end
    }
}
