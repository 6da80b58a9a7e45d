// The stand-in game's aircraft for 002 Air Traffic's ground and small traffic: the game's aircraft prefabs in
// Resources (flight/worldobjects/vehicles/air/<name>: boxes for body, wings, tail, landing gear and engines, turning
// propellers and rotors with RotateScript, the random paint in VehicleInfoScript, a collider and a rigidbody), Daland
// Airport's apron with the game's parked-aircraft spawner (every other spot with a game plane out), and two helipads
// near Daland: the scene object "Bannock Base HeliSAR" and an oil platform out at sea (its start location is in the
// map's airport spots).
using Assets.Scripts.Flight.WorldObjects;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Land;
using Assets.Scripts.Multiplayer.FlightObjects;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static partial class FlightWorld
    {
        public const string AircraftFolder = "flight/worldobjects/vehicles/air/", ParkedAircraftPrefab = "flight/worldobjects/vehicles/parked aircraft";
        public static readonly Vector3 HeliSarAt = new Vector3(10750f, Plateau, 150f), OilPlatformAt = new Vector3(13800f, 22f, -1200f);
        // The plateau, and the pavement laid 20 cm on it.
        const float Plateau = 40f, Paved = Plateau + 0.2f;

        // A part: name, centre, size (metres, nose towards +z); a turn (degrees a second about an axis) makes it turn.
        struct Piece
        {
            public string Name; public Vector3 At, Size; public float Spin; public Vector3 Axis; public string Under;
            public Piece(string name, Vector3 at, Vector3 size, float spin = 0f, Vector3 axis = default, string under = null)
            { Name = name; At = at; Size = size; Spin = spin; Axis = axis; Under = under; }
        }

        static readonly Vector3 Z = Vector3.forward, Y = Vector3.up, X = Vector3.right;

        static void BuildAirGround()
        {
            Provide("Cessna", new Piece("Body", new Vector3(0f, 1.4f, 0f), new Vector3(1.2f, 1.5f, 8f)), new Piece("Wing", new Vector3(0f, 2.3f, 0.5f), new Vector3(11f, 0.2f, 1.5f)),
                new Piece("Tail", new Vector3(0f, 2.2f, -3.6f), new Vector3(3.4f, 1.4f, 0.8f)), new Piece("Landing_Gear", new Vector3(0f, 0.4f, 0.8f), new Vector3(2.4f, 0.8f, 0.3f)),
                new Piece("Propeller", new Vector3(0f, 1.4f, 4.1f), new Vector3(1.9f, 0.2f, 0.1f), 2400f, Z));
            Provide("VPlane", new Piece("Body", new Vector3(0f, 1.3f, 0f), new Vector3(1.3f, 1.4f, 8f)), new Piece("Wing", new Vector3(0f, 0.9f, 0.5f), new Vector3(11.7f, 0.2f, 1.4f)),
                new Piece("Tail", new Vector3(0f, 2f, -3.6f), new Vector3(3.6f, 1.4f, 0.8f)), new Piece("Landing_Gear", new Vector3(0f, 0.35f, 0.6f), new Vector3(2.6f, 0.7f, 0.3f)),
                new Piece("Propeller", new Vector3(0f, 1.3f, 4.1f), new Vector3(1.9f, 0.2f, 0.1f)));
            Provide("CropPlane", new Piece("Body", new Vector3(0f, 1.6f, 0f), new Vector3(1.4f, 1.8f, 9f)), new Piece("Wing", new Vector3(0f, 1f, 0.8f), new Vector3(14f, 0.25f, 2f)),
                new Piece("Tail", new Vector3(0f, 2.4f, -4f), new Vector3(4f, 1.5f, 0.8f)), new Piece("Landing_Gear", new Vector3(0f, 0.45f, 1f), new Vector3(2.8f, 0.9f, 0.3f)),
                new Piece("Propeller", new Vector3(0f, 1.6f, 4.6f), new Vector3(2.4f, 0.2f, 0.1f), 2200f, Z));
            Provide("Private", new Piece("Body", new Vector3(0f, 1.8f, 0f), new Vector3(1.9f, 1.9f, 16f)), new Piece("Wing", new Vector3(0f, 1.2f, -0.5f), new Vector3(16f, 0.3f, 2.4f)),
                new Piece("Tail", new Vector3(0f, 4f, -7.2f), new Vector3(5.5f, 2.8f, 1.2f)), new Piece("Landing_Gear", new Vector3(0f, 0.45f, 0f), new Vector3(3.2f, 0.9f, 0.4f)),
                new Piece("Engine_L", new Vector3(-1.6f, 2.2f, -5f), new Vector3(0.9f, 0.9f, 3f)), new Piece("Engine_R", new Vector3(1.6f, 2.2f, -5f), new Vector3(0.9f, 0.9f, 3f)));
            Provide("Hercules", new Piece("Body", new Vector3(0f, 3f, 0f), new Vector3(4.3f, 4.3f, 30f)), new Piece("Wing", new Vector3(0f, 5f, 1f), new Vector3(40f, 0.6f, 4.5f)),
                new Piece("Tail", new Vector3(0f, 7.5f, -13.5f), new Vector3(16f, 5f, 2.5f)), new Piece("Landing_Gear", new Vector3(0f, 0.6f, 0f), new Vector3(4.6f, 1.2f, 3f)),
                new Piece("Propeller 1", new Vector3(-11f, 4.6f, 4.8f), new Vector3(4.1f, 0.3f, 0.2f), 1000f, Z), new Piece("Propeller 2", new Vector3(-5.5f, 4.6f, 4.8f), new Vector3(4.1f, 0.3f, 0.2f), 1000f, Z),
                new Piece("Propeller 3", new Vector3(5.5f, 4.6f, 4.8f), new Vector3(4.1f, 0.3f, 0.2f), 1000f, Z), new Piece("Propeller 4", new Vector3(11f, 4.6f, 4.8f), new Vector3(4.1f, 0.3f, 0.2f), 1000f, Z));
            Provide("Heli", new Piece("Body", new Vector3(0f, 1.6f, 0f), new Vector3(2f, 2.4f, 5f)), new Piece("Tail", new Vector3(0f, 2f, -4.5f), new Vector3(0.5f, 0.6f, 5f)),
                new Piece("Landing_Gear_Skids", new Vector3(0f, 0.15f, 0f), new Vector3(2.4f, 0.3f, 4f)),
                new Piece("Point_Blade_Rotate", new Vector3(0f, 3.1f, 0f), Vector3.zero), new Piece("Blades", new Vector3(0f, 3.1f, 0f), new Vector3(10.5f, 0.1f, 0.4f), under: "Point_Blade_Rotate"),
                new Piece("Point_Tail_Rotate", new Vector3(0.35f, 2.3f, -6.8f), Vector3.zero), new Piece("Tail Blades", new Vector3(0.35f, 2.3f, -6.8f), new Vector3(0.1f, 1.6f, 0.2f), under: "Point_Tail_Rotate"));
            Provide("Blimp", new Piece("Envelope", new Vector3(0f, 10f, 0f), new Vector3(12f, 12f, 58f)), new Piece("Cabin", new Vector3(0f, 2.5f, 6f), new Vector3(2.5f, 3f, 9f)),
                new Piece("Fins", new Vector3(0f, 10f, -26f), new Vector3(14f, 14f, 4f)),
                new Piece("Propeller L", new Vector3(-2.5f, 3f, 3f), new Vector3(1.8f, 0.15f, 0.1f), 1200f, Z), new Piece("Propeller R", new Vector3(2.5f, 3f, 3f), new Vector3(1.8f, 0.15f, 0.1f), 1200f, Z));
            Provide("Hot Air Balloon", new Piece("Envelope", new Vector3(0f, 17f, 0f), new Vector3(17f, 20f, 17f)), new Piece("Basket", new Vector3(0f, 0.6f, 0f), new Vector3(1.6f, 1.2f, 1.6f)));
            BuildHelipads();
        }

        // The prefab: the pieces under a root with the paint, a box collider round it all and a rigidbody.
        static void Provide(string name, params Piece[] pieces)
        {
            Resources.Provide(AircraftFolder + name.ToLowerInvariant(), () =>
            {
                var root = Asset(name);
                var paint = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name + " Paint" };
                var trim = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name + " Trim", color = Color.gray };
                var all = new Bounds(pieces[0].At, pieces[0].Size);
                foreach (var p in pieces)
                {
                    var node = Asset(p.Name, p.Under != null ? root.transform.Find(p.Under) : root.transform);
                    node.transform.position = p.At;
                    if (p.Spin != 0f) node.AddComponent<RotateScript>().Setup(p.Axis, p.Spin);
                    if (p.Size == Vector3.zero) continue;
                    node.AddComponent<MeshFilter>().sharedMesh = Shapes.Box(name + " " + p.Name, Vector3.zero, p.Size);
                    node.AddComponent<MeshRenderer>().sharedMaterial = p.Name == "Body" || p.Name == "Envelope" ? paint : trim;
                    all.Encapsulate(new Bounds(p.At, p.Size));
                }
                root.AddComponent<VehicleInfoScript>().Setup(new VehicleInfoScript.VariableMaterial
                    { Material = paint, Colors = new[] { Color.white, new Color(0.8f, 0.1f, 0.1f), new Color(0.1f, 0.2f, 0.6f) } });
                var box = root.AddComponent<BoxCollider>();
                box.center = all.center;
                box.size = all.size;
                root.AddComponent<Rigidbody>().isKinematic = true;
                return root;
            });
        }

        // Daland Airport's apron south of the runway (a paved pad joined to the runway by a taxiway) with the game's
        // parked-aircraft spawner: eight spots in a row, the game's own planes out on every other one.
        static void BuildDalandApron()
        {
            Pavement("Daland Apron", new Vector3(10700f, Paved, 1450f), new Vector3(600f, 1f, 140f));
            Pavement("Daland Taxiway", new Vector3(10700f, Paved, 1550f), new Vector3(20f, 1f, 70f));
            Resources.Provide(ParkedAircraftPrefab, () =>
            {
                var list = ScriptableObject.CreateInstance<VehicleListData>();
                list.vehicles = new[] { "cessna", "vplane", "private" }
                    .Select(n => new VehicleListData.VehicleInfo { prefab = Resources.Load<GameObject>(AircraftFolder + n) }).ToArray();
                var parked = Asset("Parked Aircraft");
                parked.AddComponent<ParkedCarScript>().Setup(list);
                return parked;
            });
            var spawner = new GameObject("Daland Airport Parking").AddComponent<RandomSpawnerScript>();
            spawner.transform.position = new Vector3(10700f, Paved, 1420f);
            var spots = new Transform[8];
            for (int i = 0; i < spots.Length; i++)
            {
                spots[i] = new GameObject("Spot " + (i + 1)).transform;
                spots[i].SetParent(spawner.transform, false);
                spots[i].localPosition = new Vector3(-140f + 40f * i, 0f, 0f);
            }
            spawner.Setup(new[] { Resources.Load<GameObject>(ParkedAircraftPrefab) }, spots, new[] { Vector3.zero, new Vector3(0f, 15f, 0f) });
        }

        static void Pavement(string name, Vector3 top, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = top - new Vector3(0f, size.y / 2f, 0f);
            go.AddComponent<BoxCollider>().size = size;
        }

        // Two helipads more than 3 km apart: the HeliSAR base at Bannock and an oil platform out at sea south-east.
        static void BuildHelipads()
        {
            if (Map != "DefaultMap") return;
            BuildDalandApron();
            var sar = new GameObject("Bannock Base HeliSAR");
            sar.transform.position = HeliSarAt;
            var pad = sar.AddComponent<BoxCollider>();
            pad.center = new Vector3(0f, -0.5f, 0f);
            pad.size = new Vector3(30f, 1f, 30f);
            var rig = new GameObject("Daland Oil Platform");
            rig.transform.position = OilPlatformAt;
            var deck = rig.AddComponent<BoxCollider>();
            deck.center = new Vector3(0f, -21f, 0f);
            deck.size = new Vector3(40f, 42f, 40f);
        }
    }
}
