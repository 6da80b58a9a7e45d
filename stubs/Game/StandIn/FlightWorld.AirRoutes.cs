// The map's second airport for 002 Air Traffic's routes: Tarvik Airport on its own island 26 km east-south-east of
// Daland, with a 2500 m runway 10/28 (both ends in the start-location data) and a 1800 m runway 22 whose far end has no
// start location (its length is unknown to the data), and a hill 1200 m past that far end, under its climb-out.
using UnityEngine;

namespace StandIn
{
    public static partial class FlightWorld
    {
        // The pavement begins a little before each threshold, as on a real runway.
        const float TarvikRunway22Length = 1800f, BeforeThreshold = 30f;

        static void BuildAirRoutes()
        {
            if (Map != "DefaultMap") return;
            var ends = MapContent.RouteEnds;
            Vector3 along = (ends[1].At - ends[0].At).normalized * BeforeThreshold;
            Runway(ends[0].Name, ends[0].At - along, ends[1].At + along);
            Vector3 forward22 = Quaternion.Euler(0f, ends[2].Heading, 0f) * Vector3.forward;
            Runway(ends[2].Name, ends[2].At - forward22 * BeforeThreshold, ends[2].At + forward22 * TarvikRunway22Length);
            MapContent.BuildTarvik();
        }
    }

    internal static partial class MapContent
    {
        const float TarvikPlateau = 30f, TarvikRadius = 3500f, TarvikCoast = 300f, TarvikTile = 10000f, HillTop = 300f, HillWidth = 400f;
        static readonly Vector3 TarvikCentre = new Vector3(36000f, 0f, -4000f);
        // The runway ends sit on their pavement, a little above the island's plateau.
        const float TarvikRunwayY = TarvikPlateau + 0.3f;

        internal static (string Name, Vector3 At, float Heading)[] RouteEnds => new[]
        {
            ("Tarvik Airport 10", TarvikCentre + Along(100f, -1250f) + Vector3.up * TarvikRunwayY, 100f),
            ("Tarvik Airport 28", TarvikCentre + Along(100f, 1250f) + Vector3.up * TarvikRunwayY, 280f),
            ("Tarvik Airport 22", TarvikCentre + new Vector3(-600f, TarvikRunwayY, -1500f), 220f),
        };

        static Vector3 Along(float heading, float metres) => Quaternion.Euler(0f, heading, 0f) * Vector3.forward * metres;

        // Runway 22's far end plus 1200 m.
        static Vector3 HillAt => RouteEnds[2].At + Along(220f, 3000f);

        // The island (a plateau with a sloping coast) and the hill rising from the sea beside it, one terrain tile.
        internal static void BuildTarvik()
        {
            var data = new TerrainData { heightmapResolution = 257, size = new Vector3(TarvikTile, HillTop - Seabed, TarvikTile) };
            int res = data.heightmapResolution;
            Vector3 corner = TarvikCentre - new Vector3(TarvikTile / 2f, 0f, TarvikTile / 2f);
            Vector3 hill = HillAt;
            var heights = new float[res, res];
            for (int z = 0; z < res; z++)
                for (int x = 0; x < res; x++)
                {
                    var at = new Vector3(corner.x + x * TarvikTile / (res - 1), 0f, corner.z + z * TarvikTile / (res - 1));
                    float island = Mathf.Lerp(Seabed, TarvikPlateau, Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(TarvikRadius + TarvikCoast, TarvikRadius - TarvikCoast, Vector3.Distance(at, TarvikCentre))));
                    float d = Vector3.Distance(at, new Vector3(hill.x, 0f, hill.z));
                    float peak = HillTop * Mathf.Exp(-d * d / (2f * HillWidth * HillWidth));
                    heights[z, x] = (Mathf.Max(island, peak) - Seabed) / (HillTop - Seabed);
                }
            data.SetHeights(0, 0, heights);
            var tile = new GameObject("Tarvik");
            tile.transform.position = new Vector3(corner.x, Seabed, corner.z);
            tile.AddComponent<Terrain>().terrainData = data;
            tile.AddComponent<TerrainCollider>();
        }
    }
}
