using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Audio;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using BepInEx;
using BepInEx.Configuration;
using Valdaren.Shared;
using UnityEngine;
using UnityEngine.Networking;

namespace AmbientSounds;

// Ambient sounds that match where the camera is: ocean waves near coasts and over water, city noise
// in towns, airport noise near runways, daytime birds or night crickets in the countryside, distant
// thunder when it's stormy, and wind - layered and faded by what the game knows about the camera's
// spot - plus, by day, seagull shrieks and ship horns.
[BepInPlugin(Guid, "Ambient Sounds", "0.2.1")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "jalteria.sp2.ambientsounds";
    public const string BrasaTorTab = "Ambient Sounds";

    internal const float CockpitGain = 0.45f;
    internal const float CockpitCutoff = 1100f;

    // How close the camera must be to your own aircraft to count as riding along with it.
    private const float RidingDistance = 150f;

    // How often the shoreline/runway/harbour lookups are refreshed.
    private const float SampleInterval = 0.5f;

    // Beyond this any shore is too far to matter.
    private const float NoShore = 600f;

    // Gains of the daytime seagulls and ship horns.
    private const float GullGain = 0.4f;
    private const float HornGain = 0.55f;

    // How long the horn recording's first blast runs: some ship horns play just that much (a short
    // toot), the rest the whole recording.
    private const float HornFirstBlast = 7.4f;
    private const string GullFile = "seagull";
    private const string HornFile = "boat_horn";

    internal static BepInEx.Logging.ManualLogSource Log;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> MasterVolume;
    internal static ConfigEntry<bool> CockpitMuffle;
    internal static ConfigEntry<bool> NearbyShipHorns;
    internal static ConfigEntry<float> NearbyShipHornChance;
    internal static ConfigEntry<float> OceanVolume, GullVolume, HornVolume;
    internal static ConfigEntry<float> CityVolume, AirportVolume;
    internal static ConfigEntry<float> BirdsVolume, CricketsVolume;
    internal static ConfigEntry<float> StormVolume;
    internal static ConfigEntry<float> WindVolume;
    internal static ConfigEntry<bool> DebugLog;
    private readonly Surroundings _env = new Surroundings();
    private readonly NearbyShips _ships = new NearbyShips();

    private static Plugin _instance;

    private GameObject _root;
    private AmbiencePlayer _player;
    private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
    private readonly List<string> _missing = new List<string>();

    private FlightSceneScript _scene;
    private float _nextSample;
    private int _errorCount;
    private bool _loading = true;

    private float _nextDebugLog;

    // Derived state.
    private string _state = "Starting";
    private readonly string[] _why = new string[AmbiencePlayer.BedCount];
    private float _muffle;
    private bool _riding;
    private float _speedFactor = 1f;
    private float _airspeed;
    private string _stormWind;
    /// <summary>
    /// This runs only while sound is audible.
    /// </summary>
    private float _clock;
    /// <summary>
    /// -1 means not scheduled.
    /// </summary>
    private float _nextGull = -1f, _nextHorn = -1f;
    private float _gullChance, _hornChance;
    private string _lastOneShot = "—";
    private string _lastShipHorn = "—";

    // Per bed, in Bed order: its own gain, its sound file and its name.
    private static readonly float[] BedGain = { 0.75f, 0.5f, 0.45f, 0.5f, 0.45f, 0.75f, 0.6f };
    /// <summary>
    /// BedGain, BedFiles and BedNames are indexed by (int)Bed, so all three must keep Bed's order
    /// and have AmbiencePlayer.BedCount entries.
    /// </summary>
    private static readonly string[] BedFiles =
        { "ocean_waves", "nature_day", "crickets", "city_noise", "airport_outside", "distant_storm", "wind" };
    private static readonly string[] BedNames =
        { "Ocean Waves", "Birds (Day)", "Crickets (Night)", "City", "Airport", "Distant Storm", "Wind" };

    private void Awake()
    {
        // Every per-sound volume defaults to 1 and ranges from 0 to 2.
        ConfigEntry<float> Volume(string key, string label, string what) => Config.Bind("Volumes", key, 1f,
            new ConfigDescription($"Volume of {what}.", new AcceptableValueRange<float>(0f, 2f),
                "valdaren:label=" + label, "valdaren:percent", "valdaren:step=0.05"));

        Log = Logger;
        // LogOnce writes through SharedLog, so its source must be set before anything can log
        // once.
        SharedLog.Source = Log;
        Enabled = Config.Bind(BrasaTorTab, "Enabled", true, new ConfigDescription(
            "Play ambient sounds that match where you are: coast, harbour, city, airport, countryside, storm.",
            null, "valdaren:label=Enabled"));
        MasterVolume = Config.Bind(BrasaTorTab, "MasterVolume", 0.8f, new ConfigDescription(
            "Overall volume of the ambience (on top of the game's master volume).",
            new AcceptableValueRange<float>(0f, 1.5f), "valdaren:label=Master Volume", "valdaren:percent", "valdaren:step=0.05"));
        CockpitMuffle = Config.Bind(BrasaTorTab, "CockpitMuffle", true, new ConfigDescription(
            "In cockpit view the ambience is quieter and muffled, as if heard through the canopy " +
            "(by how enclosed the game says the cockpit is). Off: same as outside.", null,
            "valdaren:label=Cockpit Muffle"));
        NearbyShipHorns = Config.Bind(BrasaTorTab, "NearbyShipHorns", true, new ConfigDescription(
            "When you pass close to a ship (Sea Traffic's ships and the game's carriers and destroyers), it may " +
            "sound its horn: from the ship itself, quieter with distance. Big ships from up to 1.5 km, lower and " +
            "longer; small boats from 600 m, a short higher toot.", null,
            "valdaren:label=Horn From Nearby Ships"));
        NearbyShipHornChance = Config.Bind(BrasaTorTab, "NearbyShipHornChance", 0.4f, new ConfigDescription(
            "Chance that a ship sounds its horn each time you come within its range (moored ships half as often). A " +
            "ship that sounded stays quiet for a few minutes, and ship horns are at least ~20 s apart.",
            new AcceptableValueRange<float>(0f, 1f), "valdaren:label=Nearby Ship Horn Chance", "valdaren:percent", "valdaren:step=0.05"));
        OceanVolume = Volume("Ocean", "Ocean Waves", "the waves on the coast");
        GullVolume = Volume("Seagulls", "Seagulls", "the seagulls by the coast and harbours (by day)");
        HornVolume = Volume("ShipHorn", "Ship Horns", "the ship horns (distant ones near harbours and the sea, and nearby ships')");
        CityVolume = Volume("City", "City", "the city noise in towns");
        AirportVolume = Volume("Airport", "Airport", "the airport noise near runways");
        BirdsVolume = Volume("Birds", "Birds (Day)", "the countryside birds by day");
        CricketsVolume = Volume("Crickets", "Crickets (Night)", "the crickets at night");
        StormVolume = Volume("Storm", "Distant Storm", "the distant thunder in stormy weather");
        WindVolume = Volume("Wind", "Wind", "the wind (the game's wind at the camera, stronger on summits, ridges and up high, and rushing air past your craft in outside views; it steps aside for Extreme Weather's storm winds)");
        DebugLog = Config.Bind("Debug", "DebugLog", false, new ConfigDescription(
            "Write what's playing and why to the BepInEx log every 10 seconds.", null,
            "valdaren:label=Debug Log"));

        _root = new GameObject("AmbientSounds");
        // The audio root survives scene loads, and a change of flight is handled in Tick instead.
        DontDestroyOnLoad(_root);
        _player = new AmbiencePlayer(_root.transform);
        // The static menu bridges reach the plugin only through _instance.
        _instance = this;
        StartCoroutine(LoadSounds());
        Log.LogInfo("Ambient Sounds 0.2.1 loaded.");
    }

    // Used by the seagulls and the ship horns: each failure is logged once, as a warning.
    internal static void LogOnce(string key, string message) => SharedLog.Once(key, message, BepInEx.Logging.LogLevel.Warning);

    private IEnumerator LoadSounds()
    {
        // GetDirectoryName can return null, and the "" fallback then leaves a relative "data"
        // folder.
        string dir = Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", "data");
        // The loop goes through the seven beds first, then the gulls and the horn, loading one
        // file at a time.
        foreach (var name in BedFiles.Concat(new[] { GullFile, HornFile }))
        {
            var path = Path.Combine(dir, name + ".ogg");
            var request = OggClips.Begin(path, out var error);
            if (request == null) { _missing.Add(name); Log.LogError(error); continue; }
            yield return request.SendWebRequest();
            var clip = OggClips.End(request, path, name, out error);
            if (clip == null) { _missing.Add(name); Log.LogError(error); continue; }
            try
            {
                _clips[name] = clip;
                // Only bed sounds go to the player. The gull and horn clips stay in _clips for the
                // one-shots.
                var i = System.Array.IndexOf(BedFiles, name);
                if (i >= 0) _player.SetClip((Bed)i, clip);
                Log.LogInfo($"Loaded {name}.ogg ({clip.length:0.0} s, {clip.channels} ch, {clip.frequency} Hz).");
            }
            catch (Exception ex) { _missing.Add(name); Log.LogError($"Couldn't use {path}: {ex.Message}"); }
        }
        // Cleared only after every file has been tried, and "Loading sounds" shows until then.
        _loading = false;
    }


    // Brasator bridges: status rows and test buttons.
    public static Func<System.Collections.Generic.IEnumerable<(string Label, string Value)>> BrasaTorStatus
        => () => _instance?.StatusRows() ?? Enumerable.Empty<(string, string)>();

    public static IEnumerable<(string Label, Action Do)> BrasaTorActions =>
    [
        ("Test Seagulls", () => _instance?.PlayGulls(1f, test: true)),
        ("Test Ship Horn", () => _instance?.PlayHorn(1f, test: true)),
    ];

    private IEnumerable<(string, string)> StatusRows()
    {
        var rows = new List<(string, string)>
        {
            ("Status", _state),
        };
        // Seven bed files plus the gull and horn files make nine.
        var total = BedFiles.Length + 2;
        rows.Add(("Sounds", _loading ? "Loading..." : _missing.Count == 0 ? $"{total}/{total} loaded"
            : $"{total - _missing.Count}/{total} loaded, missing: {string.Join(", ", _missing)}"));
        // Everything below depends on a valid sample of the surroundings.
        if (!_env.Valid) return rows;

        var any = false;
        for (var i = 0; i < AmbiencePlayer.BedCount; i++)
        {
            var amount = _player.Current((Bed)i);
            var want = _player.Target((Bed)i);
            // Beds both playing and wanted below 1% are left out.
            if (amount < 0.01f && want < 0.01f) continue;
            any = true;
            rows.Add((BedNames[i], $"{amount * 100:0}% ({_why[i]})"));
        }

        // The one-shots playing now, with their levels.
        foreach (var (voice, level) in _player.PlayingVoices())
        {
            any = true;
            rows.Add((voice, $"{level * 100:0}%"));
        }

        if (!any) rows.Add(("Playing", "Nothing here"));
        rows.Add(("Last One-Shot", _lastOneShot));
        rows.Add(("Last Ship Horn", _lastShipHorn));
        rows.Add(("Ground", $"{Mathf.Max(0f, _env.HeightAboveGround):0} m above {(_env.OverWater ? "water" : "land")}"
            + (_riding ? $", your speed lowers it to {_speedFactor * 100:0}%" : "")));
        // NoShore marks "no shore within reach".
        rows.Add(("Shore", _env.ShoreDistance < NoShore ? $"{_env.ShoreDistance:0} m away"
            : _env.OverWater ? "None nearby (open sea)" : "None nearby (inland)"));
        rows.Add(("Town", _env.HaveRoads ? $"{_env.Urban:0.0}x average road density" : "No road network here"));
        rows.Add(("Airport", _env.Airport != null ? $"{_env.Airport}, {Km(_env.RunwayDistance)}"
            : $"None known ({_env.RunwayCount} runways)"));
        rows.Add(("Harbour", _env.Harbour != null ? $"{_env.Harbour}, {Km(_env.HarbourDistance)}" : "None known on this map"));
        rows.Add(("Ships", !NearbyShipHorns.Value ? "Horns from nearby ships off"
            : (_ships.InRange > 0 ? $"{_ships.InRange} in horn range, nearest {_ships.Nearest.Name} {Km(_ships.Nearest.Distance)}"
               : $"None in horn range ({_ships.Tracked} known)") + (NearbyShips.SeaTrafficFound ? "" : "; Sea Traffic not found")));
        rows.Add(("Sky", $"{(_env.Night > 0.5f ? "Night" : "Day")} ({_env.Night * 100:0}% night)"
            + $", storm {_env.Storm * 100:0}%"
            + (_env.CloudFade < 0.99f ? $", {(1f - _env.CloudFade) * 100:0}% above the clouds" : "")));
        rows.Add(("Wind", WindStatus()));
        rows.Add(("View", _muffle > 0.01f
            ? (CockpitMuffle.Value ? $"Cockpit, muffled {_muffle * 100:0}%" : "Cockpit (muffle off)")
            : "Outside"));
        rows.Add(("Seagull / Horn Chance", $"{_gullChance * 100:0}% / {_hornChance * 100:0}%"));
        return rows;
    }

    // "4 m/s (14 km/h) at the camera, 120 m above sea[, ridge N m above its surroundings][, your airspeed N km/h][; ducked for Extreme Weather's <wind>]".
    private string WindStatus()
    {
        var s = $"{_env.WindSpeed:0} m/s ({_env.WindSpeed * 3.6f:0} km/h) at the camera, {Km(Mathf.Max(0f, _env.Altitude))} above sea";
        // A ridge is mentioned only if it is more than 20 m above its surroundings and the camera
        // is within 300 m of the ground.
        if (_env.Prominence > 20f && _env.HeightAboveGround < 300f)
            s += $", ridge {_env.Prominence:0} m above its surroundings";
        if (_riding) s += $", your airspeed {_airspeed * 3.6f:0} km/h";
        s += _stormWind != null ? $"; ducked for Extreme Weather's {_stormWind}"
            : StormWinds.Installed && !StormWinds.Readable ? "; Extreme Weather's storms can't be read (ducks in heavy storms)" : "";
        return s;
    }

    /// <summary>
    /// For example, 1500 gives "1.5 km" and 999 gives "999 m".
    /// </summary>
    private static string Km(float metres) => metres >= 1000f ? $"{metres / 1000f:0.0} km" : $"{metres:0} m";

    private void LateUpdate()
    {
        try { Tick(); }
        catch (Exception e) { if (_errorCount++ < 10) Log.LogError($"Update failed: {e}"); }
    }

    private void Tick()
    {
        var scene = FlightSceneScript.Instance;
        // A change of flight scene drops whatever belonged to the old one.
        var newScene = scene != _scene;
        if (newScene)
        {
            _scene = scene;
            // Stopping before the reset keeps the old flight's sounds from reaching the new one.
            _player.StopAll();   // a flight change cuts everything stopped
            _env.Reset();
            _ships.Reset();      // another flight's ships go, their horn-cooldowns too
            _nextGull = _nextHorn = -1f;
            // Together with newScene, this forces a fresh sample on the same tick.
            _nextSample = 0f;
        }
        // The lookups only make sense while flying in the game world, not in the designer.
        var inFlight = scene != null && !InDesigner();
        // If the scene-manager lookup throws, inFlight keeps the value computed above.
        try { inFlight &= Game.Instance?.SceneManager?.InFlightScene == true; }
        catch (Exception) { }
        if (!inFlight)
        {
            _state = scene == null ? "Not in a flight" : "In the designer";
            for (var i = 0; i < AmbiencePlayer.BedCount; i++) _player.SetTarget((Bed)i, 0f);
            var cam = Camera.main;
            // The player still gets a tick here, with zero volume and zero targets, while out of
            // flight.
            _player.Tick(0f, 0f, false, cam != null ? cam.transform.position : Vector3.zero);
            return;
        }

        // Where the camera is: the camera manager's main camera, else Camera.main.
        var manager = CameraManagerScript.Instance;
        var camera = manager != null ? manager.MainCamera : null;
        if (camera == null) camera = Camera.main;
        if (camera == null)
        {
            _state = "No camera";
            _player.Tick(0f, 0f, PauseManager.Paused, Vector3.zero);
            return;
        }

        var listener = ListenerPosition(camera.transform.position);

        bool paused = PauseManager.Paused, submerged = Underwater();

        // The look-around every SampleInterval; a flight change takes a fresh one right away.
        if (Enabled.Value && !paused && (newScene || Time.unscaledTime >= _nextSample))
        {
            // Unscaled time keeps the sampling rate steady when the game's time scale changes.
            _nextSample = Time.unscaledTime + SampleInterval;
            _env.Sample(scene, camera.transform.position);
            UpdateRiding(scene, camera.transform.position);
            UpdateTargets();
        }

        _muffle = CockpitAmount();
        var volume = Enabled.Value && !_loading && !paused && !submerged ? MasterVolume.Value : 0f;
        _state = !Enabled.Value ? "Off" : _loading ? "Loading sounds" : paused ? "Paused" : submerged ? "Underwater (silent)" : "Playing";
        // UpdateTargets doesn't run while disabled, so the targets are zeroed here on every frame.
        if (!Enabled.Value) for (var i = 0; i < AmbiencePlayer.BedCount; i++) _player.SetTarget((Bed)i, 0f);
        if (volume > 0f && _env.Valid)
        {
            // The one-shot clock only runs while sound is audible and the surroundings are valid,
            // so gull and horn timers freeze while paused, muted, underwater or loading.
            _clock += Time.unscaledDeltaTime;
            ScheduleOneShots(listener);
        }

        // The player's volume is capped at 1 because anything above that was already put into the
        // bed targets by Set.
        _player.Tick(Mathf.Min(volume, 1f), CockpitMuffle.Value ? _muffle : 0f, paused, listener);
        LogDebug();
    }

    private static bool InDesigner()
    {
        // If the check throws, it counts as not in the designer.
        try { return AudioMixing.IsInDesigner; } catch (Exception) { return false; }
    }

    private static bool Underwater()
    {
        // The game's own "camera is under the water surface" check.
        try { return AudioMixing.IsUnderwater; } catch (Exception) { return false; }
    }

    // Where the active audio listener is, so every source's distance is measured from what
    // actually hears it; the camera's position when there is none.
    private static Vector3 ListenerPosition(Vector3 fallback)
    {
        try
        {
            var listener = PitchbyDistance.ActiveAudioListener;
            if (listener != null) return listener.transform.position;
        }
        catch (Exception) { }
        return fallback;
    }

    // How much the view is a cockpit one: the camera controller's cockpit audio amount, else the
    // game's mixer's.
    private static float CockpitAmount()
    {
        try
        {
            var manager = CameraManagerScript.Instance;
            var controller = manager != null ? manager.Controller : null;
            // The cast compares the reference itself rather than going through any equality
            // operator the controller's type may overload.
            if ((object)controller != null)
                return Mathf.Clamp01(controller.IsCockpitAudio);
            // This is used only when there is no camera controller.
            return Mathf.Clamp01(AudioMixing.IsInCockpit);
        }
        catch (Exception) { return 0f; }
    }

    // Whether the camera is within RidingDistance of your own aircraft: then its airspeed drives the
    // rushing air, and its speed lowers the other beds.
    private void UpdateRiding(FlightSceneScript scene, Vector3 camPos)
    {
        // Reset first so that any early return or exception leaves the "not riding" defaults.
        _riding = false; _speedFactor = 1f; _airspeed = 0f;
        try
        {
            var aircraft = scene.LocalPlayer?.Aircraft;
            if (aircraft == null) return;
            var cockpit = aircraft.MainCockpit;
            var where = cockpit != null ? cockpit.transform.position : aircraft.transform.position;
            if (Vector3.Distance(where, camPos) > RidingDistance) return;
            _riding = true;
            var speed = aircraft.Velocity.magnitude;
            var air = aircraft.Velocity - aircraft.WindVelocity;
            // If any component of the airspeed vector is NaN, the sum is NaN too, and the ground
            // speed is used instead.
            _airspeed = float.IsNaN(air.x + air.y + air.z) ? speed : air.magnitude;
            // The speed factor is 1 up to 25 m/s and 0.35 from 120 m/s, eased in between. For
            // example, 72.5 m/s gives 0.675.
            _speedFactor = Mathf.Lerp(1f, 0.35f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(25f, 120f, speed)));
        }
        catch (Exception) { }
    }

    // By height above the ground or water: full at `full` metres or below, fading to silent by `gone`.
    private float Low(float full, float gone) =>
        1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(full, gone, _env.HeightAboveGround));

    // By distance: full at `full` metres or closer, fading to silent by `gone`.
    private static float Near(float distance, float full, float gone) =>
        1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(full, gone, distance));

    private void UpdateTargets()
    {
        var e = _env;
        var day = 1f - e.Night;

        // Ocean: on the coast and over the water, fading with distance from the shore and with height.
        var nearWater = e.ShoreDistance < NoShore ? Near(e.ShoreDistance, 120f, 450f) : 0f;
        // Open sea counts only over water with no shore within NoShore.
        var openSea = e.OverWater && e.ShoreDistance >= NoShore ? 1f : 0f;
        var waterside = Near(e.HarbourDistance, 300f, 1500f);   // harbours: a bit more out towards the harbour
        // Road density of 1.6x the average or below gives 0, and 3.5x or above gives 1.
        var town = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.6f, 3.5f, e.Urban));
        var runway = Near(e.RunwayDistance, 500f, 1500f);
        var storm = e.Storm * e.CloudFade;   // a storm below the clouds
        // A harbour adds up to 60% ocean only where more than 5% of the surroundings is water.
        var oceanWant = Mathf.Max(nearWater, e.WaterFraction > 0.05f ? waterside * 0.6f : 0f) * Low(60f, 350f);

        // A quieter swell over the open sea, low down.
        var seaAmount = openSea * 0.55f * Low(20f, 150f);
        var oceanAmount = Mathf.Max(oceanWant, seaAmount);
        // The reason names whichever source gave the larger level.
        Set(Bed.Ocean, oceanAmount * OceanVolume.Value * _speedFactor, oceanAmount <= 0f ? "no shore nearby"
            : oceanWant >= seaAmount ? $"shore {Km(e.ShoreDistance)}, {e.HeightAboveGround:0} m up" : "low over the open sea");

        // City: road density at the camera, from ~1.6x the average, full by ~3.5x, fading out above
        // ~750 m and a little at night.
        var city = town * Low(150f, 750f) * Mathf.Lerp(1f, 0.6f, e.Night);
        Set(Bed.City, city * CityVolume.Value * _speedFactor, $"{e.Urban:0.0}x road density, {e.HeightAboveGround:0} m up");

        // Airport: near a runway, fading out above ~260 m.
        var airport = runway * Low(120f, 260f);
        Set(Bed.Airport, airport * AirportVolume.Value * _speedFactor, $"{e.Airport} {Km(e.RunwayDistance)}");

        // The countryside birds and crickets: away from water, towns and runways, quieter in a storm
        // and with height.
        var landside = 1f - Mathf.Clamp01(e.WaterFraction * 1.2f);
        // Being right by a runway cuts the countryside to 40%.
        var countryside = (1f - town) * landside * (1f - 0.6f * runway);
        var birds = countryside * day * Low(80f, 450f) * (1f - 0.85f * storm);
        var crickets = countryside * e.Night * Low(60f, 350f) * (1f - 0.7f * storm);
        Set(Bed.NatureDay, birds * BirdsVolume.Value * _speedFactor, $"countryside, day, {e.HeightAboveGround:0} m up");
        Set(Bed.Crickets, crickets * CricketsVolume.Value * _speedFactor, $"countryside, night, {e.HeightAboveGround:0} m up");

        // Thunder: with the storm below the clouds.
        Set(Bed.Storm, storm * StormVolume.Value * Mathf.Lerp(1f, _speedFactor, 0.5f), $"storm {e.Storm * 100:0}%, below the clouds");

        UpdateWind(e);

        // Seagulls and ship horns: by the coast, the harbours and the sea. The one-shot scheduling is below.
        var seaLift = Mathf.Max(nearWater, openSea * 0.15f);
        // No gulls unless you're over water or more than 5% of the surroundings is water.
        _gullChance = e.OverWater || e.WaterFraction > 0.05f
            ? day * Mathf.Max(seaLift, waterside) * Low(40f, 300f) * (1f - 0.8f * storm) * _speedFactor : 0f;
        _hornChance = Mathf.Max(Near(e.HarbourDistance, 500f, 4000f), Mathf.Max(nearWater * 0.5f, openSea * 0.35f))
            * Low(150f, 900f) * _speedFactor;
    }

    // The wind: the game's wind at the camera, lifted on ridges and up high, plus the air rushing
    // past your craft when the camera is close to it (thinned by the canopy in cockpit view); ducked
    // to a fifth while Extreme Weather's storm winds blow.
    private void UpdateWind(Surroundings e)
    {
        // Calm below 1.5 m/s, full by 20 m/s.
        var breeze = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.5f, 20f, e.WindSpeed));
        // A swell up high in the air and on summits and ridges.
        var heights = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(300f, 1800f, e.Altitude));
        var ridges = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(15f, 120f, e.Prominence))
            * Low(40f, 300f);   // close to the ground only
        var lift = Mathf.Max(heights, 0.8f * ridges);   // whichever it is
        // With no ridge or height, full wind gives 0.55. Height or a ridge lifts this to 1 and
        // adds up to 0.3 even in calm air, so 1 m/s at 1800 m still gives 0.3.
        var wind = Mathf.Clamp01(breeze * Mathf.Lerp(0.55f, 1f, lift) + 0.3f * lift);
        var rush = 0f;
        if (_riding)   // the craft's own wind, outside or not
        {
            var open = 1f - (CockpitMuffle.Value ? _muffle : 0f);   // the canopy thins it in cockpit view
            // The rushing air starts at 12 m/s and is full by 110 m/s. Its level runs from 0.85
            // fully outside to 0.3 fully in the cockpit, because `open` here is how open the
            // view is.
            rush = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(12f, 110f, _airspeed)) * Mathf.Lerp(0.3f, 0.85f, open);
        }

        // The louder of wind and rush, plus 30% of the quieter one. For example, 0.6 and 0.4 give
        // 0.72.
        var amount = Mathf.Clamp01(Mathf.Max(wind, rush) + 0.3f * Mathf.Min(wind, rush));
        _stormWind = StormWinds.Active(e.Weather);
        // Only while Extreme Weather reports a storm wind. The ducked level is a fifth of the
        // usual.
        if (_stormWind != null) amount *= 0.2f;   // its stormy wind: not layered on top
        // Set on every sample.
        _player.SetSmoothing(Bed.Wind, 1.2f);
        // Pitch runs from 0.95 in calm air to 1.2 at full rush and full breeze.
        _player.SetPitch(Bed.Wind, 0.95f + 0.2f * rush + 0.05f * breeze);
        var why = $"{e.WindSpeed:0} m/s wind, {Km(Mathf.Max(0f, e.Altitude))} up"
            + (ridges > 0.3f ? ", on a ridge" : "") + (rush > 0.05f ? $", rushing air {_airspeed * 3.6f:0} km/h" : "")
            + (_stormWind != null ? $", ducked for {_stormWind}" : "");
        // Unlike the other beds, wind isn't lowered by your speed, because the rushing air is its
        // own layer.
        Set(Bed.Wind, amount * WindVolume.Value, why);
    }

    // Per-bed target, scaled by the bed's own gain.
    private void Set(Bed bed, float volume, string why)
    {
        // Targets carry only the part of the master volume above 1, and Tick gets the part up to
        // 1. With master 1.5 a bed wanting 0.4 is set to 0.6 and Tick gets 1; with master 0.8 it
        // stays 0.4 and Tick gets 0.8. The result is clamped to 0..1.
        _player.SetTarget(bed, Mathf.Clamp01(volume * BedGain[(int)bed] * Mathf.Max(1f, MasterVolume.Value)));
        _why[(int)bed] = why;
    }

    // Waits for each one-shot's time and then plays it.
    private void ScheduleOneShots(Vector3 listener)
    {
        // Daytime seagulls by the coast and the harbours.
        if (_gullChance > 0.1f && GullVolume.Value > 0f)
        {
            // -1 means nothing is scheduled. The first gulls come 3 to 12 s after the chance rises
            // above 0.1.
            if (_nextGull < 0f) _nextGull = _clock + UnityEngine.Random.Range(3f, 12f);
            if (_clock >= _nextGull)
            {
                PlayGulls(_gullChance);
                // About a minute apart where they're rare, down to a dozen seconds where they're many.
                _nextGull = _clock + Mathf.Lerp(70f, 12f, _gullChance) * UnityEngine.Random.Range(0.6f, 1.4f);
            }
        }
        else _nextGull = -1f;

        // Distant ship horns on the coast and near harbours.
        if (_hornChance > 0.1f && HornVolume.Value > 0f)
        {
            // The first distant horn comes 20 to 90 s after the horn chance rises above 0.1.
            if (_nextHorn < 0f) _nextHorn = _clock + UnityEngine.Random.Range(20f, 90f);
            if (_clock >= _nextHorn)
            {
                // Not every slot sounds: the odds run from 50% at chance 0 to 100% at chance 1, so
                // a chance of 0.5 plays 75% of the time.
                if (UnityEngine.Random.value < Mathf.Lerp(0.5f, 1f, _hornChance)) PlayHorn(_hornChance);
                // The next slot is set whether or not this one played.
                _nextHorn = _clock + UnityEngine.Random.Range(60f, 240f);
            }
        }
        else _nextHorn = -1f;

        // Horns of the ships you pass near.
        if (NearbyShipHorns.Value)
        {
            // With the horn volume at zero, the ships are still updated, but with a chance of
            // zero.
            var ship = _ships.Update(_clock, listener, HornVolume.Value > 0f ? NearbyShipHornChance.Value : 0f);
            if (ship != null) PlayShipHorn(ship, listener);
        }
    }

    private Vector3 Listener()
    {
        var manager = CameraManagerScript.Instance;
        var camera = manager != null ? manager.MainCamera : null;
        if (camera == null) camera = Camera.main;
        return ListenerPosition(camera != null ? camera.transform.position : Vector3.zero);
    }

    // Seagulls out over the water, else toward the harbour, else ahead of the camera, a little above
    // the horizon: a random stretch of the recording, high-passed less in tests.
    private void PlayGulls(float chance, bool test = false)
    {
        try
        {
            if (!_clips.TryGetValue(GullFile, out var clip)) return;
            // A squared length of 0.5 or less counts as no direction.
            var where = test ? CameraForward()
                : _env.WaterDirection.sqrMagnitude > 0.5f ? _env.WaterDirection
                : _env.HarbourDirection.sqrMagnitude > 0.5f ? _env.HarbourDirection : CameraForward();
            where = UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(-60f, 60f), 0f) * where;
            where.y = UnityEngine.Random.Range(0.1f, 0.5f);
            var length = UnityEngine.Random.Range(5f, 12f);
            // Max keeps the offset at 0 when the clip is shorter than the stretch.
            var offset = UnityEngine.Random.Range(0f, Mathf.Max(0f, clip.length - length));
            // This uses the same split as Set: only a master volume above 1 is applied here, and
            // the part below 1 comes later through the player's volume.
            var gain = GullGain * GullVolume.Value * Mathf.Max(1f, MasterVolume.Value)
                * (test ? 1f : Mathf.Lerp(0.5f, 1f, chance) * UnityEngine.Random.Range(0.6f, 1f));
            var cutoff = test ? 22000f : UnityEngine.Random.Range(8000f, 16000f);
            // Test plays also take a master volume below 1 into account here.
            if (test) gain *= Mathf.Min(MasterVolume.Value, 1f);
            if (_player.PlayOneShot("Seagulls", clip, offset, length, gain, cutoff, where, Listener(),
                test, 0.4f, 1.5f))
                _lastOneShot = $"Seagulls at {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception e) { LogOnce("gulls", "Seagulls failed: " + e.Message); }
    }

    // A distant ship horn: from the harbour when one is near, else out over the water, else ahead of
    // the camera; quieter and duller with distance. Sometimes just the first blast, else the whole
    // recording.
    private void PlayHorn(float chance, bool test = false)
    {
        try
        {
            if (!_clips.TryGetValue(HornFile, out var clip)) return;
            // A harbour counts as near within 5 km and only if its direction is known.
            var nearHarbor = _env.HarbourDistance < 5000f && _env.HarbourDirection.sqrMagnitude > 0.5f;
            var where = test ? CameraForward()
                : nearHarbor ? _env.HarbourDirection
                : _env.WaterDirection.sqrMagnitude > 0.5f ? _env.WaterDirection : CameraForward();
            where = UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(-20f, 20f), 0f) * where;
            // A harbour closer than 300 m is treated as 300 m. With no harbour the horn is placed
            // 1 to 3 km away.
            var distance = test ? 300f : nearHarbor ? Mathf.Max(_env.HarbourDistance, 300f) : UnityEngine.Random.Range(1000f, 3000f);
            // At 300 m frac is 0 and at 5 km it is 1. For example, 2650 m gives 0.5, which means
            // 67.5% gain and a 3250 Hz cutoff.
            var frac = Mathf.InverseLerp(300f, 5000f, distance);
            var gain = HornGain * HornVolume.Value * Mathf.Max(1f, MasterVolume.Value)
                * Mathf.Lerp(1f, 0.35f, frac) * (test ? 1f : Mathf.Lerp(0.7f, 1f, chance));
            var cutoff = Mathf.Lerp(5000f, 1500f, frac);
            // 55% of the time only the first blast (HornFirstBlast) is played.
            var firstBlastOnly = UnityEngine.Random.value < 0.55f;
            var length = firstBlastOnly ? HornFirstBlast : clip.length;
            // As with the gull test, a master volume below 1 is applied here for test plays.
            if (test) gain *= Mathf.Min(MasterVolume.Value, 1f);
            if (_player.PlayOneShot("Ship Horn", clip, 0f, length, gain, cutoff, where, Listener(),
                test, 0.05f, firstBlastOnly ? 1.5f : 2f))
                _lastOneShot = $"Ship horn{(nearHarbor && !test ? " from " + _env.Harbour : "")} at {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception e) { LogOnce("horn", "Ship horn failed: " + e.Message); }
    }

    // The horn of one ship you're passing near, from the ship itself: lower and longer for big
    // ships, a short higher toot for small ones, louder for bigger ships and heard further.
    private void PlayShipHorn(NearbyShips.Ship ship, Vector3 listener)
    {
        try
        {
            if (!_clips.TryGetValue(HornFile, out var clip) || ship.Transform == null) return;
            // Ship length sets loudness and range: from 20 m long (frac 0) to 300 m long (frac 1).
            var frac = Mathf.InverseLerp(20f, 300f, ship.Length);
            var small = ship.Length < NearbyShips.SmallBoat;
            // Small boats run from 1.6 at 8 m to 1.3 at 60 m. Bigger ships run from 1.15 at 60 m
            // to 0.72 at 330 m, so the pitch drops as the length crosses 60 m.
            var pitch = small ? Mathf.Lerp(1.6f, 1.3f, Mathf.InverseLerp(8f, NearbyShips.SmallBoat, ship.Length))
                : Mathf.Lerp(1.15f, 0.72f, Mathf.InverseLerp(NearbyShips.SmallBoat, 330f, ship.Length));
            pitch *= UnityEngine.Random.Range(0.97f, 1.03f);
            // Small boats play a part of the first blast; the rest the first blast or the whole recording.
            var firstBlastOnly = small || UnityEngine.Random.value < 0.5f;
            // Small boats play 3.5 s up to the whole first blast.
            var length = small ? UnityEngine.Random.Range(3.5f, HornFirstBlast) : firstBlastOnly ? HornFirstBlast : clip.length;
            var gain = HornGain * HornVolume.Value * Mathf.Max(1f, MasterVolume.Value)
                * Mathf.Lerp(0.7f, 1.1f, frac) * Mathf.Lerp(1f, _speedFactor, 0.5f)
                * UnityEngine.Random.Range(0.85f, 1f);
            // The range handed to the player grows from 60 to 350 with the ship's length.
            var range = Mathf.Lerp(60f, 350f, frac);
            var attack = small && length < HornFirstBlast ? 0.8f : firstBlastOnly ? 1.5f : 2f;
            if (_player.PlayAtShip("Ship Horn (nearby)", clip, 0f, length, gain, pitch, ship.Transform, ship.HornOffset, range,
                listener, 0.05f, attack))
            {
                var at = DateTime.Now.ToString("HH:mm:ss");
                _lastShipHorn = $"{ship.Name}, {Km(ship.Distance)} away, at {at}";
                _lastOneShot = $"Horn from {ship.Name} at {at}";
                // This only pushes back a distant horn that is already scheduled, since -1 means
                // none is.
                if (_nextHorn >= 0f) _nextHorn = Mathf.Max(_nextHorn, _clock + 30f);   // no distant horn right on top of it
                if (DebugLog.Value)
                    Log.LogInfo($"Ship horn: {ship.Name} ({ship.Length:0} m long) {ship.Distance:0} m away, pitch {pitch:0.00}, "
                        + $"{length / pitch:0.0} s, volume {gain:0.00}.");
            }
        }
        catch (Exception e) { LogOnce("shiphorn", "Nearby ship horn failed: " + e.Message); }
    }

    // Where the camera looks, flattened onto the horizon.
    private static Vector3 CameraForward()
    {
        var manager = CameraManagerScript.Instance;
        var camera = manager != null ? manager.MainCamera : null;
        if (camera == null) camera = Camera.main;
        var forward = camera != null ? camera.transform.forward : Vector3.forward;
        forward.y = 0f;
        return forward.sqrMagnitude > 1e-4f ? forward.normalized : Vector3.forward;   // straight ahead when looking straight up or down
    }

    private void LogDebug()
    {
        // The debug line is written at most once every 10 s.
        if (!DebugLog.Value || Time.unscaledTime < _nextDebugLog) return;
        _nextDebugLog = Time.unscaledTime + 10f;
        var bits = new List<string>();
        for (var i = 0; i < AmbiencePlayer.BedCount; i++)
        {
            var want = _player.Target((Bed)i);
            if (want > 0.005f || _player.Current((Bed)i) > 0.005f)
                bits.Add($"{BedNames[i]} {_player.Current((Bed)i) * 100f:0}%->{want * 100f:0}% ({_why[i]})");
        }
        Log.LogInfo($"{_state}: {(bits.Count > 0 ? string.Join("; ", bits) : "nothing")}. "
            + $"AGL {_env.HeightAboveGround:0} m, {(_env.OverWater ? "water" : "land")}, shore {_env.ShoreDistance:0} m, "
            + $"water {_env.WaterFraction * 100f:0}%, urban {_env.Urban:0.00}, runway {_env.RunwayDistance:0} m, "
            + $"harbour {_env.HarbourDistance:0} m, night {_env.Night:0.00}, storm {_env.Storm:0.00}, cloud fade {_env.CloudFade:0.00}, "
            + $"wind {_env.WindSpeed:0.0} m/s, altitude {_env.Altitude:0} m, prominence {_env.Prominence:0} m, airspeed {_airspeed:0} m/s, "
            + $"storm wind {_stormWind ?? "none"}, "
            + $"cockpit {_muffle:0.00}, speed factor {_speedFactor:0.00}, gulls {_gullChance:0.00}, horn {_hornChance:0.00}.");
    }

    private void OnDestroy()
    {
        _player?.StopAll();
    }
}
