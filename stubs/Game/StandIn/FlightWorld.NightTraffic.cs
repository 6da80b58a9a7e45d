// The stand-in game's flight scene (continued), on DefaultMap: Bannock Industrial, streamed in by the proximity loader
// within a few km (its "Powerplant": two paved ground slabs, a turbine hall, a tall boiler house, a pipe bridge, and a
// cooling tower and a 160 m stack among the occlusion system's features, each a model with a collider), and the
// Bannock rail loop north of it (a 500 m circle round (10500, 500)) with its spawners and one freight train of a
// locomotive and ten wagons running clockwise at 20 m/s from the loop's north point.
using Assets.Scripts.Flight.Proximity;
using Assets.Scripts.Flight.Proximity.Occlusion;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains.Spawners;
using Dreamteck.Splines;
using UnityEngine;

namespace StandIn
{
    public static partial class FlightWorld
    {
        public const string BannockIndustrial = "Bannock/Bannock Industrial";
        static readonly Vector3 PlantAt = new Vector3(10400f, 40f, -150f);
        static readonly Vector3 RailCentre = new Vector3(10500f, 40f, 500f);
        const float RailRadius = 500f, TrainSpeed = 20f, Paving = 0.5f;

        static void BuildIndustry()
        {
            if (Map != "DefaultMap") return;
            var holder = new GameObject("BannockIndustrialProximityLoader");
            holder.transform.SetParent(ProximityLoader.Instance.transform, false);
            holder.transform.position = PlantAt;
            holder.AddComponent<ProximityLoadedObject>().Setup(BannockIndustrial, 3000f, 6000f, 8000f);
            // As with the islands, Unity's Resources has no Provide; here the Bannock Industrial
            // path is bound to PowerPlant, which builds the object, rather than to an asset built
            // into a Resources folder.
            Resources.Provide(BannockIndustrial, PowerPlant);
            BuildRailway();
        }

        static Object PowerPlant()
        {
            var root = Asset("Bannock Industrial");
            var plant = Asset("Powerplant", root.transform).transform;
            PlantBox(plant, "Ground West", new Vector3(-65f, Paving / 2f, 0f), new Vector3(130f, Paving, 220f));
            PlantBox(plant, "Ground East", new Vector3(65f, Paving / 2f, 0f), new Vector3(130f, Paving, 220f));
            PlantBox(plant, "Turbine Hall", new Vector3(-60f, Paving + 15f, 50f), new Vector3(90f, 30f, 40f));
            PlantBox(plant, "Boiler House", new Vector3(-60f, Paving + 30f, -35f), new Vector3(50f, 60f, 40f));
            PlantBox(plant, "Pipe Bridge", new Vector3(0f, 10f, 50f), new Vector3(60f, 4f, 3f));
            var features = Asset("Cooling", plant).transform;
            features.gameObject.AddComponent<OccludableFeatureCollection>();
            PlantTower(features, "Cooling Tower", new Vector3(60f, Paving, 20f), 42f, 30f, 120f);
            PlantTower(features, "Stack", new Vector3(20f, Paving, -70f), 5f, 3.5f, 160f).AddComponent<OccludableFeatureBase>();
            return root;
        }

        static GameObject PlantBox(Transform plant, string name, Vector3 centre, Vector3 size)
        {
            var part = Asset(name, plant);
            part.transform.localPosition = centre;
            part.AddComponent<MeshFilter>().sharedMesh = Shapes.Box(name, Vector3.zero, size);
            part.AddComponent<MeshRenderer>();
            part.AddComponent<BoxCollider>().size = size;
            return part;
        }

        static GameObject PlantTower(Transform plant, string name, Vector3 foot, float baseRadius, float topRadius, float height)
        {
            var part = Asset(name, plant);
            part.transform.localPosition = foot;
            Mesh mesh = Shapes.Tower(name, baseRadius, topRadius, height);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>();
            part.AddComponent<MeshCollider>().sharedMesh = mesh;
            return part;
        }

        static void BuildRailway()
        {
            var manager = new GameObject("TrainManager").AddComponent<TrainManagerScript>();
            var railway = new GameObject("Bannock Railway");
            var spline = railway.AddComponent<SplineComputer>();
            const int points = 64;
            spline.Points = new Vector3[points + 1];
            for (int i = 0; i <= points; i++)
                spline.Points[i] = RailCentre + Quaternion.Euler(0f, 360f * i / points, 0f) * new Vector3(0f, 0f, RailRadius);
            const string path = "Trains/Tracks/BannockLoop";
            var client = railway.AddComponent<TrainSpawnerClientScript>();
            client.Setup(path);
            var track = railway.AddComponent<TrainTrackScript>();
            track.Spline = spline;
            track.Spawner = client;
            track.Id = "bannock_loop";
            manager.Tracks.Add(track);
            var freight = new TrainDefinition();
            freight.TrainCars.Add("Locomotive");
            for (int i = 1; i <= 10; i++) freight.TrainCars.Add("Wagon " + i);
            var server = railway.AddComponent<TrainSpawnerServerScript>();
            server.SpawnerId = 1;
            server.Setup(spline, path, (freight, 0.0, TrainSpeed));
        }
    }
}
