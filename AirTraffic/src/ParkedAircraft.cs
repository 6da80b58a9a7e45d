/*
 * Places parked aircraft at airports and in the game's own empty parking slots, and adds lamps to
 * planes the game parks itself. Tick runs at most once a second and rebuilds per-airport records
 * whenever it is handed a new runway list. Once an airport has stayed in range for more than 4 s,
 * it starts one Probe coroutine at a time, which raycasts a grid beside each runway for level,
 * clear ground and stores Spots. A spot is shown by requesting its model asynchronously, and
 * hidden again beyond 1.3 times the range. Separately, ScanGameSpawners reads the game's spawners
 * through reflection to fill their empty targets. Other code can borrow and give back spots
 * through SpotsNear, TakeOver and Return; all state is static and Clear resets it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scripts;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Land;
using Assets.Scripts.Multiplayer.FlightObjects;
using UnityEngine;

namespace AirTraffic
{
    // Planes on the ground. Each airport gets a few parked planes on its
    // apron, and the game's own empty parking spots get some too.
    internal static class ParkedAircraft
    {
        /// <summary>
        /// One airport built from the runway ends that share a name; its spots stay empty until its
        /// probe has run.
        /// </summary>
        private class Airport
        {
            public string Name;
            public List<RunwayEnd> Ends;
            public bool Military;
            /// <summary>
            /// Probing is set while this airport's Probe coroutine runs and Probed once it has
            /// finished, so each airport is probed at most once until Clear.
            /// </summary>
            public bool Probing, Probed;
            /// <summary>
            /// Time.time at which the airport came into range, or -1 while it is out of range.
            /// </summary>
            public float InRangeSince = -1f;
            public readonly List<Spot> Spots = new List<Spot>();
        }

        /// <summary>
        /// One place a parked plane can stand, whether it was found by a probe or taken from a game
        /// spawner; it lives on while its plane is created and destroyed.
        /// </summary>
        internal class Spot
        {
            /// <summary>
            /// Absolute coordinates, the scene position plus FloatingOriginOffset; Hide overwrites
            /// it with the live plane's last position.
            /// </summary>
            public Vector3 Ground;            // Where the wheels rest, real world
            public float Heading;
            public string Model;
            public Transform Anchor;          // What it stands on
            /// <summary>
            /// Fixes the model choice and lights, and is passed on to ParkedPlane.Create, so a spot
            /// looks the same each time it is shown.
            /// </summary>
            public int Seed;
            public int Lights;                // A local glow mask, or 0 in the dark
            public string Airport;            // Which airport it belongs to
            /// <summary>
            /// The plane in the scene, or null while the spot is hidden.
            /// </summary>
            public ParkedPlane Live;
            /// <summary>
            /// True while a model request is outstanding, so Show doesn't request twice.
            /// </summary>
            public bool Pending;
            public bool Away;                 // Taken over by someone (a live plane landed on it, or flies over it)
            public bool WaitOutOfView;        // Came back, so don't pop straight into their view
        }

        /// <summary>
        /// What Inspect read from one game spawner, cached so the reflection runs once per spawner.
        /// </summary>
        private class SpawnerInfo
        {
            public bool Aircraft;             // Only its aircraft spots; its cars and props aren't ours
            public List<string> Models = new List<string>();
            /// <summary>
            /// The spawner's slot transforms; a slot's index here goes into its seed.
            /// </summary>
            public Transform[] Targets;
            public Vector3[] Rotations;
            /// <summary>
            /// ScanGameSpawners ignores the spawner until 12 s after this.
            /// </summary>
            public float FirstSeen;           // Some spawners fill their spots a moment after waking up
        }

        /// <summary>
        /// One entry per distinct airport name in the current runway list.
        /// </summary>
        private static readonly List<Airport> Airports = new List<Airport>();
        /// <summary>
        /// Helicopter spots found by Probe, waiting for TakeHeliSpots to collect them.
        /// </summary>
        private static readonly List<Helipad> HeliSpots = new List<Helipad>();

        // The game's empty parking spots found under a spawner, keyed by the
        // transform the plane stands on.
        private static readonly Dictionary<Transform, Spot> SlotSpots = new Dictionary<Transform, Spot>();
        /// <summary>
        /// Keyed by the spawner component; destroyed spawners compare equal to null under Unity and
        /// are pruned at each scan.
        /// </summary>
        private static readonly Dictionary<Component, SpawnerInfo> Spawners = new Dictionary<Component, SpawnerInfo>();

        // Its lamps only the once: every plane the game makes is lit a single time.
        private static readonly HashSet<int> LitGameParked = new HashSet<int>();

        /// <summary>
        /// Probe skips points within 130 m of these, and the helicopter spot keeps 150 m away from
        /// them.
        /// </summary>
        private static List<Vector3> _startLocations = new List<Vector3>();

        // Counts for the status line.
        public static int Live { get { return Airports.Sum(a => a.Spots.Count(s => s.Live != null)) + SlotSpots.Values.Count(s => s.Live != null); } }
        /// <summary>
        /// Every known spot, shown or not.
        /// </summary>
        public static int Found { get { return Airports.Sum(a => a.Spots.Count) + SlotSpots.Count; } }
        /// <summary>
        /// Game vehicles handled by LightGameParked since the last Clear, including ones that ended
        /// up unlit.
        /// </summary>
        public static int LitGame { get { return LitGameParked.Count; } }
        /// <summary>
        /// Returns a copy and empties the list, so each helicopter spot is handed out only once.
        /// </summary>
        public static List<Helipad> TakeHeliSpots() { var list = new List<Helipad>(HeliSpots); HeliSpots.Clear(); return list; }

        /// <summary>
        /// Live planes from both the probed and the game-slot spots, produced lazily as the caller
        /// iterates.
        /// </summary>
        public static IEnumerable<ParkedPlane> All
        {
            get
            {
                foreach (Spot s in Airports.SelectMany(a => a.Spots).Concat(SlotSpots.Values))
                    if (s.Live != null) yield return s.Live;
            }
        }

        /// <summary>
        /// Despawns first, while the spots still hold their live planes. Setting _runways to null
        /// makes the next Tick rebuild the airports from whatever list it receives.
        /// </summary>
        public static void Clear()
        {
            DespawnAll();
            Airports.Clear();
            HeliSpots.Clear();
            SlotSpots.Clear();
            Spawners.Clear();
            LitGameParked.Clear();
            _runways = null;
            _probing = false;
            Status = "";
        }

        /// <summary>
        /// Destroys the planes but keeps every spot, so Tick can show them again later without
        /// probing.
        /// </summary>
        public static void DespawnAll()
        {
            foreach (Spot s in Airports.SelectMany(a => a.Spots).Concat(SlotSpots.Values))
            {
                if (s.Live != null) UnityEngine.Object.Destroy(s.Live.gameObject);
                s.Live = null;
                s.Pending = false;
            }
        }

        /// <summary>
        /// The runway list the airports were built from, compared by reference rather than by
        /// contents.
        /// </summary>
        private static List<RunwayEnd> _runways;
        /// <summary>
        /// _nextTick holds Tick to once a second; _nextScan paces the spawner scan.
        /// </summary>
        private static float _nextTick, _nextScan;
        /// <summary>
        /// Shared across airports, so only one Probe coroutine runs at any time.
        /// </summary>
        private static bool _probing;

        /// <summary>
        /// The host runs the probe coroutines and the model requests. With parking disabled or no
        /// runways, the planes are removed but the spots are kept.
        /// </summary>
        public static void Tick(MonoBehaviour host, List<RunwayEnd> runways, List<Vector3> startLocations, bool enabled)
        {
            // The throttle is set before the try block, so a failing update is still retried only
            // a second later.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;
            try
            {
                if (!enabled || runways == null) { DespawnAll(); return; }

                // A new list instance rebuilds everything, even with identical contents, and loses
                // all probed spots; a list changed in place is not noticed.
                if (!ReferenceEquals(runways, _runways))
                {
                    Clear();
                    _runways = runways;
                    _startLocations = startLocations ?? new List<Vector3>();
                    foreach (IGrouping<string, RunwayEnd> g in runways.GroupBy(r => r.Airport))
                        Airports.Add(new Airport { Name = g.Key, Ends = g.ToList(), Military = MilitaryName.IsMatch(g.Key) });
                }

                Vector3 eye = Eye();
                // The setting is in kilometres. At 5 km, planes show within 5000 m, scans speed up
                // within 8000 m, and planes hide beyond 6500 m.
                float range = Plugin.ParkedRangeKm.Value * 1000f;
                bool pool = false;

                foreach (Airport a in Airports)
                {
                    // Horizontal distance to the airport's closest runway threshold.
                    float nearest = a.Ends.Min(e => Flat(e.Threshold - eye));
                    if (nearest < range + 3000f) pool = true;       // Scan sooner while we're on the way

                    if (nearest < range)
                    {
                        // The first tick in range only records the time; a probe starts once more
                        // than 4 s have passed and no other probe is running, so an airport merely
                        // flown past is never probed.
                        if (!a.Probed && !a.Probing && !_probing)
                        {
                            if (a.InRangeSince < 0f) a.InRangeSince = Time.time;
                            else if (Time.time - a.InRangeSince > 4f)
                                host.StartCoroutine(Probe(host, a));
                        }
                        // Show returns at once for spots that are already live, pending, taken
                        // over or without a model, so calling it every tick is cheap.
                        if (a.Probed) foreach (Spot s in a.Spots) Show(host, s);
                    }
                    else
                    {
                        a.InRangeSince = -1f;
                        // Between range and 1.3 times range nothing changes, which keeps planes
                        // from flickering at the boundary.
                        if (nearest > range * 1.3f)
                            foreach (Spot s in a.Spots) Hide(s);
                    }
                }

                if (Time.time >= _nextScan)
                {
                    // Every 15 s while any airport is within range plus 3 km, otherwise every 30
                    // s.
                    _nextScan = Time.time + (pool ? 15f : 30f);
                    ScanGameSpawners(host, eye, range);
                }

                // The game's parking spots: shown while near and empty, taken
                // out when far away or when the game has put its own plane
                // there. A spot whose transform is gone is dropped.
                foreach (KeyValuePair<Transform, Spot> kv in SlotSpots.ToList())
                {
                    // A destroyed target compares equal to null; removing it is allowed because
                    // the loop walks a copy.
                    if (kv.Key == null) { Hide(kv.Value); SlotSpots.Remove(kv.Key); continue; }
                    float away = Flat(kv.Value.Ground - eye);
                    // A child under the target means the game has parked its own vehicle there, so
                    // ours stays hidden.
                    if (away < range && kv.Key.childCount == 0) Show(host, kv.Value);
                    else if (away > range * 1.3f || kv.Key.childCount > 0) Hide(kv.Value);
                }
            }
            catch (Exception e)
            {
                // Caught so a single failure doesn't escape Tick; the next call a second later
                // tries again.
                Plugin.LogOnce("parked-tick", "Parked aircraft update failed: " + e);
            }
        }

        /// <summary>
        /// Camera positions are in scene space, so the offset is added to make them absolute; this
        /// returns Vector3.zero when there is neither a camera nor a local player.
        /// </summary>
        private static Vector3 Eye()
        {
            // The main camera in world coordinates; failing that, the local
            // player's position.
            Camera cam = Camera.main;
            GameWorld gw = GameWorld.Instance;
            if (cam != null && gw != null) return cam.transform.position + gw.FloatingOriginOffset;

            FlightScenePlayer me = FlightSceneScript.Instance?.LocalPlayer;
            if (me == null) return Vector3.zero;
            return me.GlobalPosition;
        }

        private static void Show(MonoBehaviour host, Spot s)
        {
            if (s.Live != null || s.Pending || s.Away || string.IsNullOrEmpty(s.Model)) return;

            // Set by Return: the spot stays empty while it lies within 3000 m and on screen, then
            // clears the flag and shows normally.
            if (s.WaitOutOfView)
            {
                if (InView(s.Ground, 3000f)) return;
                s.WaitOutOfView = false;   // Out of view at last, so it can pop in quietly
            }

            // Find the piece it stands on again if it's gone or inactive, so
            // it's put back on the right surface.
            if (s.Anchor == null || !s.Anchor.gameObject.activeInHierarchy)
            {
                // The hit must lie within 1 m of the saved height; otherwise the spot stays hidden
                // this tick and is tried again on the next.
                if (!Ground(s.Ground, out RaycastHit h)) return;
                if (GameWorld.Instance == null || Mathf.Abs(h.point.y + GameWorld.Instance.FloatingOriginOffset.y - s.Ground.y) > 1f) return;
                s.Anchor = h.collider.transform;
            }

            // Set before the request because the callback may come a frame or more later, after
            // further ticks.
            s.Pending = true;
            Models.Request(host, s.Model, t =>
            {
                s.Pending = false;
                // Checked again after the wait: the world may have unloaded, or a plane may
                // already stand here.
                if (t == null || s.Live != null || GameWorld.Instance == null) return;
                try
                {
                    if (s.Anchor == null) return;
                    // Colliders only when the setting is on and the game is single player; the
                    // lights are cleared when night lights are turned off.
                    s.Live = ParkedPlane.Create(t, s.Ground, s.Heading, s.Anchor,
                        Plugin.ParkedColliders.Value && Plugin.IsSinglePlayer, s.Seed,
                        Plugin.ParkedNightLights.Value ? s.Lights : 0, s.Airport);
                }
                catch (Exception e)
                {
                    Plugin.LogOnce("parked-create", "Couldn't place a parked aircraft: " + e);
                }
            });
        }

        /// <summary>
        /// Saves where the plane actually stands, wheels down, so it comes back there. Gear height
        /// counts as 0 when no template is loaded for the model.
        /// </summary>
        private static void Hide(Spot s)
        {
            if (s.Live != null)
            {
                s.Ground = s.Live.Absolute - Vector3.up * (WorldModels.Peek(s.Model)?.GearHeight ?? 0f);
                s.Heading = s.Live.Heading;
                UnityEngine.Object.Destroy(s.Live.gameObject);
            }
            s.Live = null;
        }

        // The parked spots near a point, for finding one to take over when
        // some other aircraft lands or passes.
        public static List<Spot> SpotsNear(Vector3 absolute, float radius)
        {
            // Includes hidden and taken-over spots, skips spots without a model, and measures only
            // horizontal distance.
            return Airports.SelectMany(a => a.Spots).Concat(SlotSpots.Values)
                .Where(s => s != null && !string.IsNullOrEmpty(s.Model) && Flat(s.Ground - absolute) < radius).ToList();
        }

        /// <summary>
        /// Hides the plane and marks the spot Away, so Show ignores it until Return.
        /// </summary>
        public static void TakeOver(Spot s)
        {
            if (s == null) return;
            Hide(s);
            s.Away = true;
            s.WaitOutOfView = false;
        }

        /// <summary>
        /// Ignores spots that aren't taken over; a returned spot waits until it is out of view
        /// before reappearing.
        /// </summary>
        public static void Return(Spot s)
        {
            if (s == null || !s.Away) return;
            s.Away = false;
            s.WaitOutOfView = true;   // It comes back once it's out of view
        }

        // Within the given distance of the camera and on screen (in front of
        // it, within the view plus a margin).
        private static bool InView(Vector3 absolute, float within)
        {
            Camera cam = Camera.main;
            GameWorld gw = GameWorld.Instance;
            if (cam == null || gw == null) return false;
            Vector3 scene = absolute - gw.FloatingOriginOffset;
            if (Vector3.Distance(scene, cam.transform.position) > within) return false;
            // z > 0 means in front of the camera; the viewport runs 0 to 1 across the screen,
            // widened by 0.15 on each side.
            Vector3 v = cam.WorldToViewportPoint(scene);
            return v.z > 0f && v.x > -0.15f && v.x < 1.15f && v.y > -0.15f && v.y < 1.15f;
        }

        // The game's own parked spots (Multiplayer/FlightObjects/RandomSpawnerScript
        // puts its planes under a parent and spreads them over transform targets),
        // found fresh each scan so spawners built later are picked up too.
        private static void ScanGameSpawners(MonoBehaviour host, Vector3 eye, float range)
        {
            GameWorld gw = GameWorld.Instance;
            if (gw == null) return;
            // Destroyed spawners compare equal to null and are dropped before the new search.
            foreach (Component dead in Spawners.Keys.Where(k => k == null).ToList()) Spawners.Remove(dead);

            // Inactive spawners are excluded and are picked up on a later scan once they are
            // active.
            foreach (RandomSpawnerScript spawner in UnityEngine.Object.FindObjectsByType<RandomSpawnerScript>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (spawner == null) continue;
                // Spawners without aircraft are cached as well, so their fields are never read
                // again.
                if (!Spawners.TryGetValue(spawner, out SpawnerInfo info))
                {
                    info = Inspect(spawner);
                    Spawners[spawner] = info;
                    if (info.Aircraft) Plugin.Verbose($"Parked aircraft: the game's parking spots '{spawner.name}' ({info.Targets?.Length ?? 0} spots, " +
                        $"models {string.Join(", ", info.Models)}).");
                }
                if (!info.Aircraft || info.Targets == null) continue;
                // A spawner may fill its slots a moment after it wakes, so new ones are given 12 s
                // first.
                if (Time.time - info.FirstSeen < 12f) continue;                              // Maybe not built yet
                // The extra 2 km lets slots be prepared before the camera reaches range.
                if (Flat(spawner.transform.position + gw.FloatingOriginOffset - eye) > range + 2000f) continue;

                // Light the ones the game already has out, and fill the empty
                // spots with our own.
                for (int i = 0; i < info.Targets.Length; i++)
                {
                    Transform target = info.Targets[i];
                    if (target == null) continue;
                    // An occupied slot is the game's own plane: it gets lamps, if that setting is
                    // on, and never one of ours.
                    if (target.childCount > 0) { if (Plugin.LightGameParked.Value) LightGameParked(host, target, i); continue; }
                    // A slot already holds its spot, which the loop in Tick shows and hides from
                    // here on.
                    if (SlotSpots.ContainsKey(target)) continue;

                    // Built from the spawner name, the slot index and the rounded absolute
                    // position, so a slot gets the same seed whenever it is found again.
                    int seed = Hash(spawner.name) ^ (i * 7919) ^ PlaceHash(spawner.transform.position);
                    // The uint cast keeps the index non-negative when the seed is negative.
                    string model = info.Models[(int)((uint)seed % (uint)info.Models.Count)];
                    // One of the spawner's random rotations, chosen by the seed and applied on top
                    // of the target's rotation; only the resulting yaw is kept.
                    Vector3 slotRot = info.Rotations != null && info.Rotations.Length > 0
                        ? info.Rotations[(int)((uint)seed % (uint)info.Rotations.Length)] : Vector3.zero;
                    float heading = (target.rotation * Quaternion.Euler(slotRot)).eulerAngles.y;
                    Vector3 ground = target.position + gw.FloatingOriginOffset;

                    Size dim = Dims(model);
                    // No ground collider is exempted here, so any non-terrain collider in the
                    // footprint rejects the slot; it isn't recorded and is tested again at the
                    // next scan.
                    if (!Clear(target.position, heading, dim, null)) continue;     // Something's in the way

                    // The spawner's name stands in as the airport name for these spots.
                    SlotSpots[target] = new Spot { Ground = ground, Heading = heading, Model = model, Anchor = target,
                        Seed = seed, Lights = PickLights(seed), Airport = spawner.name };
                }
            }
        }

        /// <summary>
        /// Reads the spawner's private fields through reflection. Models come from a
        /// ParkedCarScript vehicle list when the prefab has one, otherwise from the prefab's own
        /// name; a spawner without any known aircraft model is treated as cars or props.
        /// </summary>
        private static SpawnerInfo Inspect(RandomSpawnerScript spawner)
        {
            var info = new SpawnerInfo { FirstSeen = Time.time };
            try
            {
                GameObject[] prefabs = Field<GameObject[]>(spawner, "_prefabs");
                info.Targets = Field<Transform[]>(spawner, "_spawnTargets");
                info.Rotations = Field<Vector3[]>(spawner, "_randomRotations");
                // Without prefabs the info keeps Aircraft false, but the targets already read are
                // kept.
                if (prefabs == null) return info;

                foreach (GameObject p in prefabs.Where(p => p != null))
                {
                    bool named = AircraftName.IsMatch(p.name);
                    var parked = p.GetComponentInChildren<ParkedCarScript>(true);
                    VehicleListData list = parked != null ? Field<VehicleListData>(parked, "_vehicleListData") : null;
                    if (list?.vehicles != null)
                    {
                        foreach (VehicleListData.VehicleInfo v in list.vehicles)
                        {
                            if (v?.prefab == null) continue;
                            string id = WorldModels.Prefix + v.prefab.name.ToLowerInvariant();
                            // Only models that WorldModels knows are used, and the blimp and the
                            // hot air balloon are left out.
                            if (!WorldModels.IsKnown(id) || id == "world:blimp" || id == "world:hot air balloon") continue;
                            info.Aircraft = true;
                            if (!info.Models.Contains(id)) info.Models.Add(id);
                        }
                    }
                    else if (WorldModels.IsKnown(WorldModels.Prefix + p.name.ToLowerInvariant()))
                    {
                        info.Aircraft = true;
                        info.Models.Add(WorldModels.Prefix + p.name.ToLowerInvariant());
                    }
                    // The name-based fallback applies only while no model has been found from any
                    // prefab so far.
                    if (named && info.Models.Count == 0)
                    {
                        info.Aircraft = true;
                        string n = p.name.ToLowerInvariant();
                        // Picks a stock model by name: containing "heli" gives heli, "hercules"
                        // gives hercules, anything else cessna.
                        info.Models.Add(WorldModels.Prefix + (n.Contains("heli") ? "heli" : n.Contains("hercules") ? "hercules" : "cessna"));
                    }
                }
            }
            catch (Exception e) { Plugin.LogOnce("parked-inspect", "Couldn't read a game spawner: " + e.Message); }

            // Also covers a spawner that threw partway through reading.
            if (info.Models.Count == 0) info.Aircraft = false;   // Cars and props, not ours
            return info;
        }

        // A game parked plane's lamps, fixed to the plane itself. Each plane
        // the game makes is lit only once.
        private static void LightGameParked(MonoBehaviour host, Transform target, int index)
        {
            // Add returns false for a vehicle already seen, so each vehicle is considered once. It
            // is recorded even when its model turns out unknown or its lights roll 0, and then
            // stays unlit.
            VehicleInfoScript vehicle = target.GetComponentInChildren<VehicleInfoScript>(true);
            if (vehicle == null || !LitGameParked.Add(vehicle.GetInstanceID())) return;

            // Instantiated objects carry "(Clone)" in their names, which is removed before the
            // model lookup.
            string model = WorldModels.Prefix + Regex.Replace(vehicle.name, @"\(Clone\)", "").Trim().ToLowerInvariant();
            if (!WorldModels.IsKnown(model)) return;

            // Uses the target's name and a different multiplier from the slot seeds, so lighting
            // doesn't follow the model choice.
            int seed = Hash(target.name) ^ (index * 104729) ^ PlaceHash(target.position);
            int lights = PickLights(seed);
            if (lights == 0) return;                // The night's dark, not worth the model

            Models.Request(host, model, t =>
            {
                if (t == null || vehicle == null) return;
                try
                {
                    // The frame undoes the template's model rotation and pivot, so the template's
                    // lamp layout lines up with the game's own mesh.
                    Transform frame = new GameObject("AirTraffic Lights Frame").transform;
                    frame.SetParent(vehicle.transform, false);
                    Quaternion back = Quaternion.Inverse(t.ModelRotation);
                    frame.localRotation = back;
                    frame.localPosition = back * t.ModelPivot;
                    AirLights.Add(frame, frame, t.Layout, () => false, () => lights);
                }
                catch (Exception e) { Plugin.LogOnce("parked-game-lights", "Couldn't light a parked plane: " + e.Message); }
            });
        }

        /// <summary>
        /// A plane's footprint: Span across, Length along, Height up, used in metres by the
        /// clearance and spacing checks.
        /// </summary>
        private struct Size { public float Span, Length, Height; public Size(float s, float l, float h) { Span = s; Length = l; Height = h; } }

        /// <summary>
        /// Uses the loaded template's size when there is one, with helicopters at least 11 m
        /// across; otherwise fixed sizes by model name, and a small default for anything else.
        /// </summary>
        private static Size Dims(string model)
        {
            AirlinerTemplate t = WorldModels.Peek(model);
            if (t != null) return new Size(WorldModels.NameOf(model) == "heli" ? Mathf.Max(t.Span, 11f) : t.Span, t.Length, t.Height);

            switch (WorldModels.NameOf(model))
            {
                case "private": return new Size(19.5f, 22f, 6f);
                case "hercules": return new Size(40.5f, 30f, 12f);
                case "heli": return new Size(11f, 13f, 4f);
                case "cropplane": return new Size(13f, 9f, 3.5f);
            }
            return new Size(11.5f, 8.5f, 3f);
        }

        // Looks for aprons beside and beyond each runway end: a grid of points
        // alongside the runway, kept where it's clearly off the runway and away
        // from start locations, with level ground all around and free space for
        // the footprint. Then picks the best scored, at least 24 m apart.
        private static IEnumerator Probe(MonoBehaviour host, Airport a)
        {
            // Both flags are set before the first yield, so Tick starts no second probe meanwhile.
            a.Probing = true;
            _probing = true;
            yield return null;                  // Let a game frame through first
            var watch = System.Diagnostics.Stopwatch.StartNew();

            var candidates = new List<Candidate>();
            int rays = 0, tested = 0;
            GameWorld gw = GameWorld.Instance;
            // The grid work pauses for a frame whenever a slice runs past 1.5 ms.
            var budget = System.Diagnostics.Stopwatch.StartNew();
            // Every runway within 8 km of this airport's ends, including other airports' runways,
            // so candidates stay off all of them.
            List<RunwayEnd> near = _runways.Where(r => a.Ends.Any(e => Flat(r.Threshold - e.Threshold) < 8000f)).ToList();

            List<RunwayEnd> pinned = new List<RunwayEnd>();
            // One end per physical runway: an end is skipped when its reciprocal has already been
            // taken.
            foreach (RunwayEnd e in a.Ends) if (e.Reciprocal == null || !pinned.Contains(e.Reciprocal)) pinned.Add(e);
            Size cessna = Dims("world:cessna");
            Size large = Dims("world:private");
            Size huge = Dims("world:hercules");
            foreach (RunwayEnd end in pinned)
            {
                if (gw == null || GameWorld.Instance == null) break;
                // When the far end is unknown, the runway is taken to be 1200 m long.
                float length = end.FarEndKnown ? end.Length : 1200f;
                Vector3 fwd = end.Forward;
                // The horizontal perpendicular to the runway: a forward of (0,0,1) gives (1,0,0).
                Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
                // Ground heights sampled just inside each threshold, 100 m in or a tenth of the
                // length if shorter; refY is interpolated between them along the runway.
                float y0 = Plugin.GroundHeight(end.Threshold + fwd * Mathf.Min(100f, length * 0.1f), null, 60f, 200f) ?? end.Threshold.y;
                float y1 = end.Reciprocal == null ? y0
                    : Plugin.GroundHeight(end.Reciprocal.Threshold - fwd * Mathf.Min(100f, length * 0.1f), null, 60f, 200f) ?? end.Reciprocal.Threshold.y;

                // The grid runs 250 m before to 250 m past the runway in 30 m steps, at 13 lateral
                // offsets from 70 to 430 m on each side. A 1200 m runway gives 57 × 2 × 13 = 1482
                // points.
                for (float along = -250f; along <= length + 250f; along += 30f)
                    foreach (float side in new[] { 1f, -1f })
                    {
                        for (float lat = 70f; lat <= 430f; lat += 30f)
                        {
                            // After yielding, the world is checked again; if it's gone, the loops
                            // break out one level at a time.
                            if (budget.Elapsed.TotalMilliseconds > 1.5) { yield return null; budget.Restart(); gw = GameWorld.Instance; if (gw == null) break; }
                            tested++;
                            Vector3 p = end.Threshold + fwd * along + right * (side * lat);
                            // Past either end, the clamp holds refY at that end's height.
                            float refY = Mathf.Lerp(y0, y1, Mathf.Clamp01(along / Mathf.Max(1f, length)));

                            // Points within 60 m of any nearby runway's centre line, extended 450
                            // m past its ends, are skipped.
                            if (NearRunway(p, near, 60f)) continue;
                            if (_startLocations.Any(s => Flat(s - p) < 130f)) continue;   // Where a flight begins: already full

                            // The heading is a quarter turn from the runway heading, in opposite
                            // directions on the two sides.
                            float heading = Mathf.Repeat(end.Heading + (side > 0f ? -90f : 90f), 360f);
                            if (TryCandidate(p, refY, heading, cessna, out Candidate c, ref rays))
                            {
                                // Paved ones with room for a bigger plane too.
                                c.Large = c.Paved && TryCandidate(p, refY, heading, large, out _, ref rays);
                                candidates.Add(c);
                            }
                        }
                        if (gw == null) break;
                    }
            }

            // Pavement is the aprons; if there's barely any, open pasture does for a microlight.
            List<Candidate> paved = candidates.Where(c => c.Paved).ToList();
            // With fewer than 2 paved candidates, unpaved ones scoring at least 0.4 are allowed
            // too. Unpaved scores come only from buildings, so that means one within 120 m.
            List<Candidate> pool = paved.Count >= 2 ? paved : candidates.Where(c => c.Paved || c.Score >= 0.4f).ToList();

            // Best scored first, keeping them apart from each other.
            var keep = new List<Candidate>();
            int want = Plugin.ParkedPerAirport.Value;
            foreach (Candidate c in pool.OrderByDescending(c => c.Score))
            {
                if (keep.Count >= want) break;
                // Greedy by score: a candidate within 24 m of one already kept is skipped.
                if (!keep.Any(o => Flat(o.Ground - c.Ground) < 24f)) keep.Add(c);
            }

            int hash = Hash(a.Name);
            var spots = new List<Spot>();
            for (int i = 0; i < keep.Count; i++)
            {
                Candidate c = keep[i];
                // Derived from the airport name and the rank, so the same airport gets the same
                // models and lights on every probe.
                int seed = hash ^ (i * 7919);
                string model = PickModel(seed, c, a.Military, huge, ref rays);
                spots.Add(new Spot { Ground = c.Ground, Heading = c.Heading, Model = model, Anchor = c.Anchor, Seed = seed, Lights = PickLights(seed), Airport = a.Name });
            }

            // Now that the models are known, drop any that would overlap one
            // placed before it.
            for (int i = spots.Count - 1; i >= 0; i--)
            {
                Spot s = spots[i];
                float span = Dims(s.Model).Span * 0.5f + 4f;
                if (spots.Take(i).Any(o => Flat(o.Ground - s.Ground) < span + Dims(o.Model).Span * 0.5f)) spots.RemoveAt(i);
            }
            a.Spots.AddRange(spots);

            // One helicopter spot on the apron: a large paved candidate away
            // from the runways, the start locations and the parked planes.
            try
            {
                // A large paved candidate at least 100 m from any centre line, 150 m from start
                // locations, and half a span plus 25 m from every parked spot; the best scoring
                // one wins.
                List<Candidate> big = candidates.Where(c => c.Paved && c.Large
                        && !NearRunway(c.Ground, near, 100f)
                        && !_startLocations.Any(sl => Flat(sl - c.Ground) < 150f)
                        && !spots.Any(o => Flat(o.Ground - c.Ground) < Dims(o.Model).Span * 0.5f + 25f))
                    .OrderByDescending(c => c.Score).Take(1).ToList();
                if (big.Count == 1)
                    HeliSpots.Add(new Helipad { Label = a.Name + " apron", Position = big[0].Ground, Heading = big[0].Heading, Apron = true });
            }
            catch (Exception e) { Plugin.LogOnce("parked-heli-spot", "Couldn't pick a helicopter spot: " + e.Message); }

            // Probed stops any further probe of this airport, and clearing _probing lets the next
            // airport start.
            a.Probing = false;
            a.Probed = true;
            _probing = false;

            Status = $"{a.Name}: {spots.Count} parked spots";
            if (spots.Count > 0)
            {
                // RunwayDistance gives float.MaxValue when no runway covers the spot lengthwise,
                // which the message reports as "well away".
                float nearest = spots.Min(sp => RunwayDistance(sp.Ground, near));
                Plugin.Log.LogInfo($"Parked aircraft at {a.Name}: {spots.Count} spots, the closest " +
                    $"{(nearest < 1_000_000f ? $"{nearest:F0} m" : "well away")} from a runway centre line " +
                    $"({a.Ends.Count} runway ends known there: {string.Join(", ", a.Ends.Select(RunwayDb.Describe))}).");
            }
            Plugin.Verbose($"Parked aircraft at {a.Name}: {spots.Count} spots ({paved.Count} paved / {candidates.Count} usable of {tested} " +
                $"points, {rays} probes, {watch.Elapsed.TotalMilliseconds:F0} ms): " +
                string.Join(", ", spots.Select(s => Models.DisplayName(s.Model) + $" hdg {s.Heading:000}" +
                    (s.Lights != 0 ? (s.Lights & GlowMask.Beacons) != 0 ? " (beacon)" : " (cabin lit)" : ""))));
        }

        /// <summary>
        /// Seeded, so the same spot always gets the same model; NextDouble is drawn before Next,
        /// and that order is part of the result.
        /// </summary>
        private static string PickModel(int seed, Candidate c, bool military, Size huge, ref int rays)
        {
            var rng = new System.Random(seed);
            double roll = rng.NextDouble();
            // At military airports, a large candidate becomes a Hercules 30% of the time, but only
            // if the Hercules footprint passes the checks again.
            if (military && c.Large && roll < 0.30 && TryCandidate(c.Ground + Vector3.up * 0.01f, c.Ground.y, c.Heading, huge, out _, ref rays))
                return "world:hercules";

            var pool = Models.Parse(Plugin.ParkedModels.Value).Where(Models.Available).ToList();
            if (pool.Count == 0) pool.Add("world:cessna");
            // Candidates without room for a big plane keep only models under 15 m span, falling
            // back to the cessna.
            if (!c.Large) pool = pool.Where(m => Dims(m).Span < 15f).ToList();
            if (pool.Count == 0) pool.Add("world:cessna");
            return pool[rng.Next(pool.Count)];
        }

        // Ground directly under a world point: the nearest hit that is
        // neither traffic nor a craft.
        private static bool Ground(Vector3 absolute, out RaycastHit best)
        {
            // The ray starts 40 m above the point and reaches 80 m down, so it finds surfaces
            // within 40 m either way; the closest hit is the highest one.
            best = default(RaycastHit);
            GameWorld gw = GameWorld.Instance;
            if (gw == null) return false;
            Vector3 origin = new Vector3(absolute.x, absolute.y + 40f, absolute.z) - gw.FloatingOriginOffset;
            int n = Physics.RaycastNonAlloc(origin, Vector3.down, GroundHits, 80f, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit[] hits = GroundHits;
            // More hits than the buffer holds: take them all.
            if (n >= GroundHits.Length) { hits = Physics.RaycastAll(origin, Vector3.down, 80f, ~0, QueryTriggerInteraction.Ignore); n = hits.Length; }
            float nearest = float.MaxValue;
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                // Traffic and any collider under an AircraftScript are skipped, so planes aren't
                // taken for ground.
                if (h.collider == null || PathFlyer.IsTraffic(h.collider)) continue;
                if (h.collider.GetComponentInParent<AircraftScript>() != null) continue;
                if (h.distance < nearest) { nearest = h.distance; best = h; any = true; }
            }
            return any;
        }

        /// <summary>
        /// Accepts a point when the centre hit lies within 3.5 m of refY, at least 7 of 8 rays
        /// around it find the same kind of surface within 0.8 m, and the footprint is free. A
        /// cessna-sized footprint of 11.5 by 8.5 m probes at 5.75 + 12 = 17.75 m out.
        /// </summary>
        private static bool TryCandidate(Vector3 p, float refY, float heading, Size size, out Candidate c, ref int rays)
        {
            c = default(Candidate);
            GameWorld gw = GameWorld.Instance;
            if (gw == null) return false;
            Vector3 off = gw.FloatingOriginOffset;

            rays++;
            if (!Ground(new Vector3(p.x, refY, p.z), out RaycastHit hit)) return false;
            float y = hit.point.y + off.y;
            if (Mathf.Abs(y - refY) > 3.5f) return false;
            bool paved = !IsTerrain(hit.collider);

            float reach = Mathf.Max(size.Span, size.Length) * 0.5f + 12f;
            int ok = 0;
            for (int i = 0; i < 8; i++)
            {
                rays++;
                Vector2 d = FlightPath.Dir(i * 45f + heading);
                // IsTerrain(r) != paved holds when the ring hit and the centre hit are the same
                // kind, both terrain or both built.
                if (Ground(new Vector3(p.x + d.x * reach, y, p.z + d.y * reach), out RaycastHit r)
                    && Mathf.Abs(r.point.y + off.y - y) <= 0.8f && IsTerrain(r.collider) != paved) ok++;
            }
            if (ok < 7) return false;                       // Slope, edge, or water

            Vector3 frameGround = new Vector3(p.x, y, p.z) - off;
            if (!Clear(frameGround, heading, size, hit.collider)) return false;

            // Ground is absolute; frameGround is the same point in scene space for the physics
            // queries.
            c = new Candidate { Ground = new Vector3(p.x, y, p.z), Heading = heading, Anchor = hit.collider.transform, Paved = paved };

            // Score: pavement, plus how close a sizable building stands within
            // 200 m. Traffic doesn't count.
            int n = Physics.OverlapSphereNonAlloc(frameGround + Vector3.up * 12f, 200f, Hits, ~0, QueryTriggerInteraction.Ignore);
            float nearP = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider b = Hits[i];
                if (b == null || IsTerrain(b) || b == hit.collider) continue;
                if (PathFlyer.IsTraffic(b)) continue;
                Bounds bo = b.bounds;
                // Counts only bodies at least 6 m tall with at least 150 m² of footprint and no
                // side over 600 m.
                if (bo.size.y < 6f || bo.size.x * bo.size.z < 150f || bo.size.x > 600f || bo.size.z > 600f) continue;
                nearP = Mathf.Min(nearP, Mathf.Sqrt(bo.SqrDistance(frameGround)));
            }

            // A paved point with a building 50 m away scores 1 + (1 − 50/200) = 1.75; pavement
            // outweighs buildings.
            c.Score = (paved ? 1f : 0f) + (nearP < 200f ? 1f - nearP / 200f : 0f);
            return true;
        }

        /// <summary>
        /// Shared buffers for the overlap and raycast queries; each use reads them before the next
        /// query refills them.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        private static readonly RaycastHit[] GroundHits = new RaycastHit[48];

        /// <summary>
        /// A probe point that passed TryCandidate; Large is filled in by Probe afterwards.
        /// </summary>
        private struct Candidate
        {
            public Vector3 Ground;
            public float Heading, Score;
            public Transform Anchor;
            public bool Paved, Large;
        }

        // Everything the footprint touches is the ground itself or empty: a
        // hangar wall or a barriers pile turns the candidate away.
        private static bool Clear(Vector3 frameGround, float heading, Size size, Collider ground)
        {
            // The box gets 2.5 m of margin on each side and sits 0.7 m above the ground. A cessna
            // gives half extents of 8.25, 2.5 and 6.75 m, centred 3.2 m up; terrain and the given
            // ground collider are ignored.
            Quaternion q = Quaternion.Euler(0f, heading, 0f);
            Vector3 half = new Vector3(size.Span * 0.5f + 2.5f, size.Height * 0.5f + 1f, size.Length * 0.5f + 2.5f);
            int n = Physics.OverlapBoxNonAlloc(frameGround + Vector3.up * (half.y + 0.7f), half, Hits, q, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i];
                if (c == null || c == ground) continue;
                if (!IsTerrain(c)) return false;
            }
            return true;
        }

        /// <summary>
        /// along and across are the point's distances along and off the runway's centre line,
        /// measured horizontally. The runway counts from 450 m before its threshold to 450 m past
        /// its end, which is at least 1500 m when the far end is unknown.
        /// </summary>
        private static bool NearRunway(Vector3 p, List<RunwayEnd> runways, float margin)
        {
            foreach (RunwayEnd e in runways)
            {
                Vector3 d = e.Forward;
                Vector3 rel = p - e.Threshold;
                float along = rel.x * d.x + rel.z * d.z;
                float across = Mathf.Abs(rel.x * d.z - rel.z * d.x);
                float end = e.FarEndKnown ? e.Length : Mathf.Max(e.Length, 1500f);
                if (along > -450f && along < end + 450f && across < margin) return true;
            }
            return false;
        }

        /// <summary>
        /// Same window as NearRunway; returns float.MaxValue when no runway covers the point.
        /// </summary>
        private static float RunwayDistance(Vector3 p, List<RunwayEnd> runways)
        {
            float best = float.MaxValue;
            foreach (RunwayEnd e in runways)
            {
                Vector3 d = e.Forward;
                Vector3 rel = p - e.Threshold;
                float along = rel.x * d.x + rel.z * d.z;
                float end = e.FarEndKnown ? e.Length : Mathf.Max(e.Length, 1500f);
                if (along > -450f && along < end + 450f)
                    best = Mathf.Min(best, Mathf.Abs(rel.x * d.z - rel.z * d.x));
            }
            return best;
        }

        // Most parked planes are dark; a share have lit windows, and a smaller
        // share lit windows and a beacon. Derived from the spot's seed, so it
        // is the same on every visit.
        private static int PickLights(int seed)
        {
            // The product is taken in long, cut to 32 bits and then reduced mod 100: rolls 0–7
            // give windows and a beacon (8%), 8–29 windows only (22%), and the rest stay dark.
            int roll = (int)((uint)(seed * 2654435761L) % 100u);
            if (roll < 8) return GlowMask.Windows | GlowMask.Beacons;
            if (roll < 30) return GlowMask.Windows;
            return 0;
        }

        // Whether a collider is the terrain itself rather than a built piece.
        private static bool IsTerrain(Collider c) { return c != null && c.GetType().Name == "TerrainCollider"; }

        /// <summary>
        /// Matched against prefab names, for aircraft the spawner's vehicle lists don't reveal.
        /// </summary>
        private static readonly Regex AircraftName = new Regex("plane|heli|hercules|aircraft|cessna|jet", RegexOptions.IgnoreCase);
        /// <summary>
        /// Airports whose names match count as military, which allows the Hercules.
        /// </summary>
        private static readonly Regex MilitaryName = new Regex("station|base|afb|military|avalanche|yeager", RegexOptions.IgnoreCase);

        /// <summary>
        /// The last argument is passed to Reflect.Get along with the object and field name.
        /// </summary>
        private static T Field<T>(object o, string field) where T : class
        {
            return Reflect.Get<T>(o, field, "using the game's empty parking spots");
        }

        /// <summary>
        /// The absolute x and z, rounded to whole metres, so a place hashes the same wherever the
        /// floating origin is.
        /// </summary>
        private static int PlaceHash(Vector3 frame)
        {
            GameWorld gw = GameWorld.Instance;
            Vector3 abs = gw != null ? frame + gw.FloatingOriginOffset : frame;
            return Hash(string.Format("{0},{1}", Mathf.RoundToInt(abs.x), Mathf.RoundToInt(abs.z)));
        }

        /// <summary>
        /// A fixed multiply-by-31 string hash, wrapping on overflow; the result depends only on the
        /// characters, and null hashes like the empty string, to 23.
        /// </summary>
        private static int Hash(string s)
        {
            unchecked
            {
                int h = 23;
                for (int i = 0; i < (s ?? "").Length; i++) h = h * 31 + s[i];
                return h;
            }
        }

        /// <summary>
        /// Horizontal length, with height ignored.
        /// </summary>
        private static float Flat(Vector3 v) { return new Vector2(v.x, v.z).magnitude; }

        // The last probe's result, for the status line.
        public static string Status { get; private set; } = "";
    }
}
