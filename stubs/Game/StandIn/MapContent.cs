// The plain content of the flight scene's map: the game world (sea level 0) on every map, and on DefaultMap the island
// of Daland: a terrain rising from the seabed to a plateau, a town's street grid and a ring road, an airport with one
// runway (its ends in the game's start-location data), a harbour quay with a moored ferry, and out at sea a carrier and
// a destroyer. Also the game's text resources that describe the map.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Assets.Scripts;
using Assets.Scripts.Environment.Roads;
using Assets.Scripts.Environment.Roads.Data;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Sea;
using UnityEngine;

namespace StandIn
{
    internal static partial class MapContent
    {
        const string DefaultMap = "DefaultMap";
        const float Seabed = -20f, Plateau = 40f, IslandRadius = 1500f, CoastWidth = 200f, TileSize = 4000f;
        static readonly Vector3 IslandCentre = new Vector3(10166f, 0f, 686f);
        static readonly Vector3 TownCentre = new Vector3(9700f, Plateau, 300f);
        const float TownHalfSize = 300f, StreetSpacing = 100f, RingRoadRadius = 1100f, WaypointSpacing = 50f;

        // Runway ends: name, threshold and heading. The start locations at the airport that aren't runways follow.
        static readonly (string Name, Vector3 At, float Heading)[] RunwayEnds =
        {
            ("Daland Airport 09", new Vector3(10200f, Plateau, 1600f), 90f),
            ("Daland Airport 27", new Vector3(11200f, Plateau, 1600f), 270f),
        };
        static readonly (string Name, Vector3 At, float Heading)[] AirportSpots =
        {
            ("Daland Airport Apron", new Vector3(10700f, Plateau, 1450f), 0f),
            ("Daland Oil Platform", new Vector3(13800f, 22f, -1200f), 0f),
        };

        internal static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["Data/StartingLocations_Runway"] = StartingLocations(RunwayEnds.Concat(RouteEnds).ToArray()),
            ["Data/StartingLocations_Airport"] = StartingLocations(AirportSpots),
        };

        static string StartingLocations((string Name, Vector3 At, float Heading)[] spots)
        {
            var xml = new StringBuilder("<StartingLocations><Map id=\"" + DefaultMap + "\">");
            foreach (var (name, at, heading) in spots)
                xml.AppendFormat(CultureInfo.InvariantCulture,
                    "<Location id=\"{0}\" name=\"{1}\" area=\"Daland\" position=\"{2},{3},{4}\" rotation=\"0,{5},0\"/>",
                    name.Replace(' ', '-'), name, at.x, at.y, at.z, heading);
            return xml.Append("</Map></StartingLocations>").ToString();
        }

        internal static void Build(string map)
        {
            new GameObject("GameWorld").AddComponent<GameWorld>();
            if (map != DefaultMap) return;
            BuildIsland();
            BuildRoads();
            BuildHarbour();
            GameObject carrier = Ship("Aircraft Carrier", new Vector3(7000f, 0f, -1500f), 330f, 40f);
            carrier.AddComponent<AircraftCarrierScript>();
            GameObject destroyer = Ship("Destroyer", new Vector3(12600f, 0f, -2600f), 150f, 18f);
            destroyer.AddComponent<DestroyerScript>();
        }

        // One terrain tile around the island; beyond it there is only sea.
        static void BuildIsland()
        {
            var data = new TerrainData { heightmapResolution = 257, size = new Vector3(TileSize, Plateau - Seabed, TileSize) };
            int res = data.heightmapResolution;
            Vector3 corner = IslandCentre - new Vector3(TileSize / 2f, 0f, TileSize / 2f);
            var heights = new float[res, res];
            for (int z = 0; z < res; z++)
                for (int x = 0; x < res; x++)
                {
                    var at = new Vector3(corner.x + x * TileSize / (res - 1), 0f, corner.z + z * TileSize / (res - 1));
                    float d = Vector3.Distance(at, IslandCentre);
                    heights[z, x] = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(IslandRadius + CoastWidth, IslandRadius - CoastWidth, d));
                }
            data.SetHeights(0, 0, heights);
            var island = new GameObject("Daland");
            island.transform.position = new Vector3(corner.x, Seabed, corner.z);
            island.AddComponent<Terrain>().terrainData = data;
            island.AddComponent<TerrainCollider>();
        }

        // The town's street grid and the ring road round the island, waypoints in world positions.
        static void BuildRoads()
        {
            var network = new GameObject("RoadNetwork").AddComponent<RoadNetworkWaypoints>();
            var street = new RoadTypeData.RoadType { id = "city_street", minDistanceBetweenCars = 12f };
            var rural = new RoadTypeData.RoadType { id = "rural_road", minDistanceBetweenCars = 30f };
            int steps = Mathf.RoundToInt(2f * TownHalfSize / WaypointSpacing);
            for (float offset = -TownHalfSize; offset <= TownHalfSize; offset += StreetSpacing)
            {
                network.Add(street, Enumerable.Range(0, steps + 1).Select(i => TownCentre + new Vector3(i * WaypointSpacing - TownHalfSize, 0f, offset)));
                network.Add(street, Enumerable.Range(0, steps + 1).Select(i => TownCentre + new Vector3(offset, 0f, i * WaypointSpacing - TownHalfSize)));
            }
            int around = Mathf.RoundToInt(2f * Mathf.PI * RingRoadRadius / WaypointSpacing);
            network.Add(rural, Enumerable.Range(0, around + 1).Select(i => IslandCentre + Quaternion.Euler(0f, 360f * i / around, 0f)
                * new Vector3(0f, Plateau, RingRoadRadius)));
            AddStreetFurniture(network);
        }

        // A hull on the water: a kinematic body with the ship's sink handling, its model a box of the ship's size.
        static GameObject Ship(string name, Vector3 at, float length, float beam)
        {
            var hull = new GameObject(name);
            hull.transform.position = at;
            Rigidbody body = hull.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            hull.AddComponent<SinkableShipScript>();
            var model = new GameObject("Model");
            model.transform.SetParent(hull.transform, false);
            var h = new Vector3(beam / 2f, beam / 2f, length / 2f);
            var box = new Mesh();
            box.vertices = Enumerable.Range(0, 8).Select(i => Vector3.Scale(h, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))).ToArray();
            model.AddComponent<MeshFilter>().sharedMesh = box;
            model.AddComponent<MeshRenderer>();
            return hull;
        }
    }
}
