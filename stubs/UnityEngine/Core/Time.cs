// Stand-in for UnityEngine.Time: game, unscaled and real time all advance with StandIn.Engine's frame loop, never
// with the wall clock, so a run is repeatable.
namespace UnityEngine
{
    public static class Time
    {
        internal static float FrameTime, FrameDelta, FixedTimeValue, Unscaled, UnscaledDelta;
        internal static bool InFixedStep;

        public static float time => InFixedStep ? FixedTimeValue : FrameTime;
        public static double timeAsDouble => time;
        public static float deltaTime => InFixedStep ? fixedDeltaTime : FrameDelta;
        public static float fixedTime => FixedTimeValue;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => Unscaled;
        public static float unscaledDeltaTime => UnscaledDelta;
        public static float realtimeSinceStartup => Unscaled;
        public static double realtimeSinceStartupAsDouble => Unscaled;
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; internal set; }
    }
}
