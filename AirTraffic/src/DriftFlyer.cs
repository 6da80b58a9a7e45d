/*
 * Moves a drifting craft each Step with a scaled-down share of the scene's horizontal wind, while
 * easing it toward a set height above the terrain. Terrain height is sampled every four seconds;
 * if a lookup or the wind read throws, it keeps the last ground height or uses zero wind. Vertical
 * speed follows a target built from the height error plus a slow sine swing, and the burner flag
 * turns on for a few seconds while it wants to climb. Heading only turns at a fixed random rate
 * and is not tied to the drift.
 */
using System.Collections.Generic;
using Assets.Scripts.Environment;
using Assets.Scripts.Flight;
using UnityEngine;

namespace AirTraffic
{
    // Drifts where the real wind takes it. Deliberately stupid about airways: it wants X metres above
    // the ground and rides gently up and down to stay there, while the game's own WindManager supplies the drift.
    internal sealed class DriftFlyer : IFlyer
    {
        public Vector3 Absolute { get { return _position; } }
        public Quaternion Rotation { get { return Quaternion.Euler(0f, _heading, 0f); } }

        public float Heading { get { return _heading; } }
        public float Speed { get; private set; }
        public PuppetPhase Phase { get { return PuppetPhase.Cruise; } }
        public bool GearDown { get { return false; } }
        public bool LandingLights { get { return false; } }
        public float Power { get { return 0f; } }
        public bool BurnerOn { get { return Time.time < _burnUntil; } }

        private const float WindFactor = 0.7f;
        private const float MinDriftSpeed = 1.2f;
        private const float VerticalRate = 0.02f;
        private const float VerticalSwing = 60f;
        private const float BurnMin = 2.5f;
        private const float BurnMax = 5f;

        private Vector3 _position;
        private float _heading;
        private readonly float _agl;
        private readonly float _phase;
        private readonly float _yawRate;
        private float _time;
        private float _groundY;
        private float _nextGround;
        private float _vy;
        private float _burnUntil;

        private readonly Vector2 _fallbackDrift;
        private readonly IList<RunwayEnd> _runways;

        public DriftFlyer(Vector3 start, float agl, float groundY, Vector2 fallbackDrift, IList<RunwayEnd> runways)
        {
            _position = start;
            _agl = agl;
            _groundY = groundY;
            _fallbackDrift = fallbackDrift;
            _runways = runways;
            // A random phase keeps several flyers from rising and sinking in step; the sine in
            // Step has a period of about 314 s.
            _phase = Random.value * 100f;
            _yawRate = Random.Range(-1.5f, 1.5f);
            _heading = Random.Range(0f, 360f);
        }

        public bool Step(float dt, System.Func<Collider, bool> isOwnCollider)
        {
            _time += dt;

            // Keep tabs on the ground we're supposed to stay over
            if (Time.time >= _nextGround)
            {
                // _nextGround starts at zero, so the first Step samples the ground at once.
                _nextGround = Time.time + 4f;
                try
                {
                    float? h = TerrainMap.Height(new Vector2(_position.x, _position.z), _runways);
                    // Negative heights are raised to zero.
                    if (h.HasValue) _groundY = Mathf.Max(0f, h.Value);
                }
                catch { }
            }

            Vector3 wind = Vector3.zero;
            try
            {
                WindManager wm = FlightSceneScript.Instance?.WindManager;
                if (wm != null) wind = wm.WindVelocity;
            }
            catch { }

            Vector2 flat = new Vector2(wind.x, wind.z) * WindFactor;
            // Weak wind is scaled up to the minimum: wind of 1 m/s becomes 0.7, raised to 1.2 in
            // the same direction. Near-still air uses _fallbackDrift as is, so Speed may then be
            // below 1.2.
            if (flat.magnitude < MinDriftSpeed)
                flat = flat.sqrMagnitude > 0.01f ? flat.normalized * MinDriftSpeed : _fallbackDrift;

            Speed = flat.magnitude;

            // Hold height above the ground, rising and sinking gently on its own phase
            float wanted = Mathf.Clamp((_groundY + _agl + Mathf.Sin((_time + _phase) * VerticalRate) * VerticalSwing - _position.y) * 0.04f, -1.2f, 1.2f);
            // Vertical speed changes by at most 0.05 m/s each second, so reaching 1.2 from rest
            // takes 24 s.
            _vy = Mathf.MoveTowards(_vy, wanted, 0.05f * dt);

            // An occasional blast of the burner while it wants to climb
            if (wanted > 0.25f && Time.time > _burnUntil + 6f)
                _burnUntil = Time.time + Random.Range(BurnMin, BurnMax);

            _position += new Vector3(flat.x * dt, _vy * dt, flat.y * dt);
            _heading = Mathf.Repeat(_heading + _yawRate * dt, 360f);
            return true;
        }
    }
}
