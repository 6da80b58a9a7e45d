// Stand-in for the game's wind heightmap (WindHeightmapSource, MipLevelInfo): at the flight scene's start it samples the
// world's heights over its area (the loaded terrains; the seabed elsewhere) into one level of float heights, plus a
// texture of them normalised by its private height offset and range.
using Unity.Collections;
using UnityEngine;

namespace Assets.Scripts.Environment.Wind
{
    public struct MipLevelInfo
    {
        public int Offset, Width, Height;
    }

    public class WindHeightmapSource : MonoBehaviour
    {
        const int Resolution = 256;
        const float Seabed = -100f;

        public static WindHeightmapSource Instance { get; private set; }

        public Texture2D HeightmapTexture { get; private set; }
        public NativeArray<float> HeightmapData { get; private set; }
        public NativeArray<MipLevelInfo> MipLevels { get; private set; }
        public Vector2 WorldOrigin { get; internal set; } = new Vector2(-60000f, -80000f);
        public Vector2 WorldSize { get; internal set; } = new Vector2(160000f, 160000f);

        private bool _hasCalculatedDimensions;
        private float _heightRange;
        private float _heightOffsetASL;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Start()
        {
            var heights = new float[Resolution * Resolution];
            float lo = float.MaxValue, hi = float.MinValue;
            Terrain[] terrains = Terrain.activeTerrains;
            for (int y = 0; y < Resolution; y++)
                for (int x = 0; x < Resolution; x++)
                {
                    var at = new Vector3(WorldOrigin.x + (x + 0.5f) * WorldSize.x / Resolution, 0f, WorldOrigin.y + (y + 0.5f) * WorldSize.y / Resolution);
                    float h = Seabed;
                    foreach (Terrain t in terrains)
                    {
                        Vector3 corner = t.transform.position, size = t.terrainData.size;
                        if (at.x >= corner.x && at.x <= corner.x + size.x && at.z >= corner.z && at.z <= corner.z + size.z)
                            h = Mathf.Max(h == Seabed ? float.MinValue : h, t.SampleHeight(at) + corner.y);
                    }
                    heights[y * Resolution + x] = h;
                    lo = Mathf.Min(lo, h);
                    hi = Mathf.Max(hi, h);
                }
            _heightOffsetASL = lo;
            _heightRange = Mathf.Max(1f, hi - lo);
            var pixels = new Color32[heights.Length];
            for (int i = 0; i < heights.Length; i++)
                pixels[i] = new Color32((byte)Mathf.RoundToInt((heights[i] - lo) / _heightRange * 255f), 0, 0, 255);
            HeightmapTexture = new Texture2D(Resolution, Resolution, TextureFormat.RGBA32, false);
            HeightmapTexture.SetPixels32(pixels);
            HeightmapTexture.Apply();
            var data = new NativeArray<float>(heights.Length, Allocator.Persistent);
            NativeArray<float>.Copy(heights, 0, data, 0, heights.Length);
            HeightmapData = data;
            var levels = new NativeArray<MipLevelInfo>(1, Allocator.Persistent);
            levels[0] = new MipLevelInfo { Offset = 0, Width = Resolution, Height = Resolution };
            MipLevels = levels;
            _hasCalculatedDimensions = true;
        }
    }
}
