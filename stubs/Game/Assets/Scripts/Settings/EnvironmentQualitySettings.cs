// Stand-in for the game's environment settings: tree distance, sky (volumetric cloud) and water quality.
using Jundroo.Common.Settings;

namespace Assets.Scripts.Settings
{
    public class EnvironmentQualitySettings
    {
        public Setting<float> TreeDistance { get; } = new Setting<float>(1500f);
        // The name of the sky quality preset the environment uses.
        public Setting<string> CloudQuality { get; } = new Setting<string>("High");
        // 0 = low ... 2 = high.
        public Setting<int> WaterQuality { get; } = new Setting<int>(2);
        // Rain and snow amount: 0 = off ... 2 = high.
        public Setting<int> WeatherParticleQuality { get; } = new Setting<int>(2);
    }
}
