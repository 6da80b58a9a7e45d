using System;
using Assets.Scripts.Environment;
using UnityEngine;
namespace Valdaren.Shared
{
/// <summary>
/// How dark it is outside, from 0 to 1, worked out from the time of day and the weather.
/// 24-hour clock, 12 noon. On a clear day night begins six hours either side of noon; the weather moves that point.
/// </summary>
internal static class NightLight
{
    public const float FadeBefore = 0.04f, FadeAfter = 0.06f;
    public static float Target(IEnvironment env, float before = FadeBefore, float after = FadeAfter)
    {
        // Any failure reads as full daylight.
        try
        {
            if (env == null) return 0f;
            float fromNoon = Mathf.Abs(env.TimeOfDay / 12f - 1f);
            float weather = env.WeatherValue;
            // Clear weather gives a threshold of 0.5, six hours from noon. Negative values pull it
            // toward noon linearly; positive ones barely move it until close to 2.25, where night
            // reaches noon.
            weather = weather < 0f ? 1f + weather : 1f - Mathf.Pow(weather / 2.25f, 4f);
            float threshold = 0.5f * weather;
            // fromNoon is in units of 12 hours, so the fade runs from about 29 minutes before the
            // threshold to 43 after. At 18:00 in clear weather it is 0.4 of the way through, about
            // 0.35 dark.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(threshold - before, threshold + after, fromNoon));
        }
        catch (Exception) { return 0f; }
    }
    /// <summary>Linear, and read with unscaled time, so pausing the flight doesn't stop it.</summary>
    public static float Ease(float current, float target, float seconds = 3f)
    { return Mathf.MoveTowards(current, target, Time.unscaledDeltaTime / seconds); }
}
}
