// Stand-in for the game's shadow quality setting: each level's distance, cascades and sun shadow-map resolution,
// written into the render pipeline asset when the game applies its settings.
using System.Runtime.CompilerServices;
using Jundroo.Common.Settings;
using UnityEngine.Rendering.Universal;

namespace Assets.Scripts.Settings
{
    public class ShadowQualitySettings
    {
        public enum ShadowQualityLevel { Off, Low, Medium, High, Ultra }

        public Setting<ShadowQualityLevel> ShadowQuality { get; } = new EnumSetting<ShadowQualityLevel>("ShadowQuality", "Shadow Quality", ShadowQualityLevel.High, SettingState.Visible);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyShadowSettings()
        {
            var asset = UniversalRenderPipeline.asset;
            if (asset == null) return;
            var level = (int)ShadowQuality.Value;
            asset.shadowDistance = new[] { 0f, 500f, 1000f, 2000f, 3000f }[level];
            asset.shadowCascadeCount = new[] { 1, 1, 2, 4, 4 }[level];
            UniversalRenderPipelineSettings.MainLightShadowmapResolution = new[] { 256, 1024, 2048, 4096, 8192 }[level];
        }
    }
}
