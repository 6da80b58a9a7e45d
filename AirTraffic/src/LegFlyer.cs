using System;
using UnityEngine;

namespace AirTraffic
{
    /// <summary>Flies a journey as a chain of path legs. When the current leg ends, the callback
    /// is asked for the next one; the journey ends when it hands back nothing.</summary>
    internal sealed class LegFlyer : IFlyer
    {
        private readonly Func<PathFlyer, int, PathFlyer> _next;
        private bool _finished;

        public PathFlyer Current { get; private set; }
        /// <summary>
        /// Count of legs begun, 1 for the first; it is passed to the callback with the leg just
        /// finished.
        /// </summary>
        public int Legs { get; private set; } = 1;

        public LegFlyer(PathFlyer first, Func<PathFlyer, int, PathFlyer> next)
        {
            Current = first;
            _next = next;
        }

        /// <summary>One step of the CURRENT leg; when it ends, ask for the next and continue on the
        /// same frame. False once the last leg finished or the journey was cancelled.</summary>
        public bool Step(float dt, Func<Collider, bool> isOwnCollider)
        {
            // Stays false once finished, without stepping the last leg again.
            if (_finished) return false;
            if (Current.Step(dt, isOwnCollider)) return true;
            // A cancelled leg ends the journey without asking for another.
            if (Current.Cancelled != null) { _finished = true; return false; }
            PathFlyer next = null;
            // A throwing callback is logged and ends the journey, just as a null does.
            try { next = _next != null ? _next(Current, Legs) : null; }
            catch (Exception e) { Plugin.LogOnce("next-leg", $"Couldn't plan the next leg of a flight: {e}"); }
            if (next == null) { _finished = true; return false; }
            Current = next;
            Legs++;
            // The new leg steps at once with the same dt, so no frame passes without movement
            // between legs.
            return Current.Step(dt, isOwnCollider);
        }

        // ---- IFlyer: the current leg's state ---------------------------------------------------
        public Vector3 Absolute => Current.Absolute;
        public Quaternion Rotation => Current.Rotation;
        public float Heading => Current.Heading;
        public float Speed => Current.Speed;

        /// <summary>The leg's own phase - except that a finished TOUCH AND GO leg reports Rollout
        /// while the journey is still going on.</summary>
        public PuppetPhase Phase
            => Current.Phase == PuppetPhase.Done && !_finished && Current.Path.TouchAndGo
                ? PuppetPhase.Rollout
                : Current.Phase;

        public bool GearDown => Current.GearDown;
        public bool LandingLights => Current.LandingLights;
        public float Power
        {
            get
            {
                if (!Current.Path.TouchAndGo) return Current.Power;
                // touch and go: full power on the runway, the leg's own power once climbing
                var p = Current.Phase;
                // On a touch-and-go leg, 0.9 in every phase except Climb and Cruise.
                return p == PuppetPhase.Climb || p == PuppetPhase.Cruise ? Current.Power : 0.9f;
            }
        }
    }
}
