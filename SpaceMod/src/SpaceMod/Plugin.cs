/*
 * Binds the space-sky, jet flame-out and gravity options, installs the sky and Harmony patches,
 * then recomputes the flight state on every frame. Each frame it works out the camera altitude, a
 * smoothed 0 to 1 space factor, the air density ratio, the flame-out messages and the
 * altitude-scaled gravity. It exposes SpaceFactor, CameraAltitude and MainCamera as statics for
 * other code. EnginePatches writes LocalFlameoutTime. Status turns this state into read-only rows
 * for the mod menu through the BrasaTorStatus delegate.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SpaceMod;

[BepInPlugin(Guid, "Space", "0.2.3")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id in Awake.
    /// </summary>
    public const string Guid = "jalteria.sp2.space";
    public const string BrasaTorTab = "Space";

    /// <summary>Standard air density at sea level, kg/m^3.</summary>
    private const float SeaLevelDensity = 1.225f;

    /// <summary>
    /// Assigned first thing in Awake; until then it holds null.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// Bound in Awake and read live on every use, so a menu change takes effect on the next frame
    /// or physics step.
    /// </summary>
    internal static ConfigEntry<bool> SkyEnabled = null!;
    internal static ConfigEntry<float> StartAltitude = null!;
    internal static ConfigEntry<float> FullAltitude = null!;
    internal static ConfigEntry<float> NightSky = null!;
    internal static ConfigEntry<float> StarBrightness = null!;

    internal static ConfigEntry<bool> JetFlameout = null!;
    /// <summary>
    /// With the defaults of 26000 and 2000, jets cut out at or above 26 km and relight only below
    /// 24 km, because EnginePatches keeps the previous state in the band between.
    /// </summary>
    internal static ConfigEntry<float> FlameoutAltitude = null!;
    internal static ConfigEntry<float> RelightMargin = null!;
    internal static ConfigEntry<bool> FlameoutMessages = null!;

    internal static ConfigEntry<bool> GravityFalloff = null!;
    internal static ConfigEntry<float> PlanetRadiusKm = null!;

    /// <summary>0 = in the atmosphere ... 1 = fully in space. Updated every frame.</summary>
    internal static float SpaceFactor;
    /// <summary>
    /// Metres above sea level, written by Update and shown in km by Status; it keeps its last value
    /// outside flight.
    /// </summary>
    internal static float CameraAltitude;
    /// <summary>
    /// Null whenever no flight scene or camera exists.
    /// </summary>
    internal static Camera? MainCamera;

    /// <summary>
    /// Set when the flame-out message has been handled, so each flame-out and each relight is
    /// announced only once per transition.
    /// </summary>
    private bool _announcedFlameout;

    private void Awake()
    {
        Log = Logger;
        // Routes LogOnce and patch-skip warnings to this plugin's log source instead of a source
        // named after the assembly.
        Valdaren.Shared.SharedLog.Source = Log;
        // BrasaTorStatus reads status through this instance.
        _instance = this;

        SkyEnabled = Config.Bind("Sky", "Enabled", true,
            new ConfigDescription("As you climb out of the atmosphere the sky turns into the game's night sky "
                + "(dark, with stars) while the sun and lighting stay as they are.",
                null,
                new object[] { "valdaren:label=Space Sky" }));

        StartAltitude = Config.Bind("Sky", "StartAltitude", 18000f,
            new ConfigDescription("Altitude (above sea level) where the sky starts to turn into the night sky.",
                new AcceptableValueRange<float>(5000f, 60000f),
                new object[] { "valdaren:label=Start Altitude", "valdaren:unit= m", "valdaren:step=500" }));

        // This range overlaps StartAltitude's range, so Full can be configured below Start; Update
        // guards against that.
        FullAltitude = Config.Bind("Sky", "FullAltitude", 30000f,
            new ConfigDescription("Altitude where the sky is fully the night sky (the game's atmosphere ends at 30 km).",
                new AcceptableValueRange<float>(6000f, 80000f),
                new object[] { "valdaren:label=Full Space Altitude", "valdaren:unit= m", "valdaren:step=500" }));

        NightSky = Config.Bind("Sky", "NightSky", 1f,
            new ConfigDescription("How close the sky gets to the game's own night sky at the full altitude.",
                new AcceptableValueRange<float>(0f, 1f),
                new object[] { "valdaren:label=Night Sky Amount", "valdaren:percent", "valdaren:step=0.05" }));

        StarBrightness = Config.Bind("Sky", "Stars", 1f,
            new ConfigDescription("Star brightness in space, relative to the game's night sky.",
                new AcceptableValueRange<float>(0f, 3f),
                new object[] { "valdaren:label=Star Brightness", "valdaren:step=0.1" }));

        JetFlameout = Config.Bind("Engines", "JetFlameout", true,
            new ConfigDescription("Air-breathing jet engines flame out above the flame-out altitude and relight on the "
                + "way down. Engines that don't need air (rocket-style engines) keep working. Only crafts your game "
                + "simulates: yours, and AI crafts you host.",
                null,
                new object[] { "valdaren:label=Jet Flame-out" }));

        FlameoutAltitude = Config.Bind("Engines", "FlameoutAltitude", 26000f,
            new ConfigDescription("Altitude where jets flame out. Jet thrust already fades with air pressure on its way "
                + "to zero at 30 km.",
                new AcceptableValueRange<float>(10000f, 30000f),
                new object[] { "valdaren:label=Flame-out Altitude", "valdaren:unit= m", "valdaren:step=500" }));

        RelightMargin = Config.Bind("Engines", "RelightMargin", 2000f,
            new ConfigDescription("Jets relight this far below the flame-out altitude.",
                new AcceptableValueRange<float>(0f, 10000f),
                new object[] { "valdaren:label=Relight Below By", "valdaren:unit= m", "valdaren:step=250" }));

        FlameoutMessages = Config.Bind("Engines", "Messages", true,
            new ConfigDescription("Show a message when your jets flame out or relight.",
                null,
                new object[] { "valdaren:label=Flame-out Messages" }));

        GravityFalloff = Config.Bind("Gravity", "GravityFalloff", false,
            new ConfigDescription("Gravity weakens with altitude (inverse square). Single player, or hosting with "
                + "nobody else connected: gravity is global, so it goes back to normal as soon as another player is in the game.",
                null,
                new object[] { "valdaren:label=Gravity Falloff" }));

        PlanetRadiusKm = Config.Bind("Gravity", "PlanetRadiusKm", 6371f,
            new ConfigDescription("Planet radius used for the falloff. Earth (6371 km) gives about 1% less gravity at "
                + "30 km; a small planet (e.g. 600 km) makes the effect obvious.",
                new AcceptableValueRange<float>(100f, 6371f),
                new object[] { "valdaren:label=Planet Radius", "valdaren:unit= km", "valdaren:step=50" }));

        SkyPatches.Install();
        // Patch classes whose targets no longer match are logged and skipped, so the rest of the
        // plugin still loads.
        Valdaren.Shared.Patching.PatchAll(new Harmony(Guid), typeof(Plugin).Assembly);
        Log.LogInfo("Space 0.2.3 loaded.");
    }

    /// <summary>
    /// Read-only values for the valdaren mod menu's Space tab, read through <see cref="BrasaTorStatus"/>.
    /// Nothing is written to the game from here.
    /// </summary>
    private System.Collections.Generic.IEnumerable<(string Label, string Value)> Status()
    {
        var flight = Assets.Scripts.Flight.FlightSceneScript.Instance;
        if (flight == null)
        {
            // Outside flight the tab shows only this single row.
            return new[] { ("State", "Not in flight") };
        }

        // With SpaceFactor at 0.5 this reads roughly "Leaving the atmosphere (50 %)"; exactly 0
        // and 1 get fixed labels.
        var state = SpaceFactor <= 0f ? "Atmosphere"
            : SpaceFactor >= 1f ? "In space"
                : $"Leaving the atmosphere ({SpaceFactor:P0})";
        // Shows "Flamed out" only while an engine patch has suppressed a jet within the last
        // second, so it drops back to Running about a second after a relight.
        var engines = !JetFlameout.Value ? "Flame-out off"
            : UnityEngine.Time.time - LocalFlameoutTime < 1f ? "Flamed out"
                : "Running";

        // Density is shown as a fraction of sea level; for example, 0.306 / 1.225 gives 25.0%.
        return new[]
        {
            ("Altitude", $"{CameraAltitude / 1000f:0.0} km"),
            ("Air Density", _density <= 0f ? "0% (vacuum)" : $"{_density:P1}"),
            ("State", state),
            ("Jet Engines", engines),
            ("Gravity", _gravityStatus),
        };
    }

    /// <summary>
    /// Starting at -10 means Time.time minus this is at least 1 from the first frame, so nothing
    /// reads as recently flamed out.
    /// </summary>
    internal static float LocalFlameoutTime = -10f;
    /// <summary>
    /// The tab shows 100% density until the first in-flight Update replaces this value.
    /// </summary>
    private float _density = 1f;

    /// <summary>Read by the valdaren mod menu: <c>() =&gt; _instance?.Status()</c>, not enumerated until a tab needs it.</summary>
    public static System.Func<System.Collections.Generic.IEnumerable<(string Label, string Value)>> BrasaTorStatus = () => _instance?.Status() ?? System.Array.Empty<(string, string)>();
    /// <summary>
    /// Set in Awake; while it is null, BrasaTorStatus yields an empty sequence.
    /// </summary>
    private static Plugin? _instance;
    private string _gravityStatus = "Off";

    private void Update()
    {
        try
        {
            var scene = Assets.Scripts.Flight.FlightSceneScript.Instance;
            var camera = scene?.CameraScript?.MainCamera;
            MainCamera = camera;

            var world = Assets.Scripts.GameWorld.Instance;
            // Leaving flight clears the space factor and hands gravity back, so the game's own
            // value is restored outside flight.
            if (scene == null || camera == null || world == null)
            {
                SpaceFactor = 0f;
                ReleaseGravity();
                return;
            }

            // Camera height above sea level.
            var seaLevel = world.SeaLevel.GetValueOrDefault();
            // Adding the floating-origin offset turns the shifted world position into a true
            // height; for example, y 500 + offset 20000 - sea level 0 = 20500 m.
            CameraAltitude = camera.transform.position.y + world.FloatingOriginOffset.y - seaLevel;

            var start = StartAltitude.Value;
            // Keeps the blend range at least 100 m wide and never inverted; for example, Start
            // 18000 with Full 6000 becomes 18000 to 18100.
            var full = Mathf.Max(FullAltitude.Value, start + 100f);
            // With the defaults at 21000 m, InverseLerp gives 0.25 and SmoothStep gives 3t²-2t³ =
            // 0.156, so the change eases in rather than starting linearly.
            SpaceFactor = SkyEnabled.Value
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, full, CameraAltitude))
                : 0f;

            // The craft's altitude, else the player's height above sea level, else the camera's.
            var player = scene.LocalPlayer;
            var craft = player?.Aircraft;
            var altitude = craft != null
                ? craft.Altitude
                : player != null ? player.GlobalPosition.y - seaLevel : CameraAltitude;

            // The sample is divided by 1.225 kg/m³, so 1 means sea-level air; with no craft, the
            // atmosphere is sampled at the player's or the camera's altitude.
            _density = craft != null
                ? craft.AtmosphereSample.AirDensity / SeaLevelDensity
                : Assets.Scripts.Flight.Simulation.Atmosphere.SampleAltitude(altitude).AirDensity / SeaLevelDensity;
            UpdateFlameoutMessages(scene, craft);

            UpdateGravity(scene, altitude);
        }
        catch (System.Exception e) { LogOnce("update", e); }
    }

    /// <summary>
    /// Announces the transitions of the local craft's flame-out hysteresis state as on-screen
    /// messages.
    /// </summary>
    private void UpdateFlameoutMessages(Assets.Scripts.Flight.FlightSceneScript scene, Assets.Scripts.Craft.AircraftScript? craft)
    {
        if (craft == null || !JetFlameout.Value)
        {
            // Clearing the flag with no craft or with the feature off means the next flame-out is
            // announced afresh.
            _announcedFlameout = false;
            return;
        }

        // Requires both the altitude state and a suppression within the last second, so a craft
        // above the altitude with no jet actually cut by a patch gets no message.
        if (EnginePatches.IsFlamedOut(craft) && UnityEngine.Time.time - LocalFlameoutTime < 1f && !_announcedFlameout)
        {
            _announcedFlameout = true;
            if (FlameoutMessages.Value)
            {
                scene.FlightUI?.ShowMessage("Jet engines flamed out: the air is too thin up here.", 4f, false);
            }
        }
        else if (_announcedFlameout && !EnginePatches.IsFlamedOut(craft))
        {
            // Relight is announced only after a flame-out was, and once the craft drops below the
            // relight altitude.
            _announcedFlameout = false;
            if (FlameoutMessages.Value)
            {
                scene.FlightUI?.ShowMessage("Jet engines relit.", 3f, false);
            }
        }
    }

    // --- Gravity falloff -------------------------------------------------------
    //
    // The game changes Physics.gravity itself and reads it right back, so the base has to be inferred: gravity we
    // wrote is remembered, and finding it changed means the game changed it, which becomes the new base. Gravity is
    // global, hence single player only: while another player is connected it stays at ground level (decided in
    // Session).
    //
    private bool _gravityOwned;
    /// <summary>
    /// The game's gravity without the altitude effect; it is re-inferred whenever the game
    /// overwrites this plugin's value.
    /// </summary>
    private Vector3 _baseGravity;
    /// <summary>
    /// The exact vector last assigned; finding Physics.gravity still equal to it means the game has
    /// not touched gravity since.
    /// </summary>
    private Vector3 _gravityWritten;
    /// <summary>
    /// The factor last applied, used to divide it back out of a game-changed value; it is 1 while
    /// not owned.
    /// </summary>
    private float _scaleWritten = 1f;

    private void UpdateGravity(Assets.Scripts.Flight.FlightSceneScript scene, float altitude)
    {
        // HostAlone is false whenever it cannot be determined, so in doubt gravity goes back to
        // normal.
        if (!GravityFalloff.Value || !Valdaren.Shared.Session.HostAlone)
        {
            ReleaseGravity();
            _gravityStatus = GravityFalloff.Value ? "Normal (other players in the game)" : "Normal";
            return;
        }

        // A squared difference above 1e-6 (about 0.001 m/s²) counts as a change made by the game.
        var current = Physics.gravity;
        if (!_gravityOwned)
        {
            // The first frame of ownership takes the current gravity, unscaled, as the base.
            _baseGravity = current;
            _gravityOwned = true;
        }
        else if ((current - _gravityWritten).sqrMagnitude > 1e-6f)
        {
            // The game changed gravity itself: its value, without this altitude effect, is the new base.
            _baseGravity = _scaleWritten > 1e-4f ? current / _scaleWritten : current;
        }

        var radius = PlanetRadiusKm.Value * 1000f;
        // Inverse square: at 30 km, Earth's 6371 km gives (6371/6401)² ≈ 0.9906, and a 600 km
        // radius gives (600/630)² ≈ 0.907; a negative altitude is clamped to 0, so gravity never
        // grows above the base.
        var factor = radius / (radius + Mathf.Max(altitude, 0f));
        var scale = factor * factor;

        _gravityWritten = _baseGravity * scale;
        _scaleWritten = scale;
        Physics.gravity = _gravityWritten;

        // For example, a base of 9.81 at scale 0.9906 shows "99.1 % (9.72 m/s²)".
        _gravityStatus = $"{scale:P1} ({_baseGravity.magnitude * scale:0.00} m/s²)";
    }

    /// <summary>
    /// Restores the game's gravity and gives up ownership; it is called every frame outside flight.
    /// </summary>
    private void ReleaseGravity()
    {
        // When not owned this returns at once, so repeated calls leave Physics.gravity alone.
        if (!_gravityOwned) return;

        var current = Physics.gravity;
        // Put back the game's own value if it changed gravity while we were off; otherwise the undisturbed base.
        Physics.gravity = (current - _gravityWritten).sqrMagnitude <= 1e-6f
            ? _baseGravity
            : _scaleWritten > 1e-4f ? current / _scaleWritten : current;
        // Dropping ownership makes the next UpdateGravity re-read the base from the current
        // Physics.gravity.
        _gravityOwned = false;
        _scaleWritten = 1f;
    }

    private void OnDestroy()
    {
        SkyPatches.Uninstall();
        // Restores unscaled gravity when the plugin is unloaded.
        ReleaseGravity();
    }

    internal static void LogOnce(string key, System.Exception e)
    {
        // The key is fixed per call site, so each site logs only its first exception for the life
        // of the process, whatever later errors occur.
        Valdaren.Shared.SharedLog.Once(key, $"[{key}] {e}", LogLevel.Error);
    }
}
