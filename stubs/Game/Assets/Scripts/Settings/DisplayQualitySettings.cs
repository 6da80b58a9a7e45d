// Stand-in for the game's display settings: the 3D resolution scale, written into the render pipeline asset.
using System.Runtime.CompilerServices;
using Jundroo.Common.Settings;
using UnityEngine.Rendering.Universal;

namespace Assets.Scripts.Settings
{
    public class DisplayQualitySettings
    {
        public Setting<float> ResolutionScale { get; } = new NumericSetting<float>("ResolutionScale", "Resolution Scale", 1f, 0.1f, 2f, 0.05f, v => v.ToString("P0"), SettingState.Visible);

        public DisplayQualitySettings() { ResolutionScale.Changed += OnResolutionScaleChanged; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnResolutionScaleChanged()
        {
            if (UniversalRenderPipeline.asset != null) UniversalRenderPipeline.asset.renderScale = ResolutionScale.Value;
        }
    }
}
