using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.Environment;
using Assets.Scripts.Environment.Roads;
using Assets.Scripts.Flight;
using Valdaren.Shared;
using UnityEngine;

namespace AmbientSounds
{
    // What is around the camera, sampled afresh on every call: the ground or water below and in rings around it, the
    // shore, the town's road density, the nearest runway and harbour, night, storm, clouds and wind. Distances are in
    // metres, levels from 0 to 1.
    internal class Surroundings
    {
        private const float NoShore = 600f;                 // shores further than this don't count
        private const float AirportRange = 20000f;          // a runway further than this names no airport
        private const float RoadSearchInterval = 10f;       // how often a missing road network is looked for again
        private static readonly float[] Radii = { 50f, 100f, 150f, 200f, 300f, 400f, 500f, NoShore };
        private static readonly Vector3[] Directions = Ring(16);

        public bool Valid { get; private set; }
        public bool OverWater { get; private set; }
        public bool HaveRoads { get; private set; }
        public float HeightAboveGround { get; private set; }
        public float ShoreDistance { get; private set; } = NoShore;
        public float Urban { get; private set; }
        public float RunwayDistance { get; private set; } = float.MaxValue;
        public float HarbourDistance { get; private set; } = float.MaxValue;
        public float Night { get; private set; }
        public float Storm { get; private set; }
        public float CloudFade { get; private set; } = 1f;
        public float WaterFraction { get; private set; }
        public float WindSpeed { get; private set; }
        public float Altitude { get; private set; }
        public float Prominence { get; private set; }
        public string Airport { get; private set; }
        public string Harbour { get; private set; }
        public int RunwayCount { get; private set; }
        public Vector3 WaterDirection { get; private set; }
        public Vector3 HarbourDirection { get; private set; }
        public IEnvironment Weather { get; private set; }

        private string _mapId;
        private List<Runway> _runways = new List<Runway>();
        private Places.RoadDensity _roads;
        private float _nextRoadSearch;
        private Vector3 _shift;

        // Forgets the map: its runways and roads are read again on the next sample.
        public void Reset()
        {
            Valid = false;
            _mapId = null;
            _runways = new List<Runway>();
            _roads = null;
            _nextRoadSearch = 0f;
        }

        public void Sample(FlightSceneScript scene, Vector3 camPos)
        {
            var world = GameWorld.Instance;
            float sea = world != null ? world.SeaLevel ?? 0f : 0f;
            _shift = world != null ? world.FloatingOriginOffset : Vector3.zero;
            // Terrain and roads are placed in the shifted scene; runways, harbours and heights here are absolute.
            Vector3 absolute = camPos + _shift;
            var xz = new Vector2(absolute.x, absolute.z);
            string map = Game.Instance?.CurrentMap?.MapId;
            if (map != _mapId)
            {
                _mapId = map;
                _runways = map != null ? Places.LoadRunways(map) : new List<Runway>();
            }

            var terrains = Terrain.activeTerrains;
            float? centre = GroundAt(terrains, camPos);
            OverWater = IsWater(centre, sea);
            HeightAboveGround = absolute.y - Surface(centre, sea);
            Altitude = absolute.y - sea;
            SampleRings(terrains, camPos, centre, sea);
            SampleRoads(xz);
            SamplePlaces(map, xz);
            SampleSky(scene);
            Valid = true;
        }

        // Along each of the ring's directions: where the shore is crossed first, the water samples, and the ground of
        // the outer ring for the prominence.
        private void SampleRings(Terrain[] terrains, Vector3 camPos, float? centre, float sea)
        {
            float shore = NoShore, outer = 0f;
            int water = 0;
            Vector3 towardWater = Vector3.zero;
            foreach (Vector3 d in Directions)
            {
                float? previous = centre;
                float previousRadius = 0f;
                bool crossed = false;
                foreach (float r in Radii)
                {
                    float? ground = GroundAt(terrains, camPos + d * r);
                    bool wet = IsWater(ground, sea);
                    if (wet)
                    {
                        water++;
                        towardWater += d;
                    }
                    if (!crossed && wet != OverWater)
                    {
                        crossed = true;
                        shore = Mathf.Min(shore, Crossing(previousRadius, previous, r, ground, sea));
                    }
                    previous = ground;
                    previousRadius = r;
                }
                outer += Surface(previous, sea);
            }
            int samples = Directions.Length * Radii.Length;
            ShoreDistance = shore;
            WaterFraction = (float)water / samples;
            // Water all around (or nowhere) points nowhere in particular.
            WaterDirection = towardWater.magnitude > 0.5f ? towardWater.normalized : Vector3.zero;
            Prominence = Mathf.Max(0f, Surface(centre, sea) - outer / Directions.Length);
        }

        // Where the ground crosses the sea level between two samples, by their heights; the outer sample when either
        // has no ground.
        private static float Crossing(float r1, float? h1, float r2, float? h2, float sea)
        {
            if (h1 == null || h2 == null || Mathf.Approximately(h1.Value, h2.Value))
            {
                return r2;
            }
            return Mathf.Lerp(r1, r2, Mathf.Clamp01((h1.Value - sea) / (h1.Value - h2.Value)));
        }

        private void SampleRoads(Vector2 xz)
        {
            // A network destroyed with its scene is dropped and looked for again.
            if (_roads != null && _roads.Source == null)
            {
                _roads = null;
            }
            if (_roads == null && Time.unscaledTime >= _nextRoadSearch)
            {
                _nextRoadSearch = Time.unscaledTime + RoadSearchInterval;
                _roads = Places.RoadDensity.Build(Object.FindFirstObjectByType<RoadNetworkWaypoints>(), _shift);
            }
            HaveRoads = _roads != null;
            Urban = HaveRoads ? _roads.Urban(xz) : 0f;
        }

        private void SamplePlaces(string map, Vector2 xz)
        {
            RunwayCount = _runways.Count;
            RunwayDistance = float.MaxValue;
            Airport = null;
            foreach (Runway runway in _runways)
            {
                float d = runway.Distance(xz, out _);
                if (d < RunwayDistance)
                {
                    RunwayDistance = d;
                    Airport = d < AirportRange ? runway.Airport : null;
                }
            }

            // The harbours are known on the main map only.
            HarbourDistance = float.MaxValue;
            HarbourDirection = Vector3.zero;
            Harbour = null;
            if (map != Places.MainMapId)
            {
                return;
            }
            foreach (Place harbour in Places.Harbours)
            {
                Vector2 to = harbour.Position - xz;
                if (to.magnitude < HarbourDistance)
                {
                    HarbourDistance = to.magnitude;
                    Harbour = harbour.Name;
                    HarbourDirection = to.sqrMagnitude > 1f ? new Vector3(to.x, 0f, to.y).normalized : Vector3.zero;
                }
            }
        }

        // Night from the time of day and weather; a storm from a weather value of 1 (none) to 2 (full); the clouds fade
        // the storm out between their base and their tops; the wind is the scene's.
        private void SampleSky(FlightSceneScript scene)
        {
            IEnvironment env = scene != null ? scene.Environment : null;
            Weather = env;
            Night = NightLight.Target(env);
            float weather = env != null ? env.WeatherValue : 0f;
            Storm = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1f, 2f, weather));
            CloudFade = weather > 0f && env != null
                ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(env.CloudBottomHeight, env.CloudTopHeight, Altitude))
                : 1f;
            WindManager wind = scene != null ? scene.WindManager : null;
            WindSpeed = wind != null ? wind.WindVelocity.magnitude : 0f;
        }

        // The terrain's absolute height under a scene position, or null where no terrain tile lies (open sea).
        private float? GroundAt(Terrain[] terrains, Vector3 position)
        {
            foreach (Terrain t in terrains)
            {
                TerrainData data = t.terrainData;
                if (data == null)
                {
                    continue;
                }
                Vector3 corner = t.transform.position;
                if (position.x < corner.x || position.z < corner.z || position.x > corner.x + data.size.x || position.z > corner.z + data.size.z)
                {
                    continue;
                }
                return corner.y + t.SampleHeight(position) + _shift.y;
            }
            return null;
        }

        private static bool IsWater(float? ground, float sea) => ground == null || ground.Value < sea;

        // The height of what is below: the ground, or the sea's surface over it.
        private static float Surface(float? ground, float sea) => ground == null ? sea : Mathf.Max(ground.Value, sea);

        private static Vector3[] Ring(int n)
        {
            var ring = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                float a = i * 2f * Mathf.PI / n;
                ring[i] = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
            }
            return ring;
        }
    }
}
