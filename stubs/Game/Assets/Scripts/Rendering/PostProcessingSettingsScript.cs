// Stand-in for the game's PostProcessingSettingsScript: sits beside the flight scene's volume and writes the game's
// post-processing look (Beautify and HBAO) into its profile, then refreshes the main camera's volume stack.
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

        private void Start() { ApplyPostProcessingSettings(); }

        public void ApplyPostProcessingSettings()
        {
            var beautify = Beautify;
            if (beautify != null)
            {
                beautify.sharpenIntensity.Override(0.3f);
                beautify.bloomQuickerBlur.Override(true);
                beautify.bloomResolution.Override(4);
                beautify.sunFlaresIntensity.Override(0.1f);
                beautify.tonemap.Override(global::Beautify.Universal.Beautify.TonemapOperator.ACES);
            }
            var ao = AmbientOcclusion;
            if (ao != null)
            {
                ao.quality.Override(HBAO.Quality.Medium);
                ao.resolution.Override(HBAO.Resolution.Half);
            }
            Camera main = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.MainCamera : null;
            if (main != null) main.UpdateVolumeStack(main.GetUniversalAdditionalCameraData());
        }
    }
}
