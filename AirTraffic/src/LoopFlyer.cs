/*
 * Circles a fixed centre at constant speed and near-constant height with no end: each Update
 * advances the angle by speed over radius, converted to degrees, and places the flyer on the
 * circle with a slow 6 m rise and fall. Step always returns true.
 */
using System;
using System.Linq;
using UnityEngine;

namespace AirTraffic
{
    internal sealed class LoopFlyer : IFlyer
    {
        public Vector3 Absolute { get; private set; }
        /// <summary>
        /// A fixed 1.5° bank whose side follows the turn direction.
        /// </summary>
        public Quaternion Rotation { get { return Quaternion.Euler(0f, Heading, _clockwise ? -1.5f : 1.5f); } }

        public float Heading { get; private set; }
        public float Speed { get { return _speed; } }
        public PuppetPhase Phase { get { return PuppetPhase.Cruise; } }
        public bool GearDown { get { return false; } }
        public bool LandingLights { get { return false; } }

        // An airliner at cruise setting, not on the ground
        public float Power { get { return 0.6f; } }

        private Vector2 _centre;
        private float _radius;
        private float _height;

        private float _speed;
        private bool _clockwise;
        private float _angle;

        // Drives a slow, small rise and fall about the holding height
        private float _time;

        public Vector2 Centre { get { return _centre; } }

        public LoopFlyer(Vector2 centre, float radius, float height, float speed, bool clockwise, float startAngle)
        {
            _centre = centre;
            // Radius is at least 200 m.
            _radius = Mathf.Max(200f, radius);
            _height = height;
            _speed = speed;
            _clockwise = clockwise;
            _angle = startAngle;
            // Sets position and heading before the first Step.
            Update(0f);
        }

        public bool Step(float dt, Func<Collider, bool> isOwnCollider)
        {
            Update(dt);
            return true;
        }

        private void Update(float dt)
        {
            _time += dt;
            // Example: 100 m/s on a 2000 m radius is 0.05 rad/s, about 2.9° a second, a loop in
            // about 126 s.
            _angle += (_clockwise ? 1f : -1f) * _speed / _radius * dt * Mathf.Rad2Deg;

            Vector2 dir = FlightPath.Dir(_angle);
            Vector2 xz = _centre + dir * _radius;
            // The rise and fall repeats about every 126 s.
            Absolute = new Vector3(xz.x, _height + Mathf.Sin(_time * 0.05f) * 6f, xz.y);
            // Heading is the angle turned 90°, to one side or the other by direction.
            Heading = Mathf.Repeat(_angle + (_clockwise ? 90f : -90f), 360f);
        }
    }
}
