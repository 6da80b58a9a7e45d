// The map's content (continued): the car spawner on Daland's road network, and the lamp posts the game placed along
// the town's main street (the north-south street through its centre), on both kerbs every 40 m.
using Assets.Scripts.Environment.Roads;
using UnityEngine;

namespace StandIn
{
    internal static partial class MapContent
    {
        const float LampPostSpacing = 40f, LampPostKerb = 6f;

        static void AddStreetFurniture(RoadNetworkWaypoints network)
        {
            new GameObject("CarSpawner").AddComponent<CarSpawnerScript>().Waypoints = network;
            int n = 0;
            for (float z = -TownHalfSize; z <= TownHalfSize; z += LampPostSpacing)
            {
                foreach (float side in new[] { -LampPostKerb, LampPostKerb })
                {
                    var post = new GameObject("LampPost " + n++);
                    post.transform.SetParent(network.transform, false);
                    post.transform.localPosition = TownCentre + new Vector3(side, 0f, z);
                }
            }
        }
    }
}
