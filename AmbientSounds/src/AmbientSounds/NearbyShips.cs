using System;
using System.Collections.Generic;
using System.Reflection;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Sea;
using BepInEx;
using Valdaren.Shared;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace AmbientSounds {
// Ships on the water near the listener, the game's own and those of the Sea Traffic mod, and
// which of them sounds its horn.
internal class NearbyShips
{
    public const float SmallBoat = 60f;
    private const float CheckInterval = 0.5f;           // scan for ships this often
    private const float GameScanInterval = 30f;         // look for the game's own carriers / destroyers
    private const float SeaTrafficRetry = 15f;          // keep trying to find the mod until it's installed
    private const float Hysteresis = 1.15f;             // how far past its range a ship has to go to count as left

    private float _nextCheck;
    private float _nextGameScan;
    private float _globalCooldownUntil;
    private int _pass;

    // The Sea Traffic mod's ships, read by reflection (the DLL itself is not referenced at
    // build time - it lands in whatever the pilot has installed). Looked up from CollectSeaTraffic,
    // and retried until it turns up.
    internal class Ship
    {
        public Component Key;
        public Transform Transform;                   // the hull
        public string Name;
        public float Length;                          // hull length, metres - sets the horn range
        public bool Docked;
        public Component SeaTraffic;                  // its SeaTraffic.Ship, while Sea Traffic drives this one
        public SinkableShipScript Sinkable;           // the game's own sink handling (carriers, destroyers)

        public bool Inside;                           // close enough to be "in range"
        public bool Pending;                          // inside the range, wants to call out
        public float PendingAt;
        public float CooldownUntil;                   // this ship has its own cooldown
        public float Distance;
        public int Seen;                              // last scan pass it still existed in
        // The hull's centre is usually well below the waterline; the sound comes up through the funnels.
        public Vector3 HornOffset => Vector3.up * Mathf.Clamp(Length * 0.12f, 3f, 40f);
    }

    private readonly Dictionary<Component, Ship> _ships = new Dictionary<Component, Ship>();
    private readonly List<Transform> _gameShips = new List<Transform>();
    private readonly HashSet<Transform> _scanSeen = new HashSet<Transform>();
    private readonly List<Component> _gone = new List<Component>();

    private static Type _stType;                      // SeaTraffic.Ship, once found
    private static FieldInfo _stAll;                  // its static list of every living ship
    private static FieldInfo _stLength;               // the hull length it works out from the model's mesh
    private static PropertyInfo _stName, _stModel, _stShape, _stDocked, _stSinking;
    private static float _stNextTry;
    public int InRange { get; private set; }          // ships currently close enough to sound off
    public Ship Nearest { get; private set; }
    public int Tracked => _ships.Count;
    public static bool SeaTrafficFound => _stAll != null;

    public void Reset()
    {
        _ships.Clear();
        _gameShips.Clear();        // the game's scene doesn't survive a map change
        _nextCheck = _nextGameScan = 0f;
        _globalCooldownUntil = 0f;
        InRange = 0;
        Nearest = null;
    }

    // How close a ship has to be before it sounds its horn (m). Scales with the hull, so a big
    // ship is heard from further away than a small boat.
    public static float Range(float length) => Mathf.Lerp(600f, 1500f, Mathf.InverseLerp(20f, 300f, length));

    // Returns the ship to sound this pass, or null. Each ship has its own cooldown and only one
    // sounds at a time. The closest ship to the listener inside its own range is the one that sounds.
    public Ship Update(float now, Vector3 listener, float chance)
    {
        // The scan cadence runs on unscaled time, while pending times and cooldowns use the
        // caller's now.
        if (Time.unscaledTime < _nextCheck)
        {
            return null;
        }
        _nextCheck = Time.unscaledTime + CheckInterval;

        // The pass number goes up before collecting: every ship found this pass is stamped with
        // it, and the sweep below drops any record whose stamp lags behind.
        _pass++;
        CollectSeaTraffic();
        CollectGameShips();

        // Drop the ones that have gone.
        _gone.Clear();
        foreach (KeyValuePair<Component, Ship> entry in _ships)
        {
            // A Unity component that has been destroyed compares equal to null, so a despawned
            // ship is dropped even while its key is still in the dictionary.
            if (entry.Key == null || entry.Value.Transform == null || entry.Value.Seen != _pass)
            {
                _gone.Add(entry.Key);
            }
        }
        // Removal waits until the loop is done, since changing a dictionary while enumerating it
        // throws.
        foreach (Component key in _gone)
        {
            _ships.Remove(key);
        }

        Ship playing = null;
        InRange = 0;
        Nearest = null;
        foreach (Ship ship in _ships.Values)
        {
            // Distance is taken from the horn point above the hull, not from the hull's centre.
            ship.Distance = Vector3.Distance(ship.Transform.position + ship.HornOffset, listener);
            // For example, a hull of 20 m or less gets 600 m, one of 300 m or more gets 1500 m,
            // and one of 160 m gets 1050 m.
            float range = Range(ship.Length);
            bool sinking = IsSinking(ship);
            // The ship nearest the listener stays "Nearest" while it's actually in range, whether or
            // not it happens to be the one sounding.
            if (ship.Distance < range)
            {
                InRange++;
                if (Nearest == null || ship.Distance < Nearest.Distance)
                {
                    Nearest = ship;
                }
            }

            if (!ship.Inside)
            {
                // Arriving within range is the chance point - once per visit, not per scan.
                if (ship.Distance < range)
                {
                    ship.Inside = true;
                    // A ship that is sinking or still cooling down is still marked inside, so it
                    // gets no new chance until it leaves and comes back. A docked ship has half
                    // the chance.
                    if (!sinking && now >= ship.CooldownUntil && UnityEngine.Random.value < chance * (ship.Docked ? 0.5f : 1f))
                    {
                        ship.Pending = true;
                        // The horn sounds 1 to 8 s after arrival, not on the scan that rolled it.
                        ship.PendingAt = now + UnityEngine.Random.Range(1f, 8f);
                    }
                }
            }
            else if (ship.Distance > range * Hysteresis)
            {
                // A ship only counts as gone past its range times 1.15, e.g. 690 m for a 600 m
                // range, so a ship idling on the edge doesn't roll again on every scan.
                ship.Inside = false;
                ship.Pending = false;
            }

            // Wrecks don't sound their horn.
            if (sinking)
            {
                ship.Pending = false;
            }

            // The global cooldown doesn't cancel a pending call. The ship keeps waiting and can
            // sound on a later pass while it is still inside.
            if (ship.Pending && now >= ship.PendingAt && now >= _globalCooldownUntil)
            {
                // Only the closest due ship sounds. The others stay pending and sound after the
                // global cooldown, if still inside.
                if (playing == null || ship.Distance < playing.Distance)
                {
                    playing = ship;
                }
            }
        }

        if (playing != null)
        {
            playing.Pending = false;
            // The ship rests 150 to 300 s, and every ship rests 18 to 25 s.
            playing.CooldownUntil = now + UnityEngine.Random.Range(150f, 300f);
            _globalCooldownUntil = now + UnityEngine.Random.Range(18f, 25f);
        }
        return playing;
    }

    // Whether the ship is going down, by the game's own sink handling or Sea Traffic's flag.
    private static bool IsSinking(Ship ship)
    {
        try
        {
            if (ship.Sinkable != null && ship.Sinkable.Sinking)
            {
                return true;
            }
            return ship.SeaTraffic != null && _stSinking?.GetValue(ship.SeaTraffic) is bool b && b;
        }
        catch (Exception)
        {
            // A failed read counts as not sinking, so the ship keeps its horn.
            return false;
        }
    }

    private static void ResolveSeaTraffic()
    {
        // The lookup is static, so once found it holds for every instance and across Reset.
        if (_stAll != null || Time.unscaledTime < _stNextTry)
        {
            return;
        }
        _stNextTry = Time.unscaledTime + SeaTrafficRetry;
        try
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("jalteria.sp2.seatraffic"))
            {
                // When the plugin isn't loaded at all, the next look waits 120 s instead of 15.
                _stNextTry = Time.unscaledTime + 120f;
                return;
            }
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || !StringComparer.Ordinal.Equals(asm.GetName().Name, "SeaTraffic"))
                {
                    continue;
                }
                Type t = asm.GetType("SeaTraffic.Ship", false);
                FieldInfo f = t?.GetField("All", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // The field has to be an IList, since CollectSeaTraffic casts it to one.
                if (f == null || !typeof(System.Collections.IList).IsAssignableFrom(f.FieldType))
                {
                    continue;
                }
                _stType = t;
                _stName = t.GetProperty("DisplayName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _stModel = t.GetProperty("Model", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _stShape = t.GetProperty("Shape", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Length is a field on the Shape property's type, not on the ship.
                _stLength = _stShape?.PropertyType.GetField("Length", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _stDocked = t.GetProperty("Docked", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _stSinking = t.GetProperty("Sinking", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // This is set last because it is the "found" flag. If anything above throws, it
                // stays null and the lookup is tried again.
                _stAll = f;
                Plugin.Log.LogInfo("Found the Sea Traffic mod: its ships can sound their horns nearby.");
                break;
            }
        }
        catch (Exception ex)
        {
            Plugin.LogOnce("seatraffic", "Couldn't look for Sea Traffic: " + ex.Message);
        }
    }

    private void CollectSeaTraffic()
    {
        ResolveSeaTraffic();
        if (_stAll == null)
        {
            return;
        }
        try
        {
            if (!(_stAll.GetValue(null) is System.Collections.IList all))
            {
                return;
            }
            for (int i = 0; i < all.Count; i++)
            {
                // The mod's list can hold ships that Unity has already destroyed.
                if (!(all[i] is Component c) || c == null)
                {
                    continue;
                }
                // Name, length and docked state are read once, when a ship's record is created.
                if (!_ships.TryGetValue(c, out Ship ship))
                {
                    ship = SeaTrafficShip(c);
                    _ships[c] = ship;
                }
                ship.Seen = _pass;
            }
        }
        catch (Exception ex)
        {
            Plugin.LogOnce("seatraffic-read", "Couldn't read Sea Traffic's ships: " + ex.Message);
        }
    }

    private static Ship SeaTrafficShip(Component c)
    {
        string name = null, model = null;
        float shapeLength = 0f;
        bool docked = false;
        try
        {
            name = _stName?.GetValue(c) as string;
            model = _stModel?.GetValue(c) as string;
            object s = _stShape?.GetValue(c);
            if (s != null && _stLength?.GetValue(s) is float len)
            {
                shapeLength = len;
            }
            docked = _stDocked?.GetValue(c) is bool b && b;
        }
        catch (Exception ex)
        {
            Plugin.LogOnce("seatraffic-ship", "Couldn't read a Sea Traffic ship: " + ex.Message);
        }

        // Sea Traffic can leave the model at unit scale and fit it into the hull, in which case the
        // Shape's Length is a flat one metre - so measure the model the ship was built around.
        float length = shapeLength;
        // A length of 1 m or less, or one that couldn't be read, is replaced by the measured
        // model, or 100 m if there is no mesh.
        if (length <= 1f)
        {
            length = MeasureLength(c.transform, 100f);
        }

        // The name falls back to the model, then to "Ship". For example, name "Aurora" with model
        // "Ferry" gives "Aurora (Ferry)".
        string display = string.IsNullOrEmpty(name) ? (string.IsNullOrEmpty(model) ? "Ship" : model) : name;
        if (!string.IsNullOrEmpty(model) && !display.Contains(model))
        {
            display += " (" + model + ")";
        }
        return new Ship
        {
            Key = c,
            Transform = c.transform,
            Name = display,
            Length = Mathf.Clamp(length, 5f, 400f),
            Docked = docked,
            SeaTraffic = c
        };
    }

    private void CollectGameShips()
    {
        // The scene is searched every 30 s. Between searches the cached hulls keep their records
        // alive, and a ship that spawns in between is picked up at the next search.
        if (Time.unscaledTime >= _nextGameScan)
        {
            _nextGameScan = Time.unscaledTime + GameScanInterval;
            _gameShips.Clear();
            _scanSeen.Clear();
            try
            {
                // The three vehicle types the game itself puts on the water, with a hand-made guess
                // at their length (used only if there's no model to measure).
                foreach (SinkableShipScript s in UnityEngine.Object.FindObjectsByType<SinkableShipScript>(FindObjectsSortMode.None))
                {
                    AddGameShip(s, null);
                }
                foreach (AircraftCarrierScript s in UnityEngine.Object.FindObjectsByType<AircraftCarrierScript>(FindObjectsSortMode.None))
                {
                    AddGameShip(s, "Aircraft Carrier");
                }
                foreach (DestroyerScript s in UnityEngine.Object.FindObjectsByType<DestroyerScript>(FindObjectsSortMode.None))
                {
                    AddGameShip(s, "Destroyer");
                }
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("gameships", "Couldn't look for the game's ships: " + ex.Message);
            }
        }
        // The scene's ships don't have a life outside the scene, so each one's record is refreshed
        // on every pass rather than built once.
        foreach (Transform t in _gameShips)
        {
            if (t != null && _ships.TryGetValue(t, out Ship ship))
            {
                ship.Seen = _pass;
            }
        }
    }

    private void AddGameShip(Component script, string kind)
    {
        if (script == null)
        {
            return;
        }
        // A ship is keyed by the nearest Rigidbody above the script, so several scripts on one
        // hull share one record.
        Rigidbody body = script.GetComponentInParent<Rigidbody>();
        Transform t = body != null ? body.transform : script.transform;
        // Each hull is handled once per search, by whichever of the three loops reaches it first.
        if (!_scanSeen.Add(t))
        {
            return;
        }
        if (_ships.TryGetValue(t, out Ship known))
        {
            _gameShips.Add(t);
            if (kind != null && known.Name != kind)
            {
                known.Name = kind;
            }
            return;
        }
        if (_stType != null && t.GetComponentInParent(_stType) != null)
        {
            return; // a hull Sea Traffic drives, tagged with its own name - leave it to that one
        }
        _gameShips.Add(t);
        // If the script isn't the sink handler itself, one is looked for on the hull's children.
        SinkableShipScript sink = script as SinkableShipScript ?? t.GetComponentInChildren<SinkableShipScript>();
        // The fallback is 330 m for a carrier, 150 m for a destroyer and 120 m otherwise, used
        // only when measuring fails.
        float fallback = kind == "Aircraft Carrier" ? 330f : kind == "Destroyer" ? 150f : 120f;
        _ships[t] = new Ship
        {
            Key = t,
            Transform = t,
            Name = kind ?? CleanName(t.name),
            Length = Mathf.Clamp(MeasureLength(t, fallback), 10f, 400f),
            Sinkable = sink
        };
    }

    private static string CleanName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "Ship";
        }
        // Unity appends "(Clone)" to instantiated objects. A name that is only that falls back to
        // "Ship".
        name = name.Replace("(Clone)", "").Trim();
        return name.Length > 0 ? name : "Ship";
    }

    // longest horizontal side of everything drawn under the hull, or the fallback if there's
    // no mesh to measure
    private static float MeasureLength(Transform root, float fallback)
    {
        try
        {
            bool any = false;
            // The box starts from the first renderer rather than the default, which would stretch
            // it out to the world origin.
            Bounds b = default;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled)
                {
                    continue;
                }
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer))
                {
                    continue; // particles, trails and lights don't make the ship any longer
                }
                if (any)
                {
                    b.Encapsulate(r.bounds);
                }
                else
                {
                    b = r.bounds;
                    any = true;
                }
            }
            if (!any)
            {
                return fallback;
            }
            float l = Mathf.Max(b.size.x, b.size.z);
            // Measuring 3 m or less counts as nothing to measure.
            return l > 3f ? l : fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }
}
}
