// The flight scene's pieces 002 Air Traffic needs: the game's AI manager and a paved strip (a box collider, its top at
// the thresholds' height) between each pair of opposite runway ends.
using Assets.Scripts.Flight.AI;
using UnityEngine;

namespace StandIn
{
    public static partial class FlightWorld
    {
        const float PavementDepth = 2f;

        static void BuildAirTraffic()
        {
            new GameObject("AiManager").AddComponent<AiManagerScript>();
            BuildAirGround();
            if (Map != "DefaultMap") return;
            for (int i = 0; i + 1 < MapContent.Runways.Length; i += 2)
                Runway(MapContent.Runways[i].Name, MapContent.Runways[i].At, MapContent.Runways[i + 1].At);
            BuildAirRoutes();
        }

        static void Runway(string name, Vector3 a, Vector3 b)
        {
            var strip = new GameObject(name + " Runway");
            strip.transform.position = (a + b) / 2f - new Vector3(0f, PavementDepth / 2f, 0f);
            strip.transform.rotation = Quaternion.LookRotation(new Vector3(b.x - a.x, 0f, b.z - a.z));
            strip.AddComponent<BoxCollider>().size = new Vector3(RunwayWidth, PavementDepth, Vector3.Distance(a, b));
        }
    }

    internal static partial class MapContent
    {
        internal static (string Name, Vector3 At, float Heading)[] Runways => RunwayEnds;
    }
}
