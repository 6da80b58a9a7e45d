// Stand-in for UnityEngine.Terrain and TerrainCollider: a terrain tile with its corner at the transform's position
// (no rotation or scale, as in the engine), its settings kept for callers, heights sampled and collided from its
// TerrainData, written from the parts' calls.
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }

        public static Terrain[] activeTerrains => AllLive<Terrain>(false).ToArray();
        public static void GetActiveTerrains(List<Terrain> terrainList)
        {
            terrainList.Clear();
            terrainList.AddRange(AllLive<Terrain>(false));
        }

        // The ground height under a world position, relative to the terrain's own height.
        public float SampleHeight(Vector3 worldPosition)
        {
            TerrainData data = terrainData;
            if (data == null) return 0f;
            Vector3 corner = transform.position;
            return data.HeightAt(worldPosition.x - corner.x, worldPosition.z - corner.z);
        }

        /// <summary>
        /// This stub only stores these draw settings, since nothing is drawn; in Unity they change
        /// how the terrain, its trees and its details are rendered.
        /// </summary>
        public float heightmapPixelError { get; set; } = 5f;
        public float basemapDistance { get; set; } = 1000f;
        public bool drawInstanced { get; set; }
        public bool drawTreesAndFoliage { get; set; } = true;
        public float treeDistance { get; set; } = 5000f;
        public float treeBillboardDistance { get; set; } = 50f;
        public float detailObjectDistance { get; set; } = 80f;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.TwoSided;
    }

    // The heightfield of its TerrainData (the Terrain's on the same object unless one is given), hit from above.
    public class TerrainCollider : Collider
    {
        TerrainData _data, _cached;
        bool _dataSet;
        int _cachedVersion;
        Vector3 _corner;

        public TerrainData terrainData
        {
            get
            {
                if (_dataSet) return _data;
                return GameObjectRef != null ? GetComponent<Terrain>()?.terrainData : null;
            }
            set { _dataSet = true; _data = value; Epoch = -1; }
        }

        internal override bool Stale => _cached != null && _cached.Version != _cachedVersion;

        internal override Bounds Refresh()
        {
            _corner = transform.position;
            _cached = terrainData;
            if (_cached == null) return new Bounds(_corner, Vector3.zero);
            _cachedVersion = _cached.Version;
            Vector3 size = _cached.size;
            var b = new Bounds();
            b.SetMinMax(_corner + new Vector3(0f, _cached.MinHeight, 0f), _corner + new Vector3(size.x, _cached.MaxHeight, size.z));
            return b;
        }

        // Marches the ray across the grid at half a cell a step and refines the first crossing from above.
        internal override bool CastRay(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Sync();
            TerrainData d = _cached;
            if (d == null) return false;
            Vector3 o = origin - _corner, size = d.size;
            if (!Geometry.RayBounds(o, direction, new Vector3(0f, d.MinHeight, 0f), new Vector3(size.x, d.MaxHeight, size.z),
                                    maxDistance, out float t0, out float t1)) return false;
            float Above(float t) => o.y + direction.y * t - d.HeightAt(o.x + direction.x * t, o.z + direction.z * t);
            float across = Mathf.Sqrt(direction.x * direction.x + direction.z * direction.z), found;
            if (across < 1e-6f)
            {
                float ground = d.HeightAt(o.x, o.z);
                if (direction.y >= 0f || o.y < ground) return false;
                found = (o.y - ground) / -direction.y;
                if (found > t1 + 1e-4f) return false;
            }
            else
            {
                float cell = Mathf.Min(size.x, size.z) / (d.heightmapResolution - 1);
                float step = Mathf.Max(cell * 0.5f, 1e-3f) / across;
                int steps = Mathf.Min(Mathf.CeilToInt((t1 - t0) / step), 1000000);
                float prevT = t0, prev = Above(t0);
                found = -1f;
                for (int i = 1; i <= steps && found < 0f; i++)
                {
                    float t = i == steps ? t1 : t0 + i * step, now = Above(t);
                    if (prev > 0f && now <= 0f)
                    {
                        float lo = prevT, hi = t;
                        for (int k = 0; k < 24; k++)
                        {
                            float mid = (lo + hi) * 0.5f;
                            if (Above(mid) > 0f) lo = mid; else hi = mid;
                        }
                        found = hi;
                    }
                    prevT = t;
                    prev = now;
                }
                if (found < 0f) return false;
            }
            Vector3 p = origin + direction * found;
            hit = MakeHit(origin, direction, found, d.SurfaceNormal(p.x - _corner.x, p.z - _corner.z));
            return true;
        }

        // Samples the shape's underside across its footprint (and at its lowest point): below the ground is touching.
        internal override bool Touches(in Shape shape, bool deepest, out Contact contact)
        {
            contact = default;
            Sync();
            TerrainData d = _cached;
            if (d == null) return false;
            Shape s = shape;
            Bounds sb = s.Bounds;
            Vector3 size = d.size;
            float x0 = Mathf.Max(sb.min.x, _corner.x), x1 = Mathf.Min(sb.max.x, _corner.x + size.x);
            float z0 = Mathf.Max(sb.min.z, _corner.z), z1 = Mathf.Min(sb.max.z, _corner.z + size.z);
            if (x0 > x1 || z0 > z1 || sb.min.y > _corner.y + d.MaxHeight) return false;
            bool any = false;
            Contact best = default;
            void Sample(float x, float z)
            {
                if (x < x0 || x > x1 || z < z0 || z > z1) return;
                float start = sb.min.y - 1f;
                if (!s.Raycast(new Vector3(x, start, z), Vector3.up, sb.size.y + 2f, out float t, out _)) return;
                float ground = _corner.y + d.HeightAt(x - _corner.x, z - _corner.z), depth = ground - (start + t);
                if (depth < 0f || (any && depth <= best.Depth)) { return; }
                best = new Contact { Point = new Vector3(x, ground, z), Normal = d.SurfaceNormal(x - _corner.x, z - _corner.z), Depth = depth };
                any = true;
            }
            // The lowest point, nudged inwards so the upward probe does not graze an edge; then cell centres.
            Vector3 lowest = Vector3.Lerp(s.Lowest, s.Center, 1e-3f);
            Sample(lowest.x, lowest.z);
            float cell = Mathf.Min(size.x, size.z) / (d.heightmapResolution - 1);
            float spacing = Mathf.Max(cell * 0.5f, Mathf.Max(x1 - x0, z1 - z0) / 48f, 1e-3f);
            int nx = Mathf.Max(1, Mathf.CeilToInt((x1 - x0) / spacing)), nz = Mathf.Max(1, Mathf.CeilToInt((z1 - z0) / spacing));
            for (int i = 0; i < nx && (deepest || !any); i++)
                for (int j = 0; j < nz && (deepest || !any); j++)
                    Sample(Mathf.Lerp(x0, x1, (i + 0.5f) / nx), Mathf.Lerp(z0, z1, (j + 0.5f) / nz));
            contact = best;
            return any;
        }

        // The deepest of the points that lie below the ground.
        internal bool TouchesPoints(Vector3[] points, out Contact contact)
        {
            contact = default;
            Sync();
            TerrainData d = _cached;
            if (d == null) return false;
            Vector3 size = d.size;
            bool any = false;
            foreach (Vector3 p in points)
            {
                float x = p.x - _corner.x, z = p.z - _corner.z;
                if (x < 0f || z < 0f || x > size.x || z > size.z) continue;
                float ground = _corner.y + d.HeightAt(x, z), depth = ground - p.y;
                if (depth < 0f || (any && depth <= contact.Depth)) continue;
                contact = new Contact { Point = new Vector3(p.x, ground, p.z), Normal = d.SurfaceNormal(x, z), Depth = depth };
                any = true;
            }
            return any;
        }
    }
}
