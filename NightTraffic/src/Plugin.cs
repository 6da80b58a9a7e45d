/*
 * Runs the distant-traffic and night-lighting pass for a flight scene once per frame from
 * LateUpdate. At load it binds the user settings. Each frame it watches for scene changes, reads
 * the game's road network into a graph, and builds the traffic simulation and street-light layout
 * on worker tasks that later frames poll and adopt. It then builds camera-derived views and hands
 * them to those parts, which fill batched renderers. Landmark and train lights run beside this and
 * share a budget of real point lights with the street lights. Setting-change handlers and
 * status-panel actions only set flags that Tick acts on later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Assets.Scripts.Environment.Roads;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace NightTraffic;

/// <summary>
/// Guid is both the plugin id and the key passed to TrueNight.Install in Awake.
/// </summary>
[BepInPlugin(Guid, "Night Traffic", "0.5.3")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "jalteria.sp2.nighttraffic";
    /// <summary>
    /// Section name for the main car-light settings; the other groups bind under their own section
    /// names.
    /// </summary>
    public const string BrasaTorTab = "Night Traffic";
    /// <summary>
    /// Assigned at the start of Awake; until then it is null.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// Every entry below is bound in Awake and stays null until then, so static code that reads
    /// them must not run earlier.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<float> Density = null!;
    internal static ConfigEntry<float> MaxDistanceKm = null!;
    internal static ConfigEntry<float> NearFadeKm = null!;
    internal static ConfigEntry<float> LightSize = null!;
    internal static ConfigEntry<float> Brightness = null!;
    internal static ConfigEntry<int> MaxCars = null!;
    internal static ConfigEntry<bool> BusierCities = null!;
    internal static ConfigEntry<bool> ShowInDaytime = null!;

    internal static ConfigEntry<bool> StreetEnabled = null!;
    internal static ConfigEntry<float> StreetSpacing = null!;
    internal static ConfigEntry<LampColour> StreetColour = null!;
    internal static ConfigEntry<float> StreetBrightness = null!;
    internal static ConfigEntry<float> PolesDistance = null!;
    internal static ConfigEntry<bool> LightPools = null!;
    internal static ConfigEntry<float> PoolsDistance = null!;
    internal static ConfigEntry<int> RealLights = null!;
    internal static ConfigEntry<bool> CountryRoads = null!;

    internal static ConfigEntry<bool> DayCarsEnabled = null!;
    internal static ConfigEntry<float> DayCarDistanceKm = null!;
    internal static ConfigEntry<float> DayNearFade = null!;
    internal static ConfigEntry<bool> DayCarShadows = null!;

    internal static ConfigEntry<bool> LandmarksEnabled = null!;
    internal static ConfigEntry<float> LandmarkBrightness = null!;
    internal static ConfigEntry<ObstructionMode> ObstructionLights = null!;

    internal static ConfigEntry<bool> TrainLightsEnabled = null!;
    internal static ConfigEntry<bool> PhantomTrainsEnabled = null!;
    internal static ConfigEntry<float> TrainBrightness = null!;
    internal static ConfigEntry<bool> DetailedLogEntry = null!;
    /// <summary>
    /// Checks for null so it can be read safely even before Awake has bound the entry.
    /// </summary>
    internal static bool DetailedLog => DetailedLogEntry != null && DetailedLogEntry.Value;
    /// <summary>
    /// Set near the end of Awake; the static status and action members do nothing or return nothing
    /// while it is null.
    /// </summary>
    private static Plugin? _instance;

    /// <summary>
    /// Last flight scene seen by Tick; a different value, including null, resets all built road
    /// state.
    /// </summary>
    private Assets.Scripts.Flight.FlightSceneScript? _scene;
    /// <summary>
    /// Graph adopted from the worker task; its Source transform position is the origin all car and
    /// lamp positions are relative to.
    /// </summary>
    private RoadGraph? _graph;
    /// <summary>
    /// Network whose graph build returned null; FindAndBuild skips it until Clear forgets it.
    /// </summary>
    private RoadNetworkWaypoints? _failedNetwork;
    private TrafficSim? _sim;
    /// <summary>
    /// Shadow material and render settings, set up once by EnsureShadowMaterial; only the camera is
    /// changed per frame.
    /// </summary>
    private Material? _shadowMaterial;
    private bool _shadowMaterialFailed;
    private RenderParams _shadowParams;

    /// <summary>
    /// Car light dots. The simulation and the extra roads write into its Buffer each frame, then
    /// Submit draws the given count.
    /// </summary>
    private readonly Valdaren.Shared.GlowBatch _lights = new("NightTraffic Lights", 10, LightTextures.Glow);
    /// <summary>
    /// One batch per vehicle kind, filled in Awake and indexed by the Shapes kind numbers.
    /// </summary>
    private readonly MeshBatch[] _bodies = new MeshBatch[Shapes.KindCount];
    /// <summary>
    /// Shared output that the simulation and extra roads write per-kind instance buffers, counts
    /// and shadow casters into.
    /// </summary>
    private readonly TrafficSim.BodyOutput _bodyOut = new();
    private StreetLights? _street;
    /// <summary>
    /// Positions of game-placed lamp posts, relative to the network transform; found once per graph
    /// and reset by Clear.
    /// </summary>
    private List<Vector3>? _gameLampPosts;
    /// <summary>
    /// Rebuild requests set by setting changes and panel actions; Tick and the build methods
    /// consume them.
    /// </summary>
    private bool _rebuildStreet, _rebuildGraph, _rebuildSim;
    /// <summary>
    /// _nextSearch is the unscaled time before which FindAndBuild does not look again;
    /// _searchMisses counts consecutive failed searches.
    /// </summary>
    private float _nextSearch;
    private int _searchMisses;
    /// <summary>
    /// Total real lights shared by landmarks, trains, main street lights and extra-road street
    /// lights; the street passes get only what the others leave.
    /// </summary>
    private const int RealLightBudget = 8;
    /// <summary>
    /// Pending road-graph build, together with the network it was started for and a watch timing
    /// it.
    /// </summary>
    private System.Threading.Tasks.Task<RoadGraph?>? _graphTask;
    private RoadNetworkWaypoints? _graphTaskNetwork;
    private Stopwatch? _graphWatch;
    /// <summary>
    /// Pending street-light build; _streetFailed stops new builds until RequestStreetRebuild clears
    /// it.
    /// </summary>
    private System.Threading.Tasks.Task<StreetLights?>? _streetTask;
    private Stopwatch? _streetBuildWatch;
    private bool _streetFailed;
    private readonly LampResources _lamps = new("NightTraffic Street Lights");
    /// <summary>
    /// Cloud dimming factor for the current camera, refreshed each Tick and multiplied into car and
    /// street brightness.
    /// </summary>
    private float _cloudDim = 1f;

    /// <summary>
    /// Eased night level. The passes compare it with 0.001 (any night) and 0.98 (full night), and
    /// the status shows it as a percentage.
    /// </summary>
    private float _night;
    private string _status = "Not in a flight.";
    /// <summary>
    /// Frame-cost averages in milliseconds; each frame moves 5% toward the new measurement.
    /// </summary>
    private float _ms;
    private float _streetMs;
    private int _lightCount;
    private readonly Stopwatch _watch = new();
    private readonly Stopwatch _streetWatch = new();
    private readonly LandmarkLights _landmarks = new();
    private readonly Stopwatch _landmarkWatch = new();
    private readonly TrainLights _trains = new();
    private readonly ExtraRoads _extra = new();
    private float _landmarkMs;
    private readonly Stopwatch _trainWatch = new();
    private float _trainMs;
    /// <summary>
    /// Pending simulation build; CreateSim polls it.
    /// </summary>
    private System.Threading.Tasks.Task<TrafficSim?>? _simTask;
    /// <summary>
    /// Earliest time of the next scene-wide road network search after the first three misses.
    /// </summary>
    private float _nextDeepSearch;

    /// <summary>
    /// Binds settings first, with Log set before anything can log. It then hooks change handlers,
    /// builds one mesh batch per vehicle kind, sets _instance and starts TrueNight. A failing
    /// TrueNight start is logged but does not stop the plugin from loading.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        Valdaren.Shared.SharedLog.Source = Log;
        // The valdaren: strings are passed as description tags next to the value range; the code
        // here doesn't read them.
        Enabled = Config.Bind(BrasaTorTab, "Enabled", true,
            new ConfigDescription("Show distant car lights on the roads at night.",
                null, "valdaren:label=Enabled"));
        Density = Config.Bind(BrasaTorTab, "Density", 6f,
            new ConfigDescription(
                "Cars per km of road in each direction on an average road. City streets and highways get more, country roads fewer (see Busier Cities).",
                new AcceptableValueRange<float>(0.5f, 25f),
                "valdaren:label=Density", "valdaren:unit= cars/km", "valdaren:step=0.5"));
        MaxDistanceKm = Config.Bind(BrasaTorTab, "MaxDistanceKm", 15f,
            new ConfigDescription(
                "Car lights are drawn up to this distance from the camera (they fade out over the last 20%).",
                new AcceptableValueRange<float>(3f, 30f),
                "valdaren:label=Max Distance", "valdaren:unit= km", "valdaren:step=1"));
        NearFadeKm = Config.Bind(BrasaTorTab, "NearFadeKm", 1.5f,
            new ConfigDescription(
                "Closer than this the game's real cars take over, so the lights fade out there. The zone shrinks the higher you fly above the road (gone at about 800 m up). 0 = draw everywhere.",
                new AcceptableValueRange<float>(0f, 5f),
                "valdaren:label=Near Fade Distance", "valdaren:unit= km", "valdaren:step=0.1"));
        LightSize = Config.Bind(BrasaTorTab, "LightSize", 4f,
            new ConfigDescription(
                "Size of each light dot on screen, in pixels (it stays the same size at any distance, so traffic is visible from high up).",
                new AcceptableValueRange<float>(1f, 12f),
                "valdaren:label=Light Size", "valdaren:unit= px", "valdaren:step=0.5"));
        Brightness = Config.Bind(BrasaTorTab, "Brightness", 2.0f,
            new ConfigDescription(
                "Brightness of the lights. Above 1 they also bloom when the game's bloom is on.",
                new AcceptableValueRange<float>(0.25f, 6f),
                "valdaren:label=Brightness", "valdaren:step=0.25"));
        // CreateSim clamps the car count to this value.
        MaxCars = Config.Bind("Advanced", "MaxCars", 8000,
            new ConfigDescription(
                "Upper limit on the number of cars on the whole road network (only those within Max Distance are drawn).",
                new AcceptableValueRange<int>(500, 20000),
                "valdaren:label=Max Cars", "valdaren:step=500"));
        BusierCities = Config.Bind("Advanced", "BusierCities", true,
            new ConfigDescription(
                "Put more cars where there are many roads close together (city grids) and fewer on lone country roads.",
                null, "valdaren:label=Busier Cities"));
        ShowInDaytime = Config.Bind("Advanced", "ShowInDaytime", false,
            new ConfigDescription(
                "Debug: treat daytime as night (car lights, street lights and pools all on).",
                null, "valdaren:label=Show In Daytime"));
        DetailedLogEntry = Config.Bind("Advanced", "DetailedLog", false,
            new ConfigDescription("Log every measured part of the lit landmarks (each time they load).", null,
                "valdaren:label=Detailed Log"));

        StreetEnabled = Config.Bind("Street Lights", "Enabled", true,
            new ConfigDescription(
                "Street lights along the roads: glowing lamps at night, pole models near you day and night.",
                null, "valdaren:label=Enabled"));
        StreetSpacing = Config.Bind("Street Lights", "Spacing", 1.0f,
            new ConfigDescription(
                "Distance between poles, as a multiple of the normal spacing for each road type (about 35-50 m).",
                new AcceptableValueRange<float>(0.5f, 3f),
                "valdaren:label=Spacing", "valdaren:unit=x", "valdaren:step=0.1"));
        StreetColour = Config.Bind("Street Lights", "Colour", LampColour.Mixed,
            new ConfigDescription(
                "Sodium: classic orange. LED: cool white. Mixed: some roads of each (motorways mostly sodium, big city streets mostly LED).",
                null, "valdaren:label=Colour"));
        StreetBrightness = Config.Bind("Street Lights", "Brightness", 1.5f,
            new ConfigDescription(
                "Brightness of the street lights, their pools of light and real lights. Above 1 they also bloom.",
                new AcceptableValueRange<float>(0.25f, 6f),
                "valdaren:label=Brightness", "valdaren:step=0.25"));
        // A value above 0 keeps the street pass running by day, because Tick's streetPass also
        // checks it.
        PolesDistance = Config.Bind("Street Lights", "PolesDistance", 600f,
            new ConfigDescription(
                "Lamp pole models are drawn up to this distance from the camera (day and night). 0 = no pole models, only the lights at night.",
                new AcceptableValueRange<float>(0f, 2000f),
                "valdaren:label=Poles Distance", "valdaren:unit= m", "valdaren:step=50"));
        LightPools = Config.Bind("Street Lights", "LightPools", true,
            new ConfigDescription(
                "Soft pools of light on the road under the lamps near you at night.",
                null, "valdaren:label=Light Pools"));
        PoolsDistance = Config.Bind("Street Lights", "PoolsDistance", 400f,
            new ConfigDescription(
                "Pools of light are drawn up to this distance from the camera.",
                new AcceptableValueRange<float>(100f, 1000f),
                "valdaren:label=Pools Distance", "valdaren:unit= m", "valdaren:step=50"));
        // UpdateStreet and UpdateExtraStreet lower this further to what RealLightBudget leaves
        // after landmarks and trains.
        RealLights = Config.Bind("Street Lights", "RealLights", 4,
            new ConfigDescription(
                "Real point lights at the nearest lamps (they light the road, the game's cars and your craft). 0 = none.",
                new AcceptableValueRange<int>(0, 8),
                "valdaren:label=Real Lights", "valdaren:step=1"));
        CountryRoads = Config.Bind("Street Lights", "CountryRoads", false,
            new ConfigDescription(
                "Also put (sparser) street lights on country roads outside towns. Motorways and town roads are always lit.",
                null, "valdaren:label=Country Roads"));

        DayCarsEnabled = Config.Bind("Day Cars", "Enabled", true,
            new ConfigDescription(
                "In daytime, draw the distant traffic as low-poly cars, vans, trucks and buses (at dusk together with their lights).",
                null, "valdaren:label=Enabled"));
        DayCarDistanceKm = Config.Bind("Day Cars", "DayCarDistanceKm", 3.5f,
            new ConfigDescription(
                "Cars are drawn up to this distance from the camera (they shrink away over the last 15%).",
                new AcceptableValueRange<float>(1f, 8f),
                "valdaren:label=Day Car Distance", "valdaren:unit= km", "valdaren:step=0.5"));
        DayNearFade = Config.Bind("Day Cars", "NearFade", 175f,
            new ConfigDescription(
                "Closer than this the game's real cars take over. The zone is gone at about 300 m above the road. 0 = draw everywhere.",
                new AcceptableValueRange<float>(0f, 600f),
                "valdaren:label=Near Fade Distance", "valdaren:unit= m", "valdaren:step=25"));
        // Also sets the 250 m shadow distance in the car view and turns on pole shadows in both
        // street frames.
        DayCarShadows = Config.Bind("Day Cars", "Shadows", true,
            new ConfigDescription(
                "The nearest cars (within 250 m, at most 64) cast shadows. Lamp poles within 250 m do too.",
                null, "valdaren:label=Shadows"));

        LandmarksEnabled = Config.Bind("Landmark Lights", "Enabled", true,
            new ConfigDescription(
                "Night lighting for big landmarks the game leaves dark (the Bannock power plant): floodlights on poles, lit windows and door lamps, floodlit cooling towers and red obstruction lights on the tall structures. Worked out from the buildings' own shapes when the game loads them.",
                null, "valdaren:label=Enabled"));
        LandmarkBrightness = Config.Bind("Landmark Lights", "Brightness", 1.5f,
            new ConfigDescription(
                "Brightness of the landmark lights, their pools of light and the floodlights on the towers. Above 1 they also bloom.",
                new AcceptableValueRange<float>(0.25f, 6f),
                "valdaren:label=Brightness", "valdaren:step=0.25"));
        ObstructionLights = Config.Bind("Landmark Lights", "ObstructionLights", ObstructionMode.Night,
            new ConfigDescription(
                "Red aviation obstruction lights on cooling towers, stacks and tall buildings (flashing above 150 m). Night: with the other lights. Always: by day too. Off: none.",
                null, "valdaren:label=Obstruction Lights"));

        TrainLightsEnabled = Config.Bind("Trains", "TrainLights", true,
            new ConfigDescription(
                "At night the game's trains get a headlight and ditch lights on the locomotive, a flashing red light on the last wagon and light on the track ahead (local visuals only; the trains themselves are not touched).",
                null, "valdaren:label=Train Lights"));
        PhantomTrainsEnabled = Config.Bind("Trains", "PhantomTrains", true,
            new ConfigDescription(
                "Show the trains also where the game hasn't spawned them (far away): as their lights at night and as simple locomotive and wagon models by day. As the host they are the game's own trains, where it keeps them.",
                null, "valdaren:label=Phantom Trains"));
        TrainBrightness = Config.Bind("Trains", "Brightness", 2.0f,
            new ConfigDescription("Brightness of the train lights. Above 1 they also bloom.",
                new AcceptableValueRange<float>(0.25f, 6f),
                "valdaren:label=Brightness", "valdaren:step=0.25"));

        // Binds TrueNight's settings on the same config before its Install below.
        TrueNight.Bind(Config);

        // Density and car cap only change how many cars are spawned, so only a new simulation is
        // requested, for both the main graph and the extra roads.
        Density.SettingChanged += (_, _) => { _rebuildSim = true; _extra.RequestSim(); };
        MaxCars.SettingChanged += (_, _) => { _rebuildSim = true; _extra.RequestSim(); };
        // BusierCities is passed to RoadGraph.Build, so a change needs the graph read again.
        BusierCities.SettingChanged += (_, _) => { _rebuildGraph = true; _extra.RequestGraph(); };
        // Spacing, colour and country roads are inputs to StreetLights.Build, so each change
        // queues a new layout.
        StreetSpacing.SettingChanged += (_, _) => RequestStreetRebuild();
        StreetColour.SettingChanged += (_, _) => RequestStreetRebuild();
        CountryRoads.SettingChanged += (_, _) => RequestStreetRebuild();
        for (int kind = 0; kind < Shapes.KindCount; kind++)
        {
            // Copy of the loop variable. The for loop's kind is one shared variable, so a lambda
            // capturing it would see KindCount by the time it runs.
            int k = kind;
            _bodies[kind] = new MeshBatch("NightTraffic Cars " + kind, () => Shapes.Vehicle(k), false, 2450);
        }

        // Set before TrueNight.Install so the panel status and actions work from here on.
        _instance = this;
        try { TrueNight.Install(Guid); }
        catch (Exception e) { Log.LogError($"True Night could not start (sky system not found?): {e}"); }
        Log.LogInfo("Night Traffic 0.5.3 loaded.");
    }

    /// <summary>
    /// Releases every renderer and part. The null checks cover batches or parts that were never
    /// created.
    /// </summary>
    private void OnDestroy()
    {
        TrueNight.Shutdown();
        _landmarks.Dispose();
        _trains.Dispose();
        _lights.Dispose();
        foreach (MeshBatch b in _bodies)
        {
            b?.Dispose();
        }
        _lamps.Dispose();
        _street?.Dispose();
        _extra?.Dispose();
        if (_shadowMaterial != null)
        {
            Destroy(_shadowMaterial);
        }
    }

    /// <summary>
    /// Runs after all Update calls. Any exception is logged once per key and everything is hidden,
    /// and the next frame tries again. The cost average moves 5% per frame, for example from 2.0 ms
    /// with a 4.0 ms frame to 2.1 ms.
    /// </summary>
    private void LateUpdate()
    {
        try
        {
            _watch.Restart();
            Tick();
            _watch.Stop();
            _ms = Mathf.Lerp(_ms, (float)_watch.Elapsed.TotalMilliseconds, 0.05f);
        }
        catch (Exception e)
        {
            LogOnce("tick", e, $"Night Traffic update failed: {e}");
            Idle();
        }
    }

    /// <summary>
    /// Per-frame order: detect a scene change, update night, landmarks and trains, choose passes,
    /// get or build the graph and simulation, build the camera view, draw cars, then draw street
    /// lights.
    /// </summary>
    private void Tick()
    {
        var scene = Assets.Scripts.Flight.FlightSceneScript.Instance;
        // A new or vanished scene makes every built object stale, so all parts drop their state
        // before anything else runs.
        if (scene != _scene)
        {
            _scene = scene;
            Clear();
            _extra.Clear();
            _landmarks.Clear();
            _trains.Clear();
        }

        if (scene == null)
        {
            _status = "Not in a flight.";
            Idle();
            _landmarks.Hide();
            _trains.Hide();
            return;
        }

        // These run before the feature checks below, so landmark and train lights work even when
        // cars and street lights are all off.
        UpdateNight(scene);
        UpdateLandmarks(scene);
        UpdateTrains(scene);

        bool wantLights = Enabled.Value;
        bool wantBodies = DayCarsEnabled.Value;
        bool wantStreet = StreetEnabled.Value;
        if (!wantLights && !wantBodies && !wantStreet)
        {
            _status = "Disabled.";
            Idle();
            return;
        }

        // At dusk both car passes can run. For example, with _night 0.5 the lights and the day
        // bodies are both drawn.
        bool nightPass = wantLights && _night > 0.001f;
        bool dayPass = wantBodies && _night < 0.98f;
        // Street lights also run by day when pole models have a non-zero draw distance.
        bool streetPass = wantStreet && (_night > 0.001f || PolesDistance.Value > 0f);
        if (!nightPass && !dayPass && !streetPass)
        {
            _status = "Daytime: lights off.";
            Idle();
            return;
        }

        // A requested reload, or a graph whose network object Unity has destroyed, clears
        // everything so FindAndBuild below starts a fresh read.
        if (_rebuildGraph || (_graph != null && _graph.Source == null))
        {
            Clear();
        }

        // Extra roads are polled every frame with the current BusierCities value, separately from
        // the main graph.
        _extra.Poll(BusierCities.Value);
        // FindAndBuild returns true only on the frame it adopts a graph; after that the non-null
        // _graph carries this.
        bool haveGraph = _graph != null || FindAndBuild(scene);
        // With neither the main graph nor the extra roads ready there is nothing to draw this
        // frame.
        if (!haveGraph && !_extra.Ready)
        {
            Idle();
            return;
        }

        // CreateSim both starts a build and polls a running one, so it is called while _simTask is
        // pending. The old _sim keeps drawing until the new one is adopted.
        if (haveGraph && (nightPass || dayPass) && (_sim == null || _rebuildSim || _simTask != null))
        {
            CreateSim();
        }

        // When EnsureSim reports true, the light buffer is reserved again for the new total car
        // count.
        if ((nightPass || dayPass) && _extra.EnsureSim(Density.Value, MaxCars.Value))
        {
            ReserveLights();
        }

        var camera = Camera.main;
        if (camera == null)
        {
            _status = "No camera.";
            Idle();
            return;
        }

        string? lightError = null;
        // Only the light pass is turned off when the glow shader can't be made; day bodies and
        // street lights still run, and the status reports the error.
        if (nightPass && !_lights.Ensure())
        {
            lightError = "No usable shader for the car lights (see the log).";
            nightPass = false;
        }

        // halfHeight is tan of half the vertical field of view; for 60° that is 0.577.
        float halfHeight = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // Angle from the view axis to a frustum corner, widened by 8% plus 0.03 rad and capped
        // below 90°. For 60° at 16:9: 0.577 × sqrt(1 + 3.16) = 1.18, atan = 0.87 rad, then 0.87 ×
        // 1.08 + 0.03 = 0.97 rad, so CosCone ≈ 0.57.
        float overscan = Mathf.Min(Mathf.Atan(halfHeight * Mathf.Sqrt(1f + camera.aspect * camera.aspect)) * 1.08f + 0.03f,
            1.55f);
        // Without a main graph only extra roads draw, and they get world zero as origin.
        var origin = haveGraph ? _graph.Source.transform.position : Vector3.zero;
        // Setting in metres, kept under 98% of the far clip plane. For example, 15 km with a 10 km
        // far plane gives 9800 m.
        float maxDistance = Mathf.Min(MaxDistanceKm.Value * 1000f, camera.farClipPlane * 0.98f);
        // World size of one pixel at 1 m distance. For 60° and 1080 px: 2 × 0.577 / 1080 ≈ 0.00107
        // m. The Max guards against a zero pixel height.
        float metresPerPixel = 2f * halfHeight / Mathf.Max(1, camera.pixelHeight);
        _cloudDim = Valdaren.Shared.CloudLayer.DimFor(scene, camera);
        bool simReady = haveGraph && _sim != null;
        if ((nightPass || dayPass) && (simReady || _extra.Sim != null))
        {
            // If any body batch can't be set up, day bodies are skipped this frame and the lights
            // still draw.
            if (dayPass && !EnsureBodies())
            {
                dayPass = false;
            }
            // Positions in the view are relative to the graph origin, so Camera is the camera's
            // offset from it.
            var view = new TrafficSim.View
            {
                Origin = origin,
                Camera = camera.transform.position - origin,
                CameraForward = camera.transform.forward,
                CosCone = Mathf.Cos(overscan),
                MetresPerPixel = metresPerPixel,
                MaxDistance = maxDistance,
                NearFade = NearFadeKm.Value * 1000f,
                LightPixels = LightSize.Value,
                DrawLights = nightPass,
                DrawBodies = dayPass,
                BodyMaxDistance = Mathf.Min(DayCarDistanceKm.Value * 1000f, camera.farClipPlane * 0.98f),
                BodyNearFade = DayNearFade.Value,
                ShadowDistance = DayCarShadows.Value ? 250f : 0f
            };
            // The simulation fills the light buffer first and returns its count n. The extra roads
            // get n and the world camera position, and their return value becomes the total light
            // count.
            int n = simReady ? _sim.Update(view, _lights.Buffer, dayPass ? _bodyOut : null) : 0;
            _lightCount = _extra.UpdateCars(view, camera.transform.position, _lights.Buffer,
                dayPass ? _bodyOut : null, n, simReady && dayPass);
            if (nightPass)
            {
                // Car light grey level: brightness × night × cloud dim. For example, 2.0 × 0.5 × 1
                // = 1.0. Values above 1 are possible.
                float level = Brightness.Value * _night * _cloudDim;
                _lights.Submit(_lightCount, new Color(level, level, level, 1f));
            }
            else
            {
                _lights.Hide();
                _lightCount = 0;
            }

            if (dayPass)
            {
                SubmitBodies(scene, camera);
            }
            else
            {
                HideBodies();
            }
        }
        else
        {
            _lights.Hide();
            _lightCount = 0;
            HideBodies();
        }

        // One timing covers both the main and the extra-road street passes.
        _streetWatch.Restart();
        // Main street lights need the main graph; extra-road street lights depend only on the
        // extra roads being ready.
        if (streetPass && haveGraph)
        {
            UpdateStreet(camera, origin, overscan, metresPerPixel, maxDistance);
        }
        else
        {
            _lamps.Hide();
        }

        if (streetPass && _extra.Ready)
        {
            UpdateExtraStreet(camera, overscan, metresPerPixel, maxDistance);
        }
        else
        {
            _extra.Hide();
        }

        _streetWatch.Stop();
        _streetMs = Mathf.Lerp(_streetMs, (float)_streetWatch.Elapsed.TotalMilliseconds, 0.05f);
        // A light error takes precedence over the normal status. Otherwise a night level above 0.5
        // reads as night, above 0.001 as dusk.
        _status = lightError ?? (_night > 0.5f ? "Running (night)." : _night > 0.001f ? "Running (dusk)." : "Running (day).");
    }

    /// <summary>
    /// Sets up every body batch and sizes it for the total car count: the car kind gets the full
    /// count, other kinds a third, with at least 256 each. For 3600 cars that is 3600 and 1200; for
    /// 100 cars it is 256 each. The batch buffers are handed to _bodyOut so producers write into
    /// them directly. Returns false as soon as one batch fails.
    /// </summary>
    private bool EnsureBodies()
    {
        int count = (_sim != null ? _sim.Count : 0) + _extra.CarCount;
        for (int k = 0; k < _bodies.Length; k++)
        {
            if (!_bodies[k].Ensure())
            {
                return false;
            }
            _bodies[k].Reserve(Mathf.Max(256, count / (k == Shapes.KindCar ? 1 : 3)));
            _bodyOut.Buffers[k] = _bodies[k].Buffer;
        }

        return true;
    }

    /// <summary>
    /// Draws each kind's instances with the sun-based tint. The nearest casters are then drawn
    /// again one by one with the shadow-only material, so they cast shadows without a second
    /// visible copy.
    /// </summary>
    private void SubmitBodies(Assets.Scripts.Flight.FlightSceneScript scene, Camera camera)
    {
        var tint = BodyTint(scene);
        for (int k = 0; k < _bodies.Length; k++)
        {
            _bodies[k].Submit(_bodyOut.Counts[k], tint);
        }

        // No shadow pass when there are no casters this frame or the shadow material is
        // unavailable.
        if (_bodyOut.ShadowCount <= 0 || !EnsureShadowMaterial())
        {
            return;
        }

        _shadowParams.camera = camera;
        for (int i = 0; i < _bodyOut.ShadowCount; i++)
        {
            var caster = _bodyOut.Shadows[i];
            // Kinds whose batch has no mesh yet are skipped.
            var mesh = _bodies[caster.Kind].Mesh;
            if (mesh == null)
            {
                continue;
            }

            // Casters are turned by yaw and pitch only, at unit scale; the 14 × 8 × 14 m bounds
            // box around the position is what Unity culls against.
            var matrix = Matrix4x4.TRS(caster.Position, Quaternion.Euler(caster.Pitch, caster.Yaw, 0f), Vector3.one);
            _shadowParams.worldBounds = new Bounds(caster.Position, new Vector3(14f, 8f, 14f));
            Graphics.RenderMesh(in _shadowParams, mesh, 0, matrix);
        }
    }

    private bool EnsureShadowMaterial()
    {
        // Material creation is tried once per plugin life. After a failure it is not retried, and
        // a material kept from that try is not used.
        if (_shadowMaterial != null && !_shadowMaterialFailed)
        {
            return true;
        }
        if (_shadowMaterialFailed)
        {
            return false;
        }
        try
        {
            _shadowMaterial = SurfaceMaterials.Lit("NightTraffic Car Shadows", Color.gray, 0.3f, 0f);
            // FindPass returns a negative index when the shader has no ShadowCaster pass; a
            // shadows-only draw would then produce nothing.
            if (_shadowMaterial == null || _shadowMaterial.FindPass("ShadowCaster") < 0)
            {
                _shadowMaterialFailed = true;
                Log.LogWarning("No shader with a shadow pass found; day cars won't cast shadows.");
                return false;
            }

            // Settings for a mesh that only casts shadows: it receives none, uses no light or
            // reflection probes and writes no motion vectors.
            _shadowParams = new RenderParams(_shadowMaterial)
            {
                layer = 0,
                shadowCastingMode = ShadowCastingMode.ShadowsOnly,
                receiveShadows = false,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
                motionVectorMode = MotionVectorGenerationMode.ForceNoMotion
            };
            return true;
        }
        catch (Exception e)
        {
            _shadowMaterialFailed = true;
            LogOnce("shadow", $"Car shadow material failed: {e}");
            return false;
        }
    }

    /// <summary>
    /// Null checks allow for batches that were never created.
    /// </summary>
    private void HideBodies()
    {
        foreach (MeshBatch b in _bodies)
        {
            b?.Hide();
        }
    }

    // White by day, warm at dusk: follows the game's own sun light (falls back to plain white).
    private Color BodyTint(Assets.Scripts.Flight.FlightSceneScript scene)
    {
        // Falls back to plain white at full intensity when there is no active sun or reading it
        // throws; night scaling is still applied below.
        Color tint = Color.white;
        float intensity = 1f;
        try
        {
            var sun = scene.Environment?.Light;
            if (sun != null && sun.isActiveAndEnabled)
            {
                // low grows as the sun's light points downward. Through the ×4 smoothstep, lit
                // reaches its full value once forward.y is −0.25 or lower.
                float low = Mathf.Clamp01(-sun.transform.forward.y);
                float lit = Mathf.Clamp01(sun.intensity) * Mathf.SmoothStep(0f, 1f, low * 4f);
                var c = sun.color;
                // The sun colour is scaled so its brightest channel is 1, then mixed halfway with
                // white. For example, (1, 0.8, 0.6) becomes (1, 0.9, 0.8).
                float mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                if (mx > 0.01f)
                {
                    tint = Color.Lerp(Color.white, c / mx, 0.5f);
                }

                // Day intensity runs from 0.5 (sun down or dark) to 1.05 (full sun).
                intensity = 0.5f + 0.55f * lit;
            }
        }
        catch (Exception)
        {
        }

        // Bodies dim to 10% at full night. For example, at night 0.5 the factor is 0.55.
        intensity *= Mathf.Lerp(1f, 0.1f, _night);
        return new Color(tint.r * intensity, tint.g * intensity, tint.b * intensity, 1f);
    }

    // Landmark lights: lit night buildings the game leaves dark.

    private void UpdateLandmarks(Assets.Scripts.Flight.FlightSceneScript scene)
    {
        _landmarkWatch.Restart();
        try
        {
            var obstruction = ObstructionLights.Value;
            if (!LandmarksEnabled.Value || (_night <= 0.001f && obstruction != ObstructionMode.Always))
            {
                _landmarks.Hide();
                return;
            }

            var camera = Camera.main;
            if (camera == null)
            {
                _landmarks.Hide();
                return;
            }

            float halfHeight = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float fovx = Mathf.Atan(halfHeight * Mathf.Sqrt(1f + camera.aspect * camera.aspect));
            var frame = new LandmarkLights.Frame
            {
                Camera = camera,
                Night = _night,
                Brightness = LandmarkBrightness.Value * Valdaren.Shared.CloudLayer.DimFor(scene, camera),
                Obstruction = obstruction,
                ConeAngle = Mathf.Min(fovx * 1.08f + 0.03f, 1.55f),
                MetresPerPixel = 2f * halfHeight / Mathf.Max(1, camera.pixelHeight),
                LightPixels = LightSize.Value,
                MaxDistance = MaxDistanceKm.Value * 1000f,
                PolesDistance = PolesDistance.Value,
                PoolsDistance = LightPools.Value ? PoolsDistance.Value : 0f,
                RealLights = RealLights.Value
            };
            _landmarks.Update(frame);
        }
        catch (Exception e)
        {
            LogOnce("landmarks", e, $"Landmark Lights update failed: {e}");
            _landmarks.Hide();
        }
        finally
        {
            _landmarkWatch.Stop();
            _landmarkMs = Mathf.Lerp(_landmarkMs, (float)_landmarkWatch.Elapsed.TotalMilliseconds, 0.05f);
        }
    }

    // Train lights: headlight and ditch lights on the game's trains at night, distant ones as lights too.

    private void UpdateTrains(Assets.Scripts.Flight.FlightSceneScript scene)
    {
        _trainWatch.Restart();
        try
        {
            bool lights = TrainLightsEnabled.Value && _night > 0.001f;
            bool phantoms = PhantomTrainsEnabled.Value;
            bool bodies = phantoms && _night < 0.98f;
            var camera = Camera.main;
            if ((!lights && !bodies) || camera == null)
            {
                _trains.Hide();
                return;
            }
            float halfHeight = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float fovx = Mathf.Atan(halfHeight * Mathf.Sqrt(1f + camera.aspect * camera.aspect));
            var frame = new TrainLights.Frame
            {
                Camera = camera,
                Night = _night,
                Lights = lights,
                Phantoms = phantoms,
                Bodies = bodies,
                Brightness = TrainBrightness.Value * Valdaren.Shared.CloudLayer.DimFor(scene, camera),
                LightPixels = LightSize.Value,
                MetresPerPixel = 2f * halfHeight / Mathf.Max(1, camera.pixelHeight),
                ConeAngle = Mathf.Min(fovx * 1.08f + 0.03f, 1.55f),
                MaxDistance = MaxDistanceKm.Value * 1000f,
                PoolsDistance = LightPools.Value ? Mathf.Max(PoolsDistance.Value * 3f, 600f) : 0f,
                RealLights = RealLights.Value,
                BodyTint = BodyTint(scene)
            };
            _trains.Update(frame);
        }
        catch (Exception e)
        {
            LogOnce("trains", e, $"Train lights update failed: {e}");
            _trains.Hide();
        }
        finally
        {
            _trainWatch.Stop();
            _trainMs = Mathf.Lerp(_trainMs, (float)_trainWatch.Elapsed.TotalMilliseconds, 0.05f);
        }
    }

    /// <summary>
    /// Polls or starts the layout build, then draws the current layout, if any, with lamps from
    /// _lamps.
    /// </summary>
    private void UpdateStreet(Camera camera, Vector3 origin, float cone, float metresPerPixel, float maxDistance)
    {
        UpdateStreetBuild();
        if (_street == null)
        {
            return;
        }

        var frame = new StreetLights.Frame
        {
            Camera = camera,
            Origin = origin,
            CameraPos = camera.transform.position - origin,
            CameraForward = camera.transform.forward,
            ConeAngle = cone,
            MetresPerPixel = metresPerPixel,
            LightPixels = LightSize.Value,
            MaxDistance = maxDistance,
            Night = _night,
            Brightness = StreetBrightness.Value * _cloudDim,
            PolesDistance = PolesDistance.Value,
            PoolsDistance = LightPools.Value ? PoolsDistance.Value : 0f,
            RealLights = Mathf.Max(0, Mathf.Min(RealLights.Value,
                RealLightBudget - _landmarks.RealOn - _landmarks.SpotsOn - _trains.SpotsOn)),
            PoleShadows = DayCarShadows.Value
        };
        _street.Update(frame, _lamps);
    }

    /// <summary>
    /// Also clears the failed flag, so a layout that failed before is tried again.
    /// </summary>
    private void RequestStreetRebuild()
    {
        _rebuildStreet = true;
        _streetFailed = false;
        _extra.RequestStreet();
    }

    /// <summary>
    /// Street lights for the extra roads. Runs after UpdateStreet, so the main layout's real lights
    /// this frame are also taken out of the budget.
    /// </summary>
    private void UpdateExtraStreet(Camera camera, float cone, float metresPerPixel, float maxDistance)
    {
        var frame = new StreetLights.Frame
        {
            Camera = camera,
            CameraForward = camera.transform.forward,
            ConeAngle = cone,
            MetresPerPixel = metresPerPixel,
            LightPixels = LightSize.Value,
            MaxDistance = maxDistance,
            Night = _night,
            Brightness = StreetBrightness.Value * _cloudDim,
            PolesDistance = PolesDistance.Value,
            PoolsDistance = LightPools.Value ? PoolsDistance.Value : 0f,
            RealLights = Mathf.Max(0, Mathf.Min(RealLights.Value,
                RealLightBudget - _landmarks.RealOn - _landmarks.SpotsOn - _trains.SpotsOn
                - (_street != null ? _street.RealLightsOn : 0))),
            PoleShadows = DayCarShadows.Value
        };
        _extra.UpdateStreet(frame, StreetSpacing.Value, StreetColour.Value, CountryRoads.Value);
    }

    /// <summary>
    /// Street layout lifecycle: wait for a running build, adopt or fail a finished one, or start a
    /// new one when requested or when none exists yet. The old layout keeps drawing until a new one
    /// is adopted, and only then is it disposed.
    /// </summary>
    private void UpdateStreetBuild()
    {
        if (_streetTask != null)
        {
            if (!_streetTask.IsCompleted)
            {
                return;
            }

            var task = _streetTask;
            _streetTask = null;
            // A faulted build or a null result marks the layout failed; no new build starts until
            // RequestStreetRebuild.
            if (task.IsFaulted || task.Result == null)
            {
                _streetFailed = true;
                var err = task.Exception?.GetBaseException();
                LogOnce("street", err, $"Street light placement failed: {err}");
                return;
            }

            _street?.Dispose();
            _street = task.Result;
            // Batch capacity follows the pole count, capped at 60000 glows and 8192 pools, with 64
            // spare.
            _lamps.Glows.Reserve(Mathf.Min(_street.PoleCount, 60000) + 64);
            _lamps.Pools.Reserve(Mathf.Min(_street.PoleCount, 8192) + 64);
            Log.LogInfo($"{_street.Summary}. Placed in {_streetBuildWatch?.ElapsedMilliseconds ?? 0} ms (worker thread).");
            return;
        }

        // Nothing to start without a request when a layout exists or the last one failed, and
        // nothing at all without a graph.
        if ((!_rebuildStreet && (_street != null || _streetFailed)) || _graph == null)
        {
            return;
        }

        _rebuildStreet = false;
        try
        {
            // Lamp posts are found here on the main thread, since the search walks Unity
            // transforms. Settings are copied into locals so the worker never reads config
            // entries.
            _gameLampPosts ??= FindGameLampPostsOnce(_graph.Source);
            var graph = _graph;
            var posts = _gameLampPosts;
            float spacing = StreetSpacing.Value;
            var colour = StreetColour.Value;
            bool country = CountryRoads.Value;
            _streetBuildWatch = Stopwatch.StartNew();
            _streetTask = System.Threading.Tasks.Task.Run<StreetLights?>(() => StreetLights.Build(graph,
                spacing, colour, country, posts));
        }
        catch (Exception e)
        {
            _streetFailed = true;
            LogOnce("street", e, $"Street light placement failed: {e}");
        }
    }

    // Lamp posts placed by the game

    // Remembered by map id
    private static readonly HashSet<string> NoGameLampPosts = new();

    /// <summary>
    /// An empty map id, including one whose lookup threw, is never cached, so the search runs each
    /// time.
    /// </summary>
    private static List<Vector3> FindGameLampPostsOnce(RoadNetworkWaypoints? network)
    {
        string map = "";
        try
        {
            map = Assets.Scripts.Game.Instance?.CurrentMap?.MapId ?? "";
        }
        catch
        {
        }

        if (map.Length > 0 && NoGameLampPosts.Contains(map))
        {
            return new List<Vector3>();
        }

        var found = FindGameLampPosts(network);
        // Only a completed search on a real network, for a known map, that found nothing is
        // remembered.
        if (map.Length > 0 && network != null && found.Count == 0)
        {
            NoGameLampPosts.Add(map);
        }

        return found;
    }

    /// <summary>
    /// Walks all child transforms, inactive ones too. It keeps those whose names contain one of the
    /// lamp-post phrases, ignoring case. Positions are stored relative to the network position, and
    /// up to 8 distinct names are kept for the log line.
    /// </summary>
    private static List<Vector3> FindGameLampPosts(RoadNetworkWaypoints? network)
    {
        var posts = new List<Vector3>();
        if (network == null)
        {
            return posts;
        }

        var names = new HashSet<string>();
        var origin = network.transform.position;
        foreach (var t in network.GetComponentsInChildren<Transform>(true))
        {
            string name = t.name;
            if (name.IndexOf("lamppost", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("lamp post", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("lightpole", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("light pole", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("streetlight", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("street light", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("streetlamp", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                posts.Add(t.position - origin);
                if (names.Count < 8)
                {
                    names.Add(name);
                }
            }
        }

        if (posts.Count > 0)
        {
            Log.LogInfo($"Found {posts.Count} lamp posts placed by the game in the road network " +
                        $"(e.g. {string.Join(", ", names)}); street lights keep clear of them.");
        }
        else
        {
            Log.LogInfo("No lamp posts placed by the game in the road network.");
        }

        return posts;
    }

    // Scene / road network

    private void Idle()
    {
        _lights.Hide();
        HideBodies();
        _lamps.Hide();
        _extra.Hide();
        _lightCount = 0;
    }

    /// <summary>
    /// Drops the graph, simulation, layout and all pending tasks. Running tasks are only forgotten
    /// and their results never read. Resetting _nextSearch lets the next FindAndBuild search at
    /// once.
    /// </summary>
    private void Clear()
    {
        _graph = null;
        _sim = null;
        _street?.Dispose();
        _street = null;
        _streetTask = null;
        _streetFailed = false;
        _graphTask = null;
        _graphTaskNetwork = null;
        _simTask = null;
        _searchMisses = 0;
        _gameLampPosts = null;
        _failedNetwork = null;
        _rebuildGraph = false;
        _nextSearch = 0f;
        _lightCount = 0;
        Idle();
    }

    /// <summary>
    /// ShowInDaytime forces a target of full night; NightLight.Ease moves _night toward the target
    /// each frame.
    /// </summary>
    private void UpdateNight(Assets.Scripts.Flight.FlightSceneScript scene)
    {
        float target = ShowInDaytime.Value ? 1f : Valdaren.Shared.NightLight.Target(scene.Environment);
        _night = Valdaren.Shared.NightLight.Ease(_night, target);
    }

    /// <summary>
    /// Returns true only when a pending build is adopted. Otherwise it searches at most every 3 s:
    /// first the car spawner's waypoints, then a scene-wide search for the first three misses and
    /// after that at most once per 60 s. Five straight misses push the next search 15 s out. For
    /// example, misses at 0, 3, 6, 9 and 12 s make the next search wait until 27 s.
    /// </summary>
    private bool FindAndBuild(Assets.Scripts.Flight.FlightSceneScript scene)
    {
        if (_graphTask != null)
        {
            return FinishGraph();
        }

        if (Time.unscaledTime < _nextSearch)
        {
            return false;
        }

        _nextSearch = Time.unscaledTime + 3f;
        // The field can't be read at all, so the search stops here every time and the message is
        // logged once.
        if (!RoadGraph.CanRead)
        {
            _status = "Can't read the game's road network (game updated?).";
            LogOnce("field", "RoadNetworkWaypoints._roads not found; Night Traffic needs an update for this game version.");
            return false;
        }

        RoadNetworkWaypoints? network = null;
        try
        {
            network = scene.CarSpawner != null ? scene.CarSpawner.Waypoints : null;
        }
        catch (Exception)
        {
        }

        if (network == null && (_searchMisses < 3 || Time.unscaledTime >= _nextDeepSearch))
        {
            _nextDeepSearch = Time.unscaledTime + 60f;
            network = UnityEngine.Object.FindFirstObjectByType<RoadNetworkWaypoints>();
        }

        if (network == null)
        {
            _status = "No road network here (only the main SP2 island has one).";
            if (++_searchMisses >= 5)
            {
                _nextSearch = Time.unscaledTime + 15f;
            }

            return false;
        }

        _searchMisses = 0;
        // A network that already gave an empty graph is not read again.
        if (network == _failedNetwork)
        {
            _status = "The road network has no roads with traffic.";
            return false;
        }

        // A null segment list means the roads aren't loaded yet; the next try comes after the 3 s
        // wait.
        if (RoadGraph.Segments(network) == null)
        {
            _status = "Waiting for the road network to load...";
            return false;
        }

        // The setting is copied so the worker gets a fixed value.
        bool busier = BusierCities.Value;
        _graphWatch = Stopwatch.StartNew();
        _graphTaskNetwork = network;
        _graphTask = System.Threading.Tasks.Task.Run<RoadGraph?>(() => RoadGraph.Build(network, busier));
        _status = "Reading the road network...";
        return false;
    }

    // The road graph is ready (or not): adopt it.

    private bool FinishGraph()
    {
        if (!_graphTask.IsCompleted)
        {
            _status = "Reading the road network...";
            return false;
        }

        var task = _graphTask;
        var network = _graphTaskNetwork;
        _graphTask = null;
        _graphTaskNetwork = null;
        if (network == null)
        {
            return false;
        }

        if (task.IsFaulted)
        {
            var e = task.Exception?.GetBaseException();
            LogOnce("graph", e, $"Reading the road network failed: {e}");
            _status = "Reading the road network failed (see the log); trying again.";
            _nextSearch = Time.unscaledTime + 10f;
            return false;
        }

        var built = task.Result;
        if (built == null)
        {
            _failedNetwork = network;
            _status = "The road network has no roads with traffic.";
            Log.LogWarning("Road network found but it has no usable roads.");
            return false;
        }

        _graph = built;
        if (built.Report != null)
        {
            Log.LogInfo(built.Report);
        }

        Log.LogInfo($"Road network read in {_graphWatch?.ElapsedMilliseconds ?? 0} ms (worker thread).");
        _rebuildSim = true;
        RequestStreetRebuild();
        return true;
    }

    // Same for the cars: built away from the main thread, adopted when ready.

    private void CreateSim()
    {
        if (_simTask != null)
        {
            if (!_simTask.IsCompleted)
            {
                return;
            }

            var task = _simTask;
            _simTask = null;
            if (task.IsFaulted || task.Result == null)
            {
                LogOnce("sim", task.Exception?.GetBaseException(),
                    $"Creating the cars failed: {task.Exception?.GetBaseException()}");
                return;
            }

            _sim = task.Result;
            ReserveLights();
            Log.LogInfo(
                $"{_sim.Count} cars on {_graph.TrafficKm:0} km of road (density {Density.Value:0.#}/km, limit {MaxCars.Value}).");
            return;
        }

        _rebuildSim = false;
        // SpawnTotal is divided by 1000 to match the per-km density. For example, density 6 with
        // 1,200,000 gives 7200 cars, and 2,000,000 gives 12000, which is clamped to a cap of 8000.
        int count = Mathf.Clamp(Mathf.RoundToInt((float)(Density.Value * _graph.SpawnTotal / 1000.0)),
            0, MaxCars.Value);
        var graph = _graph;
        // The graph and time are read here because the worker only gets copied values.
        float now = Time.time;
        _simTask = System.Threading.Tasks.Task.Run<TrafficSim?>(() => new TrafficSim(graph, count, now));
    }

    /// <summary>
    /// Two dots per car plus 2048 spare. For example, 7200 sim cars and 800 extra-road cars reserve
    /// 18048.
    /// </summary>
    private void ReserveLights()
    {
        _lights.Reserve(((_sim != null ? _sim.Count : 0) + _extra.CarCount) * 2 + 2048);
    }

    // Diagnostics

    internal static void LogOnce(string key, string message)
    {
        Valdaren.Shared.SharedLog.Once(key, message);
    }

    /// <summary>
    /// The key is derived from both the given key and the exception via KeyFor.
    /// </summary>
    internal static void LogOnce(string key, Exception e, string message)
    {
        LogOnce(Valdaren.Shared.SharedLog.KeyFor(key, e), message);
    }

    /// <summary>
    /// Gives a function so every call builds rows from the live instance; it returns an empty list
    /// before Awake.
    /// </summary>
    public static Func<IEnumerable<(string Name, string Value)>> BrasaTorStatus => () =>
        _instance != null ? _instance.StatusRows() : Array.Empty<(string, string)>();

    /// <summary>
    /// The actions only set rebuild flags or clear landmark state; the work happens in later Tick
    /// calls.
    /// </summary>
    public static IEnumerable<(string Name, Action Action)> BrasaTorActions => new (string, Action)[]
    {
        ("Respawn Cars", () =>
        {
            if (_instance != null)
            {
                _instance._rebuildSim = true;
                _instance._extra.RequestSim();
            }
        }),
        ("Reload Road Network", () =>
        {
            if (_instance != null)
            {
                _instance._rebuildGraph = true;
                _instance._extra.RequestGraph();
            }
        }),
        ("Rebuild Street Lights", () => _instance?.RequestStreetRebuild()),
        ("Rebuild Landmark Lights", () =>
        {
            if (_instance != null)
            {
                // Drops the landmark state; its next update measures the landmarks again.
                _instance._landmarks.Clear();
            }
        }),
    };

    /// <summary>
    /// Builds the panel rows. Graph, simulation, street, landmark and train rows appear only when
    /// those parts exist or are enabled. The cloud row appears only when lights are dimmed below
    /// 99%.
    /// </summary>
    private IEnumerable<(string Name, string Value)> StatusRows()
    {
        var rows = new List<(string, string)> { ("Status", _status) };
        if (_graph != null)
        {
            rows.Add(("Road network", $"{_graph.SegmentCount:n0} roads, {_graph.RoadKm:n0} km ({_graph.TrafficKm:n0} km with traffic)"));
        }

        if (_sim != null)
        {
            rows.Add(("Cars", $"{_sim.Count:n0} simulated, {_sim.InRange:n0} in range, {_sim.Drawn:n0} with lights drawn"));
            rows.Add(("Light dots", $"{_lightCount:n0}"));
            rows.Add(("Day cars drawn", $"{_sim.BodiesDrawn:n0}"));
        }

        if (_street != null)
        {
            rows.Add(("Street lights", $"{_street.PoleCount:n0} poles placed"));
            rows.Add(("Lamps drawn", $"{_street.LampsDrawn:n0} lights, {_street.PolesDrawn:n0} pole models, " +
                                     $"{_street.PoolsDrawn:n0} pools, {_street.RealLightsOn} real lights"));
        }

        rows.AddRange(_extra.StatusRows());

        if (LandmarksEnabled.Value)
        {
            foreach (string line in _landmarks.Describe())
            {
                rows.Add(("Landmark", line));
            }

            if (_landmarks.SpotsOn > 0)
            {
                rows.Add(("Tower floodlights", $"{_landmarks.SpotsOn} real spot lights on"));
            }
        }

        if (TrainLightsEnabled.Value || PhantomTrainsEnabled.Value)
        {
            rows.Add(("Trains", $"{_trains.RealTrains} real, {_trains.PhantomTrains} phantom; " +
                                $"{_trains.LightsDrawn} lights, " + $"{_trains.BodiesDrawn} phantom models, {_trains.SpotsOn} headlight spots"));
            foreach (string line in _trains.Describe())
            {
                rows.Add(("Train line", line));
            }
        }

        rows.Add(("Update cost", $"{_ms:0.00} ms per frame (street lights {_streetMs:0.00} ms, landmarks {_landmarkMs:0.00} ms, trains {_trainMs:0.00} ms)"));
        rows.Add(("Night", $"{_night * 100f:0}%"));
        if (_cloudDim < 0.99f)
        {
            rows.Add(("Above clouds", $"lights at {_cloudDim * 100f:0}%"));
        }

        // A TrueNight failure is ignored so the other rows still show.
        try
        {
            rows.AddRange(TrueNight.StatusRows());
        }
        catch (Exception)
        {
        }

        return rows;
    }
}
