/*
 * A BepInEx plugin that runs a bird simulation during flights and draws the birds, using either
 * the game's gull model or a simple fallback model. Each LateUpdate it gathers the camera,
 * floating origin, time of day, weather, wind and thermal tilt into a SimFrame, lets BirdSim step
 * and draw, and then checks whether either drawer has actually been seen by a camera. Harmony
 * patches in GameBirds hide the game's own birds only while ours are confirmed on screen and still
 * healthy, and they are shown again on any failure, on leaving a flight and on shutdown. Scene
 * changes reset all per-flight state, and the BrasaTor status rows and buttons read and poke that
 * state from outside through a static instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Assets.Scripts;
using Assets.Scripts.Environment.Wind;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Birds
{
    /// <summary>
    /// Flocks of birds in a flight, plus optional strikes.
    ///
    /// This class feeds the model what the game knows, draws what it says and
    /// keeps an eye on whether the birds really reach the screen. While they
    /// do, the game's own birds are hidden so both don't show at once
    /// (Plugin.ReplaceGameBirds turns that off).
    /// </summary>
    [BepInPlugin(Guid, "Birds", "0.1.5")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made
        /// under it.
        /// </summary>
        public const string Guid = "jalteria.sp2.birds";
        /// BrasaTor tab for the settings below that apply to any flight, and
        /// that the status panel reports.
        public const string BrasaTorTab = "Birds";

        /// <summary>
        /// Static so that other classes can log through the plugin; it is set in Awake, and
        /// anything logging before that would find it null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Density;
        internal static ConfigEntry<float> BirdSize;
        internal static ConfigEntry<bool> ReplaceGameBirds;
        internal static ConfigEntry<StrikeMode> BirdStrikes;
        internal static ConfigEntry<bool> ScatterFromAircraft;
        internal static ConfigEntry<ModelChoice> Model;
        internal static ConfigEntry<float> SpawnRadiusKm;
        internal static ConfigEntry<float> MinPixels;
        internal static ConfigEntry<float> StrikeDamage;
        static Plugin _instance;
        /// <summary>
        /// Keys already warned about by LogOnce. Being static and never cleared, each key warns at
        /// most once per game session, not once per flight.
        /// </summary>
        static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Owned by this plugin for its whole life: it is cleared on scene changes and when
        /// disabled, and disposed only in OnDestroy.
        /// </summary>
        readonly BirdSim _sim = new BirdSim();
        /// <summary>
        /// Reused every frame by CalculateFrustumPlanes, which fills exactly six planes, so no
        /// array is allocated per frame.
        /// </summary>
        readonly Plane[] _planes = new Plane[6];
        readonly Stopwatch _watch = new Stopwatch();
        Harmony _harmony;
        FlightSceneScript _scene;
        GameModelDrawer _gameDrawer;
        SimpleModelDrawer _simpleDrawer;
        bool _modelTried, _rescanned;
        /// <summary>
        /// Time.time deadlines: the next game-model lookup, when to give up waiting for the prefab,
        /// the end of the initial fill window, and the next spawner prune.
        /// </summary>
        float _nextModelTry, _modelDeadline, _fillUntil, _nextRescan;
        /// <summary>
        /// The ground height under the camera is refreshed every 0.5 s, and the habitat probe every
        /// 3 s.
        /// </summary>
        float _nextGround, _cameraGround, _nextHabitat;
        /// <summary>
        /// The last floating-origin offset seen, used to tell BirdSim when the origin has shifted.
        /// </summary>
        Vector3 _lastOffset;
        bool _wasEnabled;
        /// <summary>
        /// _ms is a smoothed cost per frame in milliseconds, and _activity runs from 0 (asleep or
        /// sheltering) to 1 (fully out).
        /// </summary>
        float _ms, _activity, _hour, _weather;
        Vector3 _lastCameraAbs, _cameraVel;
        bool _haveLastCamera;
        float _nextMinuteLog;
        /// <summary>
        /// The per-minute statistics that CountInView adds up and logs, and that ResetStats zeroes.
        /// </summary>
        int _statFrames, _statAnyFrames, _statPeak;
        double _statInView, _statBig;
        string _status = "Not in a flight.";
        string _habitat = "-";
        bool _confirmed, _drawFailed, _gameModelFailed, _diagLogged;
        bool _spawnTestRequested;
        /// <summary>
        /// Per-flight timers: the flight start, the last time birds were wanted and present, and
        /// how long each drawer has had birds submitted without a camera drawing them.
        /// </summary>
        float _flightStart, _lastHealthy, _gameUnseen, _simpleUnseen;

        /// <summary>
        /// Game birds are hidden only when the mod is on, the option is set and our birds are
        /// working, so any failure or timeout shows them again on the next Tick.
        /// </summary>
        bool HidingGameBirds => Enabled.Value && ReplaceGameBirds.Value && OursWorking;
        /// True once our birds have been seen on screen, as long as they can
        /// still be drawn and there were some wanted or out within the last
        /// minute.
        bool OursWorking =>
            _confirmed && !_drawFailed && Time.time - _lastHealthy < 60f;

        void Awake()
        {
            // Kept for the static BrasaTor accessors, which return empty results or do nothing
            // while this is null.
            _instance = this;
            Log = Logger;

            // Defaults changed since the last release; newcomers take the new
            // ones, existing files get updated once (migration below).
            var fresh = true;
            // Checked before any Bind, because binding entries can create the config file. If the
            // check throws, the file counts as fresh and gets the new defaults.
            try { fresh = !System.IO.File.Exists(Config.ConfigFilePath); } catch { }

            Enabled = Config.Bind(BrasaTorTab, "Enabled", true,
                "Show the flocks of birds.");
            Density = Config.Bind(BrasaTorTab, "Density", 1f,
                new ConfigDescription(
                    "How many birds: 100% is about 300 around you on a coast by day (most of them ahead of " +
                    "you, where you'll see them), about 170 over fields and towns and 120 out at sea. 300% is " +
                    "three times as many, in bigger flocks.",
                    new AcceptableValueRange<float>(0f, 3f),
                    "valdaren:label=Density", "valdaren:percent", "valdaren:step=0.1"));
            BirdSize = Config.Bind(BrasaTorTab, "BirdSize", 1f,
                new ConfigDescription(
                    "Drawn size of the birds. 100% is their real wingspan (a gull about 1.4 m), which is hard " +
                    "to spot from a cockpit beyond a few hundred metres; the game draws its own gull about " +
                    "5.5 m across (about 400%).",
                    new AcceptableValueRange<float>(0.5f, 4f),
                    "valdaren:label=Bird Size", "valdaren:percent", "valdaren:step=0.25"));
            ReplaceGameBirds = Config.Bind(BrasaTorTab, "ReplaceGameBirds", true,
                new ConfigDescription(
                    "Hide the game's own birds (a few gulls flying circles in thermals and straight lines near the " +
                    "coast) once this mod's birds have been seen on screen. Until then, and whenever this mod's " +
                    "birds stop or can't be drawn, the game's birds stay. Thermals keep their birds: ours circle " +
                    "in them instead.",
                    null, "valdaren:label=Replace Game Birds"));
            BirdStrikes = Config.Bind(BrasaTorTab, "BirdStrikes", StrikeMode.Off,
                new ConfigDescription(
                    "What happens when your craft flies into a bird. Off: nothing (as in the base game). " +
                    "FeathersOnly: the bird is gone in a puff of feathers. Damage: feathers, and the part it " +
                    "hit takes damage (engines more). Only your own craft is ever affected.",
                    null, "valdaren:label=Bird Strikes"));
            ScatterFromAircraft = Config.Bind(BrasaTorTab, "ScatterFromAircraft", true,
                new ConfigDescription(
                    "Birds dive and swerve out of the way of aircraft (yours, AI, other players) and the " +
                    "camera, and the flock settles somewhere else afterwards.",
                    null, "valdaren:label=Scatter From Aircraft"));
            Model = Config.Bind("Advanced", "BirdModel", ModelChoice.Auto,
                new ConfigDescription(
                    "Auto: the game's own animated gull model when it can be used, else a simple low-poly " +
                    "bird. GameModel / SimpleModel force one (GameModel still falls back if the game's model " +
                    "can't be read).",
                    null, "valdaren:label=Bird Model"));
            SpawnRadiusKm = Config.Bind("Advanced", "SpawnRadiusKm", 1.6f,
                new ConfigDescription(
                    "Birds live within this distance of the camera. They shrink away with distance before " +
                    "they're removed.",
                    new AcceptableValueRange<float>(0.8f, 2.5f),
                    "valdaren:label=Bird Radius", "valdaren:unit= km", "valdaren:step=0.1"));
            MinPixels = Config.Bind("Advanced", "MinPixels", 3f,
                new ConfigDescription(
                    "Far-away birds are drawn at least this many pixels across (wingtip to wingtip), so they " +
                    "show as specks the way your eye would see them instead of flickering in and out (0 = " +
                    "always true size).",
                    new AcceptableValueRange<float>(0f, 6f),
                    "valdaren:label=Minimum Size", "valdaren:unit= px", "valdaren:step=0.25"));
            StrikeDamage = Config.Bind("Advanced", "StrikeDamage", 1f,
                new ConfigDescription(
                    "Bird strike damage multiplier (Damage mode). At 100% a gull hit at 150 m/s does about " +
                    "half a standard part's health; engines and inlets take 1.8x.",
                    new AcceptableValueRange<float>(0.1f, 5f),
                    "valdaren:label=Strike Damage", "valdaren:percent", "valdaren:step=0.1"));
            // Runs after all entries are bound, because it reads and may write MinPixels.
            MigrateDefaults(fresh);

            try
            {
                // If patching fails, the birds still run, but the game's birds can't be hidden.
                // The error is logged and Awake carries on.
                _harmony = new Harmony(Guid);
                GameBirds.Patch(_harmony);
            }
            catch (Exception e)
            {
                Log.LogError($"Couldn't patch the game's birds: {e}");
            }

            Log.LogInfo("Birds 0.1.5 loaded.");
        }

        void OnDestroy()
        {
            try
            {
                // Shows the game's birds first, so they come back even if disposing the drawers or
                // the simulation throws afterwards.
                GameBirds.SetHidden(false);
                DisposeDrawers();
                _sim.Dispose();
                _harmony?.UnpatchSelf();
            }
            catch (Exception e)
            {
                Log.LogWarning("Birds cleanup failed: " + e.Message);
            }
        }

        // Configs written before settings version 2 get updated to the current
        // defaults once. Only values still at the old default are updated;
        // anything changed stays as it is.
        void MigrateDefaults(bool fresh)
        {
            try
            {
                // The default only applies when the key is missing from the file. A fresh file
                // gets 2 and returns at once, while an existing file without the key reads as 1
                // and is migrated, after which 2 is stored.
                var version = Config.Bind("Advanced", "SettingsVersion", fresh ? 2 : 1,
                    new ConfigDescription("Which defaults the settings were last updated to (don't change).",
                        null, "valdaren:hidden"));
                if (version.Value >= 2)
                    return;
                // Only an old default of 1.5 px becomes 3 px. Any other value set by the user, for
                // example 2, is left as it is.
                if (Mathf.Approximately(MinPixels.Value, 1.5f))
                    MinPixels.Value = 3f;
                version.Value = 2;
                Log.LogInfo("Birds: updated settings to the new defaults (far birds at least 3 px across).");
            }
            catch (Exception e)
            {
                Log.LogWarning("Couldn't update old settings: " + e.Message);
            }
        }

        internal static void LogOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already present, so repeated calls with the same
            // key log nothing.
            if (Logged.Add(key)) Log.LogWarning(message);
        }

        /// <summary>
        /// Each read returns a new delegate that asks the current instance for its rows at call
        /// time, not a snapshot.
        /// </summary>
        public static Func<IEnumerable<(string key, string value)>> BrasaTorStatus =>
            () => _instance != null ? _instance.StatusRows() : new (string, string)[0];

        public static IEnumerable<(string label, Action run)> BrasaTorActions
        {
            get
            {
                // Only sets a flag. Tick consumes it on the next frame that has a camera and a
                // built SimFrame, and drops it when disabled, failed or out of a flight.
                yield return ("Spawn Flock Here", () =>
                {
                    if (_instance != null) _instance._spawnTestRequested = true;
                });
                yield return ("Respawn Birds", () =>
                {
                    // Runs at once on the simulation, outside Tick.
                    if (_instance != null) _instance.Respawn();
                });
            }
        }

        IEnumerable<(string key, string value)> StatusRows()
        {
            var rows = new List<(string, string)> { ("Status", _status) };
            // Outside a flight the panel shows only the status line.
            if (_scene == null)
                return rows;

            // Adds the on-screen counts of both drawers; a null drawer counts as 0.
            var drawn = (_gameDrawer?.OnScreen ?? 0) + (_simpleDrawer?.OnScreen ?? 0);
            rows.Add((BrasaTorTab, $"{_sim.BirdCount} in {_sim.Flocks.Count} flocks; {_sim.VisibleCount} in view " +
                                    $"({_sim.BigCount} easy to spot), " + $"{drawn} drawn on screen"));
            rows.Add(("Spawning", $"target {_sim.Target:F0} birds; {_sim.FlocksSpawned} flocks so far, " +
                                  $"{_sim.FlocksRecycled} left behind " + $"({_sim.SpawnTries} tries; places passed over: " +
                                  $"{_sim.RejectedHabitat} for richer ones, " +
                                  $"{_sim.RejectedInView} too near in plain view)"));
            var test = _sim.TestFlock;
            // The test-flock row appears only while the spawned test flock still has birds.
            if (test != null && test.Birds.Count > 0)
            {
                rows.Add(("Test Flock", $"{test.Birds.Count} gulls, " +
                                        $"{Vector3.Distance(test.Centre, _lastCameraAbs):F0} m away"));
            }
            rows.Add(("Around You", _habitat));
            rows.Add(("Model", ModelStatus()));
            rows.Add(("Game Birds", GameBirdsStatus()));
            rows.Add(("Bird Strikes",
                _sim.StrikeCount == 0 ? "none" : $"{_sim.StrikeCount} (last: {_sim.LastStrike})"));
            rows.Add(("CPU", $"{_ms:F2} ms/frame"));
            return rows;
        }

        string ModelStatus()
        {
            if (_drawFailed) return "none could be drawn (see the log)";
            var parts = new List<string>();
            if (_gameDrawer != null)
                parts.Add("game gull" + (_gameDrawer.SeenEver ? ", on screen" : ", not seen yet"));
            // The simple model is listed if there is no game drawer, if the simple drawer has had
            // birds submitted, or if the game model has failed and been replaced.
            if (_simpleDrawer != null && (_gameDrawer == null || _simpleDrawer.Submitted > 0 || _gameModelFailed))
                parts.Add("simple model" + (_simpleDrawer.SeenEver ? ", on screen" : ", not seen yet"));
            var status = parts.Count > 0 ? string.Join("; ", parts) : "-";
            if (_gameModelFailed) status += " (game gull never showed: fell back)";
            return status;
        }

        string GameBirdsStatus()
        {
            var count = GameBirds.SpawnerCount == 0
                ? "none nearby"
                : $"{GameBirds.SpawnerCount} spawners ({GameBirds.ThermalCount} thermal)";
            // The checks are ordered so that the first matching reason wins. Being switched off or
            // not replacing comes before the health states, and "no birds of ours for a minute" is
            // what remains when confirmed and drawable but OursWorking has timed out.
            if (!Enabled.Value || !ReplaceGameBirds.Value) return count + ", shown";
            if (HidingGameBirds) return count + ", hidden (replaced by ours)";
            if (_drawFailed) return count + ", shown (ours can't be drawn)";
            if (!_confirmed) return count + ", shown until ours are on screen";
            return count + ", shown (no birds of ours for a minute)";
        }

        void Respawn()
        {
            _sim.Clear();
            // Gives a 6 s fill window so the cleared sky refills quickly, and refreshes
            // _lastHealthy so the empty moment doesn't count against OursWorking.
            _fillUntil = Time.time + 6f;
            _lastHealthy = Time.time;
            // After a draw or model failure, a respawn also clears those flags and retries the
            // game model at once, with a 30 s deadline for finding its prefab.
            if (_drawFailed || _gameModelFailed)
            {
                _drawFailed = _gameModelFailed = _modelTried = false;
                _gameUnseen = _simpleUnseen = 0f;
                _nextModelTry = Time.time;
                _modelDeadline = Time.time + 30f;
            }
        }

        void LateUpdate()
        {
            try
            {
                _watch.Restart();
                Tick();
                _watch.Stop();
                // An exponential moving average with a 5% weight per frame. A steady 0.4 ms
                // settles there over roughly the next hundred frames, and single spikes barely
                // move it.
                _ms = Mathf.Lerp(_ms, (float)_watch.Elapsed.TotalMilliseconds, 0.05f);
            }
            catch (Exception e)
            {
                // One warning per session under the key "tick", however often it fails. The
                // drawers are hidden so stale birds don't hang on screen.
                LogOnce("tick", $"Birds update failed: {e}");
                Idle();
            }
        }

        void Tick()
        {
            var scene = FlightSceneScript.Instance;
            // Also fires when leaving a flight, because the instance becomes null. Everything
            // per-flight is cleared and the timers restart from now.
            if (scene != _scene)
            {
                _scene = scene;
                _sim.Clear();
                GameBirds.Clear();
                DisposeDrawers();
                _modelTried = false;
                // The game model is first looked for after 2 s and given 60 s to turn up, and the
                // sky gets a 10 s fill window after load.
                _nextModelTry = Time.time + 2f;
                _modelDeadline = Time.time + 60f;
                _fillUntil = Time.time + 10f;
                // The first spawner prune and the one-off rescan happen 3 s into the flight, and
                // later prunes every 30 s.
                _nextRescan = Time.time + 3f;
                _rescanned = false;
                _spawnTestRequested = _diagLogged = _gameModelFailed = _drawFailed = _confirmed = false;
                _flightStart = _lastHealthy = Time.time;
                _haveLastCamera = false;
                _cameraVel = Vector3.zero;
                ResetStats();
                _nextMinuteLog = Time.time + 60f;
                _gameUnseen = _simpleUnseen = 0f;
            }

            if (scene == null)
            {
                _status = "Not in a flight.";
                // Outside a flight the game's birds are always shown.
                GameBirds.SetHidden(false);
                Idle();
                return;
            }

            var on = Enabled.Value;
            // Applied before the enabled check, so switching the mod off shows the game's birds on
            // the same frame, since HidingGameBirds is false then.
            GameBirds.SetHidden(HidingGameBirds);
            if (Time.time >= _nextRescan)
            {
                _nextRescan = Time.time + 30f;
                // Pruning repeats every 30 s, but Rescan runs only once per flight, guarded by
                // _rescanned.
                GameBirds.Prune();
                if (!_rescanned)
                {
                    _rescanned = true;
                    GameBirds.Rescan();
                }
            }

            if (!on)
            {
                _status = "Disabled.";
                _wasEnabled = false;
                _spawnTestRequested = false;
                // While disabled the simulation stays empty, so turning back on starts from
                // nothing.
                _sim.Clear();
                Idle();
                return;
            }
            // On the first enabled frame after being off, which includes the first frame after
            // load, the sky gets a 6 s fill window.
            if (!_wasEnabled)
            {
                _wasEnabled = true;
                _fillUntil = Time.time + 6f;
                _lastHealthy = Time.time; // a fresh chance after being switched on
            }

            var designer = false;
            // Any exception while reading the designer state is treated as not in the designer.
            try { designer = scene.Designer != null && scene.Designer.Active; } catch { }

            // The camera manager's main camera is preferred, with Camera.main as the fallback. If
            // there is still no camera, no world, or the designer is active, the birds are hidden
            // and the frame is skipped.
            var camera = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.MainCamera : null;
            if (camera == null) camera = Camera.main;
            var world = GameWorld.Instance;
            if (designer || camera == null || world == null)
            {
                _status = designer ? "Paused in the designer." : "Waiting for the camera.";
                Idle();
                return;
            }
            // Once drawing has failed, the birds stay off for the rest of the flight, unless
            // Respawn clears the flag.
            if (_drawFailed)
            {
                _status = "Birds can't be drawn here; the game's own birds are shown instead (see the log).";
                _spawnTestRequested = false;
                Idle();
                return;
            }

            EnsureDrawers(camera);

            // Positions are local to a floating origin. Adding the offset gives absolute
            // coordinates that stay stable across shifts, and BirdSim is told when the offset
            // changes.
            var offset = world.FloatingOriginOffset;
            if (offset != _lastOffset)
            {
                _lastOffset = offset;
                _sim.OnOriginShift();
            }

            var env = scene.Environment;
            // With no environment, it is taken to be noon in clear weather.
            var hour = env != null ? env.TimeOfDay : 12f;
            var weather = env != null ? env.WeatherValue : 0f;
            _hour = hour;
            _weather = weather;
            var day = Daylight(hour);
            // Dawn/dusk ramps so birds don't teleport into flocks: asleep before about 05:50 and after
            // about 20:10, fully out from 07:00 to about 18:50. Storms empty the sky too.
            _activity = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5.8f, 7f, hour))
                      * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(18.8f, 20.2f, hour)));
            // A weather factor that is 1 up to 1.8, falls linearly to 0 at 2.8 (0.5 at 2.3), and
            // is clamped there. At 06:24 in weather 2.3 the activity is 0.5 × 0.5 = 0.25.
            _activity *= Mathf.Clamp01(1f - (weather - 1.8f));

            var camPos = camera.transform.position;
            var camAbs = camPos + offset;
            var dt = Time.deltaTime;
            // The camera velocity comes from the absolute position difference over this frame. The
            // first frame, and the first after Idle, only record a position.
            if (_haveLastCamera && dt > 0f)
            {
                var v = (camAbs - _lastCameraAbs) / dt;
                // 1500 m/s squared: a jump faster than that is discarded, so velocity-based
                // behaviour doesn't react to an impossible speed.
                if (v.sqrMagnitude > 1500f * 1500f)
                    _cameraVel = Vector3.zero; // an origin shift or a blip, not a real speed
                else
                    _cameraVel = Vector3.Lerp(_cameraVel, v, 1f - Mathf.Exp(-dt * 2f));
            }
            _haveLastCamera = true;
            _lastCameraAbs = camAbs;

            if (Time.time >= _nextGround)
            {
                _nextGround = Time.time + 0.5f;
                // Ground height under the camera, refreshed twice a second. The numeric arguments
                // and discarded outputs belong to Habitat.Ground.
                _cameraGround = Habitat.Ground(camAbs, 20f, 4000f, out _, out _);
            }

            if (Time.time >= _nextHabitat)
            {
                _nextHabitat = Time.time + 3f;
                // Every 3 s the habitat at the camera is probed, fed to the simulation and turned
                // into the status text.
                var h = Habitat.Probe(camAbs);
                _sim.NoteProbe(h);
                _habitat = $"{h} (bird score {_sim.LocalScore:P0})";
            }

            GeometryUtility.CalculateFrustumPlanes(camera, _planes);

            // Birds turn into rising air; match the game's thermals
            var tilt = 0f;
            try
            {
                // Any failure reading the thermal tilt leaves it at 0, and any failure reading the
                // wind leaves it at zero.
                if (WindQueryManager.Instance != null)
                    tilt = WindQueryManager.Instance.ThermalSettings.ThermalTiltCoefficient;
            }
            catch { }

            var wind = Vector3.zero;
            try { if (scene.WindManager != null) wind = scene.WindManager.WindVelocity; } catch { }

            // Dt is capped at 0.1 s so a long hitch can't move birds too far in one step.
            // ViewHalfAngle is the horizontal half field of view; for a vertical 60° at 16:9 it is
            // atan(0.577 × 1.778), about 45.7°. MetresPerPixel is the size of one pixel per metre
            // of distance; at 60° on 1080 rows it is 1.155 / 1080, about 0.00107, so roughly 1.07
            // m per pixel at 1 km.
            var frame = new SimFrame
            {
                Dt = Mathf.Min(Time.deltaTime, 0.1f),
                Time = Time.time,
                Camera = camera,
                CameraAbs = camAbs,
                CameraPos = camPos,
                CameraVel = _cameraVel,
                CameraForward = camera.transform.forward,
                ViewHalfAngle = Mathf.Atan(Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * camera.aspect)
                                * Mathf.Rad2Deg,
                Offset = offset,
                Wind = wind,
                Sea = Habitat.SeaLevel,
                CameraGround = _cameraGround,
                Activity = _activity,
                Density = Density.Value,
                SpawnRadius = SpawnRadiusKm.Value * 1000f,
                MinPixels = MinPixels.Value,
                SizeScale = BirdSize.Value,
                MetresPerPixel = 2f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, camera.pixelHeight),
                ThermalTilt = tilt,
                // Only while they're drawn: otherwise they're the game's only
                // birds until ours appear
                Replace = HidingGameBirds,
                Scatter = ScatterFromAircraft.Value,
                Filling = Time.time < _fillUntil,
                StrikeMode = BirdStrikes.Value,
                DamageScale = StrikeDamage.Value,
                Frustum = _planes,
            };

            // The test flock is spawned before Step, with the same frame by ref, so it moves and
            // draws on this very frame.
            if (_spawnTestRequested)
            {
                _spawnTestRequested = false;
                SpawnTest(ref frame, camera);
            }

            _sim.Step(ref frame);
            // The light colour is worked out from the Daylight curve, which is wider than the
            // activity ramp, so birds seen at dawn or dusk are tinted.
            _sim.Draw(ref frame, _gameDrawer, _simpleDrawer, LightColour(day, hour));
            // Health is checked after drawing, so SeenEver and Submitted reflect this frame's
            // submission.
            CheckHealth(frame.Dt);
            CountInView();

            // Say why there are no birds when you'd ask
            var have = _sim.BirdCount > 0;
            // The first matching reason wins: asleep or sheltering, then too high above the ground
            // with no birds, then searching while some are wanted, then present but not yet seen.
            if (_activity <= 0.01f && !have)
                _status = weather > 2.5f ? "Storm: birds sheltering." : "Night: birds roosting.";
            else if (frame.CameraAbs.y - _cameraGround > 1500f && !have)
                _status = "Too high to see birds (over 1.5 km above the ground).";
            else if (!have && _sim.Target >= 1f)
                _status = "Looking for places with birds...";
            else if (!_confirmed && have)
                _status = "Birds out; none drawn on screen yet (look around, or try Spawn Flock Here).";
            else
                _status = "Birds out.";
        }

        /// <summary>
        /// BrasaTor button: a flock right in front of the camera,
        /// whatever the spawner says.
        /// </summary>
        void SpawnTest(ref SimFrame frame, Camera camera)
        {
            // The sim places the flock from the camera's forward direction. The message and log
            // only report the count it returns.
            var count = _sim.SpawnTest(ref frame, camera.transform.forward);
            var msg = $"Birds: a test flock of {count} gulls is circling about 110 m in front of the camera.";
            Log.LogInfo(msg);
            // The on-screen message is optional, and any failure showing it is ignored.
            try { GameWorld.Instance.ShowStatusMessage(msg, 4f); } catch { }
        }

        /// <summary>
        /// Seen-ness: did a camera draw the birds? And: after a while of not
        /// drawing them while they're wanted, give up and leave the game's
        /// birds alone (and make sure they're shown again).
        /// </summary>
        void CheckHealth(float dt)
        {
            var now = Time.time;
            // Healthy means either birds exist or fewer than one is wanted. OursWorking lapses
            // only when birds are wanted but none have existed for 60 s.
            if (_sim.BirdCount > 0 || _sim.Target < 1f)
                _lastHealthy = now;

            // Confirmation is set once per flight, the first time either drawer reports having
            // been seen by a camera, and from then on the game's birds may be hidden.
            if (!_confirmed &&
                ((_gameDrawer != null && _gameDrawer.SeenEver) ||
                 (_simpleDrawer != null && _simpleDrawer.SeenEver)))
            {
                _confirmed = true;
                Log.LogInfo($"Birds confirmed on screen ({(_gameDrawer != null && _gameDrawer.SeenEver ? "game gull" : "simple model")}, " +
                            $"{now - _flightStart:F0} s into the flight)." +
                            (ReplaceGameBirds.Value ? " The game's own birds are now replaced." : ""));
            }

            // The unseen timer only counts while the game drawer has birds submitted but has never
            // been seen. After 10 s of that, the drawer is dropped for this flight, and setting
            // _modelTried keeps EnsureDrawers from trying again.
            if (_gameDrawer != null && !_gameDrawer.SeenEver && _gameDrawer.Submitted > 0) _gameUnseen += dt;
            if (_gameDrawer != null && _gameUnseen > 10f)
            {
                Log.LogWarning($"The game's gull model was placed in view for {_gameUnseen:F0} s but no " +
                               "camera drew it; switching to the simple model.");
                _gameDrawer.Dispose();
                _gameDrawer = null;
                _gameModelFailed = true;
                _modelTried = true;
            }
            if (_simpleDrawer != null && !_simpleDrawer.SeenEver && _simpleDrawer.Submitted > 0) _simpleUnseen += dt;
            // The simple drawer counts as dead after 10 s of submitted but unseen birds, or if it
            // couldn't be set up at all.
            var simpleDead = _simpleDrawer != null && (_simpleUnseen > 10f || !_simpleDrawer.Valid);

            // Giving up waits while a game drawer exists, or while one could still be tried: not
            // yet tried, not failed and not forced off. Otherwise a dead simple drawer ends
            // drawing for the flight.
            var couldStillStart = _gameDrawer != null ||
                                  (!_modelTried && !_gameModelFailed && Model.Value != ModelChoice.SimpleModel);
            if (simpleDead && !couldStillStart)
            {
                _drawFailed = true;
                Log.LogWarning(_simpleDrawer.Valid
                    ? $"The simple bird model was placed in view for {_simpleUnseen:F0} s but no camera " +
                      "drew it either. Birds are off for this flight; the game's own birds are shown."
                    : "The simple bird model couldn't be set up. Birds are off for this flight; the game's " +
                      "own birds are shown.");
                DisposeDrawers();
                // The game's birds are shown at once, without waiting for the next Tick's
                // SetHidden.
                GameBirds.SetHidden(false);
                return;
            }

            // A one-off summary, 60 s into each flight, of the simulation, spawning, model and
            // game-bird state.
            if (!_diagLogged && now - _flightStart > 60f)
            {
                _diagLogged = true;
                var drawn = (_gameDrawer?.OnScreen ?? 0) + (_simpleDrawer?.OnScreen ?? 0);
                Log.LogInfo($"Birds a minute in: {_sim.BirdCount} birds in {_sim.Flocks.Count} flocks, " +
                            $"{_sim.VisibleCount} in view, {drawn} drawn; target {_sim.Target:F0} (density " +
                            $"{Density.Value:P0}, activity {_activity:F2} at {_hour:F1} h, weather {_weather:F1}, " +
                            $"bird score {_sim.LocalScore:F2}), camera " +
                            $"{_lastCameraAbs.y - _cameraGround:F0} m above the ground; spawn tries {_sim.SpawnTries}, " +
                            $"flocks made {_sim.FlocksSpawned}, left behind {_sim.FlocksRecycled}; places passed over " +
                            $"{_sim.RejectedHabitat} (for richer ones) / {_sim.RejectedInView} " +
                            $"(too near in plain view); model: {ModelStatus()}; game birds: {GameBirdsStatus()}; " +
                            $"here: {_habitat}.");
            }
        }

        // A rolling minute of how many are in view and how they move: the
        // numbers to look at when watching a flight.
        void ResetStats() { _statFrames = _statAnyFrames = _statPeak = 0; _statInView = _statBig = 0; }

        void CountInView()
        {
            var inView = _sim.VisibleCount;
            // The sums use doubles, so a minute of frames averages without drift. The averages are
            // the sum divided by _statFrames.
            _statFrames++;
            _statInView += inView;
            _statBig += _sim.BigCount;
            if (inView > 0) _statAnyFrames++;
            if (inView > _statPeak) _statPeak = inView;

            if (Time.time < _nextMinuteLog) return;
            _nextMinuteLog = Time.time + 60f;
            // Guards the divisions below; after the minute check, so the log is simply skipped if
            // no frames were counted.
            if (_statFrames == 0) return;

            var camAbs = _lastCameraAbs;
            var travel = _sim.Travel;
            var ahead = 0;
            var nearest = float.MaxValue;
            foreach (var f in _sim.Flocks)
            {
                // Horizontal distance only. A flock counts as ahead when the dot product of its
                // unit direction with the sim's travel vector is above 0.5; flocks closer than 1 m
                // are skipped, to avoid dividing by a near-zero length.
                var d = f.Centre - camAbs;
                d.y = 0f;
                var h = d.magnitude;
                if (h < nearest) nearest = h;
                if (travel != Vector3.zero && h > 1f && Vector3.Dot(d / h, travel) > 0.5f) ahead++;
            }
            var groundVelocity = new Vector3(_cameraVel.x, 0f, _cameraVel.z);
            Log.LogInfo($"Birds, last minute: {_statInView / _statFrames:F0} in view on average (peak {_statPeak}; at " +
                        $"least one in view {100f * _statAnyFrames / _statFrames:F0}% of the time; " +
                        $"{_statBig / _statFrames:F0} big enough to spot easily). Now " +
                        $"{_sim.BirdCount} birds in {_sim.Flocks.Count} flocks ({ahead} ahead" +
                        (nearest < float.MaxValue ? $", nearest {nearest:F0} m" : "") + $"), target {_sim.Target:F0}; camera " +
                        $"{_lastCameraAbs.y - _cameraGround:F0} m above the ground at {groundVelocity.magnitude:F0} m/s, " +
                        $"over {_habitat}; {_ms:F2} ms/frame.");
            ResetStats();
        }

        /// <summary>
        /// 0 at night and 1 in full day, with smooth ramps from 05:18 to 07:30 and from 18:18 to
        /// 20:30. At 06:24 it is exactly 0.5.
        /// </summary>
        static float Daylight(float hour) =>
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5.3f, 7.5f, hour)) *
            (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(18.3f, 20.5f, hour)));

        // Dawn and dusk turn the light warm
        static Color LightColour(float day, float hour)
        {
            // The light runs from a dim blue-grey at night to white by day. The warmth peaks at
            // day = 0.5, where the colour is blended 60% toward the orange tint, and fades to none
            // at 0 or 1; at day = 0.75 the warmth is 0.5, giving a 30% blend.
            var baseLight = Color.Lerp(new Color(0.22f, 0.23f, 0.28f), Color.white, day);
            var warm = Mathf.Clamp01(1f - Mathf.Abs(day - 0.5f) * 2f);
            return Color.Lerp(baseLight, baseLight * new Color(1f, 0.82f, 0.68f), warm * 0.6f);
        }

        void EnsureDrawers(Camera camera)
        {
            // The game model is looked up every 5 s until its prefab is found or the deadline
            // passes, then judged once. It is used only if it is animated, or if GameModel is
            // forced; otherwise only the simple drawer draws.
            var choice = Model.Value;

            // Try to find the game's bird model (a few seconds after loading) unless the
            // simple one is forced
            if (choice != ModelChoice.SimpleModel && _gameDrawer == null && !_modelTried &&
                !_gameModelFailed && Time.time >= _nextModelTry)
            {
                _nextModelTry = Time.time + 5f;
                var prefab = GameBirds.FindBirdPrefab(out var prefabStatus);
                if (prefab != null || Time.time > _modelDeadline)
                {
                    _modelTried = true;
                    try
                    {
                        // When the deadline has passed and no prefab was found, From is still
                        // called with null, and the resulting messages tell the cases apart.
                        var model = GameBirdModel.From(prefab, prefabStatus);
                        if (model != null && (model.Animated || choice == ModelChoice.GameModel))
                        {
                            var layer = PickLayer(model.Layer, camera);
                            _gameDrawer = new GameModelDrawer(model, layer);
                            Log.LogInfo($"Drawing birds with the {_gameDrawer.Name} as renderers on layer {layer} " +
                                        $"'{LayerMask.LayerToName(layer)}' (camera '{camera.name}', culling mask 0x{camera.cullingMask:X8}).");
                        }
                        else if (model != null)
                            Log.LogInfo("The game's bird has no flapping animation; using the simple model.");
                        else if (prefab == null)
                            Log.LogInfo("The game's bird model wasn't found; using the simple model.");
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning($"Couldn't use the game's bird model ({e.Message}); using the simple model.");
                        _gameDrawer = null;
                    }
                }
            }

            // Forcing SimpleModel drops a game drawer at once, and clearing _modelTried lets a
            // later switch back look for the game model again.
            if (choice == ModelChoice.SimpleModel && _gameDrawer != null)
            {
                _gameDrawer.Dispose();
                _gameDrawer = null;
                _modelTried = false;
            }
            // A game drawer that has become invalid is dropped and may be retried on a later
            // frame.
            if (_gameDrawer != null && !_gameDrawer.Valid)
            {
                _gameDrawer.Dispose();
                _gameDrawer = null;
                _modelTried = false;
            }

            // The simple drawer is always built alongside any game drawer, preferring layer 0, so
            // it can take over without setup. If its shader is unusable it stays invalid, and
            // CheckHealth treats it as dead.
            if (_simpleDrawer == null)
            {
                var layer = PickLayer(0, camera);
                _simpleDrawer = new SimpleModelDrawer(layer);
                if (!_simpleDrawer.Valid)
                    Log.LogWarning("The simple bird model couldn't be set up (no usable unlit shader).");
            }
        }

        /// The layer to draw birds on: the preferred one if the camera draws
        /// it, else layer 0 if the camera draws that, else the first layer the
        /// camera draws.
        static int PickLayer(int preferred, Camera camera)
        {
            // With no camera, every layer counts as drawn, so the preferred layer is returned when
            // it lies within 0 to 31. For example, preferred 8 with a mask missing bit 8 but
            // having bit 0 gives 0; with a mask of only bit 5 it gives 5.
            var mask = camera != null ? camera.cullingMask : ~0;
            if (mask == 0)
                return Mathf.Clamp(preferred, 0, 31); // nothing rendered at all; best effort
            if (preferred >= 0 && preferred < 32 && (mask & (1 << preferred)) != 0)
                return preferred;
            if ((mask & (1 << 0)) != 0) return 0;
            for (var layer = 0; layer < 32; layer++)
                if ((mask & (1 << layer)) != 0) return layer;
            return 0;
        }

        void Idle()
        {
            // Forgetting the last camera position keeps the velocity estimate from spanning the
            // idle gap when updates resume.
            _haveLastCamera = false;
            _gameDrawer?.Hide();
            _simpleDrawer?.Hide();
        }

        void DisposeDrawers()
        {
            // Each drawer is disposed and nulled, so EnsureDrawers builds fresh ones on the next
            // active frame.
            _gameDrawer?.Dispose();
            _gameDrawer = null;
            _simpleDrawer?.Dispose();
            _simpleDrawer = null;
        }
    }
}
