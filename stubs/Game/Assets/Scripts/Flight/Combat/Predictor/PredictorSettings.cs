// Stand-in for the game's bomb trajectory predictor settings: its time step and simulated time by quality.
using System.Runtime.CompilerServices;
using Assets.Scripts.Settings;

namespace Assets.Scripts.Flight.Combat.Predictor
{
    public static class PredictorSettings
    {
        public static float DeltaTime { get; private set; } = 0.02f;
        public static float MaxSimTime { get; private set; } = 120f;

        // Low steps 20 physics steps at a time over 40 s, Medium 5 over 60 s, High every step over 120 s.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplySettings(PhysicsQualitySettings settings, bool forceUpdate)
        {
            var level = settings.PredictorQuality.Value;
            int steps = level == PhysicsQualitySettings.PredictorQualityLevel.Low ? 20 : level == PhysicsQualitySettings.PredictorQualityLevel.Medium ? 5 : 1;
            DeltaTime = settings.FixedDeltaTime * steps;
            MaxSimTime = level == PhysicsQualitySettings.PredictorQualityLevel.Low ? 40f : level == PhysicsQualitySettings.PredictorQualityLevel.Medium ? 60f : 120f;
        }
    }
}
