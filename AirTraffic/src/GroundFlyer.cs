using System;
using System.Collections.Generic;
using UnityEngine;

namespace AirTraffic
{
    // A flyer that spends its life on the ground: parked at a stand => push back => taxi => hold short => hand back a
    // fresh take-off. It wraps a ground-rolling flyer (inner phase) and, once that roll ends, drives itself along a
    // route of taxi legs.
    //
    // Two ways to build one:
    //   Wrap a flyer: when its roll ends and Landed adopts it, it waits for a route and taxis along it.
    //   A grounded one: it sits at its start point with its engines off until StandTimeUp says it's due,
    //   spins up, and starts its first leg.
    internal sealed class GroundFlyer : IFlyer
    {
        public float Gear;               // wheels-down clearance above the graph surface (metres)

        // The footprint for ground traffic checks: half the wingspan and half the length.
        public float HalfSpan;
        public float HalfLength;

        // The runway this aircraft is departing from (its holds on that runway don't wait out a window).
        public RunwayEnd DepartureRunway;
        public Stand Stand;

        public Func<GroundFlyer, bool> Landed;         // after the roll ends; true when a route is being planned
        public Func<GroundFlyer, bool> StandTimeUp;    // a grounded one's time at its stand is up; start doing things
        public Func<RunwayEnd, float, bool, bool> RunwayClear;
        // Hands back a take-off flyer from the given ground position, or null.
        public Func<Vector3, IFlyer> Takeoff;

        // Whether a collider belongs to this aircraft itself (the ground traffic check ignores those).
        public Func<Collider, bool> IsOwn;

        private enum Stage { Inner, Wait, Parked, Starting, Pushback, PushPause, Taxi, Hold, Done }
        private Stage _stage;

        public IFlyer Inner { get; private set; }
        public string GiveUp { get; private set; }

        public bool Parked => _stage == Stage.Parked;
        public string Waiting { get; private set; }

        // While grounded and idle: when to start doing things.
        public float ParkedUntil { get; set; }

        // When it gave up (-1 while it hasn't).
        public float GaveUpAt { get; private set; } = -1f;

        // -- taxi plan --------------------------------------------------------------------------------------
        private readonly Queue<TaxiLeg> _legs = new Queue<TaxiLeg>();
        private const float Accel = 0.8f, Brake = 2.5f, PushSpeed = 1.5f;
        private const float StartTime = 8f, PushPauseTime = 6f;     // engine spool before a departure's first leg; the tow unhooking at the gate
        private const float CheckInterval = 0.2f;
        private const float MaxBlocked = 60f;        // a nose-to-tail queue shouldn't wedge someone for long
        private const float MaxHold = 240f;          // a safety valve on the runway check, not a timings knob:
                                                     // this only stops an aircraft holding forever if a check keeps failing
        // How long a landed aircraft waits for a taxi route before it gives up.
        private const float MaxWaitForPlan = 10f;
        // How long a hold may last while the runway is queued for a player.
        private const float MaxHoldForPlayer = 600f;
        private TaxiLeg _leg;
        private int _nextHold;
        private float _s, _speed, _power, _timer;
        private float _blockAt = float.MaxValue, _nextCheck;
        private float _blockS;       // the leg parameter the _blockAt reading came from (the target moves on)
        private float _blockedFor, _holdFor, _waitFor;
        private float _heading, _pitch;
        private Vector3 _ground;
        private bool _pushChecked;   // a pushback checks its whole way back clear once before it moves
        private string _blockWhat;

        // Taxi lighting: navs and beacons, tail light, plus a landing light while rolling, cabin and cockpit.
        public static readonly int TaxiMask = GlowMask.Of(GlowKind.NavRed, GlowKind.NavGreen, GlowKind.TailNav,
                                                          GlowKind.BeaconTop, GlowKind.BeaconBottom,
                                                          GlowKind.Landing, GlowKind.Cabin, GlowKind.Cockpit);
        // Starting up at the stand: the same without the landing light.
        public static readonly int StartingMask = GlowMask.Of(GlowKind.NavRed, GlowKind.NavGreen, GlowKind.TailNav,
                                                              GlowKind.BeaconTop, GlowKind.BeaconBottom,
                                                              GlowKind.Cabin, GlowKind.Cockpit);

        public GroundFlyer(IFlyer inner, float gear, float halfSpan, float halfLength)
        {
            Inner = inner; Gear = gear; HalfSpan = halfSpan; HalfLength = halfLength;
            _stage = Stage.Inner;
        }

        public GroundFlyer(Vector3 ground, float heading, float gear, float halfSpan, float halfLength, float seconds)
        {
            Gear = gear; HalfSpan = halfSpan; HalfLength = halfLength;
            _ground = ground; _heading = heading;
            _stage = Stage.Parked;
            ParkedUntil = Time.time + seconds;
        }

        public PathFlyer InnerPath => _stage == Stage.Inner ? (Inner as PathFlyer ?? (Inner as LegFlyer)?.Current) : null;
        public bool OnGroundOps => _stage != Stage.Inner && _stage != Stage.Done;
        public bool Taxiing => OnGroundOps && _stage != Stage.Parked;
        public bool Finished => _stage == Stage.Done;
        public bool HoldingShort => _stage == Stage.Hold;

        // The runway the next hold clearance is for, while holding; null otherwise.
        public RunwayEnd HoldingFor =>
            _stage == Stage.Hold && _leg != null && _nextHold < _leg.Holds.Count ? _leg.Holds[_nextHold].Runway : null;

        // Where it is, whether rolling/climbing on its own path or taxiing/parked on its own
        public Vector3 Absolute => _stage == Stage.Inner ? Inner.Absolute : _ground + Vector3.up * Gear;
        /// <summary>
        /// Unity's positive x rotation pitches the nose down, hence the negated pitch.
        /// </summary>
        public Quaternion Rotation => _stage == Stage.Inner ? Inner.Rotation : Quaternion.Euler(-_pitch, _heading, 0f);
        public float Heading => _stage == Stage.Inner ? Inner.Heading : _heading;
        public float Speed => _stage == Stage.Inner ? Inner.Speed : _speed;
        public Vector3 Velocity => _stage == Stage.Inner
            ? (Inner is PathFlyer p ? p.Velocity : Inner.Rotation * Vector3.forward * Inner.Speed)
            : Quaternion.Euler(0f, _heading, 0f) * Vector3.forward * (_leg != null && _leg.Reverse && _stage == Stage.Pushback ? -_speed : _speed);
        public PuppetPhase Phase =>
            _stage == Stage.Inner ? (Inner.Phase == PuppetPhase.Done && Landed != null ? PuppetPhase.Rollout : Inner.Phase) :
            _stage == Stage.Parked || _stage == Stage.Starting ? PuppetPhase.Parked :
            _stage == Stage.Done ? PuppetPhase.Done : PuppetPhase.Taxi;
        // On the ground the gear is always down.
        public bool GearDown => _stage != Stage.Inner || Inner.GearDown;
        /// <summary>
        /// The landing light shows only when taxiing forward above 0.5 m/s, never in pushback.
        /// </summary>
        public bool LandingLights => _stage == Stage.Inner ? Inner.LandingLights : (_stage == Stage.Taxi && _speed > 0.5f);
        public float Power => _stage == Stage.Inner ? Inner.Power : _power;
        // Which of the flying lights to show in the current stage.
        public int LightMask(int flying)
        {
            switch (_stage)
            {
                case Stage.Inner:    return flying;
                // A parked aircraft keeps its lights only while power is still above 0.05.
                case Stage.Parked:   return _power > 0.05f ? flying & StartingMask : 0;
                case Stage.Starting: return flying & StartingMask;
                case Stage.Done:     return 0;
                // This covers Wait, Pushback, PushPause, Taxi and Hold.
                default:             return flying & TaxiMask;
            }
        }

        // -- plan updates ---------------------------------------------------------------------------------

        // Send it off: a waiting aircraft starts its first leg right away.
        public void SetPlan(IList<TaxiLeg> legs)
        {
            foreach (var l in legs)
                if (l != null && l.Points.Count >= 2) _legs.Enqueue(l);
            Waiting = null;
            // In other stages the legs wait in the queue, and Starting picks them up after its
            // spool. A Wait stage given no usable legs goes straight to FinishRoute.
            if (_stage == Stage.Wait) NextLeg();
        }

        // Couldn't find a way there - park where it is and give up.
        public void PlanFailed(string why)
        {
            _legs.Clear();
            // Only the pre-taxi stages park here. A taxiing one keeps its stage with its remaining
            // legs dropped.
            if (_stage == Stage.Wait || _stage == Stage.Starting) _stage = Stage.Parked;
            Quit(why);
        }

        // Say so once: why it gave up.
        private void Quit(string why)
        {
            // The first reason and time stick; later calls change nothing.
            if (GiveUp != null) return;
            GiveUp = why;
            GaveUpAt = Time.time;
            Plugin.Verbose($"A taxiing aircraft gave up: {why}.");
        }

        // -- main loop ------------------------------------------------------------------------------------

        public bool Step(float dt, Func<Collider, bool> isOwnCollider)
        {
            // The first collider test passed in is kept for GroundGuard's own-collider filter.
            if (IsOwn == null) IsOwn = isOwnCollider;
            switch (_stage)
            {
                case Stage.Inner:
                    return StepInner(dt, isOwnCollider);
                case Stage.Done:
                    return false;
                case Stage.Wait:
                    _speed = 0f;
                    _power = Mathf.MoveTowards(_power, 0.35f, dt / 3f);
                    _waitFor += dt;
                    // Legs arriving during Wait start at once through SetPlan, so this only fires
                    // when none came within 10 s.
                    if (_waitFor > MaxWaitForPlan && _legs.Count == 0) { Quit("no taxi route came"); _stage = Stage.Parked; }
                    return true;
                case Stage.Parked:
                    _speed = 0f;
                    // Power falls from full to zero in 10 s.
                    _power = Mathf.MoveTowards(_power, 0f, dt / 10f);
                    // After giving up, it never leaves this stage on its own.
                    if (GiveUp == null && Time.time >= ParkedUntil)
                    {
                        bool departing = false;
                        try { departing = StandTimeUp != null && StandTimeUp(this); }
                        catch (Exception e) { Plugin.LogOnce("ground-stand", $"Couldn't plan a departure from a stand: {e}"); }
                        if (departing) { _stage = Stage.Starting; _timer = 0f; Waiting = "starting engines"; }
                        else ParkedUntil = Time.time + UnityEngine.Random.Range(60f, 180f); // nothing wants it - check again later
                    }
                    return true;
                case Stage.Starting:
                    _speed = 0f;
                    _timer += dt;
                    // Power reaches idle 0.35 from zero in exactly StartTime (8 s). The route can
                    // start then, and with no legs it gives up at 18 s.
                    _power = Mathf.MoveTowards(_power, 0.35f, 0.35f * dt / StartTime);
                    // No plan in hand yet? keep waiting a while; sitting around too long, give up and stay parked.
                    if (_timer >= StartTime && _legs.Count > 0) NextLeg();
                    else if (_timer > StartTime + 10f && _legs.Count == 0) { Quit("no taxi route came"); _stage = Stage.Parked; }
                    return true;
                case Stage.PushPause:
                    // The tow has been unhooked: wait a beat before the next leg.
                    _speed = 0f;
                    _timer += dt;
                    Waiting = "pushback done, tug off";
                    if (_timer >= PushPauseTime) NextLeg();
                    return true;
                case Stage.Hold:
                    StepHold(dt);
                    return true;
                default:   // Pushback / Taxi
                    StepTaxi(dt);
                    return true;
            }
        }

        // Steps the wrapped flyer; when its roll ends normally, offers this aircraft to Landed and, if adopted,
        // waits for a taxi route.
        private bool StepInner(float dt, Func<Collider, bool> isOwnCollider)
        {
            if (Inner.Step(dt, isOwnCollider)) return true;
            PathFlyer last = Inner as PathFlyer ?? (Inner as LegFlyer)?.Current;
            // Only a roll that ended in Done without being cancelled is offered to Landed.
            bool rollDone = last != null && last.Cancelled == null && Inner.Phase == PuppetPhase.Done;
            if (!rollDone || Landed == null) return false;

            // _ground is the floor point; Absolute adds Gear back.
            _ground = Inner.Absolute - Vector3.up * Gear;
            _heading = Inner.Heading;
            _pitch = 0f;
            _power = Mathf.Max(0.35f, Inner.Power);

            bool replanned = false;
            try { replanned = Landed(this); }
            catch (Exception e) { Plugin.LogOnce("ground-landed", $"Couldn't plan taxiing in: {e}"); }

            // With Landed cleared, a later Step can't offer it again.
            if (!replanned) { Landed = null; return false; }   // not adopted as a ground flyer: leave the roll's verdict alone
            _stage = Stage.Wait;
            _waitFor = 0f;
            _speed = 0f;
            Waiting = "planning a route";
            return true;
        }

        private void NextLeg()
        {
            if (_legs.Count == 0) { FinishRoute(); return; }
            _leg = _legs.Dequeue();
            // This resets per-leg state. _nextCheck 0 forces a traffic check on the first step,
            // and each reverse leg re-checks its way back.
            _s = 0f; _nextHold = 0; _blockAt = float.MaxValue; _nextCheck = 0f; _pushChecked = false;
            _stage = _leg.Reverse ? Stage.Pushback : Stage.Taxi;
            Waiting = null;
        }

        private void FinishRoute()
        {
            _speed = 0f;
            if (Takeoff != null)                                   // another lap out there for this aircraft
            {
                IFlyer next = null;
                try { next = Takeoff(_ground + Vector3.up * Gear); }
                catch (Exception e) { Plugin.LogOnce("ground-takeoff", $"Couldn't start a take-off after taxiing: {e}"); }
                // Takeoff is one-shot: if this aircraft finishes another route, it parks instead.
                Takeoff = null;
                if (next != null)
                {
                    Inner = next;
                    _stage = Stage.Inner;
                    Waiting = null;
                    return;
                }
                Quit("couldn't start its take-off");               // give up and sit by the runway
                _stage = Stage.Parked;
                return;
            }
            _stage = Stage.Parked;
            Waiting = null;
            // Only a deadline already past is replaced, giving 2 to 6 minutes parked.
            if (ParkedUntil < Time.time) ParkedUntil = Time.time + UnityEngine.Random.Range(120f, 360f);
        }

        private void StepHold(float dt)
        {
            _speed = 0f;
            _holdFor += dt;
            if (Time.time < _nextCheck) return;
            // The hold is checked every 0.5 s. Reaching a hold zeroes _nextCheck, so the first
            // check is immediate.
            _nextCheck = Time.time + 0.5f;
            var hold = _leg.Holds[_nextHold];
            // Our departure rolling ON this end (or its reciprocal) means the take-off's own clearance is the answer:
            // no occupancy window is asked for.
            bool theDeparture = DepartureRunway != null &&
                                (hold.Runway == DepartureRunway || hold.Runway == DepartureRunway.Reciprocal);
            // E.g. Inside 60 gives a 25 s window. The departure's own runway asks for none.
            float window = theDeparture ? 0f : hold.Inside / 6f + 15f;   // roughly how long this leg occupies the runway ahead, plus a margin
            bool clear = false;
            // No RunwayClear counts as clear. A check that throws counts as not clear and is
            // retried on the next 0.5 s pass.
            try { clear = RunwayClear == null || RunwayClear(hold.Runway, window, theDeparture); }
            catch (Exception e) { Plugin.LogOnce("ground-hold", "Runway check for a taxiing aircraft failed: " + e.Message); }
            if (clear)
            {
                // Each hold is cleared once. The next hold lies further along, so taxiing resumes
                // toward it.
                _nextHold++;
                _stage = Stage.Taxi;
                _holdFor = 0f;
                Waiting = null;
                return;
            }
            bool queued = RunwayReservation.WindowNow(hold.Runway);   // someone's play is at the door: move aside with the rest
            if (queued) RunwayReservation.NoteHeld(hold.Runway, this);
            Waiting = "holding short of " + hold.Runway.Label + (queued ? " (queued for a player)" : "");
            // Queued for a player it gets 600 s, otherwise 240 s. Either way it gives up but stays
            // holding.
            if (_holdFor > (queued ? MaxHoldForPlayer : MaxHold))
                Quit(queued ? "queued too long for a player's runway" : "the runway stayed busy");
        }

        private void StepTaxi(float dt)
        {
            TaxiLeg leg = _leg;
            bool backing = _stage == Stage.Pushback;

            // Look ahead for traffic every CheckInterval.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckInterval;
                // A pushback that hasn't moved yet looks over its whole way back before it sets off.
                float look = HalfLength + _speed * _speed / 5f + 20f + _speed * CheckInterval;
                // Before a pushback first moves, the look covers the whole leg, half the length
                // and 10 m more. The tug then never starts toward something it would meet later in
                // the leg.
                if (backing && !_pushChecked) look = Mathf.Max(look, leg.Length + HalfLength + 10f);
                _blockAt = GroundGuard.Check(this, leg, _s, look, out _blockWhat);
                _blockS = _s;
                if (backing && !_pushChecked)
                {
                    // This runs once per check, not per frame, so the blocked time grows by one
                    // interval per pass.
                    if (_blockAt < float.MaxValue) { Waiting = "waiting to push back (" + _blockWhat + ")"; Blocked(CheckInterval); return; }
                    _pushChecked = true;
                }
            }
            // Until a check pass finds the way back clear, the aircraft doesn't move at all, even
            // between checks.
            if (backing && !_pushChecked) return;     // the check pass decides: a clear way back proceeds on the first pass

            float cap = Mathf.Min(leg.LimitAt(_s), backing ? PushSpeed : leg.MaxSpeed);
            if (_nextHold < leg.Holds.Count)
            {
                var hold = leg.Holds[_nextHold];
                float toStop = hold.S - _s;
                // This is v² = 2·0.8·d, aiming 0.3 m before the line. With 10 m to go the cap is
                // about 3.9 m/s. The hold starts within 0.5 m, where the cap is still about 0.57
                // m/s, so the creep never stalls short of it.
                cap = Mathf.Min(cap, Mathf.Sqrt(1.6f * Mathf.Max(0f, toStop - 0.3f)));   // ~0.8 m/s^2 stop at the line
                if (toStop <= 0.5f) { _speed = 0f; _stage = Stage.Hold; _holdFor = 0f; _nextCheck = 0f; return; }
            }
            // Traffic ahead
            bool crawl = false;
            if (_blockAt < float.MaxValue)
            {
                // _blockAt was measured from _blockS, so the distance rolled since that check
                // comes off it, then half our length and an 8 m buffer. E.g. blocker 60 m ahead, 5
                // m rolled, half length 20: gap 27 m.
                float gap = _blockAt - (_s - _blockS) - HalfLength - 8f;
                // This is the fastest speed that can still brake to a stop inside the gap at 2.5
                // m/s² (v² = 2ad). A 20 m gap allows 10 m/s.
                float blockCap = gap > 0f ? Mathf.Sqrt(2f * 2.5f * gap) : 0f;
                if (blockCap < cap) { cap = blockCap; crawl = gap < 25f || blockCap < 1f; }
            }
            // When already inside the buffer, stop dead instead of braking over several frames.
            if (cap <= 0.05f && _blockAt < float.MaxValue && _blockAt - (_s - _blockS) - HalfLength - 8f <= 0f) _speed = 0f;
            // A crawl behind a blocker brakes at 3.75 m/s² rather than 2.5.
            float accel = cap > _speed ? Accel : (crawl ? Brake * 1.5f : Brake);
            _speed = Mathf.MoveTowards(_speed, Mathf.Max(0f, cap), accel * dt);
            // Blocked time only accrues while nearly stopped behind something. Any other step
            // resets it below.
            if (crawl && _speed < 0.1f)
            {
                Waiting = "waiting: " + _blockWhat + " in the way";
                Blocked(dt);
            }
            else
            {
                _blockedFor = 0f;
                // This clears only the traffic messages ("waiting: ..." and "waiting to push back
                // ..."). Hold and start-up messages are left alone.
                if (Waiting != null && Waiting.StartsWith("waiting")) Waiting = null;
            }

            _s = Mathf.Min(leg.Length, _s + _speed * dt);
            _ground = leg.PositionAt(_s);
            Vector3 dir = leg.DirectionAt(_s);
            float bearing = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // Backing travels tail first, so the nose faces opposite the leg direction. Pitch is
            // flipped below for the same reason.
            float wantHeading = backing ? bearing + 180f : bearing;
            // Heading only turns while moving, at least 25°/s or 12°/s per m/s. A stopped aircraft
            // doesn't swivel in place.
            if (_speed > 0.05f)
                _heading = Mathf.MoveTowardsAngle(_heading, wantHeading, Mathf.Max(25f, _speed * 12f) * dt);  // ~ a taxiway's turn rate
            _pitch = Mathf.MoveTowards(_pitch, backing ? -leg.SlopeAt(_s) : leg.SlopeAt(_s), 3f * dt);
            _power = Mathf.MoveTowards(_power, 0.35f, dt / 3f);                 // lever back to idle once moving

            // A leg ends only at its end and below 0.3 m/s. Faster, it stays clamped at the end
            // until the speed falls.
            if (_s >= leg.Length - 0.05f && _speed < 0.3f)
            {
                _speed = 0f;
                if (backing) { _stage = Stage.PushPause; _timer = 0f; }   // unhook and wait a beat before taxiing
                else NextLeg();
            }
        }

        // ground traffic is a queue, not a fault: patient while someone is just ahead (longer behind other traffic);
        // give up after that
        private void Blocked(float dt)
        {
            _blockedFor += dt;
            // "other traffic" gets 240 s. Anything else, such as players, parked aircraft, bodies
            // or a failed check, gets 60 s.
            float limit = _blockWhat == "other traffic" ? MaxHold : MaxBlocked;
            if (_blockedFor > limit)
                Quit($"blocked for {_blockedFor:F0} s ({_blockWhat})");
        }

        public Vector3 Forward => Quaternion.Euler(0f, _heading, 0f) * Vector3.forward;   // along the taxiway/stand direction while moving
    }

    // Looks along a taxi leg ahead of an aircraft for anything in the way: players, other traffic, parked aircraft
    // and physics bodies. Returns the distance along the leg to the nearest one, or float.MaxValue.
    internal static class GroundGuard
    {
        /// <summary>
        /// These buffers are shared: Check isn't reentrant, and Along reads the samples the latest
        /// Check built. More than 128 overlaps in one box are dropped.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[128];
        private static readonly List<Vector3> Samples = new List<Vector3>();
        private static readonly List<float> SampleS = new List<float>();

        public static float Check(GroundFlyer self, TaxiLeg leg, float s, float ahead, out string what)
        {
            what = null;
            float nearest = float.MaxValue;
            try
            {
                // Sample the route ahead every 6 m.
                Samples.Clear();
                SampleS.Clear();
                float upTo = Mathf.Min(leg.Length, s + ahead);
                // There is always a sample at s, and the last one lands exactly on upTo.
                for (float t = s; ; t += 6f)
                {
                    float sp = Mathf.Min(t, upTo);
                    Samples.Add(leg.PositionAt(sp));
                    SampleS.Add(sp);
                    if (sp >= upTo) break;
                }
                // Past the leg's end: extend straight along its final direction.
                if (s + ahead > leg.Length && leg.Length > 1f)
                {
                    // This runs only for legs over 1 m long. Shorter legs look no further than
                    // their end.
                    Vector3 end = leg.DirectionAt(leg.Length);
                    Vector3 from = leg.PositionAt(leg.Length);
                    float over = s + ahead - leg.Length;
                    for (float t = 6f; t <= over; t += 6f)
                    {
                        Samples.Add(from + end * t);
                        SampleS.Add(leg.Length + t);
                    }
                }

                Vector3 center = self.Absolute - Vector3.up * self.Gear;          // the box's centre at the aircraft's own floor
                Quaternion inverse = Quaternion.Inverse(Quaternion.Euler(0f, self.Heading, 0f));
                float halfW = self.HalfSpan + 3f;

                // The players in the flight scene.
                var players = Assets.Scripts.Flight.FlightSceneScript.Instance?.AllPlayers;
                if (players != null)
                    for (int i = 0; i < players.Count; i++)
                    {
                        var pl = players[i];
                        if (pl == null) continue;
                        Vector3 pos;
                        try { pos = pl.GlobalPosition; }
                        catch { continue; }                                       // a body during scene change
                        // its own half length: bigger when flying an aircraft
                        float pHalfL = 4f;
                        try { if (pl.Aircraft != null) pHalfL = 12f; } catch { }
                        // Inside our own footprint means contact already: distance 0 and no
                        // further search.
                        if (Footprint(center, inverse, pos, self, pHalfL + 3f))
                        {
                            what = Who(pl);
                            return 0f;
                        }
                        float gap = Along(pos, halfW + pHalfL, s);
                        if (gap < float.MaxValue) gap = Mathf.Max(0f, gap - pHalfL);  // measured nose to tail, computed centre to centre
                        if (gap < nearest) { nearest = gap; what = Who(pl); }
                    }

                // Other traffic, then parked aircraft.
                var us = Airliner.Live;
                for (int i = 0; i < us.Count; i++)
                {
                    Airliner other = us[i];
                    if (other == null || other.Destroyed || other.Flyer == self) continue;
                    Vector3 pos = other.AbsolutePosition;
                    // Anything more than 60 m above or below doesn't count.
                    if (Mathf.Abs(pos.y - center.y) > 60f) continue;
                    // This is half the larger of span and length, or 15 m when the template is
                    // missing.
                    float halfL = other.Template != null ? Mathf.Max(other.Template.Span, other.Template.Length) * 0.5f : 15f;
                    if (Footprint(center, inverse, pos, self, halfL * 0.6f))
                    {
                        what = "other traffic";
                        return 0f;
                    }
                    float gap = Along(pos, self.HalfSpan + halfL + 2f, s);
                    if (gap < float.MaxValue) gap = Mathf.Max(0f, gap - halfL);
                    if (gap < nearest) { nearest = gap; what = "other traffic"; }
                }
                foreach (var pl in ParkedAircraft.All)
                {
                    if (pl == null) continue;
                    Vector3 pos = pl.Absolute;
                    var tpl = WorldModels.Peek(pl.Model);
                    float halfL = tpl != null ? Mathf.Max(tpl.Span, tpl.Length) * 0.5f : 7f;
                    // Parked aircraft get no footprint test and a lane of 0.8 of their half size.
                    float gap = Along(pos, self.HalfSpan + halfL * 0.8f, s);
                    if (gap < float.MaxValue) gap = Mathf.Max(0f, gap - halfL);
                    if (gap < nearest) { nearest = gap; what = "a parked aircraft"; }
                }
                // Physics bodies along the way: a box cast over every third sample stretch.
                var scene = Assets.Scripts.GameWorld.Instance;
                if (scene != null)
                    for (int i = 0; i + 1 < Samples.Count; i += 3)
                    {
                        // Stretches span three samples (18 m). The last one is clamped to the
                        // final sample.
                        Vector3 a = Samples[i], b = Samples[Math.Min(Samples.Count - 1, i + 3)];
                        Vector3 seg = b - a; seg.y = 0f;
                        float gap = seg.magnitude;
                        if (gap < 0.5f) continue;
                        Quaternion dir = Quaternion.LookRotation(seg / gap, Vector3.up);
                        // The box centre sits 7.5 m up with a 7 m half height, spanning 0.5 to
                        // 14.5 m above the floor. The floating origin offset moves it into scene
                        // space for the physics query.
                        Vector3 mid = (a + b) * 0.5f + Vector3.up * 7.5f - scene.FloatingOriginOffset;
                        // Each box reaches 3 m past both ends of its stretch and 3 m past each
                        // wingtip.
                        int count = Physics.OverlapBoxNonAlloc(mid, new Vector3(halfW, 7f, gap * 0.5f + 3f), Hits, dir,
                                                               Physics.AllLayers, QueryTriggerInteraction.Ignore);
                        for (int j = 0; j < count; j++)
                        {
                            var h = Hits[j];
                            // Slots are cleared so the shared buffer keeps no colliders between
                            // calls.
                            Hits[j] = null;
                            // Only rigid bodies count; our own colliders and traffic flyers don't.
                            if (h == null) continue;
                            Rigidbody body = h.attachedRigidbody;
                            if (body == null) continue;
                            if (self.IsOwn != null && self.IsOwn(h)) continue;
                            if (PathFlyer.IsTraffic(h)) continue;
                            // A kinematic body counts only when it's part of a craft or a character.
                            bool kinematic = body.isKinematic;
                            bool aircraft = h.GetComponentInParent<Assets.Scripts.Craft.AircraftScript>() != null;
                            if (kinematic && !aircraft && h.GetComponentInParent<Lightbug.CharacterControllerPro.Core.CharacterActor>() == null)
                                continue;
                            // Distance is taken from the stretch's start, so a hit anywhere in it
                            // counts at its nearest end.
                            float along = SampleS[i] - s;
                            if (along < nearest)
                            {
                                nearest = Mathf.Max(0f, along);
                                what = aircraft ? "a craft" : "something";
                            }
                        }
                    }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("ground-guard", $"Ground traffic check failed: {e.Message}");
                what = "unknown";
                // A failed check reads as blocked at 0 with "unknown", which falls under the 60 s
                // limit rather than 240 s.
                return 0f;                  // no check, no movement
            }
            return nearest;
        }

        // Is the point inside a box around the aircraft's (centre's) footprint
        private static bool Footprint(Vector3 centre, Quaternion inverse, Vector3 pos, GroundFlyer self, float margin)
        {
            Vector3 d = inverse * (pos - centre);
            // The point must be within 25 m vertically and within the half extents plus margin, in
            // the aircraft's own heading frame.
            return Mathf.Abs(d.y) < 25f && Mathf.Abs(d.x) < self.HalfSpan + margin && Mathf.Abs(d.z) < self.HalfLength + margin;
        }

        // Metres along the sampled route to the first sample within `width` of the position (horizontally, and
        // within 25 m vertically) - or float.MaxValue.
        private static float Along(Vector3 pos, float width, float s)
        {
            float wSq = width * width;
            for (int i = 0; i < Samples.Count; i++)
            {
                Vector3 q = Samples[i];
                if (Mathf.Abs(pos.y - q.y) > 25f) continue;
                float dx = pos.x - q.x, dz = pos.z - q.z;
                // Samples are in order along the route, so the first match is the nearest.
                if (dx * dx + dz * dz < wSq) return Mathf.Max(0f, SampleS[i] - s);
            }
            return float.MaxValue;
        }

        private static string Who(Assets.Scripts.Flight.FlightScenePlayer p)
        {
            try
            {
                return !Session.IsHuman(p) ? "an AI craft" : (p.IsLocal ? "you" : "a player");
            }
            catch { return "a player"; }
        }
    }
}
