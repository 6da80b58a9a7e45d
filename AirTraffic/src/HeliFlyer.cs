/*
 * Flies a helicopter along a FlightPath as a stage machine: spool up on a pad, lift straight up,
 * fly the track, hover over its end, descend, then idle until done. Step runs the current stage;
 * while flying or hovering it measures the landing surface once near the end, and while flying,
 * hovering or descending it polls PadBlocked and, if the pad is taken, swaps in a divert track and
 * flies again. Height in flight is the lowest of cruise height, a climb line from the start pad
 * and an approach line to the end, lifted over high terrain away from either end.
 */
using System;
using System.Linq;
using UnityEngine;

namespace AirTraffic
{
    internal sealed class HeliFlyer : IFlyer
    {
        /// <summary>
        /// Stages advance in declaration order, except that a go-around returns from Fly, Hover or
        /// Descend to Fly; at Done, Step returns false.
        /// </summary>
        private enum Stage
        {
            Spool,
            Lift,
            Fly,
            Hover,
            Descend,
            Landed,
            Done
        }

        public FlightPath Track { get; private set; }
        /// <summary>
        /// Added to each surface height to give the flyer's own height when resting on it.
        /// </summary>
        private readonly float _gear;
        private float _cruiseSpeed;
        private float _cruiseY;

        /// <summary>
        /// NaN means no departure pad: HeightAt then drops the climb limit and LandingLights
        /// ignores the start.
        /// </summary>
        private float _startSurface;
        private float _endSurface;
        /// <summary>
        /// Stops RefineEnd from measuring the end surface more than once per track.
        /// </summary>
        private bool _endKnown;

        public int GoArounds { get; private set; }
        private float _nextPadCheck;

        /// <summary>
        /// Optional callbacks; with Divert null a go-around builds its own straight track.
        /// </summary>
        public Func<Vector3, Func<Collider, bool>, bool> PadBlocked;
        public Func<Vector2, float, HeliDivert> Divert;

        private Stage _stage;
        private float _timer;
        /// <summary>
        /// Distance flown along Track; _v is speed along it and _accel a smoothed rate of change of
        /// _v used only for pitch.
        /// </summary>
        private float _s;
        private float _v;
        private float _accel;
        private float _vy;
        private float _y;
        private float _pitch;
        private float _bank;
        private float _heading;
        private float _power;

        private Vector2 _xz;
        
        private static readonly float Accel = 1.6f, Decel = 0.6f;
        private static readonly float LiftHeight = 30f, HoverHeight = 15f;
        private static readonly float ClimbGradient = 0.18f;
        private static readonly float ApproachGradient = 0.12f;
        private static readonly float SpoolTime = 6f, HoverTime = 4f, IdleTime = 18f;

        public Vector3 Absolute { get { return new Vector3(_xz.x, _y, _xz.y); } }
        public Quaternion Rotation { get { return Quaternion.Euler(-_pitch, _heading, -_bank); } }
        public float Heading { get { return _heading; } }
        public float Speed { get { return _v; } }
        public float Power { get { return _power; } }
        public bool GearDown { get { return true; } }

        public HeliFlyer(FlightPath track, float gear, float startSurface, float endSurface, bool endKnown, float cruiseY, float cruiseSpeed)
        {
            Track = track;
            _gear = gear;
            _startSurface = startSurface;
            _endSurface = endSurface;
            _endKnown = endKnown;
            _cruiseY = cruiseY;
            _cruiseSpeed = cruiseSpeed;
            _heading = track.HeadingAt(0f);
            _xz = track.PositionXZ(0f);

            if (float.IsNaN(startSurface)) // already airborne: no departure pad
            {
                _stage = Stage.Fly;
                _power = 1f;
                _y = HeightAt(0f);
            }
            else
            {
                _stage = Stage.Spool;
                _power = 0.2f;
                _y = startSurface + gear;
            }
        }

        // Starts already airborne part-way along the track, skipping the pad
        public void StartAt(float s)
        {
            _stage = Stage.Fly;
            _s = Mathf.Clamp(s, 0f, Track.Length);
            // Speed is capped by the braking curve so it can still stop: with 500 m left, sqrt(2 ×
            // 0.6 × 500) ≈ 24.5 m/s.
            _v = Mathf.Min(_cruiseSpeed, Mathf.Sqrt(2f * Decel * Mathf.Max(0f, Track.Length - _s)));
            _power = 1f;
            _xz = Track.PositionXZ(_s);
            _heading = Track.HeadingAt(_s);
            _y = HeightAt(_s);
            // Pitch is set straight to the steady value for this speed instead of easing in from
            // zero.
            _pitch = -(_v / Mathf.Max(1f, _cruiseSpeed)) * 7f;
        }

        public float Distance { get { return _s; } }

        public PuppetPhase Phase
        {
            get
            {
                switch (_stage)
                {
                    case Stage.Spool:   case Stage.Lift: return PuppetPhase.TakeoffRoll;
                    case Stage.Hover:   case Stage.Descend: return PuppetPhase.Approach;
                    case Stage.Landed: return PuppetPhase.Rollout;
                    case Stage.Done: return PuppetPhase.Done;
                }

                // In flight the last 1500 m count as approach, and more than 10 m below cruise in
                // the first half counts as climb.
                if (Track.Length - _s < 1500f) return PuppetPhase.Approach;
                if (_y < _cruiseY - 10f && _s < Track.Length * 0.5f) return PuppetPhase.Climb;
                return PuppetPhase.Cruise;
            }
        }

        // Lit while lifting, hovering and descending, and in flight while still low over either pad
        public bool LandingLights
        {
            get
            {
                switch (_stage)
                {
                    case Stage.Lift: case Stage.Hover: case Stage.Descend:
                        return true;
                    case Stage.Fly:
                        return _y - _endSurface < 150f + _gear
                            || !float.IsNaN(_startSurface) && _y - _startSurface < 100f + _gear;
                    default:
                        return false;
                }
            }
        }

        // Includes the gear
        private float HeightAt(float s)
        {
            float len = Track.Length;
            // Example: end surface 100, gear 2, 1000 m left gives 100 + 2 + 15 + 120 = 237.
            float descend = _endSurface + _gear + HoverHeight + (len - s) * ApproachGradient;
            float climb = float.IsNaN(_startSurface) ? float.MaxValue : _startSurface + _gear + LiftHeight + s * ClimbGradient;
            float target = Mathf.Min(_cruiseY, Mathf.Min(climb, descend));

            // Don't fly through the terrain: if the airways took us over high ground, climb over it,
            // but leave the ends of the track alone
            float floor = Track.FloorAtPublic(s);
            if (floor > target)
            {
                // The ramp is zero in the first 150 m and last 300 m and full only from 650 m
                // after the start to 2300 m before the end; at s = 400 far from the end it is 0.5,
                // closing half the gap.
                float ramp = Mathf.Clamp01((s - 150f) / 500f) * Mathf.Clamp01((len - s - 300f) / 2000f);
                target += (floor - target) * ramp;
            }

            return target;
        }

        public bool Step(float dt, Func<Collider, bool> isOwnCollider)
        {
            if (_stage == Stage.Done) return false;
            _timer += dt;

            switch (_stage)
            {
                case Stage.Spool:
                    // Power climbs from 0.2 to 1 in 4.8 s, but the stage lasts the full SpoolTime.
                    _power = Mathf.MoveTowards(_power, 1f, dt / SpoolTime);
                    if (_timer >= SpoolTime) Next(Stage.Lift);
                    break;

                case Stage.Lift:
                {
                    float lift = _startSurface + _gear + LiftHeight;
                    float rest = lift - _y;
                    // Climb rate eases off near lift height: 30 m to go gives about 7.2, capped at
                    // 3 m/s; 1 m gives about 1.56. The 0.3 floor keeps it from stalling short.
                    float want = Mathf.Min(3f, Mathf.Sqrt(Accel * Mathf.Max(0f, rest)) + 0.3f);
                    _vy = Mathf.MoveTowards(_vy, want, 1f * dt);
                    _y = Mathf.Min(lift, _y + _vy * dt);
                    _pitch = Mathf.MoveTowards(_pitch, 1f, 2f * dt);

                    // Climb away while accelerating onto the track
                    if (rest <= 0.3f) { _y = lift; Next(Stage.Fly); }
                    break;
                }

                case Stage.Fly:
                    Fly(dt);
                    break;

                case Stage.Hover:
                    _pitch = Mathf.MoveTowards(_pitch, 2f, 3f * dt); // nose up to slow down
                    _bank = Mathf.MoveTowards(_bank, 0f, 10f * dt);
                    if (_timer >= HoverTime) Next(Stage.Descend);
                    break;

                case Stage.Descend:
                {
                    float above = _y - (_endSurface + _gear);
                    // Sink rate falls with height above touchdown: 15 m gives 2.75, clamped to 2
                    // m/s; 2 m gives 0.8; never below 0.5.
                    float descend = Mathf.Clamp(0.5f + above * 0.15f, 0.5f, 2f);
                    _y -= descend * dt;
                    _pitch = Mathf.MoveTowards(_pitch, 0f, 2f * dt);
                    // Snaps onto the surface if this step would pass it.
                    if (above - descend * dt <= 0f) { _y = _endSurface + _gear; Next(Stage.Landed); }
                    break;
                }

                case Stage.Landed:
                    // Power winds down toward 0.12 at a rate that would take the whole IdleTime
                    // from full power.
                    _power = Mathf.MoveTowards(_power, ApproachGradient, dt / IdleTime);
                    _pitch = Mathf.MoveTowards(_pitch, 0f, 2f * dt);
                    if (_timer >= IdleTime) Next(Stage.Done);
                    break;
            }

            // The end surface is refined before the pad check, so the check probes at the measured
            // height.
            if (_stage == Stage.Fly || _stage == Stage.Hover)
            {
                RefineEnd(isOwnCollider);
            }

            if (_stage == Stage.Fly || _stage == Stage.Hover || _stage == Stage.Descend)
            {
                CheckPad(isOwnCollider);
            }

            return true;
        }

        private void CheckPad(Func<Collider, bool> isOwnCollider)
        {
            // In flight, checks begin only within 1200 m of the end.
            if (PadBlocked == null || Time.time < _nextPadCheck) return;
            if (_stage == Stage.Fly && Track.Length - _s > 1200f) return;

            // Polled twice as often once hovering or descending.
            _nextPadCheck = Time.time + (_stage == Stage.Fly ? 0.5f : 0.25f);

            bool blocked;
            try
            {
                Vector2 xz = Track.PositionXZ(Track.Length);
                blocked = PadBlocked(new Vector3(xz.x, _endSurface, xz.y), isOwnCollider);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("heli-pad-check", "Couldn't check a helicopter pad: " + e.Message);
                return;
            }

            if (blocked) GoAround();
        }

        // Fly away on a divert track. Whatever is left of the old track is thrown away.
        private void GoAround()
        {
            GoArounds++;

            HeliDivert div = null;
            try { div = Divert?.Invoke(_xz, _heading); } catch (Exception e) { Plugin.LogOnce("heli-divert", "Couldn't divert a helicopter: " + e.Message); }

            // A missing, failed or under-50 m divert is replaced by a straight track 40 km ahead
            // on the current heading, keeping the old end surface and cruise height.
            if (div?.Track == null || div.Track.Length < 50f)
            {
                Vector2 away = FlightPath.Dir(_heading);
                div = new HeliDivert()
                {
                    Track = FlightPath.Track(_xz, _heading, null, _xz + away * 40000f, _heading, 300f, 600f),
                    EndSurface = _endSurface, CruiseY = _cruiseY,
                };
            }

            // Must run before _endSurface is replaced: going around from Hover or Descend treats
            // the pad below as the new start, so HeightAt climbs away from it; from Fly there is
            // no start pad.
            _startSurface = _stage == Stage.Fly ? float.NaN : _endSurface;
            Track = div.Track;
            _endSurface = div.EndSurface;
            _endKnown = false;
            // Cruise is never below the current height, so the cruise limit never pulls it down.
            _cruiseY = Mathf.Max(div.CruiseY, _y);
            // _v is kept, so a go-around from a hover starts at zero speed; pad checks wait 2 s.
            _s = 0f;
            _power = 1f;
            _stage = Stage.Fly;
            _timer = 0f;
            _vy = 0f;
            _nextPadCheck = Time.time + 2f;
        }

        private void Next(Stage stage)
        {
            _stage = stage;
            _timer = 0f;
            _vy = 0f;
        }

        private void Fly(float dt)
        {
            float len = Track.Length;
            float left = Mathf.Max(0f, len - _s);
            // Target speed is what still stops at the end braking at 0.6 m/s², while braking
            // actually uses 0.96, leaving margin. 1000 m left gives about 35 m/s; at the end it is
            // 0.4, so the end is still reached.
            float want = Mathf.Min(_cruiseSpeed, Mathf.Sqrt(2f * Decel * left) + 0.4f);
            float before = _v;
            _v = Mathf.MoveTowards(_v, want, (want > _v ? Accel : Decel * 1.6f) * dt);
            // Lerp at 2 × dt smooths over about half a second so pitch doesn't jerk with each
            // step.
            _accel = Mathf.Lerp(_accel, (_v - before) / Mathf.Max(dt, 0.0001f), 2f * dt);
            _s = Mathf.Min(len, _s + _v * dt);
            _xz = Track.PositionXZ(_s);
            // Heading holds below 2 m/s so it doesn't swing over the last metres.
            if (_v > 2f) _heading = Track.HeadingAt(_s);

            // Rate-limited so a change of target height is a climb rather than a step
            _y = Mathf.MoveTowards(_y, HeightAt(_s), Mathf.Clamp(_v * 0.15f, 3f, 8f) * dt);

            // Nose down as it gains speed, up as it slows
            float pitch = -(_v / Mathf.Max(1f, _cruiseSpeed)) * 7f - Mathf.Clamp(_accel, -2f, 2f) * 2.5f;
            _pitch = Mathf.MoveTowards(_pitch, pitch, 6f * dt);

            // Coordinated-turn bank atan(v²κ/g): 40 m/s with curvature 0.002 gives atan(0.33) ≈
            // 18°.
            float bank = Mathf.Clamp(Mathf.Atan(_v * _v * Track.CurvatureAt(_s) / 9.81f) * Mathf.Rad2Deg, -25f, 25f);
            _bank = Mathf.MoveTowards(_bank, bank, 12f * dt);

            // Within half a metre of the end and below 1.2 m/s it stops and hovers.
            if (left < 0.5f && _v < 1.2f)
            {
                _v = 0f;
                Next(Stage.Hover);
            }
        }

        // Measures the landing surface once, when the end of the track is near
        private void RefineEnd(Func<Collider, bool> isOwnCollider)
        {
            // Measured only within 1500 m of the end; a null result keeps the planned surface.
            if (_endKnown || Track.Length - _s > 1500f) return;
            _endKnown = true;

            Vector2 xz = Track.PositionXZ(Track.Length);
            float? ground = Plugin.GroundHeight(new Vector3(xz.x, _endSurface, xz.y), isOwnCollider, 120f, 400f);
            if (ground.HasValue) _endSurface = ground.Value;
        }
    }
}
