// Stand-in for the game's general quality settings, written into the engine's quality settings.
using System.Runtime.CompilerServices;
using Jundroo.Common.Settings;
using UnityEngine;

namespace Assets.Scripts.Settings
{
    public class GeneralQualitySettings
    {
        // Mip levels skipped: 0 = full-resolution textures.
        public Setting<int> TextureQuality { get; } = new Setting<int>(0);
        public Setting<float> LodBias { get; } = new Setting<float>(2f);
        public Setting<bool> AnisotropicFiltering { get; } = new Setting<bool>(true);
        public Setting<bool> AmbientOcclusion { get; } = new Setting<bool>(true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyUnityQualitySettings()
        {
            QualitySettings.globalTextureMipmapLimit = TextureQuality.Value;
            QualitySettings.lodBias = LodBias.Value;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Value ? UnityEngine.AnisotropicFiltering.ForceEnable : UnityEngine.AnisotropicFiltering.Disable;
        }
    }
}
