using UnityEngine;

namespace SeaTraffic;

/// <summary>How long this frame may still be spent on the plugin's own work before it slips to the next one.</summary>
internal static class FrameBudget
{
    private const double NormalMs = 2.0;
    private const double SlowMs = 0.75;
    private static double _left;

    /// <summary>What's left of the budget, capped at <paramref name="atMost"/>.</summary>
    public static double Take(double atMost)
    {
        Refresh();
        // Spend can overdraw the budget, so never hand out a negative amount.
        return System.Math.Max(0, System.Math.Min(atMost, _left));
    }

    public static void Spend(double ms)
    {
        Refresh();
        _left -= ms;
    }

    /// <summary>True while the smoothed frame rate is below 40 frames a second, which is when this all reins back.</summary>
    public static bool Slow { get { Refresh(); return _smoothDt > 1f / 40f; } }

    private static int _frame = -1;
    private static float _smoothDt = 1f / 60f;

    private static void Refresh()
    {
        // Runs once per frame, however many calls come in.
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        // Moves 10% towards this frame's delta, capped at 0.5 s so one hitch can't skew it for
        // long. From 16.7 ms, a 50 ms frame gives 20 ms.
        _smoothDt = Mathf.Lerp(_smoothDt, Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.5f), 0.1f);
        _left = _smoothDt > 1f / 40f ? SlowMs : NormalMs;
    }
}
