using System;
using System.Collections.Generic;
using System.IO;
using Assets.Scripts;
using BepInEx.Configuration;
using FishNet;
using FishNet.Managing.Object;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace SeaTraffic;

// Small traffic: outboard tenders and sail boats. Each boat acts as the ship's
// pilot and hands steering to SmallBoats.
internal enum BoatKind { Sailboat, Speedboat, JetSki, FishingBoat, Yacht, Tug, Ferry }

/// <summary>
/// Carries no steering logic of its own. Every kind of boat is steered through SmallBoats.Steer
/// using the state held here.
/// </summary>
internal sealed class Boat : IShipPilot
{
    public BoatKind Kind;
    public Ship Ship;
    public string Label;
    public float SpawnedAt;
    public Vector2 Home;            // XZ anchor of the wander disc
    public float Roam;              // wander radius (m)
    public float Depth;             // navigable water depth required (m)
    public float RingRadius;        // whisker radius for sea probing (m)
    public float CoarseMin;         // obstacle band for the whisker ring (m)
    public float CoarseMax;
    public float LookTime;          // lookahead controller horizon
    public float Cruise;            // cruise m/s
    public Vector2? Waypoint;
    public float WaypointDeadline;
    public float NextThink;
    public bool Fishing;
    public bool Motoring;
    public float DesiredHeading;
    public float TargetSpeed;
    public int Blocked;
    public int Failures;
    public SailRig Rig;
    /// <summary>
    /// HoldUntil, SlowSince and DonutUntil start at -1, which is earlier than any Time.time, so
    /// none of them starts out pending.
    /// </summary>
    public float HoldUntil = -1f;
    public float SlowSince = -1f;
    public int Tack = 1;
    public float TackSince;
    public float TackTime = 90f;
    public float ZigPhase;
    public float ZigPeriod = 6f;
    public float ZigAmp = 35f;
    public float DonutUntil = -1f;
    public float NextDonut;
    public FerryRoute Route;        // ferry: the crossing being run
    public List<Vector2> Path;      // breadcrumb path followed across a long transit
    public int Next;                // index of the next breadcrumb
    public bool AtTerminal;
    public float DepartAt;          // ferry waiting out the schedule at the port
    public string Bound;
    public string From;             // ferry: port we are heading out of

    public void Steer(Ship ship, float dt) { SmallBoats.Steer(this, ship, dt); }
}

// One city ferry crossing: the two terminals and the points strung between them.
internal sealed class FerryRoute
{
    public string A, B;                     // terminal names
    public Vector2 PortA, PortB;            // terminal piers
    public List<Vector2> Points;
    public float Length;
    public bool RefinedA, RefinedB;
    /// <summary>
    /// Joins the terminal names in order, so a crossing and its reverse get different keys: "X|Y"
    /// against "Y|X".
    /// </summary>
    public string Key => A + "|" + B;
}
