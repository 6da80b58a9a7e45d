using UnityEngine;

namespace AirTraffic;

/*
    How one aircraft type behaves. Every type is flown by the same code - what changes between
    an airliner, a bizjet, a turboprop and a light aircraft is the numbers: how fast it goes, how
    steep it climbs and descends, how tight it turns, how much runway it needs.
*/
internal sealed class AircraftProfile
{
    public TrafficType Type;

    public float CruiseSpeed;        // once established
    public float ApproachSpeed;      // final approach speed
    public float RotateSpeed;        // lift-off speed
    public float TakeoffAcceleration;// m/s^2 until rotate speed

    public float CruiseAltitude;     // cruise level
    /// <summary>
    /// Gradients are height per distance flown. At 0.08, a 10 km climb-out gains 800 m.
    /// </summary>
    public float ClimbGradient = 0.08f;   // 0.10 = 10%
    public float DescentGradient = 0.05f;

    // Pattern geometry.
    public float GlideSlopeDegrees = 3f;
    public float FinalLength;
    public float ClimbOutDistance;
    public float BankAngle;          // in turns - sets turn radius at a given speed
    public float MinRunway;
    /// <summary>
    /// This stays zero for every type except general aviation, which sets 150.
    /// </summary>
    public float TerrainClearance;
    public float MinCruiseAboveField = 600f;
    public float ApproachFrom = 8000f;
    public float GearDownBefore = 7000f;
    public float GearUpAfter = 1500f;
    public float LandingLightHeight = 915f;
    public float TouchAndGoSpeed = 25f;

    /// <summary>
    /// This is the slope as a ratio. 3° gives tan ≈ 0.0524, about 52 m of descent per km, and 3.5°
    /// gives about 61 m per km.
    /// </summary>
    public float GlideGradient => Mathf.Tan(GlideSlopeDegrees * Mathf.Deg2Rad);

    /// <summary>
    /// This is the level-turn radius v²/(g·tan bank). Bank is clamped to 5–60° so a zero setting
    /// can't divide by zero. At 62 m/s and 25°, 3844 / 4.57 ≈ 840 m.
    /// </summary>
    public float TurnRadius(float speed) => speed * speed / (9.81f * Mathf.Tan(Mathf.Clamp(BankAngle, 5f, 60f) * Mathf.Deg2Rad));

    /// <summary>
    /// Any unlisted type, Airliner included, gets the airliner profile.
    /// </summary>
    public static AircraftProfile For(TrafficType type) => type switch
    {
        TrafficType.Bizjet => Bizjet(),
        TrafficType.Turboprop => Turboprop(),
        TrafficType.GeneralAviation => GeneralAviation(),
        _ => Airliner(),
    };

    // The airliner keeps whatever the player has set in the normal settings; the rest are built on it.
    public static AircraftProfile Airliner() => new()
    {
        Type = TrafficType.Airliner,
        CruiseSpeed = Plugin.CruiseSpeed.Value,
        ApproachSpeed = Plugin.ApproachSpeed.Value,
        RotateSpeed = Plugin.RotateSpeed.Value,
        TakeoffAcceleration = Plugin.TakeoffAcceleration.Value,
        CruiseAltitude = Plugin.CruiseAltitude.Value,
        GlideSlopeDegrees = Plugin.GlideSlope.Value,
        FinalLength = Plugin.FinalLength.Value,
        ClimbOutDistance = Plugin.ClimbOutDistance.Value,
        BankAngle = Plugin.BankAngle.Value,
        MinRunway = 1400f,
    };

    /// <summary>
    /// Fields not set here keep the class defaults, such as 600 above the field, gear up after 1500
    /// and landing lights at 915. Cruise altitude follows the player's setting but never drops
    /// below 6100.
    /// </summary>
    public static AircraftProfile Bizjet() => new()
    {
        Type = TrafficType.Bizjet,
        CruiseSpeed = 175f,
        ApproachSpeed = 62f,
        RotateSpeed = 62f,
        TakeoffAcceleration = 2.6f,
        CruiseAltitude = Mathf.Max(6100f, Plugin.CruiseAltitude.Value),
        ClimbGradient = 0.12f,
        DescentGradient = 0.055f,
        GlideSlopeDegrees = 3f,
        FinalLength = 8000f,
        ClimbOutDistance = 2000f,
        BankAngle = 25f,
        MinRunway = 1200f,
        ApproachFrom = 6000f,
        GearDownBefore = 5000f,
    };

    /// <summary>
    /// Cruise altitude is fixed at 3000 here, whatever the player has set.
    /// </summary>
    public static AircraftProfile Turboprop() => new()
    {
        Type = TrafficType.Turboprop,
        CruiseSpeed = 125f,
        ApproachSpeed = 55f,
        RotateSpeed = 50f,
        TakeoffAcceleration = 2.2f,
        CruiseAltitude = 3000f,
        ClimbGradient = 0.07f,
        DescentGradient = 0.05f,
        GlideSlopeDegrees = 3f,
        FinalLength = 6000f,
        ClimbOutDistance = 2000f,
        BankAngle = 25f,
        MinRunway = 1200f,
        ApproachFrom = 5000f,
        GearDownBefore = 5000f,
    };

    /*
        A low-and-slow light aircraft. Flies from short runways too.
    */
    public static AircraftProfile GeneralAviation() => new()
    {
        Type = TrafficType.GeneralAviation,
        CruiseSpeed = Plugin.GaSpeed.Value,
        ApproachSpeed = 34f,                 // ~66kt, a circuit speed
        RotateSpeed = 28f,                   // ~55kt
        TakeoffAcceleration = 2f,
        CruiseAltitude = 900f,               // ~3000'
        MinCruiseAboveField = 300f,
        ClimbGradient = 0.1f,
        DescentGradient = 0.06f,
        GlideSlopeDegrees = 3.5f,
        FinalLength = 1800f,
        ClimbOutDistance = 800f,
        BankAngle = 28f,
        MinRunway = 400f,                    // grass strip territory
        TerrainClearance = 150f,
        ApproachFrom = 1500f,
        GearDownBefore = 0f,
        GearUpAfter = 0f,
        LandingLightHeight = 300f,           // ~1000'
        TouchAndGoSpeed = 25f,               // ~50kt
    };
}
