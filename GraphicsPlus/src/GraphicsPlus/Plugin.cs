/*
 * Binds the graphics settings to the BepInEx config and keeps a preset in step with the individual
 * settings, then applies them to the running game from Unity's frame loop. In Awake, every entry
 * is bound and the config's SettingChanged event is hooked: choosing a preset rewrites all the
 * feature entries, and editing a feature switches the preset to Custom. Both paths only set a
 * dirty flag. Update does the actual apply once the game instance exists, and it re-applies
 * anti-aliasing and craft motion vectors whenever Quality asks for it. LateUpdate refreshes
 * motion-blur suppression and flares every frame, and Status builds label/value rows from the live
 * camera and render pipeline.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Assets.Scripts.Flight.Cameras;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Valdaren.Shared;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace GraphicsPlus
{
    [BepInPlugin(Guid, "Graphics Plus", "0.1.9")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id when patches are installed in Awake.
        /// </summary>
        public const string Guid = "jalteria.sp2.graphicsplus";
        public const string BrasaTorTab = "Graphics";
        internal const string PerformanceGuid = "jalteria.sp2.performance";
        /// <summary>
        /// Assigned at the start of Awake and shared with SharedLog; it is null before Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// These static entries are assigned only in Awake, so reading them earlier gives null.
        /// </summary>
        internal static ConfigEntry<GraphicsPreset> Preset;
        internal static ConfigEntry<AntiAliasingChoice> AntiAliasing;
        internal static ConfigEntry<TemporalAAQuality> TaaQuality;
        internal static ConfigEntry<float> TaaSharpening;
        internal static ConfigEntry<MotionBlurChoice> MotionBlur;
        internal static ConfigEntry<float> MotionBlurIntensity;
        internal static ConfigEntry<MotionBlurQuality> MotionBlurQuality;
        internal static ConfigEntry<float> CameraTurnBlur;
        internal static ConfigEntry<float> MotionBlurClamp;
        internal static ConfigEntry<float> Sharpen;
        internal static ConfigEntry<bool> BetterBloom;
        internal static ConfigEntry<float> AnamorphicFlares;
        internal static ConfigEntry<float> SunFlares;
        internal static ConfigEntry<float> MoonFlares;
        internal static ConfigEntry<TonemapChoice> Tonemap;
        internal static ConfigEntry<float> Warmth;
        internal static ConfigEntry<float> Vignette;
        internal static ConfigEntry<bool> EyeAdaptation;
        internal static ConfigEntry<bool> DepthOfField;
        internal static ConfigEntry<float> DofAperture;
        internal static ConfigEntry<AmbientOcclusionChoice> AmbientOcclusion;
        internal static ConfigEntry<ShadowResolutionChoice> ShadowResolution;
        internal static ConfigEntry<float> LodBias;
        internal static ConfigEntry<bool> Anisotropic;

        /// <summary>
        /// Starts true, so the first Update that finds a game instance applies every setting once.
        /// </summary>
        bool _dirty = true;
        /// <summary>
        /// Re-entrancy guard. It is true while this class itself writes config values, so the
        /// SettingChanged events those writes raise are not treated as user edits.
        /// </summary>
        bool _applyingPreset;

        void Awake()
        {
            Log = Logger;
            SharedLog.Source = Log;

            Preset = Config.Bind("Preset", "Preset", GraphicsPreset.Off,
                new ConfigDescription(
                    "Off = the game's own graphics. Crisp = TAA + sharpening + better bloom + sharp textures at angles. Cinematic = object motion blur, sun and anamorphic flares, warm grading, vignette, subtle depth of field, high ambient occlusion and more detail at distance. Changing any setting below switches to Custom.",
                    null, "valdaren:label=Preset"));

            AntiAliasing = Config.Bind("Anti-aliasing", "AntiAliasing", AntiAliasingChoice.GameSetting,
                new ConfigDescription(
                    "GameSetting = whatever the game's Display settings say. TAA = temporal anti-aliasing (smoothest edges, can ghost slightly; turns MSAA off). TAA can't run on a camera with overlay cameras, which includes SP2's main flight camera; there it falls back to the game's own setting, MSAA included. SMAAHigh = the game's default SMAA at its highest quality.",
                    null, "valdaren:label=Anti-aliasing"));

            TaaQuality = Config.Bind("Anti-aliasing", "TaaQuality", TemporalAAQuality.High,
                new ConfigDescription("TAA quality (only when Anti-aliasing is TAA).", null, "valdaren:label=TAA Quality"));

            TaaSharpening = Config.Bind("Anti-aliasing", "TaaSharpening", 0.2f,
                new ConfigDescription(
                    "TAA's own contrast-adaptive sharpening, which counters TAA softness. High values make distant edges jagged.",
                    new AcceptableValueRange<float>(0f, 1f), "valdaren:label=TAA Sharpening", "valdaren:percent", "valdaren:step=0.05"));

            MotionBlur = Config.Bind("Motion Blur", "MotionBlur", MotionBlurChoice.Off, new ConfigDescription(
                "ObjectsOnly = only things that actually move blur (crafts flying past, cars, other crafts' props); the world never blurs from camera movement and the craft the camera follows stays sharp. CameraAndObjects = also blurs the world rushing past as you fly (camera turns still removed). CameraOnly = cheapest, blurs the whole picture from camera movement (your own craft included).",
                null, "valdaren:label=Motion Blur"));
            MotionBlurIntensity = Config.Bind("Motion Blur", "Intensity", 0.35f, new ConfigDescription(
                "Strength of the blur (like a camera's shutter angle).", new AcceptableValueRange<float>(0.05f, 1f), "valdaren:label=Intensity", "valdaren:percent", "valdaren:step=0.05"));
            MotionBlurQuality = Config.Bind("Motion Blur", "Quality", UnityEngine.Rendering.Universal.MotionBlurQuality.High, new ConfigDescription(
                "More samples = smoother streaks, slightly more GPU.", null, "valdaren:label=Quality"));
            CameraTurnBlur = Config.Bind("Motion Blur", "CameraTurnBlur", 0f, new ConfigDescription(
                "CameraAndObjects/CameraOnly: how much turning or orbiting the camera blurs the picture. 0 = none. Ignored while TAA is on (TAA needs the true camera motion).",
                new AcceptableValueRange<float>(0f, 1f), "valdaren:label=Camera Turn Blur", "valdaren:percent", "valdaren:step=0.05"));
            MotionBlurClamp = Config.Bind("Motion Blur", "CameraOnlyClamp", 0.05f,
                new ConfigDescription("CameraOnly mode: longest blur streak, as a fraction of the screen.",
                    new AcceptableValueRange<float>(0.01f, 0.2f), "valdaren:label=Max Streak (Camera Only)", "valdaren:step=0.01"));

            Sharpen = Config.Bind("Image", "Sharpen", 0f, new ConfigDescription(
                "Beautify sharpening. 0 = the game's own value. Above about 0.8 distant edges (trees, buildings, coastlines) turn jagged and shimmer.",
                new AcceptableValueRange<float>(0f, 2f), "valdaren:label=Sharpen", "valdaren:step=0.1"));
            BetterBloom = Config.Bind("Image", "BetterBloom", false, new ConfigDescription(
                "Higher-resolution, flicker-free bloom (the game's bloom strength setting still applies).", null, "valdaren:label=Better Bloom"));
            AnamorphicFlares = Config.Bind("Image", "AnamorphicFlares", 0f,
                new ConfigDescription("Horizontal lens streaks on bright lights and the sun. 0 = off (the game's value).",
                    new AcceptableValueRange<float>(0f, 2f), "valdaren:label=Anamorphic Flares", "valdaren:step=0.05"));
            SunFlares = Config.Bind("Image", "SunFlares", 0f,
                new ConfigDescription("Lens flare and rays when looking towards the sun. 0 = the game's own strength (a small flare). At dusk it fades out with the sunlight, and it is never drawn for the moon (see Moon Flares).",
                    new AcceptableValueRange<float>(0f, 1f), "valdaren:label=Sun Flares", "valdaren:percent", "valdaren:step=0.05"));
            MoonFlares = Config.Bind("Image", "MoonFlares", 0f,
                new ConfigDescription("Lens flare when looking at the moon at night. 0 = none (the default; moonlight is far too weak for a sun-style flare). 100% = a faint soft glow, 15% of the daytime sun flare. Applies whatever the preset, even Off.",
                    new AcceptableValueRange<float>(0f, 1f), "valdaren:label=Moon Flares", "valdaren:percent", "valdaren:step=0.05"));
            Tonemap = Config.Bind("Image", "Tonemap", TonemapChoice.GameDefault,
                new ConfigDescription("Tonemapping curve. ACES = filmic contrast; AGX = softer highlights.", null, "valdaren:label=Tonemapping"));
            Warmth = Config.Bind("Image", "Warmth", 0f,
                new ConfigDescription("Colour grading: positive = warmer (golden), negative = cooler (blue). 0 = off.",
                    new AcceptableValueRange<float>(-1f, 1f), "valdaren:label=Warmth", "valdaren:step=0.05"));
            Vignette = Config.Bind("Image", "Vignette", 0f, new ConfigDescription(
                "Darkened screen corners. 0 = off (the game's value).", new AcceptableValueRange<float>(0f, 1f), "valdaren:label=Vignette", "valdaren:percent", "valdaren:step=0.05"));
            EyeAdaptation = Config.Bind("Image", "EyeAdaptation", false,
                new ConfigDescription("Exposure slowly adapts to bright and dark scenes, like eyes or a camera.", null, "valdaren:label=Eye Adaptation"));
            DepthOfField = Config.Bind("Image", "DepthOfField", false,
                new ConfigDescription("Autofocus depth of field (focus follows the centre of the screen; no foreground blur).", null, "valdaren:label=Depth of Field"));
            DofAperture = Config.Bind("Image", "DofAperture", 4f, new ConfigDescription(
                "Depth of field f-stop: higher = subtler, lower = blurrier backgrounds.", new AcceptableValueRange<float>(1f, 16f), "valdaren:label=DoF f-stop", "valdaren:step=0.5"));
            AmbientOcclusion = Config.Bind("Detail", "AmbientOcclusion", AmbientOcclusionChoice.GameDefault,
                new ConfigDescription("Raises HBAO quality to at least this (more sample directions, full resolution); never lowers the game's. Only has an effect while Ambient Occlusion is on in the game's Post Processing settings.",
                    null, "valdaren:label=Ambient Occlusion"));
            ShadowResolution = Config.Bind("Detail", "ShadowResolution", ShadowResolutionChoice.GameDefault,
                new ConfigDescription("Raises the sun's shadow map to at least this size; never lowers the game's setting. The game already uses 8192 at High and Very High shadows, 4096 at Medium and 2048 at Low, so this only helps at Medium or Low. Bigger = sharper shadow edges, more video memory (8192 ≈ 256 MB). GameDefault = don't touch.",
                    null, "valdaren:label=Minimum Shadow Map"));
            LodBias = Config.Bind("Detail", "LodBias", 0f,
                new ConfigDescription("Raises the level-of-detail distance multiplier to at least this; never lowers the game's. The game uses 2, so only values above 2 do anything (higher keeps detailed models further away). 0 = game default.",
                    new AcceptableValueRange<float>(0f, 6f), "valdaren:label=Minimum LOD Bias", "valdaren:step=0.25"));
            Anisotropic = Config.Bind("Detail", "Anisotropic", false, new ConfigDescription(
                "Force anisotropic filtering on every texture: sharp runways and ground at shallow angles. Very cheap.", null, "valdaren:label=Force Anisotropic Filtering"));

            // Every bound entry except Preset, 23 in all. An entry missing from this set would
            // neither flip the preset to Custom nor mark the settings dirty.
            HashSet<ConfigEntryBase> features = new HashSet<ConfigEntryBase>
            {
                AntiAliasing, TaaQuality, TaaSharpening, MotionBlur, MotionBlurIntensity, MotionBlurQuality,
                CameraTurnBlur, MotionBlurClamp, Sharpen, BetterBloom, AnamorphicFlares, SunFlares, MoonFlares, Tonemap,
                Warmth, Vignette, EyeAdaptation, DepthOfField, DofAperture, AmbientOcclusion, ShadowResolution, LodBias, Anisotropic
            };
            Config.SettingChanged += (_, e) =>
            {
                // Compared by reference because ChangedSetting is the entry object itself.
                if (ReferenceEquals(e.ChangedSetting, Preset)) OnPresetChanged();
                else if (features.Contains(e.ChangedSetting)) OnFeatureChanged();
            };

            // Autosave is turned off so the many writes in ApplyPreset don't each rewrite the
            // file. The finally restores it, and one explicit Save follows.
            bool saveOnSet = Config.SaveOnConfigSet; Config.SaveOnConfigSet = false;
            // With a saved preset other than Custom, this overwrites the feature values loaded
            // from the file. With Custom, the loaded values stay as they are.
            try { ApplyPreset(Preset.Value); } finally { Config.SaveOnConfigSet = saveOnSet; }
            Config.Save();

            // Installs every Harmony patch in this assembly under the plugin's Guid.
            Patching.PatchAll(new Harmony(Guid), typeof(Plugin).Assembly);

            // Reruns the shadow check on each scene load. Wrapping it in Try keeps an exception
            // out of the scene-loaded callback and logs it instead.
            SceneManager.sceneLoaded += (_, _) => Try("shadows (scene)", Quality.CheckShadowFloor);
            Log.LogInfo("Graphics Plus 0.1.9 loaded.");
            LogRaiseOnlyNotice();
        }

        /// <summary>
        /// Warns when a saved value is at or below what the game already uses, because these
        /// settings only raise the game's values and so have no effect there.
        /// </summary>
        static void LogRaiseOnlyNotice()
        {
            if (ShadowResolution.Value == ShadowResolutionChoice.R2048 || ShadowResolution.Value == ShadowResolutionChoice.R4096)
            {
                Log.LogInfo($"ShadowResolution = {ShadowResolution.Value} is now a minimum: it only raises the game's shadow map " +
                            "and never lowers it (the game uses 8192 at High/Very High shadows, so there it changes nothing).");
            }
            // 1.5 logs the notice and 2.5 does not. 0 also stays silent, because 0 means game
            // default.
            if (LodBias.Value > 0f && LodBias.Value <= 2f)
            {
                Log.LogInfo($"LodBias = {LodBias.Value:0.##} is now a minimum: it never lowers the game's 2, so it changes nothing.");
            }
        }

        void OnPresetChanged()
        {
            // Changing a feature sets Preset to Custom while the guard is up. The SettingChanged
            // event that write raises lands here and returns at once.
            if (_applyingPreset) return;
            bool saveOnSet = Config.SaveOnConfigSet; Config.SaveOnConfigSet = false;
            try { ApplyPreset(Preset.Value); } finally { Config.SaveOnConfigSet = saveOnSet; }
            // Saves only if autosave was on, since the preset's writes above skipped it.
            if (saveOnSet) Config.Save();
            _dirty = true;
        }

        /// <summary>Any feature changed: Custom (unless we are the ones writing).</summary>
        void OnFeatureChanged()
        {
            // For example, with the preset on Crisp, setting Vignette to 0.4 switches the preset
            // to Custom and keeps every current feature value.
            if (!_applyingPreset && Preset.Value != GraphicsPreset.Custom)
            {
                _applyingPreset = true;
                Preset.Value = GraphicsPreset.Custom;
                _applyingPreset = false;
            }
            _dirty = true;
        }

        /// <summary>
        /// Custom leaves every feature as it is. Off resets the features to their game-default
        /// values, and Crisp and Cinematic write their own combinations. MoonFlares is never
        /// written here, so it keeps its value across preset changes.
        /// </summary>
        void ApplyPreset(GraphicsPreset preset)
        {
            if (preset == GraphicsPreset.Custom) return;
            // Each write below raises SettingChanged. While this flag is set, OnFeatureChanged
            // only marks the settings dirty and does not touch Preset.
            _applyingPreset = true;
            try
            {
                bool crisp = preset == GraphicsPreset.Crisp;
                bool cine = preset == GraphicsPreset.Cinematic;

                // Crisp gives TAA, Cinematic gives SMAAHigh and Off gives the game's own setting.
                AntiAliasing.Value = crisp ? AntiAliasingChoice.TAA : cine ? AntiAliasingChoice.SMAAHigh : AntiAliasingChoice.GameSetting;
                TaaQuality.Value = TemporalAAQuality.High;
                TaaSharpening.Value = 0.2f;
                MotionBlur.Value = cine ? MotionBlurChoice.ObjectsOnly : MotionBlurChoice.Off;
                MotionBlurIntensity.Value = 0.35f;
                MotionBlurQuality.Value = UnityEngine.Rendering.Universal.MotionBlurQuality.High;
                CameraTurnBlur.Value = 0f;
                MotionBlurClamp.Value = 0.05f;
                Sharpen.Value = crisp ? 0.8f : cine ? 0.5f : 0f;
                BetterBloom.Value = crisp || cine;
                AnamorphicFlares.Value = cine ? 0.3f : 0f;
                SunFlares.Value = cine ? 0.5f : 0f;
                Tonemap.Value = TonemapChoice.GameDefault;
                Warmth.Value = cine ? 0.2f : 0f;
                Vignette.Value = cine ? 0.3f : 0f;
                EyeAdaptation.Value = false;
                DepthOfField.Value = cine;
                DofAperture.Value = 4f;
                AmbientOcclusion.Value = cine ? AmbientOcclusionChoice.High : AmbientOcclusionChoice.GameDefault;
                ShadowResolution.Value = ShadowResolutionChoice.GameDefault;
                LodBias.Value = cine ? 3f : 0f;
                Anisotropic.Value = crisp || cine;
            }
            finally { _applyingPreset = false; }
        }

        void Update()
        {
            try
            {
                // Without a game instance the flag stays set and the apply waits. That frame then
                // falls through to the NeedsReapply check.
                if (_dirty && Assets.Scripts.Game.Instance != null)
                {
                    // Cleared before applying. Each step in ApplyAll catches its own exception, so
                    // a failing step is not retried every frame, only after the next change.
                    _dirty = false;
                    ApplyAll();
                }
                else if (Quality.NeedsReapply)
                {
                    // Runs the same anti-aliasing, followed-craft and motion-vector steps, in the
                    // same order, as the end of ApplyAll.
                    Quality.ReapplyAntiAliasing();
                    FollowedCraft.Tick(true);
                    CraftMotionVectors.ApplyToAll();
                    FollowedCraft.Reforce();
                }
                // Runs on every frame, after whichever branch above was taken.
                FollowedCraft.Tick(false);
            }
            catch (Exception e) { LogOnce("apply", e); }
        }

        /// <summary>
        /// LateUpdate runs after every Update of the frame. The two calls have separate try blocks,
        /// so a failure in one still lets the other run.
        /// </summary>
        void LateUpdate()
        {
            try { PostFx.UpdateMotionBlurSuppression(); }
            catch (Exception e) { LogOnce("suppress", e); }
            try { PostFx.UpdateFlares(); }
            catch (Exception e) { LogOnce("flares", e); }
        }

        /// <summary>
        /// Each step is wrapped on its own, so an exception in one step does not skip the steps
        /// after it. Post-processing comes first and the followed-craft re-force comes last.
        /// </summary>
        static void ApplyAll()
        {
            Try("post-processing", PostFx.ReapplyAll);
            Try("anti-aliasing", Quality.ReapplyAntiAliasing);
            Try("shadows", Quality.ReapplyShadows);
            Try("detail", Quality.ReapplyGeneral);
            Try("followed craft", () => FollowedCraft.Tick(true));
            Try("craft motion vectors", () => CraftMotionVectors.ApplyToAll());
            Try("followed craft", FollowedCraft.Reforce);
        }

        static void Try(string what, Action action)
        {
            // The error is logged under the given label through LogOnce instead of being rethrown.
            try { action(); } catch (Exception e) { LogOnce(what, e); }
        }

        /// <summary>Should crafts + animated transforms produce object motion vectors? (TAA needs them too.)</summary>
        internal static bool WantsObjectMotionVectors =>
            MotionBlur.Value == MotionBlurChoice.CameraAndObjects || MotionBlur.Value == MotionBlurChoice.ObjectsOnly || AntiAliasing.Value == AntiAliasingChoice.TAA;

        /// <summary>
        /// Rows are added one by one. If something throws, the rows gathered so far are still
        /// returned, and the Preset row is always there.
        /// </summary>
        static IEnumerable<(string, string)> Status()
        {
            List<(string, string)> rows = new List<(string, string)> { ("Preset", Preset.Value.ToString()) };
            try
            {
                CameraManagerScript manager = CameraManagerScript.Instance;
                // Falls back to Camera.main when there is no camera manager.
                Camera cam = manager != null ? manager.MainCamera : Camera.main;
                UniversalAdditionalCameraData data = cam != null ? cam.GetUniversalAdditionalCameraData() : null;
                UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
                if (data != null)
                {
                    // Reports the mode the camera is actually using, not the configured choice.
                    // With no post-process AA, a pipeline MSAA count of 4 reads "MSAA 4x" and a
                    // count of 1 reads "None".
                    string aa = data.antialiasing switch
                    {
                        AntialiasingMode.TemporalAntiAliasing => "TAA" + (Quality.TaaProblem != null ? " (NOT running: " + Quality.TaaProblem + ")" : ""),
                        AntialiasingMode.SubpixelMorphologicalAntiAliasing => "SMAA " + data.antialiasingQuality,
                        AntialiasingMode.FastApproximateAntialiasing => "FXAA",
                        _ => asset != null && asset.msaaSampleCount > 1 ? $"MSAA {asset.msaaSampleCount}x" : "None",
                    };
                    // The fallback reason is only looked up when TAA is the chosen setting.
                    string taaFallback = AntiAliasing.Value == AntiAliasingChoice.TAA ? Quality.TaaFallbackFor(cam) : null;
                    if (taaFallback != null) aa += " (TAA unavailable on this camera: " + taaFallback + ")";
                    rows.Add(("Anti-aliasing", aa));
                    if (!data.renderPostProcessing) rows.Add(("Post-processing", "Off on this camera (motion blur can't run)"));
                }
                // Added even when the camera data is null, because MotionBlurStatus handles that
                // case.
                rows.Add(("Motion Blur", MotionBlurStatus(data)));
                rows.Add(("Beautify", PostFx.BeautifyStatus));
                rows.Add(("Flares", PostFx.FlareStatus));
                rows.Add(("LOD Bias", QualitySettings.lodBias.ToString("0.##")));
                if (asset != null)
                {
                    int gameSize = Quality.GameShadowResolution;
                    // Shows the current size, adding the game's own size when it is known and
                    // different. For example, 8192 with a game size of 4096 reads "8192 (game's
                    // 4096)".
                    rows.Add(("Shadow Map", asset.mainLightShadowmapResolution + (gameSize > 0 && gameSize != asset.mainLightShadowmapResolution ? $" (game's {gameSize})" : "")));
                }
            }
            catch (Exception e) { LogOnce("status", e); }
            return rows;
        }

        /// <summary>
        /// Builds a short text from the chosen mode, the camera's live anti-aliasing and the state
        /// reported by CameraMotion and FollowedCraft.
        /// </summary>
        static string MotionBlurStatus(UniversalAdditionalCameraData data)
        {
            if (MotionBlur.Value == MotionBlurChoice.Off) return "Off";
            string mode = MotionBlur.Value switch
            {
                MotionBlurChoice.ObjectsOnly => "Objects only",
                MotionBlurChoice.CameraAndObjects => "Camera and objects",
                _ => "Camera only",
            };
            if (MotionBlur.Value == MotionBlurChoice.ObjectsOnly)
            {
                // TAA is checked first, so in this mode neither the compensation note nor the
                // followed-craft note is shown while TAA runs.
                if (data != null && data.antialiasing == AntialiasingMode.TemporalAntiAliasing)
                    return mode + " (TAA on: camera movement still blurs)";
                return mode + (CameraMotion.CompensationActive ? ", camera movement removed" : "")
                    + (FollowedCraft.Excluded > 0 ? $", followed craft sharp ({FollowedCraft.Excluded} parts)" : "");
            }
            // A CameraTurnBlur of 0.999 or more counts as full turn blur and is reported before
            // the TAA check. A value of 0.5 falls through to the checks below.
            if (CameraTurnBlur.Value >= 0.999f) return mode + ", camera turns blur";
            if (data != null && data.antialiasing == AntialiasingMode.TemporalAntiAliasing)
                return mode + " (TAA on: camera turns still blur)";
            // Without active compensation, only the mode name is shown.
            if (!CameraMotion.CompensationActive) return mode;
            return mode + ", camera turns removed";
        }

        /// <summary>
        /// Logs at Error level with the key in brackets in front of the exception text, and passes
        /// the key to SharedLog.Once.
        /// </summary>
        internal static void LogOnce(string key, Exception e) => SharedLog.Once(key, $"[{key}] {e}", LogLevel.Error);

        /// <summary>
        /// Status exposed as a public delegate. It is a mutable static field, so assigning to it
        /// replaces what callers receive.
        /// </summary>
        public static Func<IEnumerable<(string Label, string Value)>> BrasaTorStatus = Status;
    }
}
