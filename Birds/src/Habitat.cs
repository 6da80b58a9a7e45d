using Assets.Scripts;
using UnityEngine;

namespace Birds;

/// <summary>The kind of place the player is at.</summary>
internal enum HabitatKind { OpenWater, Coast, Inland }

/// <summary>What the world around the anchor is: kind, the ground under it, whether there is
/// a coast to follow, and how much of it is built over.</summary>
internal struct HabitatInfo
{
    public HabitatKind Kind;
    public bool City;
    public bool Cliff;              // a coast with high ground within the ring
    public float Ground;            // the real ground under the anchor, absolute (sea level on water)
    public float Score;             // how well this place suits birds (0..1)
    public Vector3 LandDirection;   // the land beside a coast, horizontal, absolute (zero if none)

    public override string ToString()
    {
        string kind = Kind == HabitatKind.OpenWater ? "open water"
            : Kind == HabitatKind.Coast ? (Cliff ? "cliffs" : "coast") : "inland";
        // A built-up place is named by whether it is inland, so open water with many structures
        // also reads "waterfront".
        return City ? (Kind == HabitatKind.Inland ? "town" : "waterfront") : kind;
    }
}

/// <summary>What is under the player: sea or land, and for land, is there a coast within reach.</summary>
internal static class Habitat
{
    /// <summary>Terrain + Water + layer 0 + Road + layer 23.</summary>
    public const int GroundMask = (1 << 23) | (1 << TerrainLayer) | (1 << WaterLayer) | (1 << 0) | (1 << RoadLayer);
    private const int TerrainLayer = 20;
    private const int WaterLayer = 4;
    private const int RoadLayer = 12;
    /// <summary>
    /// Six samples 260 m out, 60° apart.
    /// </summary>
    private const float Ring = 260f;        // the heights around the anchor
    private static readonly Vector3[] RingDirs = MakeRing(6);

    public static float SeaLevel => GameWorld.Instance?.SeaLevel ?? 0f;

    /// <summary>The moved world's shift: stored = absolute - shift.</summary>
    public static Vector3 Offset => GameWorld.Instance?.FloatingOriginOffset ?? Vector3.zero;

    private static Vector3[] MakeRing(int n)
    {
        var ring = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            float a = i * Mathf.PI * 2f / n;
            ring[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        }
        return ring;
    }

    /// <summary>The height of the ground or the water under an absolute point, cast down from
    /// <paramref name="above"/> over <paramref name="depth"/>, along with whether it is water and
    /// whether what was struck is a structure (neither terrain nor road).</summary>
    public static float Ground(Vector3 absolute, float above, float depth, out bool water, out bool structure)
    {
        float sea = SeaLevel;
        // Physics works in shifted space: the offset is subtracted for the cast and added back to
        // the hit height.
        var stored = new Vector3(absolute.x, absolute.y + above, absolute.z) - Offset;
        water = false;
        structure = false;
        if (Physics.Raycast(stored, Vector3.down, out var hit, depth, GroundMask, QueryTriggerInteraction.Ignore))
        {
            // Water, or anything struck at sea level, counts as water.
            float y = hit.point.y + Offset.y;
            int layer = hit.collider.gameObject.layer;
            // Anything less than 0.3 m above sea counts as water. Seabed below sea level reports
            // sea level.
            if (layer == WaterLayer || y < sea + 0.3f) { water = true; return Mathf.Max(y, sea); }
            structure = layer != TerrainLayer && layer != RoadLayer;
            return y;
        }
        // Nothing struck within the cast, such as unloaded terrain, reads as water at sea level.
        water = true;
        return sea;
    }

    public static HabitatInfo Probe(Vector3 absolute)
    {
        float sea = SeaLevel;
        // The cast starts 3000 m above sea and reaches 1500 m below it; the point's own height is
        // ignored.
        var high = new Vector3(absolute.x, sea + 3000f, absolute.z);
        float center = Ground(high, 0f, 4500f, out bool centerWater, out bool centerStructure);

        // The centre counts toward built, so City needs structures under 3 of the 7 samples.
        int landRings = 0, waterRings = 0, built = centerStructure ? 1 : 0;
        float highest = centerWater ? sea : center;
        Vector3 shore = Vector3.zero;
        foreach (var d in RingDirs)
        {
            float g = Ground(high + d * Ring, 0f, 4500f, out bool w, out bool s);
            if (w) { waterRings++; }
            else { landRings++; shore += d; highest = Mathf.Max(highest, g); }
            if (s) built++;
        }

        var info = new HabitatInfo { Ground = center, City = built >= 3 };
        // Open water and inland each need all seven samples to agree; any mix is coast.
        if (centerWater && landRings == 0) info.Kind = HabitatKind.OpenWater;
        else if (!centerWater && waterRings == 0) info.Kind = HabitatKind.Inland;
        else info.Kind = HabitatKind.Coast;

        // Cliffs if the centre or any land sample stands more than 25 m above sea.
        info.Cliff = info.Kind == HabitatKind.Coast && highest - sea > 25f;
        info.LandDirection = info.Kind == HabitatKind.Coast && shore.sqrMagnitude > 0.01f ? shore.normalized : Vector3.zero;
        switch (info.Kind)
        {
            case HabitatKind.OpenWater: info.Score = 0.15f; break;
            case HabitatKind.Coast: info.Score = 1f; break;
            default:                                    // inland: towns a little more, high ground much less
                info.Score = info.City ? 0.45f : 0.35f;
                // Above 700 m, inland scores 0.35 × 0.4 = 0.14, and a town 0.18.
                if (center - sea > 700f) info.Score *= 0.4f;
                break;
        }
        return info;
    }
}
