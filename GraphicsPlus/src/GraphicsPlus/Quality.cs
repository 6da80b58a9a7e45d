using System;
using System.Linq;
using Assets.Scripts.Flight.Cameras;
using Assets.Scripts.Settings;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GraphicsPlus
{
    /// <summary>
    /// The [Anti-aliasing] entries and the [Detail] entries PostFx does not cover: the main
    /// camera's anti-aliasing, the sun's shadow-map floor, the LOD-bias floor and forced
    /// anisotropic filtering.
    ///
    /// The game's own values are kept, so a choice only ever raises them and going back to the
    /// game's setting hands them back. A value that differs from the one written last was
    /// written by the game, and becomes the new game value.
    /// </summary>
    internal static class Quality
    {
        private static Camera _camera;
        private static AntialiasingMode _gameMode;
        private static AntialiasingQuality _gameQuality;
        private static AntialiasingMode _appliedMode;
        private static AntialiasingQuality _appliedQuality;
        /// <summary>The game's MSAA sample count while TAA has turned it off; 0 otherwise.</summary>
        private static int _gameMsaa;

        private static int _shadowWritten;
        private static float _gameLodBias;
        private static float _lodBiasWritten = float.NaN;
        private static AnisotropicFiltering _gameAnisotropic;
        private static AnisotropicFiltering? _anisotropicWritten;

        /// <summary>The game's own shadow-map size; 0 until it has been read.</summary>
        internal static int GameShadowResolution { get; private set; }

        private static Camera MainCamera =>
            CameraManagerScript.Instance != null ? CameraManagerScript.Instance.MainCamera : Camera.main;

        /// <summary>
        /// True when the main camera no longer shows what was applied: a new camera (a scene load),
        /// or the game wrote its own anti-aliasing over ours.
        /// </summary>
        internal static bool NeedsReapply
        {
            get
            {
                Camera cam = MainCamera;
                if (cam == null)
                {
                    return false;
                }
                if (cam != _camera)
                {
                    return true;
                }
                UniversalAdditionalCameraData data = cam.GetUniversalAdditionalCameraData();
                return data != null && (data.antialiasing != _appliedMode || data.antialiasingQuality != _appliedQuality);
            }
        }

        internal static void ReapplyAntiAliasing()
        {
            Camera cam = MainCamera;
            UniversalAdditionalCameraData data = cam != null ? cam.GetUniversalAdditionalCameraData() : null;
            if (data == null)
            {
                return;
            }
            // A new camera, or one the game has written since: what it shows now is the game's own.
            if (cam != _camera || data.antialiasing != _appliedMode || data.antialiasingQuality != _appliedQuality)
            {
                _camera = cam;
                _gameMode = data.antialiasing;
                _gameQuality = data.antialiasingQuality;
            }

            UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
            AntiAliasingChoice choice = Plugin.AntiAliasing.Value;
            // Where TAA can't run, the camera keeps the game's own setting, MSAA included.
            if (choice == AntiAliasingChoice.TAA && TaaFallbackFor(cam) == null)
            {
                data.antialiasing = AntialiasingMode.TemporalAntiAliasing;
                data.taaSettings.quality = Plugin.TaaQuality.Value;
                data.taaSettings.contrastAdaptiveSharpening = Plugin.TaaSharpening.Value;
                // TAA doesn't run with MSAA, so MSAA is turned off and the game's sample count kept.
                if (asset != null && asset.msaaSampleCount > 1)
                {
                    _gameMsaa = asset.msaaSampleCount;
                    asset.msaaSampleCount = 1;
                }
            }
            else
            {
                bool smaa = choice == AntiAliasingChoice.SMAAHigh;
                data.antialiasing = smaa ? AntialiasingMode.SubpixelMorphologicalAntiAliasing : _gameMode;
                data.antialiasingQuality = smaa ? AntialiasingQuality.High : _gameQuality;
                if (_gameMsaa > 0 && asset != null)
                {
                    asset.msaaSampleCount = _gameMsaa;
                }
                _gameMsaa = 0;
            }
            _appliedMode = data.antialiasing;
            _appliedQuality = data.antialiasingQuality;
        }

        /// <summary>
        /// Why TAA can't run on this camera at all, or null when it can. URP turns TAA off on
        /// stacked cameras, so the game's setting is left in place there.
        /// </summary>
        internal static string TaaFallbackFor(Camera cam)
        {
            UniversalAdditionalCameraData data = cam != null ? cam.GetUniversalAdditionalCameraData() : null;
            if (data == null)
            {
                return null;
            }
            if (data.renderType == CameraRenderType.Overlay)
            {
                return "it is an overlay camera";
            }
            int overlays = data.cameraStack != null ? data.cameraStack.Count(c => c != null) : 0;
            if (overlays > 0)
            {
                return overlays == 1 ? "it has an overlay camera" : $"it has {overlays} overlay cameras";
            }
            return cam.stereoEnabled ? "VR" : null;
        }

        /// <summary>Why the TAA set on the main camera isn't running, or null.</summary>
        internal static string TaaProblem
        {
            get
            {
                Camera cam = MainCamera;
                UniversalAdditionalCameraData data = cam != null ? cam.GetUniversalAdditionalCameraData() : null;
                if (data == null || data.antialiasing != AntialiasingMode.TemporalAntiAliasing)
                {
                    return null;
                }
                string fallback = TaaFallbackFor(cam);
                if (fallback != null)
                {
                    return fallback;
                }
                UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
                if (asset != null && asset.msaaSampleCount > 1)
                {
                    return $"MSAA {asset.msaaSampleCount}x is on";
                }
                return data.renderPostProcessing ? null : "post-processing is off on this camera";
            }
        }

        /// <summary>On a scene load and after the game applies its shadows: raises the shadow map again if the game has put its own back.</summary>
        internal static void CheckShadowFloor()
        {
            if (Plugin.ShadowResolution.Value != ShadowResolutionChoice.GameDefault)
            {
                ReapplyShadows();
            }
        }

        internal static void ReapplyShadows()
        {
            if (UniversalRenderPipeline.asset == null)
            {
                return;
            }
            int current = UniversalRenderPipelineSettings.MainLightShadowmapResolution;
            if (current != _shadowWritten)
            {
                GameShadowResolution = current;
            }
            int wanted = Math.Max(GameShadowResolution, ShadowFloor(Plugin.ShadowResolution.Value));
            if (current != wanted)
            {
                UniversalRenderPipelineSettings.MainLightShadowmapResolution = wanted;
                Plugin.Log.LogInfo($"Shadow map: {current} -> {wanted} (game's {GameShadowResolution}).");
            }
            _shadowWritten = wanted;
        }

        private static int ShadowFloor(ShadowResolutionChoice choice)
        {
            switch (choice)
            {
                case ShadowResolutionChoice.R2048: return 2048;
                case ShadowResolutionChoice.R4096: return 4096;
                case ShadowResolutionChoice.R8192: return 8192;
                default: return 0;
            }
        }

        /// <summary>The LOD-bias floor (0 = the game's) and forced anisotropic filtering.</summary>
        internal static void ReapplyGeneral()
        {
            float lodBias = QualitySettings.lodBias;
            if (!Mathf.Approximately(lodBias, _lodBiasWritten))
            {
                _gameLodBias = lodBias;
            }
            _lodBiasWritten = Mathf.Max(_gameLodBias, Plugin.LodBias.Value);
            QualitySettings.lodBias = _lodBiasWritten;

            AnisotropicFiltering anisotropic = QualitySettings.anisotropicFiltering;
            if (anisotropic != _anisotropicWritten)
            {
                _gameAnisotropic = anisotropic;
            }
            _anisotropicWritten = Plugin.Anisotropic.Value ? AnisotropicFiltering.ForceEnable : _gameAnisotropic;
            QualitySettings.anisotropicFiltering = _anisotropicWritten.Value;
        }

        // The floors are raised again after the game and the Performance mod have applied theirs.
        [HarmonyPatch(typeof(ShadowQualitySettings), "ApplyShadowSettings")]
        [HarmonyAfter(Plugin.PerformanceGuid)]
        [HarmonyPriority(Priority.Low)]
        private static class ShadowFloorPatch
        {
            private static void Postfix()
            {
                try { CheckShadowFloor(); }
                catch (Exception e) { Plugin.LogOnce("shadows (game apply)", e); }
            }
        }

        [HarmonyPatch(typeof(GeneralQualitySettings), "ApplyUnityQualitySettings")]
        [HarmonyAfter(Plugin.PerformanceGuid)]
        [HarmonyPriority(Priority.Low)]
        private static class GeneralFloorPatch
        {
            private static void Postfix()
            {
                try { ReapplyGeneral(); }
                catch (Exception e) { Plugin.LogOnce("detail (game apply)", e); }
            }
        }
    }
}
