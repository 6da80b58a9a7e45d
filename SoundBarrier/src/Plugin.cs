/*
 * Adds vapor cones and sonic booms to crafts in the flight scene, running once per frame from
 * LateUpdate through Tick. Each frame it rescans for crafts once a second and adds the local
 * player's craft at once. For every tracked craft it runs Sample for speed against the local speed
 * of sound, then UpdateVapor, then UpdateShockCone. Dead entries are then purged, and the
 * own-craft boom, the debug log and the shared BoomPlayer run last. State lives in the _crafts
 * dictionary keyed by AircraftScript, and settings are static config entries read on every use. A
 * change of flight scene wipes all craft state through ClearAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using Assets.Scripts.Flight.Simulation;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace SoundBarrier
{
    /// <summary>
    /// Sound barrier effects: a vapor cone around crafts near Mach 1 (strongest at Mach 1 and in the
    /// humid air below about 2 km) and a sonic boom when a supersonic craft's shock cone passes the
    /// camera - your own, the AI's and other players'. Your own craft breaking Mach 1 plays a boom
    /// as well, muffled in cockpit view. Everything is local to you.
    /// </summary>
    [BepInPlugin(Guid, "Sound Barrier", "0.2.4")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "jalteria.sp2.soundbarrier";

        /// <summary>
        /// Display name of the category in Gravity Menu's UI menu.
        /// </summary>
        public const string BrasaTorTab = "Sound Barrier";

        // Beyond this distance between the camera and your own craft the view counts as external.
        private const float CameraAttachedDistance = 300f;

        // Supersonic enter / exit thresholds - apart for hysteresis so a craft near Mach 1 doesn't
        // flap in and out of the boom effects.
        private const float SupersonicEnter = 1f;
        /// <summary>
        /// Once a craft counts as supersonic it stays so until Mach falls below 0.98, so a craft
        /// hovering at Mach 0.99 doesn't toggle.
        /// </summary>
        private const float SupersonicExit = 0.98f;
        /// <summary>
        /// The own craft must drop below Mach 0.97 before UpdateOwnBoom will fire another crossing
        /// boom.
        /// </summary>
        private const float ThumpRearmMach = 0.97f;
        /// <summary>
        /// Minimum gap, in Time.time seconds, between two shock-cone booms from the same craft.
        /// </summary>
        private const float BoomCooldownPerCraft = 6f;
        /// <summary>
        /// Minimum gap, in Time.time seconds, between own-craft crossing booms, measured from
        /// _lastThump.
        /// </summary>
        private const float ThumpCooldown = 5f;

        internal static ManualLogSource Log;

        // Settings
        internal static ConfigEntry<bool> VaporEnabled, BoomEnabled, CockpitThump, OtherCrafts;
        internal static ConfigEntry<float> VaporIntensity, BoomVolume, MaxDistanceKm;
        internal static ConfigEntry<bool> ShowConeWhileAdjusting;
        internal static ConfigEntry<float> VaporOffsetForward, VaporOffsetUp, VaporOffsetRight;
        internal static ConfigEntry<bool> DebugLog;

        // Per-craft state
        sealed class CraftState
        {
            public AircraftScript Craft;
            /// <summary>
            /// Set when the craft is gone, not flying or its update threw; Tick removes such
            /// entries only after the loop has finished enumerating.
            /// </summary>
            public bool Dead;

            /// <summary>
            /// Previous GlobalPosition and a smoothed position-derived velocity, used in Sample
            /// when the game's own velocity can't be used.
            /// </summary>
            public Vector3 LastAbsPosition;
            public Vector3 DiffVelocity;
            public bool HasLastPosition;

            /// <summary>
            /// Velocity picked by Sample for this frame; Mach is its magnitude divided by
            /// SpeedOfSound.
            /// </summary>
            public Vector3 Velocity;
            public float Mach, SpeedOfSound, Altitude, AirDensity;
            public bool Supersonic;

            /// <summary>
            /// Tracked is false on the first frame a craft becomes audible, so stale WasInside
            /// values can't trigger a boom; WasInside gives edge detection and WasSupersonic picks
            /// the boom delay.
            /// </summary>
            public bool Tracked, WasInside, WasSupersonic;
            /// <summary>
            /// Starts far in the past so the first boom passes the cooldown check.
            /// </summary>
            public float LastBoom = -999f;

            /// <summary>
            /// Created lazily by UpdateVapor; VaporTarget is kept for the debug log.
            /// </summary>
            public VaporCone Vapor;
            public float VaporTarget;
        }

        /// <summary>
        /// Set at the end of Awake; the static hooks reach instance state through it and do nothing
        /// or return nothing while it is null.
        /// </summary>
        private static Plugin _instance;

        /// <summary>
        /// Last scene seen by Tick; any change, including to null, triggers ClearAll.
        /// </summary>
        private FlightSceneScript _scene;
        private GameObject _root;
        private BoomPlayer _boom;
        private readonly Dictionary<AircraftScript, CraftState> _crafts = new Dictionary<AircraftScript, CraftState>();
        /// <summary>
        /// Reused buffer of keys to delete, because _crafts can't be modified while it is being
        /// enumerated.
        /// </summary>
        private readonly List<AircraftScript> _remove = new List<AircraftScript>();
        private float _nextScan;
        /// <summary>
        /// _own is the local player's craft state for the current frame, or null when it wasn't
        /// found this frame; _ownCraft is the last seen own craft, compared each frame to spot a
        /// switch.
        /// </summary>
        private CraftState _own;
        private AircraftScript _ownCraft;
        /// <summary>
        /// True once the own craft has been below ThumpRearmMach; consumed by the next Mach 1
        /// crossing.
        /// </summary>
        private bool _thumpArmed;
        private float _lastThump = -999f;
        /// <summary>
        /// One counter shared by frame and per-craft failures, so at most ten errors are logged in
        /// total.
        /// </summary>
        private int _errorCount;
        private float _nextMachLog;
        /// <summary>
        /// Once true, no new vapor cones are created for the rest of the session.
        /// </summary>
        private bool _vaporBroken;

        enum View { Cockpit, Chase, External }

        /// <summary>Removes a legacy key from the .cfg file (left behind where this mod renamed or moved a setting).</summary>
        void DropOldKey(string section, string key)
        {
            // The raw file text is searched first for a line that begins with the key followed by
            // "=", so nothing is written when the key is absent.
            try
            {
                string path = Config.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
                if (!Regex.IsMatch(System.IO.File.ReadAllText(path), "^\\s*" + key + "\\s*=", RegexOptions.Multiline)) return;
                // Binding registers the key so Remove has an entry to drop, and Save then rewrites
                // the file.
                var def = new ConfigDefinition(section, key);
                Config.Bind(def, false, new ConfigDescription("Old setting."));
                Config.Remove(def);
                Config.Save();
            }
            catch (Exception e)
            {
                Log?.LogWarning("Couldn't remove the old " + key + " setting: " + e.Message);
            }
        }

        /// <summary>
        /// Binds every setting and drops the old keys. Then it creates the persistent root and the
        /// BoomPlayer, loads the boom sound and publishes _instance.
        /// </summary>
        void Awake()
        {
            Log = Logger;

            VaporEnabled = Config.Bind("Vapor Cone", "Enabled", true,
                "Show a vapor cone around crafts flying close to Mach 1 (about Mach 0.9-1.15).");
            VaporIntensity = Config.Bind("Vapor Cone", "Intensity", 1.0f, new ConfigDescription(
                "How thick the vapor cone is. It's always strongest at Mach 1 and in the humid air below about 2 km.",
                new AcceptableValueRange<float>(0f, 2f),
                "valdaren:label=Vapor Intensity", "valdaren:percent", "valdaren:step=0.05"));
            VaporOffsetForward = Config.Bind("Vapor Cone", "VaporOffsetForward", 0f, new ConfigDescription(
                "Moves the vapor cone along the craft's forward axis, in metres (positive = towards the nose). 0 keeps the default placement. Applies to every craft.",
                new AcceptableValueRange<float>(-20f, 20f),
                "valdaren:label=Cone Forward/Back", "valdaren:unit= m", "valdaren:step=0.5"));
            VaporOffsetUp = Config.Bind("Vapor Cone", "VaporOffsetUp", 0f, new ConfigDescription(
                "Moves the vapor cone along the craft's up axis, in metres (positive = up). 0 keeps the default placement. Applies to every craft.",
                new AcceptableValueRange<float>(-10f, 10f),
                "valdaren:label=Cone Up/Down", "valdaren:unit= m", "valdaren:step=0.5"));
            VaporOffsetRight = Config.Bind("Vapor Cone", "VaporOffsetRight", 0f, new ConfigDescription(
                "Moves the vapor cone along the craft's right axis, in metres (positive = to the right, negative = left). 0 keeps the default placement. Applies to every craft.",
                new AcceptableValueRange<float>(-10f, 10f),
                "valdaren:label=Cone Left/Right", "valdaren:unit= m", "valdaren:step=0.5"));
            ShowConeWhileAdjusting = Config.Bind("Vapor Cone", "ShowConeWhileAdjusting", false,
                new ConfigDescription(
                    "Keeps the vapor cone on your own craft at full strength at any speed, so you can line up the position sliders above. Turn it off when you're done. Local visual only.",
                    null, "valdaren:label=Show Cone (for adjusting)"));
            DropOldKey("Debug", "AlwaysShowVapor");

            BoomEnabled = Config.Bind("Sonic Boom", "Enabled", true,
                "Play a sonic boom when a supersonic craft's shock cone passes the camera.");
            BoomVolume = Config.Bind("Sonic Boom", "Volume", 1.5f, new ConfigDescription(
                "Sonic boom volume. 100% is the sound at full scale; above that it's amplified with a soft limiter.",
                new AcceptableValueRange<float>(0f, 3f),
                "valdaren:label=Boom Volume", "valdaren:percent", "valdaren:step=0.05"));
            CockpitThump = Config.Bind("Sonic Boom", "CockpitThump", true,
                new ConfigDescription(
                    "In cockpit view, your own craft breaking the sound barrier plays a muffled thump. Off: the full boom plays instead. (Chase view always plays the full boom.)",
                    null, "valdaren:label=Muffled in Cockpit"));
            OtherCrafts = Config.Bind("Other Crafts", "ApplyToOtherCrafts", true,
                new ConfigDescription(
                    "Also show vapor cones and play booms for AI and other players' crafts (local effect only).",
                    null, "valdaren:label=Apply to Other Crafts"));
            MaxDistanceKm = Config.Bind("Other Crafts", "MaxDistanceKm", 5.0f, new ConfigDescription(
                "Other crafts' vapor cones and booms only within this distance of the camera.",
                new AcceptableValueRange<float>(0.5f, 20f),
                "valdaren:label=Max Distance", "valdaren:unit= km", "valdaren:step=0.5"));
            DebugLog = Config.Bind("Debug", "MachLog", false,
                new ConfigDescription(
                    "Write your Mach number, vapor strength and view to the BepInEx log every few seconds above Mach 0.8.",
                    null, "valdaren:label=Debug Log"));
            DropOldKey("Debug", "DebugLog");

            // Survives scene loads and parents the BoomPlayer and every VaporCone; ClearAll
            // destroys cones but keeps this root.
            _root = new GameObject("SoundBarrier");
            DontDestroyOnLoad(_root);
            _boom = new BoomPlayer(_root.transform);

            // A failed load only logs: the player stays unloaded and the status row reports the
            // sound as missing.
            try
            {
                // Info.Location is the plugin DLL path; a null directory falls back to "", giving
                // a relative data path.
                string path = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(Info.Location) ?? "", "data", "sonicboom.wav");
                float[] samples = WavLoader.Load(path, out int channels, out int rate);
                _boom.SetSamples(samples, channels, rate);
                // Peak in dBFS is 20·log10(peak), floored at 1e-6 (-120 dBFS); a peak of 0.5 logs
                // as -6.0 dBFS.
                Log.LogInfo($"Loaded {path} ({_boom.Length:0.0} s, {channels} ch, {rate} Hz, " +
                            $"peak {20 * Mathf.Log10(Mathf.Max(_boom.OriginalPeak, 1e-6f)):0.0} dBFS, normalised).");
            }
            catch (Exception e)
            {
                Log.LogError("Couldn't load the sonic boom sound (data/sonicboom.wav next to the DLL): " + e.Message);
            }

            // Assigned even when the sound failed to load, so the status rows and the Test Boom
            // action still work.
            _instance = this;
            Log.LogInfo("Sound Barrier 0.2.4 loaded.");
        }

        // Vapor offset sliders: any craft, local effect only (player-chosen placement; not gameplay).
        // Read at every use from the config entries, clamped to a sane range, so a drag works on a
        // running game with no refresh call needed.
        internal static float OffsetForward() => Safe(VaporOffsetForward, 20f);
        internal static float OffsetUp() => Safe(VaporOffsetUp, 10f);
        internal static float OffsetRight() => Safe(VaporOffsetRight, 10f);

        /// <summary>
        /// A missing entry reads as 0 and NaN or infinity becomes 0; the value is then clamped, so
        /// 25 with a limit of 20 returns 20.
        /// </summary>
        private static float Safe(ConfigEntry<float> entry, float limit)
        {
            float v = entry != null ? entry.Value : 0f;
            if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
            return Mathf.Clamp(v, -limit, limit);
        }

        // Gravity Menu hooks: status readouts (Mach number, speed of sound at your altitude, vapor
        // cone strength, boom sound) and a Test Boom button.
        public static Func<IEnumerable<(string Name, string Value)>> BrasaTorStatus =>
            () => _instance?.StatusRows() ?? Enumerable.Empty<(string, string)>();

        /// <summary>
        /// Test Boom plays the unmuffled 2D boom at the configured volume with a 22000 Hz cutoff,
        /// the same call UpdateOwnBoom uses outside the muffled cockpit case.
        /// </summary>
        public static IEnumerable<(string Name, Action Action)> BrasaTorActions => new[]
        {
            ("Test Boom", (Action)(() => _instance?._boom?.Play2D(BoomVolume.Value, 22000f))),
        };

        /// <summary>
        /// Shows dashes until an own craft has been seen this frame. Speed of sound is shown in m/s
        /// and km/h (340 m/s → 1224 km/h) with altitude floored at 0.
        /// </summary>
        private IEnumerable<(string, string)> StatusRows()
        {
            var rows = new List<(string, string)>();
            if (_own == null)
            {
                rows.Add(("Mach", "—"));
                rows.Add(("Speed of Sound", "—"));
            }
            else
            {
                rows.Add(("Mach", _own.Mach.ToString("0.00")));
                rows.Add(("Speed of Sound",
                         $"{_own.SpeedOfSound:0} m/s ({_own.SpeedOfSound * 3.6f:0} km/h) at {Mathf.Max(0f, _own.Altitude):0} m"));
                rows.Add(("Vapor Cone", $"{(_own.Vapor?.Current ?? 0f) * 100f:0}%"));
            }
            rows.Add(("Boom Sound", _boom != null && _boom.Loaded ? "Loaded" : "Missing (data/sonicboom.wav)"));
            return rows;
        }

        /// <summary>
        /// Wraps Tick so one exception doesn't stop later frames from running; only the first ten
        /// failures are logged.
        /// </summary>
        void LateUpdate()
        {
            try { Tick(); }
            catch (Exception e) { if (_errorCount++ < 10) Log.LogError($"Update failed: {e}"); }
        }

        // MAIN ------------------------------------------------------------------------------------

        void Tick()
        {
            FlightSceneScript scene = FlightSceneScript.Instance;
            if (scene != _scene) { ClearAll(); _scene = scene; }
            // No flight scene: clear the own reference so the status rows fall back to dashes.
            if (scene == null) { _own = null; return; }

            bool paused = PauseManager.Paused;
            float dt = Time.deltaTime;
            // Passes pause state to the player every frame, including frames where the rest of the
            // update is skipped while paused.
            _boom.SetPaused(paused);

            AircraftScript own = scene.LocalPlayer?.Aircraft;
            // Switching craft disarms the crossing boom, so jumping into a craft already above
            // Mach 1 stays silent until it slows below Mach 0.97.
            if (own != _ownCraft) { _ownCraft = own; _thumpArmed = false; }

            // Uses unscaled time so the once-a-second rescan keeps going while time scale is zero.
            if (Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + 1.0f; Scan(); }
            // The own craft is added at once rather than waiting up to a second for the next scan.
            if (own != null && !_crafts.ContainsKey(own))
                _crafts[own] = new CraftState { Craft = own };

            // Falls back to Camera.main; with no camera at all, distances are 0 and booms are off.
            Camera cam = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.MainCamera : null;
            if (cam == null) cam = Camera.main;
            bool haveCam = cam != null;
            Vector3 camPos = haveCam ? cam.transform.position : Vector3.zero;
            // The slider is in km, so the default 5 becomes 5000 m.
            float maxDist = MaxDistanceKm.Value * 1000f;

            float ownDist = 0f;
            // Reset each frame; if the own craft isn't processed, view stays External and the
            // own-craft boom is skipped.
            _own = null;
            View view = View.External;

            foreach (var st in _crafts.Values)
            {
                try
                {
                    AircraftScript craft = st.Craft;
                    if (craft == null || !IsFlying(craft)) { st.Dead = true; continue; }

                    bool isOwn = craft == own;
                    Sample(st, dt, paused);

                    // Camera distance is measured to the main cockpit, which IsFlying has just
                    // checked is non-null.
                    Vector3 cockpitPos = craft.MainCockpit.transform.position;
                    float camDist = haveCam ? Vector3.Distance(camPos, cockpitPos) : 0f;
                    if (isOwn) { _own = st; ownDist = camDist; view = GetView(camDist); }

                    // The own craft is always in range for vapor; others need the Other Crafts
                    // setting and the distance limit.
                    bool inRange = isOwn || (OtherCrafts.Value && camDist <= maxDist);
                    UpdateVapor(st, isOwn, inRange, camPos, dt, paused);
                    // riding is true for the own craft in cockpit or chase view; such a camera
                    // moves with the craft, so its shock cone is ignored and UpdateOwnBoom covers
                    // the crossing instead.
                    UpdateShockCone(st, isOwn && view != View.External, isOwn, haveCam, camPos, camDist, maxDist, paused);
                }
                catch (Exception e)
                {
                    // A craft whose update throws is dropped this frame and picked up again by a
                    // later scan.
                    st.Dead = true;
                    if (_errorCount++ < 10) Log.LogWarning("Craft update failed: " + e.Message);
                }
            }

            // Removal runs after the loop because entries can't be removed while the dictionary is
            // being enumerated.
            _remove.Clear();
            foreach (var kv in _crafts)
                if (kv.Value.Dead) _remove.Add(kv.Key);
            foreach (var key in _remove)
            {
                // The cone's objects are destroyed before the entry is dropped, so none are left
                // behind.
                _crafts[key].Vapor?.Destroy();
                _crafts.Remove(key);
            }

            // Runs after the loop so _own and view hold this frame's values.
            UpdateOwnBoom(view, paused);
            LogDebug(view, ownDist);
            // camPos is the zero vector when no camera was found.
            _boom.Tick(camPos, paused);
        }

        void Scan()
        {
            // Broad sweep: picks up the AI's and other players' crafts.
            foreach (AircraftScript a in FindObjectsByType<AircraftScript>(FindObjectsSortMode.None))
            {
                if (a != null && !_crafts.ContainsKey(a))
                    _crafts[a] = new CraftState { Craft = a };
            }
        }

        /// <summary>
        /// Any exception while reading the craft's members counts as not flying.
        /// </summary>
        static bool IsFlying(AircraftScript craft)
        {
            try
            {
                return craft.IsInitialized && craft.MainCockpit != null &&
                       craft.LoadContext == CraftLoadContext.FlightScene;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a velocity from position change and smooths it exponentially with alpha = 1 -
        /// exp(-8·dt); at dt ≈ 0.0167 s, alpha ≈ 0.125.
        /// </summary>
        static void Sample(CraftState st, float dt, bool paused)
        {
            AircraftScript craft = st.Craft;
            Vector3 abs = craft.GlobalPosition;
            // While paused or on a zero dt, neither the stored position nor the smoothed velocity
            // changes.
            if (!paused && dt > 0f)
            {
                if (st.HasLastPosition)
                {
                    Vector3 frameVelocity = (abs - st.LastAbsPosition) / dt;
                    // A frame speed above 2500 m/s resets the smoothed velocity to zero instead of
                    // being blended in.
                    if (frameVelocity.sqrMagnitude > 2500f * 2500f) st.DiffVelocity = Vector3.zero;
                    else st.DiffVelocity = Vector3.Lerp(st.DiffVelocity, frameVelocity, 1f - Mathf.Exp(-dt * 8f));
                }
                st.LastAbsPosition = abs;
                st.HasLastPosition = true;
            }

            Vector3 v = craft.Velocity;
            var update = craft.CraftUpdate;
            // The derived velocity is used for remote crafts, for crafts whose CraftUpdate is
            // paused, and when the reported speed is under 0.5 m/s.
            bool useDiff = craft.RemoteAircraft || (update != null && update.IsPaused) || v.sqrMagnitude < 0.25f;
            st.Velocity = useDiff ? st.DiffVelocity : v;

            st.Altitude = craft.Altitude;
            AtmosphereSample atmo = Atmosphere.SampleAltitude(st.Altitude);
            // Floored at 1 m/s so the Mach division can't divide by zero.
            st.SpeedOfSound = Mathf.Max(atmo.SpeedOfSound, 1f);
            st.AirDensity = atmo.AirDensity;
            st.Mach = st.Velocity.magnitude / st.SpeedOfSound;
            // Hysteresis: entering needs Mach 1.0, leaving needs Mach below 0.98.
            st.Supersonic = st.Supersonic ? st.Mach >= SupersonicExit : st.Mach >= SupersonicEnter;
        }

        /// <summary>
        /// Hermite smoothstep on a clamped input: 0.5 gives 0.5 and 0.25 gives 0.15625.
        /// </summary>
        static float SmoothStep01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // The cone's presence with Mach: ramps in from 0.9, full at Mach 1, fading out by 1.15.
        internal static float MachBump(float mach)
        {
            // Mach 0.95 gives x = 0.5 and a bump of 0.5; Mach 1.075 gives 1 - 0.5 = 0.5; Mach 0.9
            // or below and 1.15 or above give 0.
            return mach < 1f
                ? SmoothStep01((mach - 0.9f) / 0.1f)
                : 1f - SmoothStep01((mach - 1f) / 0.15f);
        }

        /// <summary>
        /// Humid air in the lowest ~2 km, drier up to about 12 km, and very dry above that.
        /// </summary>
        internal static float Humidity(float altitude)
        {
            // 1.0 up to 2000 m, falling linearly to 0.45 at 12000 m (0.725 at 7000 m), then to
            // 0.10 at 20000 m and above (0.275 at 16000 m).
            return altitude < 12000f
                ? Mathf.Lerp(1.0f, 0.45f, Mathf.Clamp01((altitude - 2000f) / 10000f))
                : Mathf.Lerp(0.45f, 0.10f, Mathf.Clamp01((altitude - 12000f) / 8000f));
        }

        /// <summary>
        /// Mach 0.95 at 7000 m with intensity 1 gives 0.5 × 0.725 ≈ 0.36.
        /// </summary>
        static float VaporTarget(CraftState st, bool isOwn)
        {
            // Forced-on adjustment mode: the full cone on your own craft at any speed,
            // for aiming the position sliders. Other crafts keep the normal rule.
            if (isOwn && ShowConeWhileAdjusting.Value) return Mathf.Max(VaporIntensity.Value, 0.5f);
            if (st.AirDensity <= 0.01f) return 0f;   // no cone in near-vacuum
            return MachBump(st.Mach) * Humidity(st.Altitude) * VaporIntensity.Value;
        }

        void UpdateVapor(CraftState st, bool isOwn, bool inRange, Vector3 camPos, float dt, bool paused)
        {
            // Adjustment mode shows the own cone even when vapor is disabled; out of range, the
            // target drops to 0.
            bool on = (VaporEnabled.Value || (isOwn && ShowConeWhileAdjusting.Value)) && inRange;
            st.VaporTarget = on ? VaporTarget(st, isOwn) : 0f;

            if (st.Vapor == null)
            {
                // A cone is created only once there is something to show; after that it stays with
                // the craft entry and keeps getting updates, with a target of 0 when off.
                if (st.VaporTarget <= 0.001f || _vaporBroken) return;
                try { st.Vapor = new VaporCone(_root.transform); }
                catch (Exception e)
                {
                    // Don't retry/spam every craft and frame if cone creation hits something unsupported.
                    _vaporBroken = true;
                    Log.LogError("Couldn't create the vapor cone; vapor disabled until restart: " + e);
                    return;
                }
            }
            // Paused frames pass dt 0 to the cone.
            st.Vapor.Update(st.Craft, st.Velocity, st.VaporTarget, st.Mach, camPos, paused ? 0f : dt);
        }

        /// <summary>
        /// Fires a boom when the camera moves into the craft's Mach cone, the region behind it
        /// within half-angle asin(1/Mach), such as 30° at Mach 2. The cone is taken as 90° (the
        /// whole rear hemisphere) when Mach is at or below 1 while hysteresis still counts the
        /// craft as supersonic.
        /// </summary>
        void UpdateShockCone(CraftState st, bool riding, bool isOwn,
                             bool haveCam, Vector3 camPos, float camDist, float maxDist, bool paused)
        {
            bool audible = haveCam && BoomEnabled.Value &&
                           camDist <= maxDist &&
                           !riding &&
                           (isOwn || OtherCrafts.Value);
            // Clearing Tracked means the first audible frame only records WasInside, so becoming
            // audible while already inside the cone plays nothing.
            if (!audible)
            {
                st.Tracked = false;
                return;
            }
            // While paused, the inside/outside state is left as it was so nothing fires on resume
            // from a stale value.
            if (paused) return;
            bool inside = false;
            Vector3 toCamera = camPos - st.Craft.MainCockpit.transform.position;
            float distance = toCamera.magnitude;
            if (st.Supersonic && st.Velocity.sqrMagnitude > 1f && distance > 0.1f)
            {
                // Positive when the camera lies behind the craft along its direction of flight.
                float along = Vector3.Dot(toCamera, -st.Velocity.normalized);
                if (along > 0f)
                {
                    float halfAngle = st.Mach > 1f ? Mathf.Asin(1f / st.Mach) : (Mathf.PI * 0.5f);
                    // Angle between the craft's backward direction and the camera, compared with
                    // the cone half-angle.
                    inside = Mathf.Acos(Mathf.Clamp(along / distance, -1f, 1f)) < halfAngle;
                }
            }

            // Plays only on an outside-to-inside transition, after at least one tracked frame and
            // outside the per-craft cooldown.
            if (st.Tracked && inside && !st.WasInside && Time.time - st.LastBoom > BoomCooldownPerCraft)
            {
                st.LastBoom = Time.time;
                // Delayed by the sound's travel time only when the craft has just gone supersonic.
                float delay = st.WasSupersonic ? 0f : Mathf.Min(distance / st.SpeedOfSound, 15f);
                // With maxDist 5000 and distance 2500, near is 0.5: volume is 1.5 × 0.725 ≈ 1.09
                // and cutoff is 9250 Hz, while anything under 150 m keeps the full 22000 Hz.
                float near = Mathf.Clamp01(distance / Mathf.Max(maxDist, 1f));
                float vol = BoomVolume.Value * Mathf.Lerp(1.0f, 0.45f, near);
                float cutoff = distance < 150f ? 22000f : Mathf.Lerp(16000f, 2500f, near);
                // The direction passed points from the camera towards the craft's cockpit.
                _boom.Play3D(vol, cutoff, distance > 0.1f ? -(toCamera / distance) : Vector3.forward, delay);
            }
            st.WasInside = inside;
            st.WasSupersonic = st.Supersonic;
            st.Tracked = true;
        }

        /// <summary>
        /// Beyond 300 m the view is external whatever the controller is; a fly-by camera is
        /// external and cockpit or first-person cameras are Cockpit; anything else within range
        /// counts as Chase.
        /// </summary>
        static View GetView(float camDist)
        {
            if (camDist > CameraAttachedDistance) return View.External;
            var controller = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.Controller : null;
            if (controller is FlyByCameraController) return View.External;
            if (controller is CockpitCameraController || controller is FirstPersonCameraController) return View.Cockpit;
            return View.Chase;
        }

        /// <summary>
        /// Plays one boom when the own craft crosses Mach 1 after being below 0.97.
        /// </summary>
        void UpdateOwnBoom(View view, bool paused)
        {
            if (_own == null || paused) return;   // keep _thumpArmed as-is while paused, don't mis-fire on the held value
            if (_own.Mach < ThumpRearmMach) { _thumpArmed = true; return; }
            if (!_thumpArmed || _own.Mach < SupersonicEnter) return;
            // Disarmed even when the boom is then suppressed by settings, an external view or the
            // cooldown, so that crossing never plays later in the same supersonic stretch.
            _thumpArmed = false;
            if (!BoomEnabled.Value || view == View.External || Time.time - _lastThump <= ThumpCooldown) return;
            _lastThump = Time.time;
            // The muffled cockpit version is the same sound at 90% volume with a 2000 Hz cutoff.
            if (view == View.Cockpit && CockpitThump.Value)
                _boom.Play2D(BoomVolume.Value * 0.9f, 2000f);
            else
                _boom.Play2D(BoomVolume.Value, 22000f);
            if (DebugLog.Value) Log.LogInfo($"Own craft broke Mach 1 ({view} view): boom played.");
        }

        /// <summary>
        /// Throttled with unscaled time to one line every 3 s, and only at Mach 0.8 or above.
        /// </summary>
        void LogDebug(View view, float camDist)
        {
            if (!DebugLog.Value || _own == null || _own.Mach < 0.8f || Time.unscaledTime < _nextMachLog) return;
            _nextMachLog = Time.unscaledTime + 3f;
            VaporCone vc = _own.Vapor;
            Log.LogInfo($"Mach {_own.Mach:0.000} ({_own.Velocity.magnitude:0} m/s, sound {_own.SpeedOfSound:0} m/s) at {_own.Altitude:0} m; " +
                        $"vapor target {_own.VaporTarget:0.00}, current {(vc != null ? vc.Current : 0f):0.00}, " +
                        $"active {(vc != null && vc.Active)}, particles {(vc != null ? vc.ParticleCount : 0)}; " +
                        $"{view} view, camera {camDist:0} m.");
        }

        /// <summary>
        /// Used on scene change and destroy; it keeps the root object and the loaded boom sound but
        /// stops any playing or pending booms.
        /// </summary>
        void ClearAll()
        {
            foreach (var st in _crafts.Values) st.Vapor?.Destroy();
            _crafts.Clear();
            _own = null;
            _ownCraft = null;
            _boom?.StopAll();
        }

        void OnDestroy()
        {
            ClearAll();
        }
    }
}
