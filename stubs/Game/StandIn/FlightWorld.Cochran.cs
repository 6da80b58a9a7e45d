// The stand-in game's Cochran airport and road assets in Resources: the visual prefab (runway mesh with its low edge
// skirt, the lines mesh with the runway end numbers as glyphs, pavement colliders on layer 20, grass and a terminal)
// and the gameplay prefab (networked and spawner scripts), both in Cochran's own airport frame; and SP2's road
// materials and a road junction prefab by name.
using Assets.Scripts.Flight.Discoverables;
using Assets.Scripts.Multiplayer.FlightObjects;
using Assets.Scripts.Multiplayer.FlightObjects.Spawners;
using FishNet.Object;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static partial class FlightWorld
    {
        public const string CochranVisual = "Flight/Locations/SPN/Cochran/CochranBase", CochranGameplay = "Flight/Locations/SPN/Cochran/Cochran";
        public const string RoadJunction = "custom prefabs/citystreetintersectiont_er";
        public const int PavementLayer = 20;
        const float RunwayWidth = 45f;

        // Cochran's runways in his airport frame: the two ends (landing end first) and the number painted at each.
        static readonly (Vector2 a, Vector2 b, string na, string nb)[] CochranRunways =
        {
            (new Vector2(-38.9f, -1720.4f), new Vector2(-38.9f, 1261.6f), "4L", "22R"),
            (new Vector2(99f, -1503.7f), new Vector2(99f, 1240.3f), "4R", "22L"),
            (new Vector2(-982.2f, 1491.3f), new Vector2(697.9f, -188.8f), "18", "36"),
        };

        // Runway numbers as 3 x 5 pixel glyphs, top row (farthest from the end) first.
        static readonly Dictionary<char, string> Glyphs = new Dictionary<char, string>
        {
            ['1'] = ".#.##..#..#.###", ['2'] = "###..#####..###", ['3'] = "###..####..####", ['4'] = "#.##.####..#..#",
            ['6'] = "####..####.####", ['8'] = "####.#####.####", ['L'] = "#..#..#..#..###", ['R'] = "##.#.###.#.##.#",
        };

        static void ProvideCochranAndRoads()
        {
            Resources.Provide(CochranVisual, CochranBase);
            Resources.Provide(CochranGameplay, CochranNetworked);
            Resources.Provide("materials/roads/primary road", () => RoadMaterial("Primary Road"));
            Resources.Provide("materials/roads/secondary road", () => RoadMaterial("Secondary Road"));
            Resources.Provide(RoadJunction, () =>
            {
                var prefab = Asset("CityStreetIntersectionT_ER");
                prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { RoadMaterial("City Street"), RoadMaterial("Sidewalk") };
                return prefab;
            });
        }

        static Material RoadMaterial(string name) => new Material(Shader.Find("Game/Lit With Offset")) { name = name };

        static Object CochranBase()
        {
            var root = Asset("CochranBase");
            var runwayVerts = new List<Vector3>();
            var runwayTris = new List<int>();
            var lineVerts = new List<Vector3>();
            var lineTris = new List<int>();
            foreach (var r in CochranRunways)
            {
                Vector2 along = (r.b - r.a).normalized, right = new Vector2(along.y, -along.x);
                // Across the runway: skirt 3 m out and 0.6 m down, the paved edges, then the other skirt.
                float[] across = { -RunwayWidth / 2f - 3f, -RunwayWidth / 2f, RunwayWidth / 2f, RunwayWidth / 2f + 3f };
                int first = runwayVerts.Count;
                foreach (Vector2 end in new[] { r.a, r.b })
                    for (int k = 0; k < 4; k++)
                    {
                        Vector2 p = end + right * across[k];
                        runwayVerts.Add(new Vector3(p.x, k == 0 || k == 3 ? -0.6f : 0f, p.y));
                    }
                for (int k = 0; k < 3; k++) Quad(runwayTris, first + k, first + k + 1, first + 4 + k + 1, first + 4 + k);
                Collider(root.transform, "Runway " + r.na + "-" + r.nb, PavementLayer, r.a, r.b, RunwayWidth);
                // The numbers, 50 to 76 m in from each end (the letter nearest the end); centre line dashes between.
                Number(lineVerts, lineTris, r.a, along, r.na);
                Number(lineVerts, lineTris, r.b, -along, r.nb);
                float length = (r.b - r.a).magnitude;
                for (float s = 150f; s + 30f < length - 150f; s += 60f)
                    Rectangle(lineVerts, lineTris, r.a, along, 0f, s + 15f, 1f, 30f);
            }
            var runway = Asset("RunwayCochran", root.transform);
            runway.layer = PavementLayer;
            runway.AddComponent<MeshFilter>().sharedMesh = MakeMesh("RunwayCochran", runwayVerts, runwayTris);
            runway.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Game/Lit With Offset")) { name = "Runway" };
            var lines = Asset("RunwayCochranLines", root.transform);
            lines.AddComponent<MeshFilter>().sharedMesh = MakeMesh("RunwayCochranLines", lineVerts, lineTris);
            lines.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Game/Lit With Offset")) { name = "Runway Lines" };

            // East of 4L: a taxiway to the apron, the apron and the terminal; under it all, the airfield's grass.
            Collider(root.transform, "Taxiway A", PavementLayer, new Vector2(-38.9f, -200f), new Vector2(-240f, -200f), 40f);
            Collider(root.transform, "Apron", PavementLayer, new Vector2(-330f, -450f), new Vector2(-330f, 50f), 200f);
            var grass = Collider(root.transform, "Cochran Grass", 0, new Vector2(-150f, -1850f), new Vector2(-150f, 1650f), 1900f, -0.05f);
            grass.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Game/Lit With Offset")) { name = "Grass" };
            var terminal = Asset("Terminal", root.transform);
            terminal.transform.localPosition = new Vector3(-480f, 10f, -200f);
            terminal.AddComponent<BoxCollider>().size = new Vector3(60f, 20f, 200f);
            return root;
        }

        // The gameplay half: the airport's networked area, a networked prop, the spawners and the discoverable area.
        static Object CochranNetworked()
        {
            var root = Asset("Cochran");
            root.AddComponent<NetworkObject>();
            root.AddComponent<NetworkedAreaScript>();
            var truck = Asset("Fuel Truck", root.transform);
            truck.AddComponent<NetworkObject>();
            truck.AddComponent<NetworkedAreaItemScript>();
            var spawner = Asset("Aircraft Spawner", root.transform);
            spawner.AddComponent<NetworkObject>();
            spawner.AddComponent<NetworkFlightObjectSpawnerClientScript>();
            Asset("Random Props", root.transform).AddComponent<RandomSpawnerScript>();
            var area = Asset("Cochran Area", root.transform);
            area.AddComponent<DiscoverableAreaScript>();
            var volume = area.AddComponent<BoxCollider>();
            volume.isTrigger = true;
            volume.size = new Vector3(4000f, 1000f, 4000f);
            return root;
        }

        // A flat rectangle from a to b, width wide, as a mesh collider at height y of the airport frame.
        static GameObject Collider(Transform root, string name, int layer, Vector2 a, Vector2 b, float width, float y = 0f)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            Vector2 along = (b - a).normalized;
            Rectangle(verts, tris, a, along, 0f, (b - a).magnitude / 2f, width, (b - a).magnitude);
            for (int i = 0; i < verts.Count; i++) verts[i] = new Vector3(verts[i].x, y, verts[i].z);
            var go = Asset(name, root);
            go.layer = layer;
            var mesh = MakeMesh(name, verts, tris);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        // A runway end's number: digits side by side across the runway, the letter nearer the end.
        static void Number(List<Vector3> verts, List<int> tris, Vector2 end, Vector2 inward, string number)
        {
            bool letter = char.IsLetter(number[number.Length - 1]);
            string digits = letter ? number.Substring(0, number.Length - 1) : number;
            for (int i = 0; i < digits.Length; i++) Glyph(verts, tris, end, inward, digits[i], (i - (digits.Length - 1) / 2f) * 7.2f, 70f);
            if (letter) Glyph(verts, tris, end, inward, number[number.Length - 1], 0f, 56f);
        }

        // One glyph centred at (u across, v inward): a 2 x 2.4 m quad per pixel, touching pixels sharing corners.
        static void Glyph(List<Vector3> verts, List<int> tris, Vector2 end, Vector2 inward, char c, float u, float v)
        {
            string pixels = Glyphs[c];
            for (int i = 0; i < 15; i++)
                if (pixels[i] == '#')
                    Rectangle(verts, tris, end, inward, u + (i % 3 - 1) * 2f, v + (2 - i / 3) * 2.4f, 2f, 2.4f);
        }

        // A rectangle centred at (u across, v along) from an end, in the airport frame just above the pavement.
        static void Rectangle(List<Vector3> verts, List<int> tris, Vector2 end, Vector2 along, float u, float v, float width, float length)
        {
            Vector2 right = new Vector2(along.y, -along.x), c = end + right * u + along * v;
            int first = verts.Count;
            foreach (var (du, dv) in new[] { (-0.5f, -0.5f), (0.5f, -0.5f), (0.5f, 0.5f), (-0.5f, 0.5f) })
            {
                Vector2 p = c + right * (du * width) + along * (dv * length);
                verts.Add(new Vector3(p.x, 0.02f, p.y));
            }
            Quad(tris, first, first + 1, first + 2, first + 3);
        }

        // Two triangles facing up for corners in counter-clockwise order seen from above.
        static void Quad(List<int> tris, int a, int b, int c, int d) => tris.AddRange(new[] { a, d, c, a, c, b });

        static Mesh MakeMesh(string name, List<Vector3> verts, List<int> tris)
        {
            var mesh = new Mesh { name = name };
            mesh.vertices = verts.ToArray();
            mesh.uv = verts.ConvertAll(v => new Vector2(v.x / 10f, v.z / 10f)).ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
