/*
 * Helpers for runway start locations: recognising runway display names, splitting a name into
 * airport and designator, normalising headings and pairing the opposite ends of each runway.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
namespace Valdaren.Shared
{
internal static class RunwayNames
{
    /// <summary>
    /// A name must end in one of these words, optionally followed by a one- or two-digit number
    /// with L, R or C, ignoring case; "North Field 09L" matches.
    /// </summary>
    private static readonly Regex RunwayPattern = new Regex(
        @"\b(Airport|Airfield|Airstrip|Station|Field|Runway)\b(\s+\d{1,2}[LRC]?)?$",
        RegexOptions.IgnoreCase);
    public static bool IsRunway(string displayName) =>
        !string.IsNullOrWhiteSpace(displayName) && RunwayPattern.IsMatch(displayName.Trim());
    public static string Airport(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return "Unknown";
        var parts = displayName.Trim().Split(' ');
        // The last word is dropped when it contains any digit: "North Field 09L" becomes "North
        // Field".
        if (parts.Length > 1 && parts[parts.Length - 1].Any(char.IsDigit))
            return string.Join(" ", parts.Take(parts.Length - 1));
        return displayName.Trim();
    }
    public static string Designator(string displayName, float heading)
    {
        string[] parts = (displayName ?? "").Trim().Split(' ');
        string last = parts[parts.Length - 1];
        if (last.Any(char.IsDigit)) return last;
        // Without a number in the name, the heading is rounded to tens: 87° gives "09", and 4°
        // rounds to 0 and becomes "36".
        int hh = Mathf.RoundToInt(NormalizeHeading(heading) / 10f);
        return (hh == 0 ? 36 : hh).ToString("00");
    }
    /// <summary>
    /// The double modulo maps negative angles into 0..360, e.g. −90 becomes 270.
    /// </summary>
    public static float NormalizeHeading(float degrees) { return (degrees % 360f + 360f) % 360f; }
    /// <summary>
    /// Tags each end with its opposite number: same airport, about reciprocal headings (within 10 degrees),
    /// lined up nose to nose. Where two match, the best-lined-up wins, and both ends learn their separation.
    /// </summary>
    public static (int Partner, float Separation)[] PairReciprocals<T>(
        IList<T> ends, System.Func<T, string> airport, System.Func<T, Vector3> threshold, System.Func<T, float> heading)
    {
        var paired = new (int Partner, float Separation)[ends.Count];
        // A partner of −1 marks an end that is still unpaired.
        for (int i = 0; i < paired.Length; i++) paired[i] = (-1, 0f);
        for (int i = 0; i < ends.Count; i++)
        {
            if (paired[i].Partner >= 0) continue;
            string place = airport(ends[i]);
            float heading1 = heading(ends[i]);
            var p1 = threshold(ends[i]);
            var forward = Quaternion.Euler(0f, heading1, 0f) * Vector3.forward;
            // The horizontal perpendicular to forward, used to measure sideways offset.
            var right = new Vector3(forward.z, 0f, -forward.x);
            int best = -1;
            float bestOffset = float.MaxValue, bestAhead = 0f;
            for (int j = 0; j < ends.Count; j++)
            {
                if (j == i || paired[j].Partner >= 0 || airport(ends[j]) != place) continue;
                // A candidate's heading must be within 10 degrees of this end's heading plus 180.
                if (Mathf.Abs(Mathf.DeltaAngle(heading(ends[j]), heading1 + 180f)) >= 10f) continue;
                var toThem = threshold(ends[j]) - p1;
                toThem.y = 0f;
                float ahead = Vector3.Dot(toThem, forward);
                float offset = Mathf.Abs(Vector3.Dot(toThem, right));
                // The partner must lie more than 300 units ahead and less than 150 sideways; the
                // smallest sideways offset wins, and its ahead distance becomes the separation.
                if (ahead <= 300f || offset >= 150f || offset >= bestOffset) continue;
                best = j;
                bestOffset = offset;
                bestAhead = ahead;
            }
            if (best >= 0)
            {
                paired[i] = (best, bestAhead);
                paired[best] = (i, bestAhead);
            }
        }
        return paired;
    }
}
}
