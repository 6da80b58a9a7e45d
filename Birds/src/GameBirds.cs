/*
 * Tracks the game's circling and line bird spawners through Harmony hooks on their Start and
 * OnDestroy, and can suppress their birds by skipping their Update while hiding is on. Patch must
 * run first: it binds the private-field accessors, and if any binding fails, no hooks are
 * installed and hiding, prefab lookup and thermal reads are all disabled. The spawner lists feed
 * SetHidden, FindBirdPrefab and ThermalsNear. Rescan picks up spawners already running, and Prune
 * drops destroyed ones. ThermalsNear caches each circle spawner's settings in Sites and refreshes
 * its strength at most every 5 seconds.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.Environment.Animals;
using Assets.Scripts.Environment.Wind;
using HarmonyLib;
using UnityEngine;

namespace Birds;

/// <summary>
/// What the game itself has put in the world: its circling "thermal" flocks and its straight
/// line flocks, and every thermal already going. Keeps a list of the game's spawners, can hide
/// their birds by skipping the spawners' own Update, finds the game's bird prefab, and reads
/// the thermals the game already has.
/// </summary>
internal static class GameBirds
{
    /// <summary>
    /// Spawners known so far, filled by the Start postfixes and by Rescan; Contains checks keep
    /// each spawner in a list at most once.
    /// </summary>
    private static readonly List<BirdSpawnerCircle> Circles = new List<BirdSpawnerCircle>();
    private static readonly List<BirdSpawnerLines> Lines = new List<BirdSpawnerLines>();
    /// <summary>
    /// Spawners whose Update was skipped while hiding; SetHidden restores only these when hiding is
    /// switched off.
    /// </summary>
    private static readonly HashSet<MonoBehaviour> Hidden = new HashSet<MonoBehaviour>();
    private static bool _hide;
    /// <summary>
    /// Cleared when any accessor fails to bind; SetHidden then forces showing, and FindBirdPrefab
    /// and ThermalsNear return nothing.
    /// </summary>
    private static bool _fieldsOk = true;

    // ---- private fields, by reflection ----
    private static AccessTools.FieldRef<BirdSpawnerCircle, Transform> _circleContainer;
    private static AccessTools.FieldRef<BirdSpawnerCircle, GameObject> _circleBird;
    private static AccessTools.FieldRef<BirdSpawnerCircle, float> _circleFraction;
    private static AccessTools.FieldRef<BirdSpawnerLines, Transform> _linesContainer;
    private static AccessTools.FieldRef<BirdSpawnerLines, GameObject> _linesBird;
    private static AccessTools.FieldRef<BirdSpawnerLines, bool> _linesActive;

    /// <summary>
    /// These counts can include destroyed spawners until the OnDestroy hooks or Prune remove them.
    /// </summary>
    public static int SpawnerCount => Circles.Count + Lines.Count;
    /// <summary>
    /// Every circle spawner counts as a thermal here, whether or not its wind is currently strong
    /// enough for birds.
    /// </summary>
    public static int ThermalCount => Circles.Count;

    public static void Patch(Harmony harmony)
    {
        try
        {
            // A field that no longer exists under this name makes FieldRefAccess throw, which
            // lands in the catch below.
            _circleContainer = AccessTools.FieldRefAccess<BirdSpawnerCircle, Transform>("_birdContainer");
            _circleBird = AccessTools.FieldRefAccess<BirdSpawnerCircle, GameObject>("_birdObject");
            _circleFraction = AccessTools.FieldRefAccess<BirdSpawnerCircle, float>("_currentWindFraction");
            _linesContainer = AccessTools.FieldRefAccess<BirdSpawnerLines, Transform>("_birdContainer");
            _linesBird = AccessTools.FieldRefAccess<BirdSpawnerLines, GameObject>("_birdObject");
            _linesActive = AccessTools.FieldRefAccess<BirdSpawnerLines, bool>("_active");
        }
        catch (Exception e)
        {
            _fieldsOk = false;
            Plugin.Log.LogWarning("The game's bird spawners have changed (" + e.Message + "); Replace Game Birds won't work.");
            // Returns before patching because every hook reads these accessors, so without them no
            // hook is installed.
            return;
        }

        // Start is hooked as a postfix, so a spawner is listed after its own Start has run. Update
        // and OnDestroy are prefixes, and the Update prefix can return false to skip the game's
        // Update.
        PatchOne(harmony, typeof(BirdSpawnerCircle), "Start", null, nameof(CircleStarted));
        PatchOne(harmony, typeof(BirdSpawnerCircle), "Update", nameof(CircleUpdate), null);
        PatchOne(harmony, typeof(BirdSpawnerCircle), "OnDestroy", nameof(CircleDestroyed), null);
        PatchOne(harmony, typeof(BirdSpawnerLines), "Start", null, nameof(LinesStarted));
        PatchOne(harmony, typeof(BirdSpawnerLines), "Update", nameof(LinesUpdate), null);
        PatchOne(harmony, typeof(BirdSpawnerLines), "OnDestroy", nameof(LinesDestroyed), null);
    }

    /// <summary>
    /// Each method is patched on its own, so a missing or failing method loses only that one hook.
    /// </summary>
    private static void PatchOne(Harmony harmony, Type type, string method, string prefix = null, string postfix = null)
    {
        try
        {
            var target = AccessTools.Method(type, method);
            if (target == null)
            {
                Plugin.Log.LogWarning(type.Name + "." + method + " not found; not patched.");
                return;
            }
            harmony.Patch(target,
                prefix == null ? null : new HarmonyMethod(typeof(GameBirds), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(GameBirds), postfix));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't patch " + type.Name + "." + method + ": " + e.Message);
        }
    }

    // ------------------------------------------------------------------ books

    private static void CircleStarted(BirdSpawnerCircle __instance)
    {
        try
        {
            // The Contains check matters because Rescan may already have listed this spawner.
            if (__instance != null && !Circles.Contains(__instance))
            {
                Circles.Add(__instance);
            }
        }
        catch (Exception e)
        {
            Plugin.LogOnce("circle-start", "Bird spawner hook failed: " + e.Message);
        }
    }

    private static void LinesStarted(BirdSpawnerLines __instance)
    {
        try
        {
            if (__instance != null && !Lines.Contains(__instance))
            {
                Lines.Add(__instance);
            }
        }
        catch (Exception e)
        {
            Plugin.LogOnce("lines-start", "Bird spawner hook failed: " + e.Message);
        }
    }

    private static void CircleDestroyed(BirdSpawnerCircle __instance)
    {
        // The spawner is dropped from the known list, the hidden set and the thermal cache alike,
        // so no stale entry outlives it.
        Circles.Remove(__instance);
        Hidden.Remove(__instance);
        Sites.Remove(__instance);
    }

    private static void LinesDestroyed(BirdSpawnerLines __instance)
    {
        Lines.Remove(__instance);
        Hidden.Remove(__instance);
    }

    // ---- Update: while hiding, the spawner's birds stay switched off and its Update is skipped ----

    private static bool CircleUpdate(BirdSpawnerCircle __instance)
    {
        // Returning true lets the game's Update run as usual; the false at the end skips it for
        // this frame.
        if (!_hide) return true;
        try
        {
            var container = _circleContainer(__instance);
            // The whole bird container is switched off, and only when it is still active, so later
            // frames make no repeat SetActive calls.
            if (container != null && container.gameObject.activeSelf) container.gameObject.SetActive(false);
            Hidden.Add(__instance);
        }
        catch (Exception e)
        {
            Plugin.LogOnce("circle-hide", "Couldn't hide the game's thermal birds: " + e.Message);
            // On failure it returns true, so the game's own Update still runs.
            return true;
        }
        return false;
    }

    private static bool LinesUpdate(BirdSpawnerLines __instance)
    {
        if (!_hide) return true;
        try
        {
            var container = _linesContainer(__instance);
            if (container != null && container.gameObject.activeSelf) container.gameObject.SetActive(false);
            Hidden.Add(__instance);
        }
        catch (Exception e)
        {
            Plugin.LogOnce("lines-hide", "Couldn't hide the game's birds: " + e.Message);
            return true;
        }
        return false;
    }

    /// <summary>
    /// When the fields failed to bind, hide is forced to false, so hiding can never switch on.
    /// Turning hiding on only sets the flag, and the Update prefixes hide each spawner on its next
    /// frame. Turning it off reactivates the containers recorded in Hidden.
    /// </summary>
    public static void SetHidden(bool hide)
    {
        if (!_fieldsOk) hide = false;
        if (hide == _hide) return;
        _hide = hide;
        if (hide) return;

        foreach (var entry in Hidden)
        {
            try
            {
                if (entry == null) continue;
                if (entry is BirdSpawnerCircle circle)
                {
                    var container = _circleContainer(circle);
                    // A circle's birds come back only if its current wind fraction is above zero;
                    // a fraction of 0 leaves them off.
                    if (container != null) container.gameObject.SetActive(_circleFraction(circle) > 0f);
                }
                else if (entry is BirdSpawnerLines line)
                {
                    var container = _linesContainer(line);
                    // A line spawner's birds come back only if its own _active flag is set.
                    if (container != null) container.gameObject.SetActive(_linesActive(line));
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("restore", "Couldn't restore the game's birds: " + e.Message);
            }
        }
        // Cleared after the loop, so entries that failed to restore are dropped too.
        Hidden.Clear();
    }

    /// <summary>
    /// Only active objects are found, so an inactive spawner is listed only once its Start hook
    /// fires.
    /// </summary>
    public static void Rescan()
    {
        try
        {
            foreach (var c in UnityEngine.Object.FindObjectsByType<BirdSpawnerCircle>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (!Circles.Contains(c)) Circles.Add(c);
            }
            foreach (var l in UnityEngine.Object.FindObjectsByType<BirdSpawnerLines>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (!Lines.Contains(l)) Lines.Add(l);
            }
        }
        catch (Exception e)
        {
            Plugin.LogOnce("rescan", "Couldn't look for the game's bird spawners: " + e.Message);
        }
    }

    public static void Prune()
    {
        // Unity's == treats destroyed objects as null, so this drops spawners destroyed without
        // their OnDestroy hook running.
        Circles.RemoveAll(c => c == null);
        Lines.RemoveAll(l => l == null);
        Hidden.RemoveWhere(h => h == null);
        // Keys are gathered first because a Dictionary can't be changed while its Keys are being
        // enumerated.
        var gone = new List<BirdSpawnerCircle>();
        foreach (var key in Sites.Keys) if (key == null) gone.Add(key);
        foreach (var g in gone) Sites.Remove(g);
    }

    // ------------------------------------------------------------------ the game's bird

    /// <summary>The game's own bird prefab: taken from a line spawner, else from the line
    /// spawner prefab in the game's resources, else from a thermal spawner.</summary>
    public static GameObject FindBirdPrefab(out string source)
    {
        source = null;
        if (!_fieldsOk) return null;
        try
        {
            // Preference order is live line spawners, then the line spawner prefab, then thermal
            // spawners. source names whichever one supplied the bird, or stays null if none did.
            foreach (var l in Lines)
            {
                if (l == null) continue;
                var b = _linesBird(l);
                if (b != null) { source = "line spawner"; return b; }
            }
            var prefab = Resources.Load<GameObject>("prefabs/birdspawnerlines");
            var ls = prefab != null ? prefab.GetComponent<BirdSpawnerLines>() : null;
            if (ls != null)
            {
                var b = _linesBird(ls);
                if (b != null) { source = "prefabs/birdspawnerlines"; return b; }
            }
            foreach (var c in Circles)
            {
                if (c == null) continue;
                var b = _circleBird(c);
                if (b != null) { source = "thermal spawner"; return b; }
            }
        }
        catch (Exception e)
        {
            Plugin.LogOnce("prefab", "Couldn't read the game's bird prefab: " + e.Message);
        }
        return null;
    }

    // ------------------------------------------------------------------ thermals the game already has

    /// <summary>The game's bookkeeping of one of its own thermals.</summary>
    internal sealed class ThermalSite
    {
        public BirdSpawnerCircle Spawner;
        public WindZoneVolume Thermal;
        /// <summary>
        /// The anchor is stored in absolute space because ThermalsNear compares it with an absolute
        /// point.
        /// </summary>
        public Vector3 Anchor;                    // absolute space
        public float Radius, Bottom, Top, Speed, Ascent, FractionMin, FractionMax;
        public int Count;
        public bool AlwaysActive;
        /// <summary>
        /// Fraction is the cached strength in 0..1. NextQuery is the Time.time of the next refresh,
        /// and since it starts at 0 the first call always refreshes.
        /// </summary>
        public float Fraction;
        public float NextQuery;
    }

    /// <summary>
    /// A null value marks a spawner whose read failed. ThermalsNear then skips it without retrying
    /// until Clear empties the cache.
    /// </summary>
    private static readonly Dictionary<BirdSpawnerCircle, ThermalSite> Sites = new Dictionary<BirdSpawnerCircle, ThermalSite>();

    /// <summary>The game's thermals within range of a point, with how strong each is
    /// right now (cheap: range first, the wind check at most every 5 s per thermal).</summary>
    public static void ThermalsNear(Vector3 absolute, float range, List<ThermalSite> into)
    {
        // into is cleared first, so the caller can reuse one list between calls.
        into.Clear();
        if (!_fieldsOk) return;
        float now = Time.time;
        foreach (var spawner in Circles)
        {
            // Inactive or disabled spawners are skipped, but their cached site is kept.
            if (spawner == null || !spawner.isActiveAndEnabled) continue;
            try
            {
                // MakeSite runs once per spawner, and its result, even null, is cached.
                if (!Sites.TryGetValue(spawner, out var site)) { site = MakeSite(spawner); Sites[spawner] = site; }
                if (site == null) continue;
                // Distance is horizontal only and compared squared. For example, range 100 admits
                // a site 60 east and 80 north, because 3600 + 6400 = 10000.
                var d = new Vector2(site.Anchor.x - absolute.x, site.Anchor.z - absolute.z);
                if (d.sqrMagnitude > range * range) continue;

                // Sites out of range are not refreshed, so they keep their last fraction until
                // they come back into range.
                if (now >= site.NextQuery)
                {
                    site.NextQuery = now + 5f;
                    if (site.AlwaysActive)
                    {
                        site.Fraction = 1f;
                    }
                    else if (site.Thermal != null)
                    {
                        // InverseLerp maps the strength between min and max onto 0..1. For
                        // example, min 0.2, max 0.6 and strength 0.4 give 0.5.
                        site.Fraction = Mathf.Clamp01(Mathf.InverseLerp(site.FractionMin, site.FractionMax,
                            site.Thermal.GetStrength()));
                    }
                    else
                    {
                        site.Fraction = 0f;
                    }
                }
                into.Add(site);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("thermal", "Couldn't read a thermal: " + e.Message);
                // Storing null makes later calls skip this spawner at the site == null check
                // instead of retrying it.
                Sites[spawner] = null;
            }
        }
    }

    private static ThermalSite MakeSite(BirdSpawnerCircle c)
    {
        var t = Traverse.Create(c);
        var s = new ThermalSite
        {
            Spawner = c,
            Thermal = c.GetComponent<WindZoneVolume>(),
            Anchor = t.Field("_anchorPosition").GetValue<Vector3>(),
            Radius = t.Field("_flightRadius").GetValue<float>(),
            Bottom = t.Field("_heightBottom").GetValue<float>(),
            Top = t.Field("_heightTop").GetValue<float>(),
            Speed = t.Field("_flightSpeed").GetValue<float>(),
            Ascent = t.Field("_ascentRate").GetValue<float>(),
            Count = t.Field("_spawnCount").GetValue<int>(),
            AlwaysActive = t.Field("_alwaysActive").GetValue<bool>(),
            FractionMin = t.Field("_verticalWindFractionMin").GetValue<float>(),
            FractionMax = t.Field("_verticalWindFractionMax").GetValue<float>(),
        };
        // No anchor set: use the spawner's own place, in absolute space.
        if (s.Anchor == Vector3.zero)
        {
            var w = GameWorld.Instance;
            // Stored positions are absolute minus the floating-origin offset, so adding the offset
            // back gives the absolute position.
            s.Anchor = c.transform.position + (w != null ? w.FloatingOriginOffset : Vector3.zero);
        }
        // Fallbacks: a band that is empty or upside down becomes 50 tall above its bottom, and a
        // radius under 10 becomes 60.
        if (s.Top <= s.Bottom) s.Top = s.Bottom + 50f;
        if (s.Radius < 10f) s.Radius = 60f;
        return s;
    }

    /// <summary>
    /// Only Sites is emptied; the spawner lists and the hidden set remain. Sites, including failed
    /// ones, are rebuilt on the next ThermalsNear.
    /// </summary>
    public static void Clear()
    {
        Sites.Clear();
    }
}
