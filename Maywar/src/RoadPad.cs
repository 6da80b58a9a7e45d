using System.Collections.Generic;
using UnityEngine;

namespace Maywar
{
    // A pad is where centre lines meet, with its centre and radius.
    internal sealed class RoadPad
    {
        public Vector3 Centre;
        public float Radius;
        /// <summary>
        /// IsCap is not stored: a pad is a cap exactly when Trunk is null, so assigning Trunk
        /// changes it.
        /// </summary>
        public bool IsCap => Trunk == null;

        // The pad's member lines, the trunk line, and the window of each member.
        public readonly List<RoadLine> Members = new List<RoadLine>();
        public RoadLine Trunk;
        public readonly Dictionary<RoadLine, (int from, int to)> Windows = new Dictionary<RoadLine, (int, int)>();
        public bool Continuation;
    }
}
