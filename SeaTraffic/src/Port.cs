/*
 * Port record holding a name, a 2D position and an optional anchorage point.
 */
using UnityEngine;

namespace SeaTraffic
{
    internal class Port
    {
        public string Name;
        public Vector2 Position;
        public Vector2? Anchorage;
    }
}
