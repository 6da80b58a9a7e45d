using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;
using Vector4 = UnityEngine.Vector4;

namespace NightTraffic {

/// <summary>
/// Simulates cars on the roads of another mod's island and lights that island's streets at
/// night: NightTraffic reads every provider type registered under the shared AppDomain key
/// (RoadNetworks' islands today, any mod's tomorrow). The island roads are their
/// own RoadGraph, anchored at the provider's own origin.
/// A provider appears when its mod loads (often after the player has spawned on the island) and
/// is gone when its origin object is destroyed; the whole system is rebuilt then, so nothing
/// from an old island survives.
/// </summary>
internal sealed class ExtraRoads : IDisposable {
  private const string RegistryKey = "Valdaren.RoadNetworks";
  private const int Contract = 1;

  private string _signature = "";
  private Transform _anchor;                 // one island (the first provider's)
  private float _nextPoll;

  private RoadGraph _graph;                  // null when no providers
  private TrafficSim _sim;
  private StreetLights _street;              // static: rebuilt only when the roads change
  private Task<RoadGraph> _graphTask;
  private Task<StreetLights> _streetTask;
  private Task<TrafficSim> _simTask;
  private Stopwatch _watch;
  private bool _rebuildSim, _rebuildStreet, _rebuildGraph;
  private int _lineCount;
  private string _sources = "";

  private readonly LampResources _lamps = new LampResources("NightTraffic Island Street Lights");

  /// <summary>True when there is an island road network to draw and run.</summary>
  public bool Ready => _graph != null && _anchor != null;
  public RoadGraph Graph => _graph;
  public TrafficSim Sim => _sim;
  public StreetLights Street => _street;
  public int CarCount => _sim?.Count ?? 0;

  /// <summary>The island's origin (world position). Only valid while Ready.</summary>
  public Vector3 Origin => _anchor != null ? _anchor.position : Vector3.zero;

  /// <summary>Density and settings changed: respawn the cars (the streets are unchanged).</summary>
  public void RequestSim() => _rebuildSim = true;
  public void RequestStreet() => _rebuildStreet = true;
  public void RequestGraph() => _rebuildGraph = true;

  public void Clear() {
    _anchor = null;
    _signature = "";
    _graph = null;
    _sim = null;
    _street?.Dispose();
    _street = null;
    _graphTask = null;
    _streetTask = null;
    _simTask = null;
    _nextPoll = 0;
    _sources = "";
    _lineCount = 0;
    Hide();
  }

  public void Hide() => _lamps.Hide();

  public void Dispose() {
    _street?.Dispose();
    _lamps.Dispose();
  }

  // ------------------------------------------------------------------ rebuild

  /// <summary>
  /// Cheap check (2 s, and immediately when a registration changes): collect the providers —
  /// RoadNetworks' islands today, any mod's tomorrow — and rebuild when their streets changed.
  /// </summary>
  public void Poll(bool busierCities) {
    // An island's origin object was destroyed (its mod unloaded for a region switch): forget it.
    if (_anchor == null && _graph != null) Clear();

    // Background work in flight.
    if (_graphTask != null) { FinishGraph(); return; }
    // Between polls, only RequestGraph cuts the 2 s wait short.
    if (!_rebuildGraph && Time.unscaledTime < _nextPoll) return;
    _nextPoll = Time.unscaledTime + 2f;

    // Who is registered. The list can hold stale Types from assemblies that unloaded.
    var registry = AppDomain.CurrentDomain.GetData(RegistryKey) as List<Type>;
    if (registry == null || registry.Count == 0) { if (_graph != null) Clear(); return; }

    var providers = new List<(Type type, Transform origin)>();
    var signature = "";
    // Iterating a copy means another mod registering or unregistering during the loop cannot
    // invalidate the enumerator.
    foreach (Type t in registry.ToArray()) {
      try {
        if (t == null) continue;
        object contract = Get(t, "Contract");
        // Providers with a missing or different Contract number are skipped, not read.
        if (!(contract is int c) || c != Contract) continue;
        var origin = Get(t, "Origin") as Transform;
        // A destroyed Transform compares equal to null in Unity, so a provider whose island
        // unloaded drops out here.
        if (origin == null) continue;
        int revision = Get(t, "Revision") is int r ? r : 0;
        providers.Add((t, origin));
        // A new Revision, a re-created origin object or a change in registry order all change the
        // signature, and any change forces a rebuild.
        signature += t.FullName + "@" + revision + "#" + origin.GetInstanceID() + ";";
      } catch (Exception ex) {
        Plugin.LogOnce("registry:" + (t?.FullName), ex,
                       $"Reading the road registry of {t?.Assembly.GetName().Name} failed: " + ex);
      }
    }

    if (signature == _signature && !_rebuildGraph) return;
    _rebuildGraph = false;
    _signature = signature;

    if (providers.Count == 0) {
      if (_graph != null) Plugin.Log.LogInfo("Island roads are gone (island unloaded or roads switched off).");
      Clear();
      // Clear resets the signature, so it is restored here; otherwise the next poll would see a
      // change and log and clear again every 2 s.
      _signature = signature;
      return;
    }

    // The first island's origin anchors all the cars and street lights; lines from other
    // islands are added at their true places.
    var anchor = providers[0].origin;
    var anchorPos = anchor.position;
    var sources = new List<RoadSource>();
    var towns = new List<Vector4>();
    float scale = 0;
    var mods = new List<string>();
    int lineCount = 0;
    foreach ((Type t, Transform origin) in providers) {
      try {
        var src = new RoadSource {
          Assembly = t.Assembly.GetName().Name,
          Ids = Get(t, "Ids") as string[],
          Types = Get(t, "Types") as string[],
          Widths = Get(t, "Widths") as float[],
          Lanes = Get(t, "Lanes") as int[],
          Speeds = Get(t, "SpeedsMph") as float[],
          Points = Get(t, "Points") as Vector3[][],
          Lit = Get(t, "Lit") as bool[],
          ToWorld = origin.localToWorldMatrix,
        };
        // A provider without Points adds no lines and is left out of the mod list too.
        if (src.Points == null) continue;
        foreach (var poly in src.Points) if (poly != null && poly.Length >= 2) lineCount++;
        sources.Add(src);
        // Towns transform from that island's own points to the anchor's local space.
        var local = Get(t, "Towns") as Vector4[];
        if (local != null)
          foreach (Vector4 v in local) {
            // Towns go from the provider's local space to offsets from the anchor; an origin at
            // (1000,0,0) with the anchor at (400,0,0) turns (5,0,0) into (605,0,0). The w
            // component passes through unchanged.
            var fromAnchor = origin.TransformPoint(new Vector3(v.x, v.y, v.z)) - anchorPos;
            towns.Add(new Vector4(fromAnchor.x, fromAnchor.y, fromAnchor.z, v.w));
          }
        // The busiest provider sets the scale for the whole island, and a provider without
        // TrafficScale counts as 1.
        scale = Mathf.Max(scale, Get(t, "TrafficScale") is float f ? f : 1f);
        mods.Add(src.Assembly);
      } catch (Exception ex) {
        Plugin.LogOnce("registryread:" + t.FullName, ex,
                       $"Reading the roads of {t.Assembly.GetName().Name} failed: " + ex);
      }
    }
    // Registered providers without a drawable line count as no island, but the signature is kept
    // so this is not retried until something changes.
    if (lineCount == 0) { Clear(); _signature = signature; return; }

    _anchor = anchor;
    _sources = string.Join(", ", mods);
    _lineCount = lineCount;
    _watch = Stopwatch.StartNew();

    // Locals are captured so the worker never reads fields the main thread may change meanwhile.
    var title = "Island roads (" + _sources + ")";
    float trafficScale = scale > 0 ? scale : 1f;
    // Read the streets on a worker thread, with their own metadata (IDs and traffic types).
    _graphTask = Task.Run(() => RoadGraph.FromLines(LinesOf(sources, anchorPos),
                                                    towns, trafficScale, busierCities, title));
  }

  private static List<RoadGraph.Line> LinesOf(List<RoadSource> sources, Vector3 anchorPos) {
    var lines = new List<RoadGraph.Line>();
    foreach (RoadSource p in sources) {
      var points = p.Points;
      var toWorld = p.ToWorld;
      for (int i = 0; i < points.Length; i++) {
        var poly = points[i];
        if (poly == null || poly.Length < 2) continue;
        var local = new Vector3[poly.Length];
        for (int k = 0; k < poly.Length; k++)
          local[k] = toWorld.MultiplyPoint3x4(poly[k]) - anchorPos;
        lines.Add(new RoadGraph.Line {
          Id = p.Assembly + ":" + (p.Ids != null && i < p.Ids.Length ? p.Ids[i] : i.ToString()),
          Type = p.Types != null && i < p.Types.Length ? p.Types[i] : "Secondary Road",
          Width = p.Widths != null && i < p.Widths.Length ? p.Widths[i] : 7f,
          Lanes = p.Lanes != null && i < p.Lanes.Length ? p.Lanes[i] : 2,
          SpeedMph = p.Speeds != null && i < p.Speeds.Length ? p.Speeds[i] : 40f,
          Points = local,
          Lit = p.Lit != null && i < p.Lit.Length && p.Lit[i],
        });
      }
    }
    return lines;
  }

  /// <summary>Read a public property (preferred) or field of <paramref name="type"/>; null when absent.</summary>
  private static object Get(Type type, string name) {
    // Only public static members are read; instance members are never seen.
    var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
    if (prop != null) return prop.GetValue(null);
    return type.GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
  }

  private void FinishGraph() {
    // An unfinished read is checked again on the next Poll, and no new poll starts until it ends.
    if (!_graphTask.IsCompleted) return;
    var task = _graphTask;
    _graphTask = null;

    // IsFaulted is tested first so Result is not read from a faulted task; a null graph means no
    // road carried traffic.
    if (task.IsFaulted || task.Result == null) {
      var error = task.Exception?.GetBaseException();
      Plugin.LogOnce("islandgraph", error, $"Island roads ({_sources}) could not be read: " + (error?.ToString() ?? "no road with traffic"));
      _graph = null;
      return;
    }

    _graph = task.Result;
    // A new graph invalidates cars and lights, and a spawn still running has its result dropped.
    _sim = null;           // new cars on the new network
    _simTask = null;       // any in-flight spawn belongs to the old graph
    _street?.Dispose();
    _street = null;        // and the street positions
    _rebuildSim = true;
    _rebuildStreet = true;
    Plugin.Log.LogInfo($"{_graph.Report}\nIsland roads read in {_watch?.ElapsedMilliseconds ?? 0} ms (worker thread).");
  }

  // ---------------------------------------------------------------- per frame

  /// <summary>
  /// Start or finish the car spawn on a worker thread (a big island puts a great many cars
  /// on its roads; recreating them in one frame at every setting change is a noticeable pause).
  /// Returns true only when this call finished, so the caller can restore its particle buffer,
  /// which the spawn stamped for a different system.
  /// </summary>
  public bool EnsureSim(float density, int maxCars) {
    if (_simTask != null) {
      // While a spawn runs, the old cars (if any) keep being drawn.
      if (!_simTask.IsCompleted) return false;
      var task = _simTask;
      _simTask = null;
      if (task.IsFaulted || task.Result == null) {
        var error = task.Exception?.GetBaseException();
        Plugin.LogOnce("islandsim", error, $"Creating the island cars failed: {error}");
        return false;
      }
      _sim = task.Result;
      Plugin.Log.LogInfo($"{_sim.Count} cars on {_graph?.TrafficKm ?? 0:0.0} km of island road " +
                         $"({_sources}; density {density:0.#}/km x {_graph?.TrafficScale ?? 1f:0.##}).");
      return true;
    }
    // A spawn starts only when there are roads and either no cars yet or a respawn was requested.
    if (_graph == null || (_sim != null && !_rebuildSim)) return false;
    _rebuildSim = false;
    // For example density 10/km, SpawnTotal 12000 and TrafficScale 1.5 give 10 × 12 × 1.5 = 180
    // cars, then clamped to 0..maxCars.
    int count = Mathf.Clamp(Mathf.RoundToInt((float)(density * _graph.SpawnTotal / 1000d *
                                                     _graph.TrafficScale)), 0, maxCars);
    var graph = _graph;
    // Time.time and the graph are read on the main thread, because Unity's API is not for worker
    // threads.
    float now = Time.time;
    _simTask = Task.Run(() => new TrafficSim(graph, count, now));
    return false;
  }

  /// <summary>
  /// Simulate and pack the island cars at <paramref name="start"/>; returns the new index.
  /// The view is re-centred on the island's anchor each frame (the arrays are float-based).
  /// </summary>
  public int UpdateCars(TrafficSim.View view, Vector3 cameraWorld, ParticleSystem.Particle[] buffer,
                        TrafficSim.BodyOutput bodies, int start, bool appendBodies) {
    if (_sim == null || _anchor == null) return start;
    view.Origin = _anchor.position;
    view.Camera = cameraWorld - view.Origin;
    // NearFade is cleared and BodyNearFade capped at 40 for island cars only.
    view.NearFade = 0;                                       // your own island has no back-off
    view.BodyNearFade = Mathf.Min(view.BodyNearFade, 40f);
    return _sim.Update(in view, buffer, bodies, start, appendBodies);
  }

  /// <summary>
  /// Rebuild the island's street lights when asked (density/colour/range changed, or the roads
  /// moved) and draw them around <paramref name="frame"/>'s camera.
  /// </summary>
  public void UpdateStreet(StreetLights.Frame frame, float spacing, LampColour colour,
                           bool countryRoads) {
    if (_graph == null || _anchor == null) { _lamps.Hide(); return; }
    // A new layout arrived from the worker thread.
    if (_streetTask != null && _streetTask.IsCompleted) {
      var task = _streetTask;
      _streetTask = null;
      if (task.IsFaulted || task.Result == null) {
        var error = task.Exception?.GetBaseException();
        Plugin.LogOnce("islandstreet", error, $"Island street light placement failed: {error}");
      } else {
        _street?.Dispose();
        _street = task.Result;
        // Capacity follows the pole count with a cap; 100000 poles reserve 60064 glows and 8256
        // pools.
        _lamps.Glows.Reserve(Mathf.Min(_street.PoleCount, 60000) + 64);
        _lamps.Pools.Reserve(Mathf.Min(_street.PoleCount, 8192) + 64);
        Plugin.Log.LogInfo("Island roads (" + _sources + "): " + _street.Summary + ".");
      }
    }

    // Only one placement runs at a time; a request made during it stays set and starts after the
    // running one is taken.
    if (_rebuildStreet && _streetTask == null) {
      _rebuildStreet = false;                                 // only now the positions are wanted
      var graph = _graph;                                     // island roads only
      _streetTask = Task.Run(() => StreetLights.Build(graph, spacing, colour, countryRoads,
                                                      new List<Vector3>()));
    }

    // Nothing is drawn until the first layout arrives.
    if (_street == null) { _lamps.Hide(); return; }
    frame.Origin = _anchor.position;
    // The camera is made relative to the anchor, like the light positions.
    frame.CameraPos = frame.Camera.transform.position - frame.Origin;
    _street.Update(in frame, _lamps);
  }

  public int RealLightsOn => _street?.RealLightsOn ?? 0;

  // ------------------------------------------------------------------- status

  public IEnumerable<(string field, string value)> StatusRows() {
    if (_graph == null) {
      if (_graphTask != null) yield return ("Island roads", "reading (" + _sources + ")...");
      yield break;
    }
    yield return ("Island roads",
      $"{_sources}: {_lineCount} roads, {_graph.RoadKm:0.0} km");
    if (_sim != null)
      yield return ("Island cars", $"{_sim.Count:n0} simulated, {_sim.InRange:n0} in range, " +
        $"{_sim.Drawn:n0} with lights, {_sim.BodiesDrawn:n0} day cars drawn");
    if (_street != null)
      yield return ("Island street lights", $"{_street.PoleCount:n0} poles; {_street.LampsDrawn:n0} " +
        $"lights, {_street.PolesDrawn:n0} pole models drawn");
  }

  // A copy of a provider's road arrays, read on the main thread for the worker thread.
  private sealed class RoadSource {
    public string Assembly;
    public string[] Ids, Types;
    public float[] Widths, Speeds;
    public int[] Lanes;
    public Vector3[][] Points;
    public bool[] Lit;
    public Matrix4x4 ToWorld;
  }
}
}
