// The stand-in flight scene's world for the birds: the game world object, wind and thermal settings, a sea, a terrain
// island (open water to the west, a cliff coast at x = 1000, a town at (3000, -1500), a hill at (5000, 2000); its tile
// ends at x = 5600, short of the island of Daland and the ships by it), the game's
// bird spawners (line gulls on the coast, a thermal inland) and its gull prefab in Resources.
using Assets.Scripts;
using Assets.Scripts.Environment.Animals;
using Assets.Scripts.Environment.Wind;
using Assets.Scripts.Flight;
using UnityEngine;
using UnluckSoftware;

namespace StandIn
{
    public static partial class FlightWorld
    {
        public const int WaterLayer = 4, TerrainLayer = 20, CraftLayer = 21;
        public static readonly Vector3 TownCentre = new Vector3(3000f, 0f, -1500f), ThermalAt = new Vector3(3600f, 0f, 1200f);
        static GameObject _gull;
        static readonly Vector3 TerrainCorner = new Vector3(-1000f, -40f, -4000f), TerrainSize = new Vector3(6600f, 440f, 8000f);

        static void BuildBirdsWorld()
        {
            new GameObject("WindQueryManager").AddComponent<WindQueryManager>().ThermalSettings.ThermalTiltCoefficient = 0.02f;

            var sea = new GameObject("Sea") { layer = WaterLayer };
            var water = sea.AddComponent<BoxCollider>();
            water.size = new Vector3(60000f, 10f, 60000f);
            water.center = new Vector3(0f, -5f, 0f);

            var land = new GameObject("Terrain") { layer = TerrainLayer };
            land.transform.position = TerrainCorner;
            var data = new TerrainData { heightmapResolution = 257, size = TerrainSize };
            var heights = new float[257, 257];
            for (int z = 0; z < 257; z++)
                for (int x = 0; x < 257; x++)
                    heights[z, x] = (Height(TerrainCorner.x + x / 256f * TerrainSize.x, TerrainCorner.z + z / 256f * TerrainSize.z)
                                     - TerrainCorner.y) / TerrainSize.y;
            data.SetHeights(0, 0, heights);
            land.AddComponent<Terrain>().terrainData = data;
            land.AddComponent<TerrainCollider>();

            // 5 x 5 blocks, 110 m across with 20 m streets.
            var town = new GameObject("Town");
            for (int i = 0; i < 25; i++)
            {
                var block = new GameObject("Building " + i);
                block.transform.SetParent(town.transform, false);
                float h = 15f + (i * 7 % 5) * 8f;
                block.transform.position = TownCentre + new Vector3((i % 5 - 2) * 130f, Height(TownCentre.x, TownCentre.z) + h * 0.5f, (i / 5 - 2) * 130f);
                block.AddComponent<BoxCollider>().size = new Vector3(110f, h, 110f);
            }

            // Assets, kept across scenes as the game's prefabs are.
            if (_gull == null)
            {
                _gull = GullPrefab();
                Object.DontDestroyOnLoad(_gull);
            }
            GameObject gull = _gull;
            if (Resources.Load<GameObject>("prefabs/birdspawnerlines") == null)
            {
                var prefab = LineSpawner("BirdSpawnerLines", gull, Vector3.zero);
                prefab.SetActive(false);
                Object.DontDestroyOnLoad(prefab);
                Resources.Add("prefabs/birdspawnerlines", prefab);
            }
            LineSpawner("Coast Gulls", gull, new Vector3(1050f, 30f, 0f));

            var thermal = new GameObject("Thermal");
            Vector3 anchor = ThermalAt + Vector3.up * Height(ThermalAt.x, ThermalAt.z);
            thermal.transform.position = anchor;
            thermal.AddComponent<WindZoneVolume>().Strength = 0.6f;
            var circle = thermal.AddComponent<BirdSpawnerCircle>();
            circle._birdObject = gull;
            circle._anchorPosition = anchor;
            circle._flightRadius = 70f;
            circle._heightBottom = 60f;
            circle._heightTop = 300f;
            circle._spawnCount = 8;
        }

        // Ground height: sea floor at -30 m west of x = 900, a cliff up to 40 m by x = 1200, then land rising to 60 m
        // in the east, with a 300 m hill.
        public static float Height(float x, float z)
        {
            float y = x < 900f ? -30f : x < 1200f ? Mathf.Lerp(-30f, 40f, (x - 900f) / 300f) : 40f + 20f * (x - 1200f) / 5800f;
            float dx = x - 5000f, dz = z - 2000f;
            return y + 300f * Mathf.Exp(-(dx * dx + dz * dz) / (600f * 600f));
        }

        static GameObject LineSpawner(string name, GameObject bird, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<BirdSpawnerLines>()._birdObject = bird;
            return go;
        }

        // The game's gull: an inactive template with a baked flapping clip (one wingbeat in 12 frames) and a glide clip,
        // drawn about 5.5 m across (a 1.1 m mesh at scale 5).
        static GameObject GullPrefab()
        {
            var root = new GameObject("Seagull");
            root.SetActive(false);
            root.transform.localScale = Vector3.one * 5f;
            var body = new GameObject("Seagull Mesh");
            body.transform.SetParent(root.transform, false);
            body.AddComponent<MeshFilter>();
            var renderer = body.AddComponent<MeshRenderer>();
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Seagull" };
            material.SetColor("_BaseColor", Color.white);
            renderer.sharedMaterial = material;
            var flap = new Mesh[12];
            for (int i = 0; i < flap.Length; i++) flap[i] = GullMesh(35f * Mathf.Cos(i * Mathf.PI * 2f / flap.Length));
            var animator = root.AddComponent<BakedMeshAnimator>();
            animator.animationMeshRenderer = renderer;
            animator.animations = new[]
            {
                new BakedMeshAnimation { name = "Gull_Flap", meshes = flap, playSpeed = 24f },
                new BakedMeshAnimation { name = "Gull_Glide", meshes = new[] { GullMesh(4f), GullMesh(6f) }, playSpeed = 2f },
            };
            body.GetComponent<MeshFilter>().sharedMesh = flap[0];
            return root;
        }

        // Body along z, wings along x (1.1 m tip to tip), raised by the wing angle in degrees.
        static Mesh GullMesh(float wingAngle)
        {
            float a = wingAngle * Mathf.Deg2Rad, c = Mathf.Cos(a) * 0.5f, s = Mathf.Sin(a) * 0.5f;
            var mesh = new Mesh { name = "Gull " + wingAngle.ToString("F0") };
            mesh.vertices = new[]
            {
                new Vector3(0f, 0f, 0.25f), new Vector3(0f, 0f, -0.2f), new Vector3(-0.05f, 0f, 0f), new Vector3(0.05f, 0f, 0f),
                new Vector3(-0.05f, 0f, 0.06f), new Vector3(-0.05f, 0f, -0.06f), new Vector3(-0.05f - c, s, -0.04f),
                new Vector3(0.05f, 0f, 0.06f), new Vector3(0.05f, 0f, -0.06f), new Vector3(0.05f + c, s, -0.04f),
            };
            mesh.triangles = new[] { 0, 3, 1, 0, 1, 2, 4, 6, 5, 7, 8, 9 };
            return mesh;
        }
    }
}
