// Stand-in for the game's wind heightmap (Assets.Scripts.Environment.Wind.WindHeightmapSource): the terrain's heights
// over the map as one grid, rows running from the north edge down as the game stores them, for the wind's ground
// effects. Built from the scene's terrains when the flight scene starts.
using Unity.Collections;
using UnityEngine;

namespace Assets.Scripts.Environment.Wind
{
    public struct MipLevelInfo
    {
        public int Width;
        public int Height;
        public int Offset;
    }

    public class WindHeightmapSource : MonoBehaviour
    {
        private const int Posts = 257;

        public static WindHeightmapSource Instance { get; private set; }

        public NativeArray<float> HeightmapData { get; private set; }
        public NativeArray<MipLevelInfo> MipLevels { get; private set; }
        public Vector2 WorldSize { get; private set; }
        public Vector2 WorldOrigin { get; private set; }

        private void Awake() { Instance = this; }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Start()
        {
            var terrains = FindObjectsByType<Terrain>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            if (terrains.Length == 0) return;
            var bounds = new Bounds(terrains[0].transform.position, Vector3.zero);
            foreach (var t in terrains)
            {
                bounds.Encapsulate(t.transform.position);
                bounds.Encapsulate(t.transform.position + t.terrainData.size);
            }
            WorldOrigin = new Vector2(bounds.min.x, bounds.min.z);
            WorldSize = new Vector2(bounds.size.x, bounds.size.z);
            var heights = new NativeArray<float>(Posts * Posts, Allocator.Persistent);
            for (int row = 0; row < Posts; row++)
                for (int col = 0; col < Posts; col++)
                {
                    float x = WorldOrigin.x + WorldSize.x * col / (Posts - 1);
                    float z = WorldOrigin.y + WorldSize.y * (1f - row / (float)(Posts - 1));
                    float h = 0f;
                    foreach (var t in terrains)
                    {
                        Vector3 p = t.transform.position, s = t.terrainData.size;
                        if (x >= p.x && x <= p.x + s.x && z >= p.z && z <= p.z + s.z) h = Mathf.Max(h, t.SampleHeight(new Vector3(x, 0f, z)) + p.y);
                    }
                    heights[row * Posts + col] = h;
                }
            HeightmapData = heights;
            var levels = new NativeArray<MipLevelInfo>(1, Allocator.Persistent);
            levels[0] = new MipLevelInfo { Width = Posts, Height = Posts, Offset = 0 };
            MipLevels = levels;
        }
    }
}
