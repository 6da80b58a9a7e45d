// Stand-in for the game's general quality settings, written into the engine's quality settings.
using System.Runtime.CompilerServices;
using Jundroo.Common.Settings;
using UnityEngine;

namespace Assets.Scripts.Settings
{
    public class GeneralQualitySettings
    {
        // Mip levels skipped: 0 = full-resolution textures.
        public Setting<int> TextureQuality { get; } = new NumericSetting<int>("TextureQuality", "Texture Quality", 0, 0, 3, 1, v => v.ToString(), SettingState.Visible);
        public Setting<float> LodBias { get; } = new NumericSetting<float>("LodBias", "LOD Bias", 2f, 0.1f, 4f, 0.1f, v => v.ToString("0.#"), SettingState.Visible);
        public Setting<bool> AnisotropicFiltering { get; } = new BoolSetting("AnisotropicFiltering", "Anisotropic Filtering", true, SettingState.Visible);
        public Setting<bool> AmbientOcclusion { get; } = new BoolSetting("AmbientOcclusion", "Ambient Occlusion", true, SettingState.Visible);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyUnityQualitySettings()
        {
            QualitySettings.globalTextureMipmapLimit = TextureQuality.Value;
            QualitySettings.lodBias = LodBias.Value;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Value ? UnityEngine.AnisotropicFiltering.Enable : UnityEngine.AnisotropicFiltering.Disable;
        }
    }
}
