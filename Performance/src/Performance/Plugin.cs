/*
 * Registers the mod's settings with BepInEx, installs Harmony patches through three helper
 * classes, and re-applies the chosen graphics preset at the right moments. Awake binds every
 * config entry, builds the first preset values into K and hooks config changes so each change
 * schedules a delayed re-apply. Update smooths frame timing for the status panel, waits for the
 * game's quality settings, then turns first-load, scene-change and settings-change events into one
 * ApplyAll call through the _dirtyAt timestamp, and runs periodic work every 2 seconds. Run, Ok,
 * Fail and MayLog form a watchdog: failing step names go into Broken, which the status panel
 * reports, and repeated log lines are rate limited per name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assets.Scripts;
using Assets.Scripts.Flight;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Performance
{
    // Applies graphics presets on top of the game's own settings: every value is
    // written out with min(our target, the game value), so choosing "Low" in the
    // game's Quality menu is never beaten by this mod.
    [BepInPlugin(Guid, "Performance", "0.1.9")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "jalteria.sp2.performance";
        public const string BrasaTorTab = "Performance";

        /// <summary>
        /// Assigned in Awake; the static helpers below log through it, so they must not run before
        /// Awake.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake; the panel delegates below go through it and yield nothing or do nothing
        /// while it is null.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Starts as Knobs.Untouched and is replaced in Awake and in each ApplyAll with the values
        /// of the selected preset.
        /// </summary>
        internal static Knobs K = Knobs.Untouched;

        /// <summary>
        /// Any change to this entry fires Config.SettingChanged, which schedules a re-apply like
        /// every other entry.
        /// </summary>
        internal static ConfigEntry<Preset> PresetSetting;
        internal static ConfigEntry<bool> FixEnviroReflections, FixInactiveAo;

        // Always-safe further savings: optimize the game's own code. None of these
        // change how crafts fly or what you see beyond a tiny distance.
        internal static ConfigEntry<bool> FixRoadSearch, FixWaterQuery, FixRainBounds;
        /// <summary>
        /// Limited to 20-300 m by its acceptable range.
        /// </summary>
        internal static ConfigEntry<float> WaterQueryMargin;
        internal static ConfigEntry<bool> FixBrokenCameras;
        internal static ConfigEntry<bool> FixUndoMemory, FixBrokenCrafts;
        internal static ConfigEntry<bool> CapCatchUp;
        /// <summary>
        /// Limited to 0.04-0.33 s by its acceptable range.
        /// </summary>
        internal static ConfigEntry<float> MaxCatchUp;

        // Custom preset values (the Custom preset reads only these).
        internal static ConfigEntry<float> CShadowDistance, CRenderScale;
        /// <summary>
        /// A string so that "Game" can sit beside the numeric sizes in one acceptable-value list.
        /// </summary>
        internal static ConfigEntry<string> CShadowResolution;
        internal static ConfigEntry<int> CShadowCascades, CTextureMipDrop, CMaxCars;
        internal static ConfigEntry<float> CTreeShadowDistance, CLodBias, CTerrainPixelError, CWeatherParticles;
        internal static ConfigEntry<bool> CAnisotropic, CFsr, CCheapFog, CCheapAo, CPredictorLite;
        internal static ConfigEntry<CloudDetail> CClouds;
        internal static ConfigEntry<PostFxDetail> CPostFx;
        internal static ConfigEntry<WaterDetail> CWater;

        // Optional physics tweaks (the only settings here that change flight).
        internal static ConfigEntry<bool> LowerSolverIterations, LowerPhysicsRate;
        internal static ConfigEntry<int> SolverIterations, PhysicsRate;

        // Watchdog: the steps whose last attempt failed since the previous line.
        internal static readonly HashSet<string> Broken = new HashSet<string>();

        /// <summary>
        /// Exponentially smoothed FPS and frame time; the starting values keep the panel from
        /// showing zero before the averages settle.
        /// </summary>
        private float _fps = 60f, _frameMs = 16.7f;
        /// <summary>
        /// _worstWindowMs collects the slowest frame of the current one-second window, _worstMs
        /// holds the result of the last finished window, and _worstWindowEnd is when the current
        /// window closes.
        /// </summary>
        private float _worstMs, _worstWindowMs, _worstWindowEnd;
        /// <summary>
        /// Times on the Time.unscaledTime clock; -1 means nothing is pending. _nextPeriodic starts
        /// at 0, so the first periodic pass runs as soon as the game settings exist.
        /// </summary>
        private float _nextPeriodic, _dirtyAt = -1f, _sceneApplyAt = -1f;
        /// <summary>
        /// The flight scene seen last frame, compared by reference to detect a scene change.
        /// </summary>
        private FlightSceneScript _scene;
        /// <summary>
        /// Ensures the one-time 1 s delayed apply after the settings first appear is scheduled only
        /// once.
        /// </summary>
        private bool _appliedOnce;

        // Rate limit for repeated skip/working messages (the same error every
        // frame must not flood the log).
        private const float LogInterval = 60f;
        /// <summary>
        /// LastLogged holds when each name last logged; Suppressed counts the messages dropped for
        /// that name since then.
        /// </summary>
        private static readonly Dictionary<string, float> LastLogged = new Dictionary<string, float>();
        /// <summary>
        /// Suppressed counts are reported and reset by MayLog the next time the name may log.
        /// </summary>
        private static readonly Dictionary<string, int> Suppressed = new Dictionary<string, int>();
        /// <summary>
        /// Keys are "name|what" pairs; a pair is logged once and the set is never cleared here, so
        /// each pair logs at most once per session.
        /// </summary>
        private static readonly HashSet<string> NotReadyLogged = new HashSet<string>();

        // BrasaTor live status panel.
        public static Func<IEnumerable<(string, string)>> BrasaTorStatus =
            () => Instance?.Status() ?? Enumerable.Empty<(string, string)>();
        /// <summary>
        /// Both actions route through Instance; "Re-apply Now" schedules ApplyAll for the next
        /// Update with no delay.
        /// </summary>
        public static IEnumerable<(string, Action)> BrasaTorActions = new List<(string, Action)>
        {
            ("Copy Preset to Custom", () => Instance?.CopyPresetToCustom()),
            ("Re-apply Now", () => Instance?.MarkDirty(0)),
        };

        /// <summary>
        /// The order matters: Log is set before anything can log, and all entries are bound before
        /// K is built from PresetSetting and before the patches are installed.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // Hands the same log source to the shared library so its messages appear under this
            // plugin.
            Valdaren.Shared.SharedLog.Source = Log;
            Instance = this;

            // Off by default, so a fresh install changes nothing until a preset is chosen.
            PresetSetting = Config.Bind("Preset", "Preset", Preset.Off,
                new ConfigDescription(
                    "Off = game settings untouched. Balanced = near-invisible savings. Low / Potato = bigger cuts for weak PCs. "
                    + "Custom = use the Custom section below. Works on top of the game's own graphics settings (it only lowers them).",
                    null, "valdaren:label=Preset"));

            FixEnviroReflections = Config.Bind("Free Fixes", "EnviroReflectionFix", true,
                "Stops the sky reflection probe from restarting its update every frame while you move (it only needs time-of-day updates).");
            FixInactiveAo = Config.Bind("Free Fixes", "SkipInactiveAmbientOcclusion", true,
                "When Ambient Occlusion is off in the game settings, skip its render pass completely (the game still renders an extra normals pass for it).");

            FixRoadSearch = Config.Bind("Free Fixes", "RoadTrafficSearchFix", true,
                "Road traffic looks for the road network once a second instead of every frame when there is none (e.g. over the sea).");
            FixWaterQuery = Config.Bind("Free Fixes", "SkipWaterChecksAtAltitude", true,
                "Skip each part's per-frame water-height check while the part is well above the sea.");
            WaterQueryMargin = Config.Bind("Free Fixes", "WaterCheckMargin", 60f,
                new ConfigDescription("Height above sea level (metres) below which parts check the water every frame again. Keep above the biggest waves.",
                    new AcceptableValueRange<float>(20f, 300f), "valdaren:label=Water Check Margin", "valdaren:unit= m", "valdaren:step=10"));
            FixRainBounds = Config.Bind("Free Fixes", "RainBoundsCache", true,
                "Rain/snow: reuse your craft's bounding box for 0.2 s instead of measuring every collider each frame.");
            FixBrokenCameras = Config.Bind("Free Fixes", "SkipBrokenCameras", true,
                "A camera with invalid values (not a number, impossibly far away) is skipped for that frame and logged, instead of being handed to Unity's culling, which can crash the game.");
            FixUndoMemory = Config.Bind("Free Fixes", "CapUndoMemory", true,
                "The designer keeps a full copy of the craft for each of its 250 undo steps. Oldest steps are dropped once they pass 300 MB, so long sessions on huge crafts don't run out of memory.");
            FixBrokenCrafts = Config.Bind("Free Fixes", "HideBrokenPlayerCrafts", true,
                "Multiplayer: parts of another player's craft that are impossibly large or far away (broken or 'crash' crafts) aren't drawn on your screen, instead of risking a crash in Unity's culling. Only your view changes; nothing is sent.");
            CapCatchUp = Config.Bind("Free Fixes", "LimitPhysicsCatchUp", false,
                "When a frame takes very long, run fewer physics steps to catch up. Stops the 'slow frame -> more physics -> slower frame' spiral, but the game runs in slow motion during heavy stutters. Off by default.");
            MaxCatchUp = Config.Bind("Free Fixes", "MaxCatchUpSeconds", 0.1f,
                new ConfigDescription("Longest game time simulated in one frame when the option above is on (Unity default 0.33 s).",
                    new AcceptableValueRange<float>(0.04f, 0.33f), "valdaren:label=Max Catch-up", "valdaren:unit= s", "valdaren:step=0.01"));

            // For the Custom entries, where the description says so, 0 means "leave the game's
            // value" rather than a zero cap.
            CShadowDistance = Config.Bind("Custom (used by the Custom preset)", "ShadowDistance", 400f,
                new ConfigDescription("Shadow distance cap (0 = game).", new AcceptableValueRange<float>(0f, 2000f), "valdaren:unit= m", "valdaren:step=50"));
            CShadowResolution = Config.Bind("Custom (used by the Custom preset)", "ShadowResolution", "2048",
                new ConfigDescription("Sun shadow map resolution cap.", new AcceptableValueList<string>("Game", "4096", "2048", "1024", "512")));
            CShadowCascades = Config.Bind("Custom (used by the Custom preset)", "ShadowCascades", 2,
                new ConfigDescription("Shadow cascade count cap (0 = game).", new AcceptableValueRange<int>(0, 4)));
            CTreeShadowDistance = Config.Bind("Custom (used by the Custom preset)", "TreeShadowDistance", 250f,
                new ConfigDescription("Trees only cast shadows within this distance (0 = game: as far as trees are drawn).",
                    new AcceptableValueRange<float>(0f, 1000f), "valdaren:unit= m", "valdaren:step=25"));
            CTextureMipDrop = Config.Bind("Custom (used by the Custom preset)", "TextureQuality", 1,
                new ConfigDescription("Texture mip levels skipped: 0 = full, 1 = half, 2 = quarter resolution. Saves video memory. Causes a short hitch when changed.", new AcceptableValueRange<int>(0, 3), "valdaren:label=Texture Reduction"));
            CLodBias = Config.Bind("Custom (used by the Custom preset)", "LodBias", 1f,
                new ConfigDescription("Level-of-detail distance multiplier (game uses 2). Lower switches to simpler models sooner. 0 = game.", new AcceptableValueRange<float>(0f, 2f), "valdaren:label=LOD Bias", "valdaren:step=0.1"));
            CAnisotropic = Config.Bind("Custom (used by the Custom preset)", "AnisotropicFiltering", true, "Sharper textures at grazing angles.");
            CRenderScale = Config.Bind("Custom (used by the Custom preset)", "RenderScaleCap", 0.85f,
                new ConfigDescription("Maximum 3D render resolution (the UI stays sharp). 100% = the game's Resolution Scale setting decides.", new AcceptableValueRange<float>(0.5f, 1f), "valdaren:label=Render Scale Cap", "valdaren:percent", "valdaren:step=0.05"));
            CFsr = Config.Bind("Custom (used by the Custom preset)", "FsrUpscaling", true, new ConfigDescription("Use FSR upscaling (sharper than the default bilinear) whenever the render scale is below 100%.", null, "valdaren:label=FSR Upscaling"));
            CClouds = Config.Bind("Custom (used by the Custom preset)", "Clouds", CloudDetail.Minimal,
                new ConfigDescription("Volumetric cloud cost: Reduced lowers the ray-march steps, Minimal also the resolution, Flat uses 2D clouds (like the game's Low)."));
            CCheapFog = Config.Bind("Custom (used by the Custom preset)", "CheapFog", true, "Turn off volumetric fog (light shafts); normal fog stays.");
            CPostFx = Config.Bind("Custom (used by the Custom preset)", "PostEffects", PostFxDetail.Cheap,
                new ConfigDescription("Beautify post-processing: Cheap = turbo mode, faster bloom, no lens flares/dirt/depth of field. Off = no post-processing at all (also loses colour grading — the image looks different).", null, "valdaren:label=Post Effects"));
            CCheapAo = Config.Bind("Custom (used by the Custom preset)", "CheapAmbientOcclusion", true, new ConfigDescription("When Ambient Occlusion is on: half resolution, lower quality, no extra normals pass.", null, "valdaren:label=Cheap Ambient Occlusion"));
            CWater = Config.Bind("Custom (used by the Custom preset)", "Water", WaterDetail.Reduced,
                new ConfigDescription("Light = no water shadows, slower wave/foam simulation; Reduced = also lower detail resolution; Minimal = also shorter detail range."));
            CMaxCars = Config.Bind("Custom (used by the Custom preset)", "MaxCars", 12,
                new ConfigDescription("Road traffic cap (50 = game slider decides). Single player / host only; as host this is the same as the game's Max Cars slider.", new AcceptableValueRange<int>(0, 50), "valdaren:label=Max Cars"));
            CTerrainPixelError = Config.Bind("Custom (used by the Custom preset)", "TerrainPixelError", 30f,
                new ConfigDescription("Minimum terrain mesh error in pixels (game High = 10). Higher = fewer terrain triangles. 0 = game.", new AcceptableValueRange<float>(0f, 200f), "valdaren:step=5"));
            CWeatherParticles = Config.Bind("Custom (used by the Custom preset)", "WeatherParticles", 0.5f,
                new ConfigDescription("Rain/snow particle count.", new AcceptableValueRange<float>(0.1f, 1f), "valdaren:percent", "valdaren:step=0.05"));
            CPredictorLite = Config.Bind("Custom (used by the Custom preset)", "LightBombPredictor", true, new ConfigDescription("Limit the bomb trajectory predictor to the game's Low precision (it can cost several ms per frame).", null, "valdaren:label=Light Bomb Predictor"));

            LowerSolverIterations = Config.Bind("Physics (changes how crafts fly)", "LowerSolverIterations", false,
                "Crafts use 50 physics solver iterations regardless of the game's Physics quality. Use fewer to save CPU on big crafts. Joints get a little softer; very large or wobbly crafts may become unstable.");
            SolverIterations = Config.Bind("Physics (changes how crafts fly)", "SolverIterations", 20,
                new ConfigDescription("Solver iterations when the option above is on.", new AcceptableValueRange<int>(6, 50)));
            LowerPhysicsRate = Config.Bind("Physics (changes how crafts fly)", "LowerPhysicsRate", false,
                "Run physics less often than the game's 100 Hz. Big CPU saving, but crafts handle differently and fast/stiff crafts may jitter.");
            PhysicsRate = Config.Bind("Physics (changes how crafts fly)", "PhysicsRate", 60,
                new ConfigDescription("Physics steps per second when the option above is on.", new AcceptableValueRange<int>(50, 100), "valdaren:unit= Hz"));

            // Adds the profiler's own entries to the same config file.
            FrameProfiler.Bind(Config);

            // Initial preset values, used until the first ApplyAll refreshes them.
            K = Knobs.For(PresetSetting.Value);
            // Every change restarts the 0.4 s delay. Example: a change at t=10.0 sets _dirtyAt to
            // 10.4, and another at 10.2 moves it to 10.6, so dragging a slider triggers one apply
            // after it stops.
            Config.SettingChanged += (s, e) => MarkDirty(0.4f);

            // One Harmony instance, named by Guid, is shared by all three patch groups.
            var harmony = new Harmony(Guid);
            Tweaks.Patch(harmony);
            PhysicsTweaks.Patch(harmony);
            Fixes.Patch(harmony);
            Log.LogInfo($"Performance 0.1.9 loaded (preset {PresetSetting.Value}).");
        }

        // Apply again a little later (level/UI instances are created lazily).
        private void MarkDirty(float delay) => _dirtyAt = Time.unscaledTime + delay;

        /// <summary>
        /// Runs each frame, before and after the game settings exist; the timing part always runs
        /// so the panel works on the title screen.
        /// </summary>
        private void Update()
        {
            // Clamped to 0.1 ms so 1/dt can never divide by zero; the highest FPS it can record is
            // 10000.
            var dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            // Moves 5% toward the current value each frame. Example: _fps 60 with a 30 FPS frame
            // gives 60 + 0.05 * (30 - 60) = 58.5.
            _fps = Mathf.Lerp(_fps, 1f / dt, 0.05f);
            _frameMs = Mathf.Lerp(_frameMs, dt * 1000f, 0.05f);
            // Unsmoothed, so one long frame shows up in the worst value even when the average
            // barely moves.
            _worstWindowMs = Mathf.Max(_worstWindowMs, dt * 1000f);
            FrameProfiler.Tick();
            // Closes the one-second window: publishes its maximum and starts a new window at zero.
            if (Time.unscaledTime >= _worstWindowEnd)
            {
                _worstMs = _worstWindowMs;
                _worstWindowMs = 0;
                _worstWindowEnd = Time.unscaledTime + 1f;
            }

            // Wait until the game's settings exist (after the title screen loads).
            if (Game.Instance?.Settings?.Quality == null) return;
            // The first frame with settings schedules the first apply 1 s later instead of
            // applying at once.
            if (!_appliedOnce) { _appliedOnce = true; MarkDirty(1f); }

            // A new flight scene may have fresh lighting/water objects: reapply then.
            var scene = FlightSceneScript.Instance;
            // Also fires when the scene becomes null on leaving flight, so a re-apply follows that
            // too.
            if (scene != _scene)
            {
                _scene = scene;
                // The apply waits 4 s after a scene change rather than running at once.
                _sceneApplyAt = Time.unscaledTime + 4f;
            }
            // MarkDirty(0) sets _dirtyAt to the current time, so the check just below runs
            // ApplyAll in this same frame.
            if (_sceneApplyAt > 0 && Time.unscaledTime >= _sceneApplyAt)
            {
                _sceneApplyAt = -1;
                MarkDirty(0);
            }
            // The pending time is cleared before ApplyAll runs, so a request is consumed once even
            // if ApplyAll throws.
            if (_dirtyAt > 0 && Time.unscaledTime >= _dirtyAt)
            {
                _dirtyAt = -1;
                ApplyAll();
            }

            // Every 2 s of unscaled time, independent of ApplyAll.
            if (Time.unscaledTime >= _nextPeriodic)
            {
                _nextPeriodic = Time.unscaledTime + 2f;
                Tweaks.Periodic();
                Fixes.Periodic();
            }
        }

        /// <summary>
        /// Called only from Update when the dirty timestamp has passed.
        /// </summary>
        private void ApplyAll()
        {
            // K is refreshed from the current preset first, before the tweak classes are called.
            K = Knobs.For(PresetSetting.Value);
            Tweaks.ApplyAll();
            PhysicsTweaks.ApplyAll();
            // Runs the fixes pass here too, so a settings change takes effect without waiting up
            // to 2 s for the next periodic pass.
            Fixes.Periodic();
        }

        /// <summary>
        /// Lets a user start Custom from a built-in preset and then adjust single values.
        /// </summary>
        private void CopyPresetToCustom()
        {
            var preset = PresetSetting.Value;
            // Custom is excluded because its values would be copied onto themselves.
            if (preset == Preset.Custom) return;
            // The values are written before the preset switches, so the Custom section already
            // holds them when the switch triggers a re-apply.
            Knobs.For(preset).WriteToConfig();
            PresetSetting.Value = Preset.Custom; // setting changed -> ApplyAll
            // Saves immediately so the copied values persist even without a later save.
            Config.Save();
            Log.LogInfo($"Copied the {preset} preset into the Custom section.");
        }

        // ---------------- status panel ----------------

        private IEnumerable<(string, string)> Status()
        {
            // An iterator: the panel gets fresh numbers each time it enumerates, not a snapshot
            // from when Status was called.
            yield return ("FPS", $"{_fps:F0}");
            yield return ("Frame Time", $"{_frameMs:F1} ms (worst {_worstMs:F0} ms)");
            yield return ("Preset", PresetSetting.Value.ToString());
            // K is read once, so every row in one enumeration comes from the same value even if
            // ApplyAll replaces K meanwhile.
            var k = K;

            // With the preset Off the preset rows are left out; the Fixes, Physics and Skipped
            // rows follow in every case.
            if (PresetSetting.Value != Preset.Off)
            {
                // Each row lists only the caps that are set; Describe shows "game" when none are,
                // and Mark flags the row if a step named with its group prefix is in Broken.
                yield return ("Shadows", Mark("Shadows",
                    Describe(k.ShadowDistance > 0 ? $"max {k.ShadowDistance:F0} m" : null,
                        k.ShadowResolution > 0 ? $"max {k.ShadowResolution}" : null,
                        k.ShadowCascades > 0 ? $"max {k.ShadowCascades} cascades" : null,
                        k.TreeShadowDistance > 0 ? $"trees max {k.TreeShadowDistance:F0} m" : null)));
                // 1 << TextureMipDrop gives the fraction: a drop of 2 shows "textures 1/4".
                yield return ("Detail", Mark("General",
                    Describe(k.TextureMipDrop > 0 ? $"textures 1/{1 << k.TextureMipDrop}" : null,
                        k.LodBias > 0 ? $"LOD bias {k.LodBias:0.0#}" : null,
                        k.NoAnisotropic ? "no aniso" : null,
                        k.TerrainPixelError > 0 ? $"terrain error min {k.TerrainPixelError:F0}" : null)));
                // The live render scale is appended in every case, so the row can read "game (now
                // 100%)" when no cap is set.
                yield return ("Resolution", Mark("RenderScale", Describe(
                    k.RenderScaleCap < 0.999f ? $"max {k.RenderScaleCap:P0}" : null,
                    k.Fsr ? "FSR" : null) + $" (now {Tweaks.CurrentRenderScale():P0})"));
                yield return ("Sky", Mark("Clouds",
                    Describe(k.Clouds != CloudDetail.Auto ? $"clouds {k.Clouds}" : null,
                        k.CheapFog ? "no volumetric fog" : null)));
                yield return ("Post / Water", Mark("PostFx",
                    Describe(k.PostFx != PostFxDetail.Auto ? $"post {k.PostFx}" : null,
                        k.CheapAo ? "cheap AO" : null,
                        k.Water != WaterDetail.Off ? $"water {k.Water}" : null)));
                // 50 is the slider's top and means the game decides; a lower cap shows as paused
                // while Tweaks reports other players connected.
                yield return ("World", Mark("World",
                    Describe(k.MaxCars < 50 ? (Tweaks.CarsCapPaused ? "cars cap off (other players connected)" : $"cars max {k.MaxCars}") : null,
                        k.WeatherParticles < 0.999f ? $"rain {k.WeatherParticles:P0}" : null,
                        k.PredictorLite ? "light predictor" : null)));
            }
            // PhysicsTweaks.Describe returns null when it has nothing to report, and the row is
            // then left out.
            yield return ("Fixes", Fixes.Describe());
            var phys = PhysicsTweaks.Describe();
            if (phys != null) yield return ("Physics", phys);
            // Shows at most six failing step names, then "...".
            if (Broken.Count > 0)
                yield return ("Skipped", string.Join(", ", Broken.Take(6)) + (Broken.Count > 6 ? "..." : ""));
        }

        /// <summary>
        /// Drops the null parts and joins the rest; "game" stands for "nothing overridden".
        /// </summary>
        private static string Describe(params string[] parts)
        {
            var items = parts.Where(p => p != null).ToList();
            return items.Count > 0 ? string.Join(", ", items) : "game";
        }

        // Appends a marker when that group's step was skipped for the current scene.
        private static string Mark(string group, string text) =>
            Broken.Any(b => b.StartsWith(group, StringComparison.Ordinal)) ? text + " (partly skipped)" : text;

        /// <summary>
        /// Wraps one step: success clears its Broken mark, an exception marks it and is swallowed,
        /// and the bool tells the caller which happened.
        /// </summary>
        internal static bool Run(string name, Action action)
        {
            try { action(); Ok(name); return true; }
            catch (Exception e) { Fail(name, e); return false; }
        }

        // A failing step marks `name`; while it fails, only the first and then every
        // 60 s are logged. A step that works again while marked says so once too.
        internal static void Ok(string name)
        {
            // The Count test skips the set lookup in the usual case of nothing broken; the message
            // is logged only if the name was actually marked and MayLog allows it.
            if (Broken.Count > 0 && Broken.Remove(name) && MayLog(name))
                Log.LogInfo($"{name}: working again.");
        }

        /// <summary>
        /// Reflection calls wrap the real error in TargetInvocationException, so the inner
        /// exception is logged instead.
        /// </summary>
        internal static void Fail(string name, Exception e)
        {
            if (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException;
            // Add returns false for a name that is already marked, so repeated failures of one
            // step log nothing and are not counted as suppressed.
            if (Broken.Add(name) && MayLog(name))
            {
                // Only the first non-blank stack trace line is kept, to locate the failure in a
                // single log line.
                var line = e.StackTrace?.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim();
                Log.LogWarning($"{name}: skipped ({e.GetType().Name}: {e.Message}){(line != null ? " " + line : "")}");
            }
        }

        /// <summary>
        /// For failures without an exception, such as a method TryPatch could not find.
        /// </summary>
        internal static void Fail(string name, string message)
        {
            if (Broken.Add(name) && MayLog(name)) Log.LogWarning($"{name}: skipped ({message})");
        }

        /// <summary>
        /// Allows one message per name per 60 s. Example: logged at t=100, a new message at t=130
        /// is dropped and counted; at t=170 it logs again, first reporting "1 more".
        /// </summary>
        private static bool MayLog(string name)
        {
            // Real time, so pausing or time scaling does not stretch the window.
            var now = Time.realtimeSinceStartup;
            if (LastLogged.TryGetValue(name, out var last) && now - last < LogInterval)
            {
                Suppressed.TryGetValue(name, out var n);
                Suppressed[name] = n + 1;
                return false;
            }
            LastLogged[name] = now;
            if (Suppressed.TryGetValue(name, out var s) && s > 0)
            {
                Suppressed[name] = 0;
                Log.LogInfo($"{name}: {s} more skipped/working-again changes in the last minute (not logged).");
            }
            return true;
        }

        /// <summary>
        /// Writes a debug line once per name and missing object and returns true in every case; it
        /// does not touch Broken, so it never shows on the status panel.
        /// </summary>
        internal static bool NotReady(string name, string what)
        {
            if (NotReadyLogged.Add(name + "|" + what))
                Log.LogDebug($"{name}: not ready yet ({what} is null); will retry.");
            return true;
        }

        // Patch a method by name; a missing method only skips that one tweak.
        internal static void TryPatch(Harmony harmony, string name, Type type, string method,
            Type[] args = null, string prefix = null, string postfix = null, string transpiler = null, Type patchClass = null)
        {
            // Resolves a patch method by name on patchClass; a null name gives null, so Harmony
            // applies no patch of that kind.
            HarmonyMethod Hm(string n) => n == null ? null : new HarmonyMethod(AccessTools.Method(patchClass, n));
            try
            {
                // A null type counts as not found; passing args picks one overload by parameter
                // types.
                var original = type == null ? null : (args == null ? AccessTools.Method(type, method) : AccessTools.Method(type, method, args));
                // The tweak is marked as skipped under its own name and shows in the panel's
                // Skipped row; other patches still go ahead.
                if (original == null) { Fail(name, $"{type?.Name ?? "type"}.{method} not found"); return; }
                // Any exception from Harmony lands in the catch below and marks only this tweak.
                harmony.Patch(original, prefix: Hm(prefix), postfix: Hm(postfix), transpiler: Hm(transpiler));
            }
            catch (Exception e) { Fail(name, e); }
        }
    }
}
