// Stand-in for the game's environment settings: tree distance, sky (volumetric cloud) and water quality.
using Jundroo.Common.Settings;

namespace Assets.Scripts.Settings
{
    public class EnvironmentQualitySettings
    {
        public Setting<float> TreeDistance { get; } = new NumericSetting<float>("TreeDistance", "Tree Distance", 1500f, 0f, 10000f, 100f, v => v + " m", SettingState.Visible);
        // The name of the sky quality preset the environment uses.
        public StringSetting CloudQuality { get; } = new StringSetting("CloudQuality", "Cloud Quality", "High", SettingState.Visible);
        // 0 = low ... 2 = high.
        public Setting<int> WaterQuality { get; } = new NumericSetting<int>("WaterQuality", "Water Quality", 2, 0, 2, 1, v => v.ToString(), SettingState.Visible);
        // Rain and snow amount: 0 = off ... 2 = high.
        public Setting<int> WeatherParticleQuality { get; } = new NumericSetting<int>("WeatherParticleQuality", "Weather Particles", 2, 0, 2, 1, v => v.ToString(), SettingState.Visible);
    }
}
