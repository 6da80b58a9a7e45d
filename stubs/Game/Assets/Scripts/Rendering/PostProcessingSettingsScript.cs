// Stand-in for the game's PostProcessingSettingsScript: sits beside the flight scene's volume and writes the game's
// post-processing look (Beautify, and HBAO on or off by the ambient occlusion setting) into its profile, then refreshes
// the main camera's volume stack; it writes them again when the setting changes.
using System.Runtime.CompilerServices;
using Assets.Scripts.Flight.Cameras;
using HorizonBasedAmbientOcclusion.Universal;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Assets.Scripts.Rendering
{
    public class PostProcessingSettingsScript : MonoBehaviour
    {
        VolumeProfile Profile => GetComponent<Volume>()?.profile;

        public global::Beautify.Universal.Beautify Beautify
            => Profile != null && Profile.TryGet(out global::Beautify.Universal.Beautify b) ? b : null;

        public HBAO AmbientOcclusion => Profile != null && Profile.TryGet(out HBAO h) ? h : null;

        private void Awake()
        {
            var setting = Game.Instance?.Settings?.Quality.General.AmbientOcclusion;
            if (setting != null) setting.Changed += ApplyPostProcessingSettings;
        }

        private void Start() { ApplyPostProcessingSettings(); }

        private void OnDestroy()
        {
            var setting = Game.Instance?.Settings?.Quality.General.AmbientOcclusion;
            if (setting != null) setting.Changed -= ApplyPostProcessingSettings;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPostProcessingSettings()
        {
            var beautify = Beautify;
            if (beautify != null)
            {
                beautify.sharpenIntensity.Override(0.3f);
                beautify.bloomQuickerBlur.Override(true);
                beautify.bloomResolution.Override(4);
                beautify.sunFlaresIntensity.Override(0.1f);
                beautify.lensDirtIntensity.Override(0.3f);
                beautify.anamorphicFlaresIntensity.Override(0.5f);
                beautify.chromaticAberrationIntensity.Override(0.02f);
                beautify.tonemap.Override(global::Beautify.Universal.Beautify.TonemapOperator.ACES);
            }
            var ao = AmbientOcclusion;
            if (ao != null)
            {
                bool on = Game.Instance?.Settings?.Quality.General.AmbientOcclusion.Value ?? true;
                ao.intensity.Override(on ? 1f : 0f);
                ao.quality.Override(HBAO.Quality.Medium);
                ao.resolution.Override(HBAO.Resolution.Half);
                ao.perPixelNormals.Override(HBAO.PerPixelNormals.Camera);
            }
            Camera main = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.MainCamera : null;
            if (main != null) main.UpdateVolumeStack(main.GetUniversalAdditionalCameraData());
        }
    }
}
