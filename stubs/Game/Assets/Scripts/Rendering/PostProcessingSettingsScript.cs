// Stand-in for the game's post-processing set-up: writes the game's Beautify look and its ambient occlusion (on or
// off by the setting) into the volume profile beside it.
using System.Runtime.CompilerServices;
using HorizonBasedAmbientOcclusion.Universal;
using UnityEngine;
using UnityEngine.Rendering;

namespace Assets.Scripts.Rendering
{
    public class PostProcessingSettingsScript : MonoBehaviour
    {
        public global::Beautify.Universal.Beautify Beautify { get; private set; }
        public HBAO AmbientOcclusion { get; private set; }

        private void Awake()
        {
            var profile = GetComponent<Volume>()?.profile;
            if (profile != null && profile.TryGet(out global::Beautify.Universal.Beautify beautify)) Beautify = beautify;
            if (profile != null && profile.TryGet(out HBAO hbao)) AmbientOcclusion = hbao;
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
            if (Beautify != null)
            {
                Beautify.disabled.Override(false);
                Beautify.turboMode.Override(false);
                Beautify.bloomQuickerBlur.Override(false);
                Beautify.sunFlaresIntensity.Override(1f);
                Beautify.lensDirtIntensity.Override(0.3f);
                Beautify.anamorphicFlaresIntensity.Override(0.5f);
                Beautify.chromaticAberrationIntensity.Override(0.02f);
                Beautify.depthOfField.Override(true);
            }
            if (AmbientOcclusion != null)
            {
                bool on = Game.Instance?.Settings?.Quality.General.AmbientOcclusion.Value ?? true;
                AmbientOcclusion.intensity.Override(on ? 1f : 0f);
                AmbientOcclusion.quality.Override(HBAO.Quality.High);
                AmbientOcclusion.resolution.Override(HBAO.Resolution.Full);
                AmbientOcclusion.perPixelNormals.Override(HBAO.PerPixelNormals.Camera);
                AmbientOcclusion.blurType.Override(HBAO.BlurType.Wide);
            }
        }
    }
}
