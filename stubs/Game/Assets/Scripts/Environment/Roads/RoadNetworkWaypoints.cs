// Stand-in for the game's road network (Assets.Scripts.Environment.Roads.RoadNetworkWaypoints): road segments of a
// road type, each a line of waypoints placed relative to the network's transform.
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Environment.Roads.Data;
using UnityEngine;

namespace Assets.Scripts.Environment.Roads
{
    public class RoadNetworkWaypoints : MonoBehaviour
    {
        List<RoadSegment> _roads = new List<RoadSegment>();

        internal void Add(RoadTypeData.RoadType type, IEnumerable<Vector3> points)
        {
            var segment = new RoadSegment { RoadType = type };
            foreach (Vector3 p in points) segment.Waypoints.Add(new RoadWaypoint { Position = p });
            _roads.Add(segment);
        }

        // Every waypoint of every road, in world positions.
        internal Vector3[] WaypointPositions() => _roads.SelectMany(r => r.Waypoints).Select(w => transform.TransformPoint(w.Position)).ToArray();

        public class RoadSegment
        {
            public RoadTypeData.RoadType RoadType { get; internal set; }
            public List<RoadWaypoint> Waypoints { get; } = new List<RoadWaypoint>();
        }

        public class RoadWaypoint
        {
            public Vector3 Position { get; internal set; }
        }
    }
}
