using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AirTraffic;

/// <summary>
/// A runway end this game knows about: where it starts, which way it lines up, how long it is,
/// and which movements have booked it.
/// </summary>
internal class RunwayEnd
{
    public string Label;
    public string Airport;
    public Vector3 Threshold;
    public float Heading;
    public float Length = 1500f; // fallback until a real length is known
    public string LengthSource = "guess";
    public bool LengthKnown;

    /// <summary>
    /// Whether the runway is paved; false marks one that large aircraft don't use, null when unknown.
    /// </summary>
    public bool? Paved;

    /// <summary>The same runway in the other direction, when there is one.</summary>
    public RunwayEnd Reciprocal;

    /// <summary>True when the whole runway's extent is known.</summary>
    public bool WholeRunwayKnown;

    /// <summary>True once terrain has been seen to block this end for large airliners.</summary>
    public bool TerrainBlocksLarge;

    /// <summary>Same, for the small (general-aviation) class — a runway can block one type and not the other.</summary>
    public bool TerrainBlocksSmall;

    /// <summary>True when the far end of the runway is known, from the reciprocal or the whole runway's extent.</summary>
    public bool FarEndKnown => Reciprocal != null || WholeRunwayKnown;

    /// <summary>Whether the runway is free from <paramref name="from"/> to <paramref name="to"/>, with spacing either side.</summary>
    public bool IsFree(float from, float to, float spacing = 20f)
    {
        // The runway must be clear of both the player's reservations and its booked movements.
        if (RunwayReservation.Conflicts(this, from, to, spacing))
        {
            return false;
        }
        return Schedule.SlotsFree(Slots, Time.time, from, to, spacing);
    }

    /// <summary>Book a flown movement — landing or take-off.</summary>
    public void Reserve(float from, float to) => Slots.Add(new Vector2(from, to));
    public List<Vector2> Slots = new();
    public Vector3 Forward => Quaternion.Euler(0f, Heading, 0f) * Vector3.forward;
    /// <summary>Whether an aircraft of this profile can use this runway.</summary>
    public bool UsableBy(AircraftProfile profile)
    {
        // With no profile, a runway of at least 1400 m is required.
        if (profile == null) return Length >= 1400f;
        bool generalAviation = profile.Type == TrafficType.GeneralAviation;
        if (generalAviation ? TerrainBlocksSmall : TerrainBlocksLarge)
        {
            return false;
        }
        if (!generalAviation)
        {
            if (Paved == false)
            {
                return false;
            }
            // The default length of 1500 m would otherwise let airliners use small fields whose
            // real length is unknown.
            if (!LengthKnown && SmallFieldName)
            {
                return false;
            }
            return Length >= profile.MinRunway;
        }
        return Length >= profile.MinRunway;
    }
    public bool SmallFieldName => Airport.IndexOf("Airfield", StringComparison.OrdinalIgnoreCase) >= 0
        || Airport.IndexOf("Airstrip", StringComparison.OrdinalIgnoreCase) >= 0
        || Regex.IsMatch(Airport, @"\bField\b", RegexOptions.IgnoreCase);
    public float TerrainCheckedAt = -1f;
}
