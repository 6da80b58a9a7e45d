/*
 * Holds one fixed tuning record per species in a static table and hands them out by id. Get and
 * the drawers index by (int)Id, so each entry must sit at the index equal to its own Id. The
 * drawers also read Name for material names and log text, and Tint for colouring.
 */
using UnityEngine;

namespace Birds;

/// <summary>
/// Per-species tuning: size, speeds, flapping, flocking weights, height band and flock size.
/// Lengths are metres, speeds metres per second.
/// </summary>
internal sealed class Species
{
    /// <summary>
    /// Also the index into the drawers' per-species material arrays.
    /// </summary>
    public SpeciesId Id;
    public string Name;

    /// <summary>
    /// Metres, with SpanMin below SpanMax in every entry.
    /// </summary>
    public float SpanMin;
    public float SpanMax;

    public float Mass;

    /// <summary>
    /// In every entry MinSpeed &lt; Cruise &lt; MaxSpeed &lt; Burst, e.g. gulls 8 &lt; 12 &lt; 15
    /// &lt; 20 m/s.
    /// </summary>
    public float Cruise;

    public float MinSpeed;
    public float MaxSpeed;

    public float Burst;

    public float FlapHz;
    public float FlapShare;

    // True for birds that soar.
    public bool Soars;

    public float MaxAccel;

    public float NeighbourRadius;
    public float Separation;

    public float SeparationWeight;
    public float AlignmentWeight;
    public float CohesionWeight;

    public float AglMin;
    public float AglMax;

    /// <summary>
    /// Flock size range in birds; buzzards go as low as a single bird.
    /// </summary>
    public int FlockMin;
    public int FlockMax;

    // Shared material tint over the bird model.
    public Color Tint;

    public static Species Get(SpeciesId id)
    {
        // No bounds check: an id outside the table throws IndexOutOfRangeException.
        return All[(int)id];
    }

    /// <summary>
    /// A Tint of exactly Color.white, as for gulls, makes GameModelDrawer reuse the model's own
    /// materials, while any other tint gets tinted copies. SimpleModelDrawer multiplies each tint
    /// by the current light, so crows at 0.1 under a light of 0.5 become 0.05.
    /// </summary>
    public static readonly Species[] All =
    {
        new Species
        {
            Id = SpeciesId.Gull, Name = "Gulls", SpanMin = 1.25f, SpanMax = 1.5f,
            Cruise = 12f, MinSpeed = 8f, MaxSpeed = 15f, Burst = 20f,
            FlapHz = 2.8f, FlapShare = 0.35f, MaxAccel = 6f,
            NeighbourRadius = 45f, Separation = 7f,
            SeparationWeight = 1.6f, AlignmentWeight = 0.25f, CohesionWeight = 0.12f,
            AglMin = 10f, AglMax = 90f, FlockMin = 6, FlockMax = 30,
            Tint = Color.white, Mass = 1f, Soars = true
        },
        new Species
        {
            Id = SpeciesId.Crow, Name = "Crows", SpanMin = 0.85f, SpanMax = 1f,
            Cruise = 12f, MinSpeed = 9f, MaxSpeed = 15f, Burst = 18f,
            FlapHz = 4f, FlapShare = 0.8f, MaxAccel = 7f,
            NeighbourRadius = 30f, Separation = 4f,
            SeparationWeight = 1.4f, AlignmentWeight = 0.6f, CohesionWeight = 0.3f,
            AglMin = 15f, AglMax = 70f, FlockMin = 6, FlockMax = 24,
            Tint = new Color(0.1f, 0.1f, 0.11f), Mass = 0.5f
        },
        new Species
        {
            Id = SpeciesId.Starling, Name = "Starlings", SpanMin = 0.37f, SpanMax = 0.42f,
            Cruise = 17f, MinSpeed = 13f, MaxSpeed = 21f, Burst = 24f,
            FlapHz = 10f, FlapShare = 0.9f, MaxAccel = 14f,
            NeighbourRadius = 12f, Separation = 1.3f,
            SeparationWeight = 1.5f, AlignmentWeight = 1.4f, CohesionWeight = 0.9f,
            AglMin = 25f, AglMax = 150f, FlockMin = 50, FlockMax = 160,
            Tint = new Color(0.08f, 0.08f, 0.09f), Mass = 0.08f
        },
        new Species
        {
            Id = SpeciesId.Pigeon, Name = "Pigeons", SpanMin = 0.62f, SpanMax = 0.7f,
            Cruise = 15f, MinSpeed = 11f, MaxSpeed = 19f, Burst = 22f,
            FlapHz = 6f, FlapShare = 0.75f, MaxAccel = 10f,
            NeighbourRadius = 15f, Separation = 2f,
            SeparationWeight = 1.5f, AlignmentWeight = 1f, CohesionWeight = 0.5f,
            AglMin = 20f, AglMax = 80f, FlockMin = 12, FlockMax = 45,
            Tint = new Color(0.46f, 0.48f, 0.53f), Mass = 0.35f
        },
        new Species
        {
            Id = SpeciesId.Raptor, Name = "Buzzards", SpanMin = 1.15f, SpanMax = 1.4f,
            Cruise = 11f, MinSpeed = 8f, MaxSpeed = 15f, Burst = 18f,
            FlapHz = 3f, FlapShare = 0.1f, MaxAccel = 4f,
            NeighbourRadius = 40f, Separation = 10f,
            SeparationWeight = 1.6f, AlignmentWeight = 0.05f, CohesionWeight = 0.03f,
            AglMin = 40f, AglMax = 250f, FlockMin = 1, FlockMax = 4,
            Tint = new Color(0.33f, 0.26f, 0.19f), Mass = 1f, Soars = true
        },
    };
}
