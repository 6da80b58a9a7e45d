using UnityEngine;

namespace AirTraffic
{
    /// <summary>One cabin window in the model's frame: its centre, outward normal and size; FromLabel with the
    /// label glyph it came from, otherwise synthesized from the hull.</summary>
    internal struct CabinWindow
    {
        public Vector3 Position;
        public Vector3 Normal;
        public float Size;
        public bool FromLabel;
        public WindowGlyph Glyph;
    }
}
