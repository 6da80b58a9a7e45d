// The stand-in game's islands in the flight scene: the proximity loader with SP2's hidden SP1 group (the old islands'
// loaders, inactive), SP1's Maywar Island content (terrain tiles with SP1's texture layers and trees, a town block that
// is a networked area, and the pyramid) loaded from Resources, and SP2's island asset whose terrain carries the
// MicroSplat setup and SP2's trees.
using System;
using Assets.Scripts.Flight.Proximity;
using Assets.Scripts.Multiplayer.FlightObjects;
using FishNet.Object;
using JBooth.MicroSplat;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static partial class FlightWorld
    {
        public const string MaywarContent = "SP1/Maywar Island", Sp2IslandAsset = "Flight/Locations/SPN/SPNIsland";

        // Maywar in SP1's frame: its centre, the 2 x 2 tiles that cover it, and the sites built on it.
        static readonly Vector2 MaywarCentre = new Vector2(70000f, -40000f), AirportSite = new Vector2(70375f, -32875f),
            PyramidRoadHollow = new Vector2(72550f, -36500f);
        const float TileSize = 15000f, TileBase = -40f, TileHeight = 1000f;
        const int HeightRes = 513, PaintRes = 512;
        static readonly string[] Sp1Layers = { "SoilBeach", "Dirt", "Gravel", "RockArid", "Cliff" };
        static readonly string[] Sp2Layers = { "Rock_16", "Cliff_8", "Cliff_16", "Sand", "Grass_Dry", "Rocky_Dirt", "Dirt", "Grass", "Mossy_Dirt" };

        static void BuildIslands()
        {
            var loader = new GameObject("ProximityLoader").AddComponent<ProximityLoader>();
            var sp1 = new GameObject("SP1");
            sp1.transform.SetParent(loader.transform, false);
            sp1.SetActive(false);
            Loader(sp1.transform, "MaywarIslandProximityLoader", new Vector3(MaywarCentre.x, 0f, MaywarCentre.y), MaywarContent);
            Loader(sp1.transform, "KrakabloaProximityLoader", new Vector3(0f, 0f, 30000f), "SP1/Krakabloa");
            // Unity's Resources class has no Provide, and its Load finds only assets built into a
            // Resources folder; this stub instead binds each path to a method that builds the
            // object, here the two island assets and then the Cochran and road paths.
            Resources.Provide(MaywarContent, MaywarIsland);
            Resources.Provide(Sp2IslandAsset, Sp2Island);
            ProvideCochranAndRoads();
        }

        // SP1's own streaming distances.
        static void Loader(Transform group, string name, Vector3 at, string content)
        {
            var go = new GameObject(name);
            go.transform.SetParent(group, false);
            go.transform.localPosition = at;
            go.AddComponent<ProximityLoadedObject>().Setup(content, 5000f, 42500f, 45000f);
        }

        // Ground height above the sea in SP1's frame: a domed island about 13 km across with rolling hills, and the
        // north-west peninsula's plateau round the airport site, a few metres either side of 165 m; a hollow 4 m deep
        // under Pyramid Road at (72550, -36500), which the road table doesn't know of.
        internal static float MaywarHeight(float x, float z)
        {
            float hollow = 4f * Mathf.SmoothStep(0f, 1f, (250f - Vector2.Distance(new Vector2(x, z), PyramidRoadHollow)) / 150f);
            float d = Vector2.Distance(new Vector2(x, z), MaywarCentre) / 14000f;
            float land = Mathf.SmoothStep(0f, 1f, (1f - d) / 0.35f);
            float hills = TileBase + 230f * land + 150f * land * (Mathf.PerlinNoise(x / 3000f + 5.1f, z / 3000f + 2.3f) - 0.5f);
            float plateau = Mathf.SmoothStep(0f, 1f, (3300f - Vector2.Distance(new Vector2(x, z), AirportSite)) / 1000f);
            return Mathf.Lerp(hills, 165f + 12f * (Mathf.PerlinNoise(x / 700f, z / 700f) - 0.5f), plateau) - hollow;
        }

        static GameObject Asset(string name, Transform parent = null)
        {
            var go = new GameObject(name) { IsAsset = true };
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        static Object MaywarIsland()
        {
            var root = Asset("Maywar Island");
            var palm = TreePrefab("SP1 Palm", "Nature/Tree Soft Occlusion Leaves");
            var cactus = TreePrefab("SP1 Cactus", "Nature/Tree Soft Occlusion Bark");
            var city = new Vector2(76000f, -33300f);
            for (int ix = 0; ix < 2; ix++)
                for (int iz = 0; iz < 2; iz++)
                {
                    var origin = new Vector2(MaywarCentre.x - TileSize + ix * TileSize, MaywarCentre.y - TileSize + iz * TileSize);
                    var tile = Asset("Maywar_Terrain_" + ix + "_" + iz, root.transform);
                    tile.transform.localPosition = new Vector3(origin.x - MaywarCentre.x, TileBase, origin.y - MaywarCentre.y);
                    var data = Sp1Tile(tile.name, 11 * ix + iz, origin, palm, cactus, city);
                    tile.AddComponent<Terrain>().terrainData = data;
                    tile.AddComponent<TerrainCollider>().terrainData = data;
                }
            var town = Block(root.transform, "Egyptian City", city, new Vector3(200f, 30f, 200f));
            town.AddComponent<NetworkObject>();
            town.AddComponent<NetworkedAreaScript>();
            Block(root.transform, "Pyramid of Et", new Vector2(71446f, -41147f), new Vector3(230f, 140f, 230f));
            return root;
        }

        static GameObject Block(Transform root, string name, Vector2 at, Vector3 size)
        {
            var go = Asset(name, root);
            go.transform.localPosition = new Vector3(at.x - MaywarCentre.x, MaywarHeight(at.x, at.y) + size.y / 2f, at.y - MaywarCentre.y);
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        static GameObject TreePrefab(string name, string shader)
        {
            var tree = Asset(name);
            tree.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader)) { name = name };
            return Resources.MarkAsset(tree);
        }

        // An SP1 tile: heights from the island's shape, paint by height and slope, palms and cacti on the dirt and a
        // grove of palms in the town.
        static TerrainData Sp1Tile(string name, int seed, Vector2 origin, GameObject palm, GameObject cactus, Vector2 city)
        {
            var data = new TerrainData { name = name, heightmapResolution = HeightRes, size = new Vector3(TileSize, TileHeight, TileSize) };
            float cell = TileSize / (HeightRes - 1);
            var heights = new float[HeightRes, HeightRes];
            for (int z = 0; z < HeightRes; z++)
                for (int x = 0; x < HeightRes; x++)
                    heights[z, x] = (MaywarHeight(origin.x + x * cell, origin.y + z * cell) - TileBase) / TileHeight;
            data.SetHeights(0, 0, heights);

            data.terrainLayers = Array.ConvertAll(Sp1Layers, n => new TerrainLayer { name = n });
            data.alphamapResolution = PaintRes;
            var paint = new float[PaintRes, PaintRes, Sp1Layers.Length];
            for (int z = 0; z < PaintRes; z++)
                for (int x = 0; x < PaintRes; x++)
                {
                    float u = (x + 0.5f) / PaintRes, v = (z + 0.5f) / PaintRes;
                    float height = TileBase + data.GetInterpolatedHeight(u, v), slope = data.GetSteepness(u, v);
                    int layer = height < 4f ? 0 : slope > 30f ? 4 : slope > 18f ? 3
                        : Mathf.PerlinNoise(origin.x / 900f + u * TileSize / 900f, origin.y / 900f + v * TileSize / 900f) > 0.62f ? 2 : 1;
                    paint[z, x, layer] = 1f;
                }
            data.SetAlphamaps(0, 0, paint);

            data.treePrototypes = new[] { new TreePrototype { prefab = palm, bendFactor = 0.5f }, new TreePrototype { prefab = cactus } };
            var random = new System.Random(seed);
            var trees = new System.Collections.Generic.List<TreeInstance>();
            for (int i = 0; i < 300; i++)
            {
                var p = new Vector2((float)random.NextDouble(), (float)random.NextDouble());
                if (TileBase + data.GetInterpolatedHeight(p.x, p.y) > 6f) trees.Add(Tree(p, random.Next(2)));
            }
            var local = (city - origin) / TileSize;
            if (local.x > 0f && local.x < 1f && local.y > 0f && local.y < 1f)
                for (int i = 0; i < 36; i++)
                    trees.Add(Tree(local + new Vector2(i % 6 - 2.5f, i / 6 - 2.5f) * (50f / TileSize), 0));
            data.SetTreeInstances(trees.ToArray(), true);
            return data;
        }

        static TreeInstance Tree(Vector2 at, int prototype)
            => new TreeInstance { position = new Vector3(at.x, 0f, at.y), prototypeIndex = prototype, widthScale = 1f, heightScale = 1f, color = Color.white, lightmapColor = Color.white };

        // SP2's island asset: one SPN_ tile with SP2's layers, tree types and MicroSplat material.
        static Object Sp2Island()
        {
            var root = Asset("SPNIsland");
            var tile = Asset("SPN_Island_0", root.transform);
            var data = new TerrainData { name = "SPN_Island_0" };
            data.terrainLayers = Array.ConvertAll(Sp2Layers, n => new TerrainLayer { name = "microsplat_layer_" + n });
            data.treePrototypes = Array.ConvertAll(new[] { "Desert Plant 01", "Gnarled Tree", "Dead Tree", "Fir 02", "Broadleaf 01" },
                n => new TreePrototype { prefab = TreePrefab(n, "Universal Render Pipeline/Nature/SpeedTree8") });
            var terrain = tile.AddComponent<Terrain>();
            terrain.terrainData = data;
            terrain.basemapDistance = 20000f;
            terrain.heightmapPixelError = 3f;
            terrain.drawInstanced = true;
            var splat = tile.AddComponent<MicroSplatTerrain>();
            splat.terrain = terrain;
            splat.templateMaterial = new Material(Shader.Find("MicroSplat/Terrain")) { name = "SPN MicroSplat" };
            return root;
        }
    }
}
