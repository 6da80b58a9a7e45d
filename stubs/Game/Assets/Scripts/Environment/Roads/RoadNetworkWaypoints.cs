// Stand-in for the game's road network: its waypoints.
using UnityEngine;

namespace Assets.Scripts.Environment.Roads
{
    public class RoadNetworkWaypoints : MonoBehaviour
    {
        public Vector3[] Waypoints = new Vector3[0];
    }
}
