using System.Collections.Generic;
using UnityEngine;

namespace Birds
{
    /// <summary>One bird, at a height over the ground.</summary>
    internal sealed class Bird
    {
        public Vector3 Pos;            // absolute position, metres (floating origin added back)
        public Vector3 Vel;            // metres per second
        public Vector3 Accel;          // current steering acceleration
        public float Span;             // this bird's wingspan, metres
        public float Cruise;           // cruise speed, metres per second
        public float FlapHz;           // wingbeats per second
        /// <summary>
        /// SimpleBirdModel.PoseAt reads it as a fraction 0..1 of a wingbeat.
        /// </summary>
        public float Phase;            // wingbeat phase
        public float GlideTime;        // how long it has been gliding, seconds
        public float BoutTimer;        // elapsed part of the current flap or glide bout
        public float Bank;             // current banking angle, radians
        /// <summary>
        /// NaN means not sampled yet. Every comparison with NaN is false, so a check must test for
        /// NaN before using it.
        /// </summary>
        public float Ground = float.NaN;  // terrain height at its position (updated occasionally)
        public bool Flapping;          // current locomotion mode
        public bool BoutFlap;          // the current bout is a flapping one
        public bool WantGlide;         // it would like to glide
        public float OrbitR;           // radius it circles the anchor at, metres
        public float OrbitK;           // the bird's own orbit factor
        public float Dir;              // the bird's notion of which way along its trip
        public float PrefAgl;          // height over land it is settled at right now
        public float PrefTimer;        // time left until it re-rolls the height
        public Vector3 Avoid;          // direction away from a bird that was too close
        public float AvoidTimer;       // shove time left
        public float Fear;             // 0..1: startled by the player
        public float ReactRate;        // how much this species startles about
        public float Show;             // 0..1 on screen
        public bool Leaving;           // fading out
        public bool Dead;
        public float Seed;             // for the creation effect's timing
        /// <summary>
        /// The states form a cycle, with 3 leading back to 0. StateTime is the time spent in the
        /// current state.
        /// </summary>
        public int ThermalState;       // 0 circling, 1 easing out, 2 resting outside, 3 easing back in
        public float StateTime;
        public Vector3 GlideDir;
    }

    /// <summary>A group of birds of one species that move about together within a zone.</summary>
    internal sealed class Flock
    {
        public Species Species;
        public FlockMode Mode;
        public Vector3 Anchor;         // centre of wander / loiter
        public Vector3 Heading;        // travel direction while free-flying
        /// <summary>
        /// A distance in metres, like the positions, which are absolute world coordinates.
        /// </summary>
        public float OrbitBase;        // base orbit radius, metres
        public HabitatInfo Habitat;    // the place the flock was made over
        public float Alarm;            // seconds remaining of spooked state
        public Vector3 AlarmAway;      // where the threat was (the opposite direction is where they scatter)
        public bool Leaving;           // coming down to land and fade out
        public bool Departing;
        public float Age;
        public float ModeTimer;
        public GameBirds.ThermalSite Thermal;   // the circling birds' hotspot, when there are any
        public Vector3 Centre;         // last frame's centroid of flying birds
        public float Extent;           // last frame's spread of flying birds
        public bool Visible;           // whether the player could see any
        public bool IsTest;            // freshly spawned for testing
        public float PinnedUntil;      // kept in place until this time
        public float CalmUntil;        // held calm until this time
        /// <summary>
        /// The band is recomputed per flock, so birds of one species can fly at different heights
        /// in different flocks.
        /// </summary>
        public float AglMin, AglMax;   // flight band, recomputed per flock
        public bool High;              // flies in the higher band
        /// <summary>
        /// Off-screen time is stored here rather than simulated each frame, then applied when
        /// caught up.
        /// </summary>
        public float PendingDt;        // time accumulated off-screen, then caught up
        public int Serial;             // serial number
        /// <summary>
        /// The list object is never replaced; only its contents change.
        /// </summary>
        public readonly List<Bird> Birds = new List<Bird>();
    }
}
