using System;
using Assets.Scripts;
using BepInEx.Logging;
using UnityEngine;

namespace AirTraffic;

/// <summary>
/// Flies a fixed path kinematically. Heights are absolute world heights above sea level, so no
/// ground mesh underneath them is required. While on the ground or on final it watches the runway,
/// and once on the approach it measures the real landing surface (see <see cref="RefineLandingSurface"/>).
/// </summary>
internal class PathFlyer : IFlyer
{
    public FlightPath Path { get; private set; }
    public float Distance { get; private set; }

    /// <summary>Ground speed along the path, m/s.</summary>
    public float Speed { get; private set; }
    public PuppetPhase Phase { get; private set; }

    // What a fly-by camera reads.
    public float Pitch { get; private set; }
    public float Bank { get; private set; }
    public float Heading { get; private set; }

    /// <summary>Absolute world position (y above sea level), maintained each step.</summary>
    public Vector3 Absolute { get; private set; }
    public Quaternion Rotation => Quaternion.Euler(-Pitch, Heading, -Bank);

    public float Power => Phase switch
    {
        PuppetPhase.Done => 0.15f,
        PuppetPhase.Rollout => 0.5f,
        _ => 1f,
    };

    public bool LandingLights => AirLights.LandingLightsOn(this);

    private bool _groundRefined;
    private float _nextGuard;
    private float _nextKeepClear;
    private bool _holding;
    private bool _rejecting;
    private const float GuardInterval = 0.5f;
    private const float MaxHold = 90f;
    private const float RejectDecel = 4f;
    private const float MaxBrake = 6f;
    private const float CheckFinalFrom = 5000f;
    private const int MaxGoArounds = 2;

    internal const string KeptClearRemoved = "left the runway, which is kept clear for a player";

    private AircraftProfile Profile => Path.Profile;
    public int GoArounds { get; private set; }

    private float _holdSince = -1f;
    private float _stopShortAt = float.NaN;

    /// <summary>Set (with <see cref="RemoveNow"/>) when the flight was called off, with the reason.</summary>
    public string Cancelled { get; private set; }

    /// <summary>With <see cref="Cancelled"/>: the aircraft should be removed right away.</summary>
    public bool RemoveNow { get; private set; }

    /// <summary>World-units-per-second, for anything that looks ahead of it (engine alignment,
    /// collision) — updated in <see cref="Step"/>.</summary>
    public Vector3 Velocity { get; private set; }

    public PathFlyer(FlightPath path, float startSpeed, float startHeading, Vector3 startAbsolute)
    {
        Path = path;
        Speed = startSpeed;
        Heading = startHeading;
        Absolute = startAbsolute;
        // An overflight stays at cruise the whole way.
        Phase = path.Overflight ? PuppetPhase.Cruise : path.OnGroundAtStart ? PuppetPhase.TakeoffRoll : PuppetPhase.Climb;
    }

    /// <summary>Advance along the path by <paramref name="dt"/> seconds.</summary>
    /// <param name="isOwnCollider">Identifies this flight's own colliders, which the runway and
    /// ground checks ignore.</param>
    /// <returns>true while still moving; on finish, <see cref="Phase"/> is <see cref="PuppetPhase.Done"/>.</returns>
    public bool Step(float dt, Func<Collider, bool> isOwnCollider)
    {
        // Cancel leaves Cancelled set for good, so every later Step reports finished.
        if (Cancelled != null)
        {
            Phase = PuppetPhase.Done;
            return false;
        }
        if (Phase == PuppetPhase.Done)
        {
            return false;
        }

        // Both checks run before moving, so a hold, go-around or cancel takes effect in this same
        // step.
        GuardRunway(isOwnCollider);
        KeepClear();
        if (Cancelled != null)
        {
            Phase = PuppetPhase.Done;
            Velocity = Vector3.zero;
            return false;
        }
        // A holding aircraft neither moves nor advances Distance. Zero velocity tells look-ahead
        // users it is standing.
        if (_holding)
        {
            Velocity = Vector3.zero;
            return true;
        }

        Vector3 before = Absolute;

        AdvanceSpeed(dt);
        float effectiveStop = float.IsNaN(_stopShortAt) ? Path.StopAt : Mathf.Min(Path.StopAt, _stopShortAt);
        // Distance never moves backwards and never passes the effective stop point. For example,
        // at 100 m with the stop at 110 m, 20 m/s and dt 1, it lands on 110 m, not 120 m.
        Distance = Mathf.Min(Distance + Speed * dt, Mathf.Max(Distance, effectiveStop));
        UpdatePhase();
        // A rejected take-off ends once nearly stopped. The aircraft stays in place rather than
        // being removed at once.
        if (_rejecting && Speed < 0.3f)
        {
            Cancel("stopped on the runway (rejected take-off)", now: false);
        }
        else if (!float.IsNaN(_stopShortAt) && Distance >= _stopShortAt - 0.5f)
        {
            Speed = 0f;
        }

        RefineLandingSurface(isOwnCollider);

        Vector2 xz = Path.PositionXZ(Distance);
        float y = Path.HeightAt(Distance);
        Heading = Path.HeadingAt(Distance);
        float attitude = Path.ClimbAngleAt(Distance) + AttitudeOffset();
        Pitch = Mathf.MoveTowards(Pitch, attitude, 4f * dt);
        Bank = Mathf.MoveTowards(Bank, TargetBank(), 9f * dt); // eases into/out of a turn and a flare — never snaps
        Absolute = new Vector3(xz.x, y, xz.y);
        // Velocity is derived from the position change, with dt of zero giving zero rather than
        // dividing by it.
        Velocity = dt > 0f ? (Absolute - before) / dt : Vector3.zero;
        return true;
    }

    private void Cancel(string why, bool now = true)
    {
        // The first reason wins, and later calls change nothing.
        if (Cancelled != null) return;
        Cancelled = why;
        RemoveNow = now;
        Phase = PuppetPhase.Done;
        Plugin.Verbose("A flight was called off: " + why + ".");
    }

    /// <summary>
    /// Look along the runway while on the ground or on short final: hold, reject the take-off,
    /// brake or go around when something is in the way.
    /// </summary>
    private void GuardRunway(Func<Collider, bool> isOwn)
    {
        if (Path.Overflight || Time.time < _nextGuard)
        {
            return;
        }
        bool body = Phase is PuppetPhase.TakeoffRoll or PuppetPhase.Rollout;
        float toFinal = Path.TouchdownAt - Distance;
        // Final counts only while short of touchdown and within 5000 m or the final leg's length
        // plus 1 m, whichever is less. For example, touchdown at 20000 m and final start at 17000
        // m give a 3001 m window.
        bool final = Phase == PuppetPhase.Approach && Path.Destination != null && toFinal > 0f && toFinal < Mathf.Min(CheckFinalFrom, Path.TouchdownAt - Path.FinalStart + 1f);
        if (!body && !final)
        {
            return;
        }
        // Scheduled before the checks so each aircraft looks at most every GuardInterval. A
        // failure pushes the next look out to 5 s.
        _nextGuard = Time.time + GuardInterval;
        try
        {
            float halfWidth = RunwayGuard.HalfWidth(Profile);
            // The person check runs only below 8 m/s.
            if (body && Speed < 8f)
            {
                var off = RunwayGuard.Footprint(Profile);
                if (RunwayGuard.PersonNear(Absolute, off))
                {
                    Cancel("someone is right next to it on the runway", now: true);
                    return;
                }
            }

            if (Phase == PuppetPhase.TakeoffRoll)
            {
                float gearHeight = Absolute.y - Path.GearHeight;
                // Look from here to the rotation point plus 400 m. For example, rotating at 1200 m
                // from 300 m gives a 1300 m sweep.
                float sweep = Mathf.Max(0f, Path.RotateAt - Distance) + 400f;
                string blocked = RunwayGuard.Blocked(this, isOwn, Absolute - Vector3.up * Path.GearHeight, Path.HeadingAt(Distance), sweep, halfWidth, gearHeight, out float blockedAt);
                // Only an aircraft still at the very start may hold. Once rolling, a blockage can
                // only lead to a rejected take-off.
                bool waitingToStart = Speed < 0.5f && Distance < 1f;
                if (blocked == null && waitingToStart && RunwayGuard.ArrivalOnFinal(this, Path.Origin, 4000f))
                {
                    // Someone is about to touch down on the runway this would take off from.
                    blocked = "traffic on final";
                }
                bool weHeldIt = false;

                if (blocked == null && waitingToStart && RunwayReservation.Blocks(Path.Origin) && !RunwayReservation.DepartureMayGo(Path.Origin))
                {
                    blocked = RunwayReservation.KeptClearWhat;
                    weHeldIt = true;
                    RunwayReservation.NoteHeld(Path.Origin, this);
                }
                if (waitingToStart)
                {
                    if (blocked != null)
                    {
                        // A hold caused by the player's reservation never times out. Instead the
                        // aircraft is removed once it has to leave or is out of view within 4000
                        // m.
                        if (weHeldIt && (RunwayReservation.MustLeave(Path.Origin) || !Plugin.InView(Absolute, 4000f)))
                        {
                            Cancel(KeptClearRemoved, now: true);
                        }
                        else if (!_holding)
                        {
                            _holding = true;
                            _holdSince = Time.time;
                            Plugin.Verbose("Holding on the runway" + (Path.Origin != null ? " at " + Path.Origin.Label : "") + ": " + blocked + " ahead.");
                        }
                        else if (!weHeldIt && Time.time - _holdSince > MaxHold)
                        {
                            Cancel("waited too long for the runway (" + blocked + ")", now: true);
                        }
                    }
                    else
                    {
                        _holding = false;
                        RunwayReservation.NoteAhead(Path.Origin, this);
                    }
                }
                else if (blocked != null && !_rejecting)
                {
                    // Stopping distance v²/2a at RejectDecel. For example, 40 m/s needs 1600 / 8 =
                    // 200 m.
                    float brakeDist = (Speed * Speed) / (2f * RejectDecel);
                    // Reject only below 90% of rotate speed, only if it stops at least 30 m short
                    // of the obstacle, and only if the stop point is at least 10 m before
                    // rotation. Otherwise the take-off continues.
                    if (Speed < Profile.RotateSpeed * 0.9f && brakeDist < blockedAt - 30f && Distance + brakeDist < Path.RotateAt - 10f)
                    {
                        _rejecting = true;
                        Plugin.Verbose($"Rejected take-off at {Speed:F0} m/s: {blocked} on the runway.");
                    }
                }
            }
            else if (Phase == PuppetPhase.Rollout && Path.Destination != null)
            {
                float roomStop = Path.StopAt - Distance;
                if (roomStop > 5f)
                {
                    string blocked = RunwayGuard.Blocked(this, isOwn, Absolute - Vector3.up * Path.GearHeight, Path.HeadingAt(Distance), roomStop + 60f, halfWidth, Absolute.y - Path.GearHeight, out float blockedAt);
                    if (blocked != null)
                    {
                        // Stop 45 m before the obstacle, but never behind the current position.
                        float stopAt = Distance + Mathf.Max(0f, blockedAt - 45f);
                        // A later check can only bring the stop point closer, never push it
                        // further out.
                        if (float.IsNaN(_stopShortAt) || stopAt < _stopShortAt)
                        {
                            _stopShortAt = stopAt;
                            Plugin.Verbose($"Braking hard on the rollout: {blocked} on the runway ahead.");
                        }
                    }
                }
            }
            else if (final)
            {
                RunwayEnd dest = Path.Destination;
                float sweep = Mathf.Max(Path.StopAlong(dest), 300f);
                // The sweep starts 300 m before the threshold at runway ground level. Its length
                // covers those 300 m, the stopping distance (at least 300 m) and 60 m beyond.
                Vector3 sweepStart = dest.Threshold - dest.Forward * 300f;
                Vector3 pos = new Vector3(sweepStart.x, Path.GroundEndY, sweepStart.z);
                string blocked = RunwayGuard.Blocked(this, isOwn, pos, dest.Heading, sweep + 360f, halfWidth, Path.GroundEndY, out _);
                if (blocked != null)
                {
                    GoAround(blocked);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.LogOnce("runway-guard", $"Runway check failed (retrying): {e}");
            _nextGuard = Time.time + 5f;
        }
    }

    /// <summary>
    /// While flying toward a runway that has a window reserved for a player, check whether this
    /// arrival would land inside that window; if so, go around when already on final, otherwise
    /// sequence behind it, divert to another runway, or leave.
    /// </summary>
    private void KeepClear()
    {
        if (Path.Overflight || Path.Destination == null || Cancelled != null || Time.time < _nextKeepClear)
        {
            return;
        }
        _nextKeepClear = Time.time + 2f; // not every couple of frames
        if (Phase is PuppetPhase.TakeoffRoll or PuppetPhase.Rollout or PuppetPhase.Done)
        {
            return;
        }
        RunwayEnd strip = Path.Destination;
        if (!RunwayReservation.HasWindow(strip))
        {
            return;
        }
        float toTouchdown = Path.TouchdownAt - Distance;
        // Farther than 40 km from touchdown the arrival time is too uncertain to act on.
        if (toTouchdown > 40000f)
        {
            return;
        }

        try
        {
            // At which moment this aircraft would land here if nothing moves.
            float landsAt = Time.time + SecondsBetween(Path, Distance, Path.TouchdownAt, Speed);
            if (!RunwayReservation.ArrivalConflicts(strip, landsAt))
            {
                return;
            }
            if (Distance >= Path.FinalStart)
            {
                // Already flying the final leg: too late to re-sequence, so go around instead.
                if (RunwayReservation.Blocks(strip) && toTouchdown < Mathf.Max(4000f, Path.TouchdownAt - Path.FinalStart))
                {
                    RunwayReservation.NoteSent(strip, this); // let whoever holds the window fly instead
                    GoAround(RunwayReservation.KeptClearWhat);
                    _nextKeepClear = Time.time + 3f; // let this new circuit start before checking again
                }
                return;
            }
            _nextKeepClear = Time.time + 15f; // looking for a different place to land takes longer
            float sequenceAfter = RunwayReservation.SequenceAfter(strip);
            float climbClear = Profile.TerrainClearance > 0f ? Profile.TerrainClearance : 250f;
            // Up to 25 later approaches, each starting 2.5 km further back, are tried, taking the
            // first that fits.
            for (float backOff = 0f; backOff <= 60000f; backOff += 2500f)
            {
                FlightPath candidate = FlightPath.Divert(strip, Absolute, Heading, Path.GearHeight, Profile, backOff);
                // Absolute is rebuilt from the path height every step, so a candidate starting
                // more than 3 m below the aircraft would drop it instantly.
                if (candidate.HeightAt(0f) < Absolute.y - 3f)
                {
                    continue;
                }
                float secondsAway = SecondsBetween(candidate, 0f, candidate.TouchdownAt, Speed);
                float candidateLandsAt = Time.time + secondsAway;
                // The check covers 25 s before to 45 s after touchdown, plus 110 s more ahead, and
                // the landing must come after the player's slot. Only the 70 s window itself is
                // booked.
                if (candidateLandsAt >= sequenceAfter && strip.IsFree(candidateLandsAt - 25f - 110f, candidateLandsAt + 45f, spacing: 20f))
                {
                    candidate.BuildTerrainFloor(RunwayGuard.Runways, climbClear);
                    Replan(candidate);
                    strip.Reserve(candidateLandsAt - 25f, candidateLandsAt + 45f);
                    RunwayReservation.NoteSequenced(strip, this);
                    Plugin.Verbose($"Sequenced after a player's arrival at {strip.Label}: lands in {secondsAway:F0} s instead of {landsAt - Time.time:F0} s.");
                    return;
                }
            }
            // No later approach to this runway fits: try one other runway, else leave.
            RunwayReservation.NoteSent(strip, this);
            RunwayEnd alternative = RunwayReservation.Alternative(strip, Profile, Absolute, Speed);
            FlightPath fitted = null;
            if (alternative != null)
            {
                // Alternative approaches are only checked for height, not against the alternative
                // runway's bookings.
                for (float backOff = 0f; backOff <= 30000f && fitted == null; backOff += 3000f)
                {
                    FlightPath viaAlts = FlightPath.Divert(alternative, Absolute, Heading, Path.GearHeight, Profile, backOff);
                    if (viaAlts.HeightAt(0f) >= Absolute.y - 3f)
                    {
                        fitted = viaAlts;
                    }
                }
            }
            if (fitted == null)
            {
                // Fly away at least 1500 m above the runway's ground level, for 60 km.
                Replan(FlightPath.Away(Absolute, Heading, Path.GearHeight, Profile, Mathf.Max(Absolute.y, Path.GroundEndY + 1500f), 60000f));
                Plugin.Log.LogInfo("Leaving instead of landing at " + strip.Label + ": it couldn't be fitted in round a player's arrival, and no other runway nearby is free.");
                return;
            }
            fitted.BuildTerrainFloor(RunwayGuard.Runways, climbClear);
            Replan(fitted);
            float secondsToAlternative = SecondsBetween(fitted, 0f, fitted.TouchdownAt, Speed);
            alternative.Reserve(Time.time + secondsToAlternative - 25f, Time.time + secondsToAlternative + 45f);
            Plugin.Log.LogInfo("Diverting from " + strip.Label + " to " + alternative.Label + ": it couldn't be fitted in round a player's arrival.");
        }
        catch (Exception e)
        {
            Plugin.LogOnce("runway-keep-clear-divert", $"Couldn't fit an arrival round a player's runway use: {e}");
            _nextKeepClear = Time.time + 10f;
        }
    }

    /// <summary>Swap in a freshly built path and start flying it from 0.</summary>
    private void Replan(FlightPath next)
    {
        Path = next;
        // Per-path state is reset so the new path gets its own surface measurement and no
        // stop-short point is carried over.
        Distance = 0f;
        _groundRefined = false;
        _stopShortAt = float.NaN;
        // Also 3 s, so a fresh circuit is not sent round again by the same conflict straight away.
        _nextGuard = Time.time + 3f; // give the new circuit a moment before any conflict can retrigger
        UpdatePhase();
    }

    private void GoAround(string what)
    {
        GoArounds++;
        RunwayEnd destination = Path.Destination;
        FlightPath next;
        // After MaxGoArounds the aircraft stops trying to get in at this airport and flies away.
        bool giveUp = GoArounds > MaxGoArounds;
        float clearAbove = Profile.Type == TrafficType.GeneralAviation ? 300f : 600f;
        if (giveUp)
        {
            next = FlightPath.Away(Absolute, Heading, Path.GearHeight, Profile, Mathf.Max(Absolute.y, Path.GroundEndY + 1500f), 60000f);
        }
        else
        {
            next = FlightPath.GoAround(destination, Absolute, Heading, Path.GearHeight, Profile, Path.GroundEndY, clearAbove);
            next.BuildTerrainFloor(RunwayGuard.Runways, Profile.TerrainClearance > 0f ? Profile.TerrainClearance : 250f);
        }
        // This reset mirrors Replan; keep the two in step.
        Path = next;
        Distance = 0f;
        _groundRefined = false;
        _stopShortAt = float.NaN;
        _nextGuard = Time.time + 3f;
        UpdatePhase();
        // Reserve the runway for the new arrival; an aircraft flying away claims nothing.
        if (!giveUp && destination != null)
        {
            float secondsAway = SecondsBetween(next, 0f, next.TouchdownAt, Speed);
            destination.Reserve(Time.time + secondsAway - 25f, Time.time + secondsAway + 45f);
        }
        // The reservation reason is matched by its exact text, RunwayReservation.KeptClearWhat.
        string cause = what == RunwayReservation.KeptClearWhat ? what : what + " on the runway";
        Plugin.Log.LogInfo(giveUp
            ? $"Going around at {destination?.Label ?? "the runway"} again ({cause}): giving up and flying away."
            : $"Going around at {destination?.Label ?? "the runway"}: {cause}.");
    }

    /// <summary>Put the aircraft at a specific point along the path (used to start parked planes mid-path).</summary>
    public void StartAt(float distance)
    {
        Distance = Mathf.Clamp(distance, 0f, Path.StopAt);
        Speed = SpeedAt(Path, Distance);
        // The phase must be set before pitch and bank, which both depend on it.
        UpdatePhase();
        Heading = Path.HeadingAt(Distance);
        Pitch = Path.ClimbAngleAt(Distance) + AttitudeOffset();
        Bank = TargetBank();
        Vector2 xz = Path.PositionXZ(Distance);
        Absolute = new Vector3(xz.x, Path.HeightAt(Distance), xz.y);
    }

    /// <summary>Coordinated-turn bank, capped.</summary>
    private float TargetBank()
    {
        if (Phase is PuppetPhase.TakeoffRoll or PuppetPhase.Rollout)
        {
            return 0f; // wings level on roll
        }
        float max = Profile.BankAngle + 5f;
        // Coordinated turn, tan(bank) = v²·curvature / g, capped at the profile's bank plus 5°.
        // For example, 70 m/s on a 2000 m radius gives about 14°.
        return Mathf.Clamp(Mathf.Atan(Speed * Speed * Path.CurvatureAt(Distance) / 9.81f) * Mathf.Rad2Deg, -max, max);
    }

    /// <summary>Speed the aircraft has when it reaches <paramref name="distance"/> if the speed profile is run forward from scratch (used to enter a path mid-flight).</summary>
    public static float SpeedAt(FlightPath path, float distance)
    {
        if (path.Overflight)
        {
            return CruiseSpeedOf(path);
        }
        float d = 0f;
        float s = path.OnGroundAtStart ? path.StartSpeed : path.Profile.ApproachSpeed;
        for (int i = 0; d < distance && i < 40000; i++)
        {
            s = NextSpeed(path, d, s, 0.5f);
            // At least 0.5 m per step, so a stopped aircraft still makes progress. The 40000-step
            // cap bounds the loop to 20000 simulated seconds.
            d += Mathf.Max(s, 1f) * 0.5f;
        }
        return s;
    }

    /// <summary>Seconds a path takes to cover `from`..`to`, stepping the same speed profile the flyer uses (for scheduling).</summary>
    public static float SecondsBetween(FlightPath path, float from, float to, float speed)
    {
        if (path.Overflight)
        {
            // The 30 m/s floor keeps a zero cruise speed from dividing by zero. An empty or
            // reversed range gives 0.
            return Mathf.Max(0f, to - from) / Mathf.Max(30f, CruiseSpeedOf(path)); // constant speed, no profile to step
        }
        float d = from;
        float s = speed;
        float t = 0f;
        // The result is a multiple of 0.5 s and may overshoot `to` by one step.
        for (int i = 0; d < to && i < 40000; i++)
        {
            s = NextSpeed(path, d, s, 0.5f);
            d += Mathf.Max(s, 1f) * 0.5f;
            t += 0.5f;
        }
        return t;
    }

    /// <summary>Whether the landing gear is down.</summary>
    public bool GearDown => !Path.Overflight && Phase switch
    {
        PuppetPhase.TakeoffRoll or PuppetPhase.Rollout or PuppetPhase.Done => true,
        PuppetPhase.Approach => Path.TouchdownAt - Distance < Profile.GearDownBefore,
        _ => Path.OnGroundAtStart && Distance < Path.RotateAt + Profile.GearUpAfter,
    };

    private void AdvanceSpeed(float dt)
    {
        if (_rejecting)
        {
            Speed = Mathf.MoveTowards(Speed, 0f, RejectDecel * dt);
            return;
        }
        if (!float.IsNaN(_stopShortAt))
        {
            // constant deceleration that stops where the runway check said to stop
            float left = Mathf.Max(0.5f, _stopShortAt - Distance);
            // The deceleration needed to stop exactly at the stop-short point, v²/2·left, kept
            // between the normal rollout rate and MaxBrake. For example, 30 m/s with 150 m left
            // gives 3 m/s².
            float needed = Mathf.Clamp(Speed * Speed / (2f * left), Path.RolloutDeceleration, MaxBrake);
            Speed = Mathf.MoveTowards(Speed, 0f, needed * dt);
            return;
        }
        Speed = NextSpeed(Path, Distance, Speed, dt);
    }

    /// <summary>The path's cruise speed override, else the profile's cruise speed, else the configured one.</summary>
    public static float CruiseSpeedOf(FlightPath path)
    {
        if (path.CruiseSpeedOverride > 0f)
        {
            return path.CruiseSpeedOverride;
        }
        return path.Profile == null ? Plugin.CruiseSpeed.Value : path.Profile.CruiseSpeed;
    }

    private static float NextSpeed(FlightPath path, float distance, float speed, float dt)
    {
        float cruise = CruiseSpeedOf(path);
        float approach = path.Profile.ApproachSpeed;
        if (path.Overflight)
        {
            return Mathf.MoveTowards(speed, cruise, 0.8f * dt);
        }
        float target;
        float accel = 0.8f, decel = 0.8f;
        if (distance >= path.TouchdownAt)
        {
            // After touchdown, a touch-and-go keeps rolling at no more than approach speed;
            // otherwise it brakes to a stop.
            target = path.TouchAndGo ? Mathf.Min(path.Profile.TouchAndGoSpeed, approach) : 0f;
            decel = path.RolloutDeceleration;
        }
        else if (distance >= path.FinalStart - path.Profile.ApproachFrom)
        {
            target = approach;
        }
        else
        {
            target = cruise;
            // Take-off acceleration applies until 200 m past the rotation point.
            if (distance < path.RotateAt + 200f)
            {
                accel = path.TakeoffAcceleration;
            }
        }
        return Mathf.MoveTowards(speed, target, (target > speed ? accel : decel) * dt);
    }

    private void UpdatePhase()
    {
        if (Path.Overflight)
        {
            Phase = Distance >= Path.StopAt - 0.5f ? PuppetPhase.Done : PuppetPhase.Cruise;
            return;
        }
        // The checks run from the end of the path back to its start, so the first stage reached
        // wins. A landing aircraft that has stopped after touchdown counts as Done before reaching
        // StopAt.
        if (Distance >= Path.StopAt - 0.5f || (Distance > Path.TouchdownAt && Speed < 0.5f))
        {
            Phase = PuppetPhase.Done;
            return;
        }
        if (Distance >= Path.TouchdownAt)
        {
            Phase = PuppetPhase.Rollout;
            return;
        }
        if (Distance >= Path.FinalStart - Profile.ApproachFrom)
        {
            Phase = PuppetPhase.Approach;
            return;
        }
        if (Path.OnGroundAtStart && Distance < Path.RotateAt)
        {
            Phase = PuppetPhase.TakeoffRoll;
            return;
        }
        // Climb only happens in the first half of the path, while more than 5 m below cruise
        // height.
        if (Path.OnGroundAtStart && Path.HeightAt(Distance) < Path.CruiseY - 5f && Distance < Path.FinalStart * 0.5f)
        {
            if (Distance < Path.RotateAt + 1000f || Path.ClimbAngleAt(Distance) > 0.3f)
            {
                Phase = PuppetPhase.Climb;
                return;
            }
        }
        Phase = PuppetPhase.Cruise;
    }

    private float AttitudeOffset()
    {
        switch (Phase)
        {
            case PuppetPhase.TakeoffRoll:
                // The nose comes up from 0 to 6° over the last 150 m before rotation. For example,
                // 75 m before rotation gives 3°.
                return Mathf.Clamp01((Distance - (Path.RotateAt - 150f)) / 150f) * 6f; // tail first, rotate at the end
            case PuppetPhase.Climb:
                return 4f;
            case PuppetPhase.Approach:
                // a GA aircraft flares lower, nearer touchdown
                float toTouchdown = Path.TouchdownAt - Distance;
                float flareFrom = Profile.Type == TrafficType.GeneralAviation ? 120f : 250f;
                // The flare raises the nose from 2.5° to 6° at touchdown. For example, a GA
                // aircraft 60 m out has 2.5 + 0.5·3.5 = 4.25°.
                return toTouchdown >= flareFrom ? 2.5f : 2.5f + (1f - toTouchdown / flareFrom) * 3.5f;
            case PuppetPhase.Rollout:
                // The nose is 6° at touchdown and level 200 m later.
                return Mathf.Clamp01(1f - (Distance - Path.TouchdownAt) / 200f) * 6f; // flare at touchdown, settling to level
            default:
                return 1.5f; // slight nose-up cruise
        }
    }

    /// <summary>
    /// One buffer is shared by every flyer; it is filled and read within a single call.
    /// </summary>
    private static readonly RaycastHit[] RayHits = new RaycastHit[48];

    /// <summary>
    /// Once the aircraft is near the final leg and the game world is there, measure the real ground
    /// at the touchdown point with one downward raycast and adopt it as the path's ground level.
    /// Done once per path.
    /// </summary>
    private void RefineLandingSurface(Func<Collider, bool> isOwnCollider)
    {
        if (_groundRefined || Path.Overflight || Distance < Path.FinalStart - 1500f || GameWorld.Instance == null) return;
        // Set before trying, so a failing measurement is not repeated every frame.
        _groundRefined = true; // one attempt per path
        try
        {
            Vector2 td = Path.PositionXZ(Path.TouchdownAt);
            // Cast from well above the mapped surface; the physics scene is offset by the floating origin.
            Vector3 origin = new Vector3(td.x, Path.GroundEndY + 500f, td.y) - GameWorld.Instance.FloatingOriginOffset;
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, RayHits, 1000f, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit[] hits = RayHits;
            // A full buffer may mean hits were dropped, so the cast is repeated with an allocating
            // call that returns them all.
            if (count >= RayHits.Length)
            {
                hits = Physics.RaycastAll(origin, Vector3.down, 1000f, ~0, QueryTriggerInteraction.Ignore);
                count = hits.Length;
            }
            RaycastHit hit = default;
            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null || h.collider.attachedRigidbody != null || IsTraffic(h.collider))
                {
                    continue; // airframes have rigidbodies; traffic colliders would be another aircraft
                }
                if (isOwnCollider != null && isOwnCollider(h.collider))
                {
                    continue; // this aircraft's own colliders
                }
                if (h.distance < best)
                {
                    best = h.distance;
                    hit = h;
                }
            }
            if (hit.collider != null)
            {
                // floating origin — the path is in absolute world space
                float measured = hit.point.y + GameWorld.Instance.FloatingOriginOffset.y;
                // Small differences are logged for airliners only.
                if (Mathf.Abs(measured - Path.GroundEndY) > 1f || Profile.Type != TrafficType.GeneralAviation)
                {
                    Plugin.Verbose($"Landing surface measured at {measured:F1} m (data said {Path.GroundEndY:F1} m).");
                }
                Path.GroundEndY = measured;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't measure the landing surface: {e.Message}");
        }
    }

    /// <summary>True for another traffic vessel — an airframe body or one of the parked decoys.</summary>
    public static bool IsTraffic(Collider c)
    {
        Rigidbody rb = c.attachedRigidbody;
        // Only the rigidbody's own object is checked for Airliner, but parked planes are searched
        // upwards from the collider.
        if (rb != null && rb.GetComponent<Airliner>() != null)
        {
            return true;
        }
        return c.GetComponentInParent<ParkedPlane>() != null;
    }
}
