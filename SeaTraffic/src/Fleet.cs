/*
 * Holds the per-frame beam geometry, the hostile missiles and the fleet and harbour data behind
 * sea traffic. BeamBatch is filled between Begin and Submit: strips are built from BeginStrip plus
 * StripPoint calls, glows from Billboard, and everything goes into one world-space mesh once
 * Ensure has succeeded. Combat spawns missiles and keeps a list of them so RemoveMissiles can take
 * them back, while ClearScene forgets that list and the effects parent. A Fleet steers its ships
 * each tick: the first ship still afloat follows the route, and every other ship keeps a station
 * offset from it. Quay, Berth, RasterGrid and HarbourArea hold the harbour edges, berths, a
 * classified cell grid and a bounding sphere over the harbour's lights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Flight.Combat;
using Assets.Scripts.Flight.Combat.Teams;
using Assets.Scripts.Flight.WorldObjects.Combat;
using Assets.Scripts.Flight.WorldObjects.Combat.Targets;
using FishNet;
using FishNet.Managing.Server;
using FishNet.Object;
using Valdaren.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeaTraffic
{
    // One dynamic mesh holding every lighthouse beam strip and glow billboard for the frame.
    internal sealed class BeamBatch : IDisposable
    {
        private const string ObjectName = "SeaTraffic Lighthouse Beams";
        /// <summary>
        /// Checked before each append, so the batch stops growing once it is past this count. A
        /// point or billboard started just under the limit still adds its 2 or 4 vertices, and the
        /// total stays below the 65,535 vertices that a mesh with 16-bit indices can address.
        /// </summary>
        private const int MaxVertices = 64000;

        private GameObject _go;
        private MeshRenderer _renderer;
        private Mesh _mesh;
        private Material _material;
        private Texture2D _texture;
        /// <summary>
        /// True once a strip has its first pair of vertices, so the next StripPoint joins a quad to
        /// that pair. Begin, BeginStrip and Billboard clear it, which keeps separate strips and
        /// quads from being bridged.
        /// </summary>
        private bool _stripStarted;

        private readonly List<Vector3> _vertices = new List<Vector3>(512);
        private readonly List<Color> _colors = new List<Color>(512);
        private readonly List<Vector2> _uvs = new List<Vector2>(512);
        private readonly List<int> _triangles = new List<int>(1024);

        public bool Valid => _go != null && _renderer != null && _mesh != null && _material != null;
        public int Quads => _triangles.Count / 6;

        /// <summary>
        /// If any part has been destroyed, rebuilds everything except the texture. Returns false
        /// when no material can be made; the batch then stays invalid and Submit does nothing.
        /// </summary>
        public bool Ensure()
        {
            if (Valid) return true;
            DisposeObjects();

            if (_texture == null) _texture = BeamTexture();
            _material = ParticleMaterials.Create(ObjectName, _texture, true, 3005);
            if (_material == null) return false;
            if (_material.HasProperty("_BaseColor")) _material.SetColor("_BaseColor", Color.white);
            if (_material.HasProperty("_Color")) _material.SetColor("_Color", Color.white);
            if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));

            _go = new GameObject(ObjectName);
            // Survives scene loads, so only DisposeObjects removes it.
            UnityEngine.Object.DontDestroyOnLoad(_go);
            // The vertices are given in world space, so the object sits at the origin with no
            // rotation.
            _go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

            _mesh = new Mesh { name = ObjectName };
            _mesh.MarkDynamic();
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;

            _renderer = _go.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            _renderer.allowOcclusionWhenDynamic = false;
            // Stays hidden until Submit has triangles to draw.
            _renderer.enabled = false;
            return true;
        }

        public void Begin()
        {
            _vertices.Clear();
            _colors.Clear();
            _uvs.Clear();
            _triangles.Clear();
            _stripStarted = false;
        }

        public void BeginStrip() { _stripStarted = false; }

        /// <summary>
        /// Each point adds a left and a right vertex, and from the second point on, two triangles
        /// join the new pair to the previous one: three points give 6 vertices and 4 triangles. UV
        /// x runs from 0 to 1 across the strip at v = 0.5, so the strip is shaded across its width
        /// by the texture's middle row.
        /// </summary>
        public void StripPoint(Vector3 centre, Vector3 halfWidth, Color color)
        {
            int start = _vertices.Count;
            if (start > MaxVertices) return;

            _vertices.Add(centre - halfWidth);
            _vertices.Add(centre + halfWidth);
            _colors.Add(color);
            _colors.Add(color);
            _uvs.Add(new Vector2(0f, 0.5f));
            _uvs.Add(new Vector2(1f, 0.5f));

            if (_stripStarted)
            {
                // start-2 and start-1 are the previous left and right vertices, and start and
                // start+1 are the new pair; the two triangles share the diagonal from start-1 to
                // start.
                _triangles.Add(start - 2); _triangles.Add(start); _triangles.Add(start - 1);
                _triangles.Add(start - 1); _triangles.Add(start); _triangles.Add(start + 1);
            }
            _stripStarted = true;
        }

        public void Billboard(Vector3 centre, Vector3 right, Vector3 up, Color color)
        {
            int start = _vertices.Count;
            if (start > MaxVertices) return;

            _vertices.Add(centre - right - up);
            _vertices.Add(centre + right - up);
            _vertices.Add(centre + right + up);
            _vertices.Add(centre - right + up);
            for (int i = 0; i < 4; i++) _colors.Add(color);
            _uvs.Add(new Vector2(0f, 0f));
            _uvs.Add(new Vector2(1f, 0f));
            _uvs.Add(new Vector2(1f, 1f));
            _uvs.Add(new Vector2(0f, 1f));

            // Splits the quad along the diagonal from start to start+2, using the same winding as
            // the strip triangles.
            _triangles.Add(start); _triangles.Add(start + 2); _triangles.Add(start + 1);
            _triangles.Add(start); _triangles.Add(start + 3); _triangles.Add(start + 2);
            // Keeps a following StripPoint from joining its quad to this billboard's corners.
            _stripStarted = false;
        }

        public void Submit(Vector3 camera, float reach)
        {
            if (!Valid) return;
            if (_triangles.Count == 0) { Hide(); return; }

            _mesh.Clear(false);
            _mesh.SetVertices(_vertices);
            _mesh.SetColors(_colors);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetTriangles(_triangles, 0, false);
            // Bounds are set by hand because calculateBounds was false. They are centred on the
            // camera and measure 1000 m or twice reach on a side, whichever is larger, so reach
            // 800 gives 1600 m.
            _mesh.bounds = new Bounds(camera, Vector3.one * Mathf.Max(1000f, reach * 2f));
            if (!_renderer.enabled) _renderer.enabled = true;
        }

        public void Hide()
        {
            if (_renderer != null && _renderer.enabled) _renderer.enabled = false;
        }

        // Soft round glow, fading to nothing at the rim.
        private static Texture2D BeamTexture()
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "SeaTraffic Beam",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };

            var pixels = new Color32[size * size];
            float half = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy run from -1 to 1 across the texture, and r is the distance from
                    // the centre in those units.
                    float dx = (x - half) / half;
                    float dy = (y - half) / half;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // The Gaussian falls as exp(-5r²), and the second factor fades it to 0 over
                    // the last quarter before r = 1. At r = 0.5 this gives 0.29 × 1 ≈ 0.29; at r =
                    // 0.9, 0.017 × 0.4 ≈ 0.007; past r = 1, in the corners, it is 0.
                    float glow = Mathf.Exp(-r * r * 5f) * Mathf.Clamp01((1f - r) * 4f);
                    byte v = (byte)(255f * Mathf.Clamp01(glow));
                    // Writing the same value to all four channels makes colour and alpha fade
                    // together.
                    pixels[y * size + x] = new Color32(v, v, v, v);
                }
            }
            texture.SetPixels32(pixels);
            // Builds the mipmaps, then drops the CPU-side copy of the pixels by making the texture
            // unreadable.
            texture.Apply(true, true);
            return texture;
        }

        private void DisposeObjects()
        {
            // Destroying the GameObject also removes its components, but the mesh and the material
            // are separate objects and need their own Destroy calls.
            if (_go != null) UnityEngine.Object.Destroy(_go);
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _go = null;
            _renderer = null;
            _mesh = null;
            _material = null;
        }

        public void Dispose()
        {
            DisposeObjects();
            // The texture outlives Ensure's rebuilds and is freed only here.
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = null;
        }
    }

    // Attack boat missiles: the game's anti-aircraft missile, spawned over the network and tracked
    // so they can be taken away again when hostile fire stops.
    internal static class Combat
    {
        private const string MissilePath = "Flight/Combat/AntiAircraftMissile";

        private static GameObject _prefab;
        /// <summary>
        /// Set for the rest of the session when the prefab is missing, the prefab has changed or a
        /// launch throws; after that FireMissile returns at once.
        /// </summary>
        private static bool _unavailable;
        private static Transform _effects;
        /// <summary>
        /// Missiles spawned by FireMissile. An entry compares equal to null once Unity has
        /// destroyed it, and such entries are pruned at each new launch.
        /// </summary>
        private static readonly List<GameObject> InFlight = new List<GameObject>();

        public static void ClearScene()
        {
            _effects = null;
            InFlight.Clear();
        }

        public static void RemoveMissiles()
        {
            if (InFlight.Count == 0) return;

            // Counts the entries that were not null, whether they were despawned or destroyed. A
            // running server despawns them over the network; otherwise, or when Despawn throws,
            // they are destroyed locally.
            int removed = 0;
            foreach (GameObject missile in InFlight)
            {
                if (missile == null) continue;
                removed++;
                try
                {
                    ServerManager server = InstanceFinder.ServerManager;
                    if (server != null && server.Started) server.Despawn(missile);
                    else UnityEngine.Object.Destroy(missile);
                }
                catch (Exception e)
                {
                    Plugin.LogOnce("missile-despawn", "Couldn't despawn an attack boat missile (" + e.Message + "); destroying it.");
                    try { UnityEngine.Object.Destroy(missile); } catch { }
                }
            }
            // Emptied whatever happened to each entry, so a later call has nothing to repeat.
            InFlight.Clear();

            if (removed > 0)
                Plugin.Log.LogInfo(string.Format(
                    "Removed {0} attack boat missile{1} in flight (hostile fire stopped: not single player any more, or switched off).",
                    removed, removed == 1 ? "" : "s"));
        }

        public static void FireMissile(Vector3 from, Target target)
        {
            if (_unavailable || target is null || !Plugin.HostileNow) return;

            GameObject missile = null;
            try
            {
                if (_prefab == null)
                {
                    _prefab = Resources.Load<GameObject>(MissilePath);
                    if (_prefab == null)
                    {
                        _unavailable = true;
                        Plugin.Log.LogWarning("'" + MissilePath + "' isn't in this version of SP2; attack boats can't fire.");
                        return;
                    }
                }
                // Parent for the missile's effects, passed to Fire. After ClearScene drops it, the
                // next launch makes a new one.
                if (_effects == null) _effects = new GameObject("SeaTraffic Missile Effects").transform;

                Vector3 dir = (target.Position - from).normalized;
                // Against a target level with the boat, this gives (1, 0.6, 0) normalised, about
                // 31° above the horizontal.
                dir = (dir + Vector3.up * 0.6f).normalized;        // launch upward, then let it track

                missile = UnityEngine.Object.Instantiate(_prefab);
                AntiAircraftMissileScript script = missile.GetComponent<AntiAircraftMissileScript>();
                if (script == null)
                {
                    UnityEngine.Object.Destroy(missile);
                    _unavailable = true;
                    Plugin.Log.LogWarning("The anti-aircraft missile prefab has changed; attack boats can't fire.");
                    return;
                }

                script.transform.SetPositionAndRotation(from, Quaternion.LookRotation(dir));
                script.Fire(new TrackedTarget(target, AggressionLevel.Aggressive, (ExclusiveLock)null), _effects);
                InstanceFinder.ServerManager.Spawn(missile, InstanceFinder.ClientManager.Connection);

                // Dropping destroyed missiles here keeps the list from growing over a long
                // session.
                InFlight.RemoveAll(m => m == null);
                InFlight.Add(missile);

                script.MaxSpeed = Plugin.MissileSpeed.Value;
                script.MaxTurningPerSecondDeg = 14f;
                script.LeadAccuracy = 0.8f;
                script.AltitudeGainTime = 0f;
                script.DieWhenFallingBehind = true;
            }
            catch (Exception e)
            {
                // Any failure destroys the missile made so far and switches firing off for the
                // session.
                if (missile != null) UnityEngine.Object.Destroy(missile);
                _unavailable = true;
                Plugin.Log.LogWarning("Attack boats couldn't fire (" + e.Message + "); firing disabled for this session.");
            }
        }
    }

    internal class Fleet
    {
        /// <summary>
        /// Route points are world x/z. Next is the index of the point being steered for, and Loop
        /// makes the route repeat. RouteBlocked tests the route with 80% of Clearance, and Cruise
        /// is the leader's target speed.
        /// </summary>
        public FleetKind Kind; public string Label;
        public readonly List<Ship> Ships = new List<Ship>();
        public List<Vector2> Route; public int Next; public bool Loop;
        public float Clearance, Cruise;

        public Port Destination, LastPort;
        public bool Planning;
        /// <summary>
        /// Time.time until which the fleet holds still. The starting value of -1 is never later
        /// than Time.time, so a new fleet is not anchored.
        /// </summary>
        public float AnchoredUntil = -1f;
        public bool Spawning = true;
        public float SpawnedAt;

        /// <summary>
        /// Each fleet gets a random phase and a period of 25–45 s, so attack squadrons do not weave
        /// in step.
        /// </summary>
        private readonly float _weavePhase = UnityEngine.Random.value * 10f;
        private readonly float _weavePeriod = UnityEngine.Random.Range(25f, 45f);

        /// <summary>
        /// The first ship in the list that is neither null nor sinking; when it sinks, the next one
        /// in list order leads.
        /// </summary>
        public Ship Leader => Ships.FirstOrDefault(s => s != null && !s.Sinking);
        public bool Anchored => Time.time < AnchoredUntil;

        public void Remove(Ship ship) { Ships.Remove(ship); }

        // Fold offsets so a wingman takes the platoon's spot when the leader goes down.
        public void OnShipSinking(Ship ship)
        {
            if (ship.Offset != Vector2.zero) return;                // a wingman - it has nothing to shift
            // Leader skips sinking ships, so once the sinking ship is marked this is the next ship
            // afloat. Example: wingmen at (-50,-100) and (50,-100) give ahead = (-50,-100); the
            // first moves to (0,0), taking the platoon's spot, and the second to (100,0).
            Ship leader = Leader;
            if (leader == null) return;                             // nothing left to shift
            Vector2 ahead = leader.Offset;                          // what the promoted ship sits at
            foreach (Ship other in Ships)
            {
                if (other == null || other.Sinking) continue;
                other.Offset -= ahead;                              // it's 'ahead' by exactly that now
            }
        }

        // ----- steering -----

        public void SteerShip(Ship ship, float dt)
        {
            Ship leader = Leader;
            if (leader == null) return;

            // Each call steers a ship against whichever ship leads at that moment; with no leader,
            // nothing is steered.
            if (ship == leader) { SteerLeader(ship, dt); return; }

            SteerFollower(ship, leader, dt);
        }

        private void SteerLeader(Ship ship, float dt)
        {
            if (Route == null || Route.Count == 0 || Anchored
                || Spawning)                                        // sliding in from seaward: creep, don't charge
            {
                ship.Steer(ship.Heading, 0f, dt);
                return;
            }

            // Keeps Next a valid index if the route has been replaced by a shorter one.
            Next = Mathf.Clamp(Next, 0, Route.Count - 1);
            bool arriving = !Loop && Next == Route.Count - 1;       // passage doesn't really have one
            Vector2 to = Route[Next] - ship.Pos;
            // A waypoint counts as reached within 90% of the turning radius, but never less than
            // 250 m. A ship with a 400 m turning radius moves on at 360 m.
            float reach = Mathf.Max(ship.TurnRadius * 0.9f, 250f);
            if (!arriving && to.magnitude < reach)
            {
                Next++;
                // Only a looping route gets past its last point. It wraps to point 1 when the last
                // point lies within 50 m of the first, so a repeated start point is skipped, and
                // otherwise to 0; a two-point route always wraps to 0.
                if (Next >= Route.Count) Next = Route.Count > 2
                    && (Route[0] - Route[Route.Count - 1]).magnitude < 50f ? 1 : 0;
                arriving = !Loop && Next == Route.Count - 1;        // it just became the final leg
                to = Route[Next] - ship.Pos;
            }

            float distance = to.magnitude;
            // A ship arrives within 200 m of the last point, or within 700 m once it has slowed
            // below 0.5 m/s, so a ship stalled short of the berth still finishes.
            if (arriving && (distance < 200f || distance < 700f && ship.Speed < 0.5f))
            {
                Arrive(ship);
                ship.Steer(ship.Heading, 0f, dt);
                return;
            }

            // Gives a heading in degrees clockwise from +z, taking x before y as the arguments to
            // Atan2.
            float want = Mathf.Atan2(to.x, to.y) * Mathf.Rad2Deg;
            if (Kind == FleetKind.AttackSquadron)
                want += Plugin.WeaveAngle.Value * Mathf.Sin((Time.time + _weavePhase) * 2f * Mathf.PI / _weavePeriod);

            float speed = Cruise;
            if (arriving)
            { // ease off coming into the last berth
                // A braking curve v = √(2·a·d) at 1.5 × Accel, with distance counted only beyond
                // 120 m, plus 0.4 m/s so the ship keeps creeping. With Accel 0.5: at 420 m, √450 +
                // 0.4 ≈ 21.6, so Cruise governs; at 150 m, √45 + 0.4 ≈ 7.1.
                speed = Mathf.Min(Cruise,
                    Mathf.Sqrt(2f * ship.Accel * 1.5f * Mathf.Max(0f, distance - 120f)) + 0.4f);
            }
            // More than 60° off course, the speed drops to 60% for the turn.
            if (Mathf.Abs(Mathf.DeltaAngle(ship.Heading, want)) > 60f) speed *= 0.6f;

            ship.Steer(want, speed, dt);
        }

        private void SteerFollower(Ship ship, Ship leader, float dt)
        {
            Vector2 fwd = leader.Forward;
            // right is fwd turned 90° clockwise in x/z. Offset.x is metres to the leader's right
            // and Offset.y metres ahead of it, negative for astern.
            Vector2 right = new Vector2(fwd.y, -fwd.x);
            Vector2 slot = leader.Pos + right * ship.Offset.x + fwd * ship.Offset.y;

            // Head for a point ahead of the station and match the leader's speed plus a pull
            // toward the station.
            float lead = Mathf.Max(200f, ship.TurnRadius);
            // Aiming at least 200 m beyond the station, rather than at the station itself, keeps
            // the heading from swinging as the ship closes in.
            Vector2 aim = slot + fwd * lead - ship.Pos;
            float want = aim.sqrMagnitude > 1f ? Mathf.Atan2(aim.x, aim.y) * Mathf.Rad2Deg : leader.Heading;

            float towline = Vector2.Dot(slot - ship.Pos, fwd);      // how far ahead of us the station is
            // A station 50 m ahead adds 1 m/s. The correction is capped at +MaxSpeed and at -60%
            // of the leader's speed, so while the leader is moving, a follower ahead of its
            // station slows down but keeps way on.
            float speed = leader.Speed + Mathf.Clamp(towline * 0.02f, -leader.Speed * 0.6f, ship.MaxSpeed);
            // When the leader has stopped and the follower is within 150 m of its station, the
            // follower holds still on the leader's heading.
            if (leader.Speed < 0.5f && (slot - ship.Pos).magnitude < 150f) { speed = 0f; want = leader.Heading; }

            ship.Steer(want, speed, dt);
        }

        private void Arrive(Ship ship)
        {
            // Only cargo fleets anchor and change port. Other fleets just drop the route, so
            // SteerLeader holds them still until a new route is set.
            if (Kind != FleetKind.Cargo) { Route = null; return; }
            LastPort = Destination; Destination = null;             // forget the destination
            Route = null;
            // The ship stays anchored for 0.75–1.25 × AnchorMinutes, in seconds: with
            // AnchorMinutes 4, that is 180–300 s.
            AnchoredUntil = Time.time + UnityEngine.Random.Range(
                Plugin.AnchorMinutes.Value * 45f, Plugin.AnchorMinutes.Value * 75f);
            Plugin.Detail(Label + " arrived at " + (LastPort?.Name ?? "its destination") + ".");
        }

        // Is any leg of the remaining route through land?
        public bool RouteBlocked(NavGrid grid)
        {
            Ship leader = Leader;
            if (Route == null || leader == null || grid == null) return false;
            float clearance = Clearance * 0.8f;

            Vector2 from = leader.Pos;
            // A looping route checks every leg once, wrapping round. Otherwise the check runs from
            // the leader to Next and on to the end: with 5 points and Next = 3, it tests leader→3
            // and 3→4.
            int legs = Loop ? Route.Count : Route.Count - Next;
            for (int l = 0; l < legs; l++)
            {
                int i = (Next + l) % Route.Count;
                if (!grid.SegmentClear(from, Route[i], clearance)) return true;
                from = Route[i];
            }
            return false;
        }

        public string Describe(Vector3 player)
        {
            Ship leader = Leader;
            if (leader == null) return "sinking";

            float km = (new Vector2(player.x, player.z) - leader.Pos).magnitude / 1000f;
            int strength = Ships.Count(s => s != null && !s.Sinking);

            string mood;
            if (Spawning) mood = "arriving";
            else if (Planning) mood = "plotting a course";
            else if (Anchored) mood = "anchored off " + (LastPort?.Name ?? "port");
            else if (Kind == FleetKind.Cargo) mood = "bound for " + (Destination?.Name ?? "port");
            else mood = "patrolling";

            string strengthText = Kind == FleetKind.Cargo ? "" : strength + " ships, ";

            // Speed in m/s × 1.944 gives knots, so 5 m/s shows as 10 kn.
            return strengthText + mood + ", " + (leader.Speed * 1.944f).ToString("F0") + " kn, " + km.ToString("F1") + " km";
        }
    }

    // A---B is one quay edge, Normal points out to sea, DeckY is the deck height.
    // Terrain marks a quay formed by terrain.
    internal sealed class Quay
    {
        public Vector2 A, B;                                    // Vector2: x = world x, y = world z
        public Vector2 Normal;
        public float DeckY;
        public bool Terrain;
        public float Length => (B - A).magnitude;
        public Vector2 Direction => (B - A).normalized;
    }

    // A spot alongside a quay where a hull can be docked.
    internal sealed class Berth
    {
        public string Model;
        public int Seed;                                        // appearance
        public float CargoScale;
        public Vector2 Centre, Along;
        public float Length, Beam, Heading;
        public Ship Ship;                                       // null while the berth is empty
        public bool Sunk;
    }

    // An area's classified cell grid, in world x/z.
    internal sealed class RasterGrid
    {
        public CellClass At(Vector2 p)
        {
            int cx = Mathf.FloorToInt((p.x - Origin.x) / Cell);
            int cy = Mathf.FloorToInt((p.y - Origin.y) / Cell);
            // Outside the grid this reads Unknown. Class is row-major, W cells to a row, counted
            // from Origin at the low x/z corner. With Origin (0,0), Cell 10 and W 4, point (25,
            // 12) falls in cell (2,1), index 6.
            return cx < 0 || cy < 0 || cx >= W || cy >= H ? CellClass.Unknown : (CellClass)Class[cy * W + cx];
        }

        // Centre of a packed-cell index, in world x/z.
        public Vector2 CentreOf(int index) => Origin + new Vector2((index % W + 0.5f) * Cell, (index / W + 0.5f) * Cell);

        public string Sources = "";
        public Vector2 Origin;
        public float Cell;
        public int W, H;
        public byte[] Class;
        public float[] Height;
        public bool[] Mask;
        public int Next;
        public int Tested, MaskCount, Frames;
        public double Ms;
    }

    internal sealed class HarbourArea
    {
        public string Name;
        public readonly List<Quay> Quays = new List<Quay>();
        public readonly List<Berth> Berths = new List<Berth>();
        public List<HarbourLight> RasterLights = new List<HarbourLight>();
        public readonly Dictionary<string, HarbourLight> ObjectLights = new Dictionary<string, HarbourLight>();
        public readonly List<HarbourLight> AllLights = new List<HarbourLight>();
        public Vector2 Centre;
        public float Radius;
        public bool FromObject, LighthouseOnly, HasCranes, HasLighthouse;
        public int Attempts; public int EmptyTries = 0;
        public float NextAttempt = 0f;
        public bool Scanned;
        public RasterGrid Grid;
        public int SlotsTried;
        public bool ShipsOut;
        public Vector3 LightCentre;
        public float LightRadius;
        public int LightCount => AllLights.Count;
        public int Lighthouses;
        public int Docked => Berths.Count(b => b.Ship != null);
        /// <summary>
        /// Builds AllLights from the raster lights, then the object lights, recounts the
        /// lighthouses and sets a bounding sphere over all of them. Call it after either list
        /// changes.
        /// </summary>
        public void RebuildLights()
        {
            AllLights.Clear();
            AllLights.AddRange(RasterLights);
            AllLights.AddRange(ObjectLights.Values);
            Lighthouses = AllLights.Count(l => l.Kind == LightKind.Lighthouse);
            HasLighthouse = Lighthouses > 0;

            if (AllLights.Count == 0)
            {
                // With no lights, the centre sits at sea level over the harbour centre and the
                // radius is 0.
                LightCentre = new Vector3(Centre.x, SeaMap.SeaLevel, Centre.y);
                LightRadius = 0f;
                return;
            }
            Vector3 mn = AllLights[0].Position, mx = mn;
            foreach (HarbourLight l in AllLights) { mn = Vector3.Min(mn, l.Position); mx = Vector3.Max(mx, l.Position); }
            LightCentre = (mn + mx) * 0.5f;
            // Half the diagonal of the lights' box, plus 3000 m when there is a lighthouse or 50 m
            // when there is none. Lights spanning 200 × 0 × 100 m with no lighthouse give about
            // 112 + 50 = 162 m.
            LightRadius = (mx - mn).magnitude * .5f + (HasLighthouse ? 3000f : 50f);
        }
    }
}
