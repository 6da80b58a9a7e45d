using UnityEngine;

namespace AirTraffic
{
    /// <summary>One light on an aircraft model: its kind, where it sits in the model's frame, which way it faces
    /// and how big it is; FromCraft when it came from the craft's own emitter.</summary>
    internal sealed class GlowPoint
    {
        public GlowKind Kind;
        public Vector3 Local;
        public Vector3 Normal;
        public float Size;
        public bool FromCraft;
    }
}
