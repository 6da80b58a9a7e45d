using System.Collections.Generic;
using UnityEngine;

namespace AirTraffic
{
    /// One routing job handed to a background thread: build a route for a flight, and ask whether
    /// other aircraft already obstruct it.
    internal sealed class TaxiRequest
    {
        public Vector3 Start;
        public Vector3 Goal;
        public bool HasAfter;
        public Vector3 After;
        public float HalfSpan;
        public float HalfLength;
        public bool Grass;
        public string What;

        // The direction the route should start and end up travelling, in degrees. NaN = no preference.
        public float StartHeading = float.NaN;
        public float GoalHeading = float.NaN;

        // Where other aircraft sit, worked out on the main thread; the background thread only checks
        // the route against these, never reads the game's objects.
        public List<Vector3> Discs = new List<Vector3>();

        /// <summary>
        /// Write Points, Holds and Error before setting this. The volatile write makes them visible
        /// to the main thread once it sees Done.
        /// </summary>
        public volatile bool Done;
        public List<Vector3> Points;
        public List<TaxiHold> Holds;
        public string Error;
    }
}
