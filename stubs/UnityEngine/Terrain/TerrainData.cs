// Stand-in for UnityEngine.TerrainData, TreeInstance, TreePrototype and TerrainLayer: a real height grid (16-bit
// steps, bilinear between samples), alphamaps kept in RGBA32 blend textures (four layers a texture) and the tree
// lists, written from the parts' calls. Nothing is drawn.
using System;
using Unity.Collections;

namespace UnityEngine
{
    public struct TreeInstance
    {
        public Vector3 position;     // normalised to the terrain: x and z across, y up
        public float widthScale;
        public float heightScale;
        public float rotation;
        public Color32 color;
        public Color32 lightmapColor;
        public int prototypeIndex;
    }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
        public float bendFactor { get; set; }
    }

    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
    }

    public sealed class TerrainData : Object
    {
        const float HeightSteps = 32766f;

        int _res = 33;
        float[,] _heights = new float[33, 33];
        Vector3 _size = new Vector3(1000f, 600f, 1000f);
        internal int Version;
        float _min, _max;
        int _rangeVersion = -1;

        int _alphaRes = 512;
        TerrainLayer[] _layers = new TerrainLayer[0];
        Texture2D[] _alpha = new Texture2D[0];

        TreePrototype[] _prototypes = new TreePrototype[0];
        TreeInstance[] _trees = new TreeInstance[0];

        // --- heights ---

        // 2^n + 1 samples a side, 33 to 4097; a new resolution starts flat.
        public int heightmapResolution
        {
            get { return _res; }
            set
            {
                int r = Mathf.ClosestPowerOfTwo(Mathf.Clamp(value, 33, 4097) - 1) + 1;
                if (r == _res) return;
                _res = r;
                _heights = new float[r, r];
                Version++;
            }
        }

        public Vector3 size { get { return _size; } set { _size = value; Version++; } }

        public float GetHeight(int x, int y) => _heights[Mathf.Clamp(y, 0, _res - 1), Mathf.Clamp(x, 0, _res - 1)] * _size.y;

        // [y, x], normalised 0..1.
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            Check(xBase, yBase, width, height, _res);
            var result = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = _heights[yBase + y, xBase + x];
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            int height = heights.GetLength(0), width = heights.GetLength(1);
            Check(xBase, yBase, width, height, _res);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    _heights[yBase + y, xBase + x] = Mathf.Round(Mathf.Clamp01(heights[y, x]) * HeightSteps) / HeightSteps;
            Version++;
        }

        /// <summary>
        /// Here this is the same as SetHeights, since nothing is drawn. Unity's version puts off
        /// rebuilding the level of detail until SyncHeightmap is called.
        /// </summary>
        public void SetHeightsDelayLOD(int xBase, int yBase, float[,] heights) { SetHeights(xBase, yBase, heights); }

        // Nothing is drawn, so there is no level of detail to rebuild.
        public void SyncHeightmap() { }

        static void Check(int x, int y, int width, int height, int res)
        {
            if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > res || y + height > res)
                throw new ArgumentException("Trying to access out-of-bounds terrain data.");
        }

        // Height at normalised coordinates, bilinear between the samples, in world units.
        public float GetInterpolatedHeight(float x, float y) => Height01(x, y) * _size.y;

        public void GetInterpolatedHeights(float[,] results, int resultXOffset, int resultYOffset, float xBase, float yBase,
                                           int xCount, int yCount, float xInterval, float yInterval)
        {
            for (int y = 0; y < yCount; y++)
                for (int x = 0; x < xCount; x++)
                    results[resultYOffset + y, resultXOffset + x] = GetInterpolatedHeight(xBase + x * xInterval, yBase + y * yInterval);
        }

        // The sample normals interpolated bilinearly, as the engine shades the terrain.
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            Cell(x, y, out int x0, out int z0, out float tx, out float tz);
            Vector3 n = Vector3.Lerp(Vector3.Lerp(SampleNormal(x0, z0), SampleNormal(x0 + 1, z0), tx),
                                     Vector3.Lerp(SampleNormal(x0, z0 + 1), SampleNormal(x0 + 1, z0 + 1), tx), tz);
            return n.normalized;
        }

        // Degrees from level.
        public float GetSteepness(float x, float y) => Mathf.Acos(Mathf.Clamp(GetInterpolatedNormal(x, y).y, -1f, 1f)) * Mathf.Rad2Deg;

        void Cell(float u, float v, out int x0, out int z0, out float tx, out float tz)
        {
            float fx = Mathf.Clamp01(u) * (_res - 1), fz = Mathf.Clamp01(v) * (_res - 1);
            x0 = Math.Min((int)fx, _res - 2);
            z0 = Math.Min((int)fz, _res - 2);
            tx = fx - x0;
            tz = fz - z0;
        }

        float Height01(float u, float v)
        {
            Cell(u, v, out int x0, out int z0, out float tx, out float tz);
            return Mathf.Lerp(Mathf.Lerp(_heights[z0, x0], _heights[z0, x0 + 1], tx),
                              Mathf.Lerp(_heights[z0 + 1, x0], _heights[z0 + 1, x0 + 1], tx), tz);
        }

        Vector3 SampleNormal(int x, int z)
        {
            int xa = Math.Max(x - 1, 0), xb = Math.Min(x + 1, _res - 1), za = Math.Max(z - 1, 0), zb = Math.Min(z + 1, _res - 1);
            float cellX = _size.x / (_res - 1), cellZ = _size.z / (_res - 1);
            float dx = (_heights[z, xb] - _heights[z, xa]) * _size.y / (cellX * (xb - xa));
            float dz = (_heights[zb, x] - _heights[za, x]) * _size.y / (cellZ * (zb - za));
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        // Height in world units above the terrain's position at a point in metres from its corner.
        internal float HeightAt(float x, float z) => Height01(_size.x > 0f ? x / _size.x : 0f, _size.z > 0f ? z / _size.z : 0f) * _size.y;

        // The normal of the bilinear surface at a point in metres from the corner.
        internal Vector3 SurfaceNormal(float x, float z)
        {
            Cell(_size.x > 0f ? x / _size.x : 0f, _size.z > 0f ? z / _size.z : 0f, out int x0, out int z0, out float tx, out float tz);
            float h00 = _heights[z0, x0], h10 = _heights[z0, x0 + 1], h01 = _heights[z0 + 1, x0], h11 = _heights[z0 + 1, x0 + 1];
            float cellX = Mathf.Max(_size.x / (_res - 1), 1e-6f), cellZ = Mathf.Max(_size.z / (_res - 1), 1e-6f);
            float dx = Mathf.Lerp(h10 - h00, h11 - h01, tz) * _size.y / cellX, dz = Mathf.Lerp(h01 - h00, h11 - h10, tx) * _size.y / cellZ;
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        internal float MinHeight { get { Range(); return _min; } }
        internal float MaxHeight { get { Range(); return _max; } }

        void Range()
        {
            if (_rangeVersion == Version) return;
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (float h in _heights) { if (h < lo) lo = h; if (h > hi) hi = h; }
            _min = lo * _size.y;
            _max = hi * _size.y;
            _rangeVersion = Version;
        }

        // --- alphamaps: one RGBA32 blend texture per four layers, row y from the terrain's z = 0 edge ---

        public int alphamapResolution
        {
            get { return _alphaRes; }
            set
            {
                int r = Mathf.ClosestPowerOfTwo(Mathf.Clamp(value, 16, 4096));
                if (r == _alphaRes) return;
                _alphaRes = r;
                Rebuild(_layers.Length, false);
            }
        }
        public int alphamapWidth => _alphaRes;
        public int alphamapHeight => _alphaRes;
        public int alphamapLayers => _layers.Length;
        public Texture2D[] alphamapTextures => (Texture2D[])_alpha.Clone();

        // A layer count that changes keeps the weights of the layers that stay; the first layer of a fresh map is full.
        public TerrainLayer[] terrainLayers
        {
            get { return (TerrainLayer[])_layers.Clone(); }
            set
            {
                int before = _layers.Length;
                _layers = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0];
                if (_layers.Length != before) Rebuild(before, true);
            }
        }

        void Rebuild(int before, bool keep)
        {
            int layers = _layers.Length, res = _alphaRes;
            var textures = new Texture2D[(layers + 3) / 4];
            for (int t = 0; t < textures.Length; t++)
                textures[t] = new Texture2D(res, res, TextureFormat.RGBA32, false) { name = "alphamap" + t };
            int pixels = res * res;
            for (int s = 0; s < layers; s++)
            {
                NativeArray<byte> to = textures[s >> 2].GetPixelData<byte>(0);
                if (keep && s < before && _alpha[s >> 2].width == res)
                {
                    NativeArray<byte> from = _alpha[s >> 2].GetPixelData<byte>(0);
                    for (int i = 0; i < pixels; i++) to[i * 4 + (s & 3)] = from[i * 4 + (s & 3)];
                }
                else if (s == 0 && (!keep || before == 0))
                    for (int i = 0; i < pixels; i++) to[i * 4] = 255;
            }
            foreach (Texture2D t in textures) t.Apply(false, false);
            _alpha = textures;
        }

        // [y, x, layer] weights 0..1.
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            Check(x, y, width, height, _alphaRes);
            int layers = _layers.Length;
            var result = new float[height, width, layers];
            for (int s = 0; s < layers; s++)
            {
                NativeArray<byte> data = _alpha[s >> 2].GetPixelData<byte>(0);
                for (int row = 0; row < height; row++)
                    for (int col = 0; col < width; col++)
                        result[row, col, s] = data[((y + row) * _alphaRes + x + col) * 4 + (s & 3)] / 255f;
            }
            return result;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            int height = map.GetLength(0), width = map.GetLength(1), layers = map.GetLength(2);
            Check(x, y, width, height, _alphaRes);
            if (layers != _layers.Length) throw new ArgumentException("Alphamap layer count " + layers + " does not match the terrain's " + _layers.Length + ".");
            for (int s = 0; s < layers; s++)
            {
                NativeArray<byte> data = _alpha[s >> 2].GetPixelData<byte>(0);
                for (int row = 0; row < height; row++)
                    for (int col = 0; col < width; col++)
                        data[((y + row) * _alphaRes + x + col) * 4 + (s & 3)] = (byte)Mathf.Clamp(Mathf.RoundToInt(map[row, col, s] * 255f), 0, 255);
            }
        }

        // The blend textures are the alphamaps, so a direct write to them is already in place.
        public void SetBaseMapDirty() { }

        // --- trees ---

        public TreePrototype[] treePrototypes
        {
            get { return (TreePrototype[])_prototypes.Clone(); }
            set { _prototypes = value != null ? (TreePrototype[])value.Clone() : new TreePrototype[0]; }
        }
        public TreeInstance[] treeInstances
        {
            get { return (TreeInstance[])_trees.Clone(); }
            set { _trees = value != null ? (TreeInstance[])value.Clone() : new TreeInstance[0]; }
        }
        public int treeInstanceCount => _trees.Length;

        public void SetTreeInstances(TreeInstance[] instances, bool snapToHeightmap)
        {
            treeInstances = instances;
            if (!snapToHeightmap) return;
            for (int i = 0; i < _trees.Length; i++) _trees[i].position.y = Height01(_trees[i].position.x, _trees[i].position.z);
        }

        /// <summary>
        /// The body is empty here. Unity's version reloads the prototype data from the prototypes'
        /// prefabs, and this stub keeps no such data to reload.
        /// </summary>
        public void RefreshPrototypes() { }
    }
}
