using System;
using UnityEngine;

namespace AirTraffic
{
    /// <summary>What moves an AI aircraft: stepped each physics tick, it reports where the aircraft is and what it
    /// is doing, in absolute world coordinates.</summary>
    internal interface IFlyer
    {
        /// <summary>Advances by dt seconds; false once the flight is over.</summary>
        bool Step(float dt, Func<Collider, bool> isOwnCollider);
        Vector3 Absolute { get; }
        Quaternion Rotation { get; }
        float Heading { get; }
        float Speed { get; }
        PuppetPhase Phase { get; }
        bool GearDown { get; }
        bool LandingLights { get; }
        /// <summary>Engine power, 0 to 1.</summary>
        float Power { get; }
    }
}
