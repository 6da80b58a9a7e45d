// Stand-in for the game's physics settings: the predictor's quality and the physics step the game runs at.
using System.Runtime.CompilerServices;
using Jundroo.Common.Settings;
using UnityEngine;

namespace Assets.Scripts.Settings
{
    public class PhysicsQualitySettings
    {
        public enum PredictorQualityLevel { Disabled, Low, Medium, High }

        public Setting<PredictorQualityLevel> PredictorQuality { get; } = new EnumSetting<PredictorQualityLevel>("PredictorQuality", "Predictor Quality", PredictorQualityLevel.High, SettingState.Visible);

        // The physics step in effect.
        public float FixedDeltaTime => Time.fixedDeltaTime;

        public void ApplyUnityPhysicsSettings()
        {
            Time.fixedDeltaTime = PhysicsSettingsApplicator.GetDesktopFixedDeltaTime();
        }

        private static class PhysicsSettingsApplicator
        {
            // The game steps physics at 100 Hz on desktop.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static float GetDesktopFixedDeltaTime() => 0.01f;
        }
    }
}
