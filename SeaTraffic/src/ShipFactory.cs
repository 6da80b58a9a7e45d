using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeaTraffic;

/// <summary>
/// Accepts the stock sea prefab and turns it into a harmless scene ship.
///
/// Loaded models are instantiated whole into an inactive template once, and game components are
/// removed from that template in dependency order. Every ship of that model is then a copy of the
/// stripped template. Procedural ships are built on the spot.
/// </summary>
static class ShipFactory
{
    /// <summary>
    /// Ship models live under this folder in the current game build, so plain names are qualified.
    /// </summary>
    public const string SeaPrefabFolder = "Flight/WorldObjects/Vehicles/Sea/";

    public const string CargoModel     = "Cargo";
    public const string PatrolModel    = "PatrolBoat";
    public const string TugModel       = "Tug";
    public const string SailboatModel  = "Sailboat";
    public const string SpeedboatModel = "Speedboat";
    public const string JetSkiModel    = "JetSki";
    public const string FishingModel   = "FishingBoat";
    public const string FerryModel     = "Ferry";
    public const string YachtModel     = "Yacht";

    /// <summary>
    /// Bow wake borrowed from a larger carrier of this hull form (scaled to the target hull,
    /// then given the target ship's own wave height and speed).
    /// </summary>
    private const string WakeSource = "CarrierLarge";

    /// <summary>Inactive parent of all templates and freshly built ships.</summary>
    private static GameObject _staging;
    /// <summary>A pure wake system (its own root, nothing else on it), stripped once.</summary>
    private static GameObject _wakeTemplate;
    private static bool _loggedWakeInputs;

    /// <summary>Ship models we build on the spot rather than load.</summary>
    private static readonly string[] ProceduralModels =
        { CargoModel, PatrolModel, TugModel, SailboatModel, SpeedboatModel, JetSkiModel, FishingModel, FerryModel };

    /// <summary>
    /// Model names compare case-insensitively everywhere, matching the dictionaries below.
    /// </summary>
    public static bool IsProcedural(string model)
        => ProceduralModels.Any(m => m.Equals(model, StringComparison.OrdinalIgnoreCase));

    /// <summary>Loaded prefabs, pending loads and models known to be absent, by model name.</summary>
    private static readonly Dictionary<string, GameObject> Loaded =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, ResourceRequest> Loading =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Missing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An inactive stripped copy of each ship model, made ONCE. Every instance of that model is
    /// then a copy of this copy, so no ship has components destroyed on it after it is made.
    /// </summary>
    private static readonly Dictionary<string, ModelTemplate> Templates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A name containing '/' is taken as a full resource path.
    /// </summary>
    private static string PathOf(string model)
        => model.Contains("/") ? model : SeaPrefabFolder + model;

    /// <summary>True once <paramref name="model"/> is loaded (or known to be absent). Non-blocking.</summary>
    public static bool Ready(string model, out bool missing)
    {
        missing = false;
        // Procedural models are always ready and never missing.
        if (IsProcedural(model)) return true; // we build these on the spot
        if (Loaded.TryGetValue(model, out var got))
        {
            // Unloading scenes destroys loaded assets. Such stale references can remain in the
            // cache and must be retired instead of instantiated.
            if (got != null) return true;
            // After the stale entry is retired, execution falls through and a fresh LoadAsync
            // starts. Loading no longer holds this model, because finished loads are removed from
            // it.
            Loaded.Remove(model);
        }
        if (Missing.Contains(model)) { missing = true; return false; }

        if (Loading.TryGetValue(model, out var req))
        {
            if (!req.isDone) return false;
            Loading.Remove(model);
            var go = req.asset as GameObject;
            // This compares the C# reference only. A loaded asset that is later destroyed is
            // caught by the stale check above on a later call.
            if ((object)go != null) { Loaded[model] = go; return true; }
            Missing.Add(model);
            Plugin.Log.LogWarning($"Ship model '{PathOf(model)}' isn't in this version of SP2; skipping it.");
            missing = true;
            return false;
        }
        // The request is polled by later calls. An exception marks the model missing for good,
        // with no retry.
        try { Loading[model] = Resources.LoadAsync<GameObject>(PathOf(model)); }
        catch (Exception e) { Missing.Add(model); Plugin.Log.LogWarning($"Couldn't load ship model '{model}': {e.Message}"); missing = true; }
        return false;
    }

    /// <summary>True once the wake source model is loaded.</summary>
    public static bool WakeReady() => Ready(WakeSource, out _);

    /// <summary>
    /// Called when the current scene's assets are about to be unloaded. Templates are references
    /// to scene objects, so they are dropped rather than kept across scenes.
    /// </summary>
    public static void ClearScene()
    {
        // Destroy is deferred, so the field is cleared as well. The next Staging access then
        // builds a new inactive parent instead of reusing the dying one.
        if (_staging != null) UnityEngine.Object.Destroy(_staging);
        _staging = null;
        // Every template lived under staging, so the whole cache goes with it. Loaded keeps its
        // entries, and stale ones are dropped by Ready.
        Templates.Clear();
        _wakeTemplate = null;
    }

    /// <summary>The inactive stripped copy of a ship model, built once per model.</summary>
    private static ModelTemplate TemplateOf(string model, GameObject prefab)
    {
        // A cached template whose instance was destroyed is rebuilt rather than copied.
        if (Templates.TryGetValue(model, out var t) && t.Instance != null) return t;

        var holder = new GameObject(model + " template");
        holder.transform.SetParent(Staging, false);
        // Staging is inactive, so the copy is inactive in the hierarchy and its game scripts get
        // no Awake or OnEnable before Strip removes them.
        var instance = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
        // Same vertical alignment Create applies, so a copy and a rebuilt ship sit identically.
        instance.transform.localPosition = new Vector3(0f, prefab.transform.localPosition.y, 0f);
        instance.transform.localRotation = prefab.transform.localRotation;

        // The wake is described from the unstripped instance, so Describe still sees every
        // component the model was loaded with.
        var template = new ModelTemplate { Instance = instance, Wake = WakeDriver.Describe(instance) };
        Strip(instance, model);
        Templates[model] = template;
        return template;
    }

    private sealed class ModelTemplate
    {
        public GameObject Instance;
        public WakeDriver.WakeBlueprint Wake;
    }

    private static Transform Staging
    {
        get
        {
            if (_staging == null)
            {
                _staging = new GameObject("SeaTraffic_Staging");
                // Everything parented here stays inactive in the hierarchy, so nothing under it
                // runs until a ship is moved out.
                _staging.SetActive(false);
            }
            return _staging.transform;
        }
    }

    /// <param name="cargoScale">Length multiplier for procedural cargo ships (ignored for loaded models).</param>
    /// <param name="wakeScale">Wake length multiplier; 0 or negative derives one from the hull.</param>
    /// <param name="wakeWaveHeight">Wave height handed to the wake; 0 removes its waves.</param>
    /// <param name="wakeWaveSpeed">Wave speed handed to the wake.</param>
    public static Ship? Create(string model, string displayName, System.Random random,
        bool withWake = true, float cargoScale = -1f, float wakeScale = -1f,
        float wakeWaveHeight = -1f, float wakeWaveSpeed = -1f)
    {
        GameObject root;
        ShipShape shape;
        WakeDriver? wake = null;
        List<LightPoint>? lights = null;

        if (model.Equals(SailboatModel, StringComparison.OrdinalIgnoreCase))
        { root = ProceduralShips.BuildSailboat(Staging, random, out shape, out lights); }
        else if (model.Equals(SpeedboatModel, StringComparison.OrdinalIgnoreCase))
        { root = ProceduralShips.BuildSpeedboat(Staging, random, out shape, out lights); }
        else if (model.Equals(JetSkiModel, StringComparison.OrdinalIgnoreCase))
        { root = ProceduralShips.BuildJetSki(Staging, random, out shape, out lights); }
        else if (model.Equals(FishingModel, StringComparison.OrdinalIgnoreCase))
        { root = ProceduralShips.BuildFishingBoat(Staging, random, out shape, out lights); }
        else if (model.Equals(FerryModel, StringComparison.OrdinalIgnoreCase))
        { root = ProceduralShips.BuildFerry(Staging, random, out shape, out lights); }
        else if (model.Equals(CargoModel, StringComparison.OrdinalIgnoreCase))
        {
            // Any cargoScale of 0 or below falls back to the configured scale.
            var scale = cargoScale > 0f ? cargoScale : Plugin.CargoShipScale.Value;
            root = ProceduralShips.BuildCargoShip(Staging, random, scale, out shape);
        }
        else if (model.Equals(PatrolModel, StringComparison.OrdinalIgnoreCase))
        { root = ProceduralShips.BuildPatrolBoat(Staging, random, out shape); }
        else if (model.Equals(TugModel, StringComparison.OrdinalIgnoreCase))
        { root = ProceduralShips.BuildTug(Staging, random, out shape); }
        else
        {
            // Returns null until Ready has reported this model loaded.
            if (!Loaded.TryGetValue(model, out var prefab) || prefab == null) return null;

            // Copy of the already-stripped template, never of the raw prefab.
            root = new GameObject(model);
            root.transform.SetParent(Staging, false);
            var template = TemplateOf(model, prefab);
            var instance = UnityEngine.Object.Instantiate(template.Instance, root.transform, false);
            instance.name = prefab.name + "(Clone)";
            instance.transform.localPosition = new Vector3(0f, prefab.transform.localPosition.y, 0f);
            instance.transform.localRotation = prefab.transform.localRotation;
            wake = withWake
                ? WakeDriver.Realize(template.Wake, instance)
                : null; // without a wake, silence the model's own wake emitters
            // Emitters are silenced on the copy only. The template keeps them for ships that want
            // a wake.
            if (!withWake) DropWake(instance);

            // Sized from the hull's visible meshes.
            shape = Measure(root);
        }

        root.name = "SeaTraffic " + displayName;

        // Kinematic and gravity-free: the ship is moved by code, not by physics.
        var rb = root.GetComponent<Rigidbody>();
        // Unity allows only one Rigidbody per object, so an existing one is reused rather than a
        // second one added.
        if (rb == null) rb = root.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        // The ship is moved by code, so interpolation smooths its motion between physics steps.
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.constraints = RigidbodyConstraints.None;

        // Bow wake. Procedural ships and models without a usable wake of their own get a
        // copy of the donor model's wake.
        if (withWake && Plugin.Wakes.Value)
        {
            // If the clone fails, the model's own wake, even an empty one, is kept.
            if (wake == null || wake.Empty)
                wake = CloneWake(root, shape, wakeScale, wakeWaveHeight, wakeWaveSpeed) ?? wake;
        }

        var ship = root.AddComponent<Ship>();
        ship.Model = model;
        ship.LightPlan = lights;
        ship.Setup(displayName, shape, baseY: 0f, wake: wake);
        return ship;
    }

    /// <summary>Silences a model's own particle and Crest wake inputs.</summary>
    private static void DropWake(GameObject instance)
    {
        foreach (var ps in instance.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (ps == null) continue;
            var em = ps.emission;
            em.enabled = false;
            var main = ps.main;
            main.playOnAwake = false;
            var pr = ps.GetComponent<ParticleSystemRenderer>();
            if (pr != null) pr.enabled = false;
        }
        foreach (var li in instance.GetComponentsInChildren<WaveHarmonic.Crest.LodInput>(true))
            if (li != null) li.enabled = false;
    }

    /// <summary>Cargo hull length for a spawn seed, without building it (list sorting).</summary>
    public static float CargoLengthForSeed(int seed)
    {
        var r = new System.Random(seed);
        // The result is 150 to 230 in steps of 10. A draw of 0.3125 gives 175, then 17.5, which
        // Mathf.Round takes to the even 18, so the length is 180.
        return Mathf.Round((150f + (float)r.NextDouble() * 80f) / 10f) * 10f;
    }

    // ------------------------------------------------------------------
    //  Stripping
    // ------------------------------------------------------------------

    /// <summary>True for components that stay on a stripped model.</summary>
    private static bool Keep(Component c)
    {
        switch (c)
        {
            // A missing script shows up as null and has nothing to remove.
            case null: return true;
            case Transform:        return true;
            case Rigidbody:        return false;
            case WheelCollider:    return false;
            case Joint:            return false;
            case AudioSource:      return false;    // we add our own
        }
        if (c is MonoBehaviour mb)
        {
            var t = mb.GetType();
            // Crest inputs and the game's Crest input configuration are what make the wake.
            if (typeof(WaveHarmonic.Crest.LodInput).IsAssignableFrom(t)) return true;
            // This is matched by full name, so a renamed or moved type would no longer match and
            // would be stripped.
            if (t.FullName == "Assets.Scripts.Environment.Water.CrestInputConfigurationScript") return true;
            var ns = t.Namespace ?? "";
            if (ns.StartsWith("UnityEngine")) return true;  // Unity's own scripts
            return false;                           // game scripts: unknown side-effects
        }
        return true;
    }

    /// <summary>From RequireComponent attributes, declared on the dependent type.</summary>
    private static readonly Dictionary<Type, Type[]> Requirements = new();

    private static Type[] RequiredBy(Type type)
    {
        if (!Requirements.TryGetValue(type, out var req))
        {
            // This is inherited too, with empty slots of each RequireComponent dropped. The result
            // is cached per type, since every component of every strip asks again.
            req = type.GetCustomAttributes(typeof(RequireComponent), true)
                .Cast<RequireComponent>()
                .SelectMany(rc => new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                .Where(t => t != null)
                .ToArray();
            Requirements[type] = req;
        }
        return req;
    }

    /// <summary>True if another component on the same object requires this one.</summary>
    private static bool RequiredByOthers(Component c)
    {
        var ownType = c.GetType();
        foreach (var other in c.GetComponents<Component>())
        {
            if (other == null || other == c) continue;
            var need = RequiredBy(other.GetType());
            // IsAssignableFrom lets a requirement on a base type, such as Collider, protect every
            // derived component.
            if (need.Length > 0 && need.Any(n => n.IsAssignableFrom(ownType))) return true;
        }
        return false;
    }

    /// <summary>
    /// Child objects deactivated by name: they bring scripts and zones a scenery ship doesn't need.
    /// </summary>
    private static readonly string[] DisableByName =
    {
        "SmokeDamage", "Discoverable", "EndZone", "ShelteredZone",
    };

    // Labels whose strip result has already been logged.
    private static readonly HashSet<string> LoggedStrip = new();

    /// <summary>
    /// Removes every component <see cref="Keep"/> rejects, in dependency order. The component
    /// array is snapshotted first, and whatever can't be removed is left disabled.
    /// </summary>
    public static void Strip(GameObject root, string label)
    {
        var all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var t = all[i];
            if (t == root.transform) continue;
            // This is a case-insensitive substring match. Components under a deactivated child are
            // still collected and stripped below.
            if (DisableByName.Any(n => t.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                t.gameObject.SetActive(false);
        }

        // Fixed snapshot for this strip.
        var comps = root.GetComponentsInChildren<Component>(true)
            .Where(c => c != null && !Keep(c))
            .ToList();

        // Repeat until a pass destroys nothing: a component is destroyed only once nothing
        // else on its object requires it.
        int removed = 0;
        // At most 12 passes. Each pass either destroys something or ends the loop, so a dependency
        // chain deeper than that is left to the disabling step below.
        for (int pass = 0; pass < 12 && comps.Count > 0; pass++)
        {
            bool any = false;
            // This iterates a copy because comps shrinks inside the loop.
            foreach (var c in comps.ToList())
            {
                if (c == null) { comps.Remove(c); continue; }
                if (!RequiredByOthers(c))
                {
                    // DestroyImmediate, not Destroy, so the next RequiredByOthers check in this
                    // same pass already sees the component gone. A deferred destroy would leave
                    // every dependency in place until the frame ends, and nothing behind a
                    // dependent would ever be freed.
                    UnityEngine.Object.DestroyImmediate(c);
                    comps.Remove(c);
                    removed++;
                    any = true;
                }
            }
            if (!any) break;
        }

        // Disable whatever is still required by something else.
        foreach (var c in comps.Where(c => c != null))
        {
            // Colliders are not Behaviours and pass Keep, so only Behaviours and Rigidbodies need
            // handling here.
            if (c is Behaviour b) b.enabled = false;
            else if (c is Rigidbody r) r.isKinematic = true;
        }

        // Logs only the first strip of each label.
        if (LoggedStrip.Add(label))
            Plugin.Detail($"Prepared ship model '{label}': removed {removed} game components"
                + (comps.Count(c => c) > 0 ? $", {comps.Count(c => c)} left disabled." : "."));
    }

    /// <summary>True if every ancestor up to <paramref name="root"/> is active.</summary>
    private static bool ActiveUnder(Transform t, Transform root)
    {
        while (t != null && t != root)
        {
            // This uses activeSelf because the whole tree sits under the inactive staging object,
            // where activeInHierarchy would be false for every mesh. The root's own state is never
            // checked.
            if (!t.gameObject.activeSelf) return false;
            t = t.parent;
        }
        return true;
    }

    /// <summary>
    /// Hull dimensions in local space, from the active rendered meshes (wake, zone, shadow and
    /// impostor objects ignored).
    /// </summary>
    public static ShipShape Measure(GameObject root)
    {
        var local = root.transform.worldToLocalMatrix;
        var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        // This starts inverted, so if no mesh is measured, min.x stays above max.x and the
        // fallback below is used.
        var max = -min;
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = mf.sharedMesh;
            if (mesh == null) continue;
            if (!ActiveUnder(mf.transform, root.transform)) continue;
            if (mf.GetComponent<Renderer>() == null) continue;

            bool helper = false;
            // "Wake" must match exactly, while the other names match as case-sensitive substrings.
            // The root's own name is never tested.
            for (var p = mf.transform; p != null && p != root.transform; p = p.parent)
                if (p.name == "Wake" || p.name.Contains("Zone") || p.name.Contains("Shadow") || p.name.Contains("Impostor"))
                { helper = true; break; }
            if (helper) continue;

            // This maps mesh space to world space and then into root space, so child offsets,
            // rotations and scales count toward the hull size.
            var fromLocal = local * mf.transform.localToWorldMatrix;
            var b = mesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // The three low bits of i pick the sign on each axis. For example, i = 5 gives the
                // corner (+x, -y, +z).
                var corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = fromLocal.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        }

        if (min.x > max.x)
            return new ShipShape { Length = 100f, Beam = 15f, BowZ = 50f, SternZ = -50f, BottomY = -5f, TopY = 20f };

        return new ShipShape
        {
            Length = max.z - min.z,
            Beam = max.x - min.x,
            BowZ = max.z, SternZ = min.z,
            BottomY = min.y, TopY = max.y,
        };
    }

    // ------------------------------------------------------------------
    //  Wake
    // ------------------------------------------------------------------

    /// <summary>
    /// Put a bow wake on the ship by cloning the wake system off the donor model.
    /// The donor's "Wake" child is stripped once into a template; each ship gets a copy of it,
    /// scaled to the hull and placed relative to the stern.
    /// </summary>
    private static WakeDriver? CloneWake(GameObject ship, ShipShape shape, float wakeScale,
        float waveHeight, float waveSpeed)
    {
        try
        {
            if (!Loaded.TryGetValue(WakeSource, out var donorPrefab) || donorPrefab == null) return null;
            var donor = donorPrefab.transform.Find("Wake");
            if (donor == null) return null;

            // The wake package is self-contained, so it is stripped once on its own and every
            // ship gets a copy of that copy.
            if (_wakeTemplate == null)
            {
                // Instantiated under the inactive staging object, so the donor's scripts never
                // start before Strip.
                _wakeTemplate = UnityEngine.Object.Instantiate(donor.gameObject, Staging, false);
                Strip(_wakeTemplate, "wake");
            }
            var clone = UnityEngine.Object.Instantiate(_wakeTemplate, Staging, false);
            clone.name = donor.gameObject.name + "(Clone)";
            LogWakeInputs(clone);

            // A hull length of 177 gives a scale of 0.5, and 100 gives 0.2825. Short hulls stop at
            // 0.12, so a 20 m hull gets 0.12 rather than 0.0565. An explicit wakeScale may go as
            // low as 0.02.
            float scale = wakeScale > 0f ? Mathf.Clamp(wakeScale, 0.02f, 2.6f) : Mathf.Clamp(shape.Length / 354f, 0.12f, 2.6f);
            // A wave height of zero means no waves at all.
            if (waveHeight == 0f)
                DropWaves(clone);

            clone.transform.SetParent(ship.transform, false);
            // While the scale is unclamped, 177 * scale equals Length / 2. A 100 m hull from z -50
            // to 50 then places the wake at z = 0.
            clone.transform.localPosition = new Vector3(0f, 0f, shape.SternZ + 177f * scale);
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one * scale;

            return WakeDriver.FromClone(clone, donorPrefab, scale, waveHeight, waveSpeed);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't add a wake: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Removes the wake's wave inputs, and hides their renderers unless another input of this
    /// wake still uses them.
    /// </summary>
    private static void DropWaves(GameObject wake)
    {
        foreach (var lod in wake.GetComponentsInChildren<WaveHarmonic.Crest.AnimatedWavesLodInput>(true))
        {
            if (lod == null) continue;
            // The renderer is read before the input is destroyed, because it can't be asked
            // afterwards.
            var renderer = lod.GetData<WaveHarmonic.Crest.RendererLodInputData>()?.Renderer;
            UnityEngine.Object.DestroyImmediate(lod);
            if (renderer == null) continue;
            // This runs after DestroyImmediate, so the input just removed no longer counts as a
            // user of the renderer.
            bool reused = wake.GetComponentsInChildren<WaveHarmonic.Crest.LodInput>(true)
                .Any(other => other != null && other.GetData<WaveHarmonic.Crest.RendererLodInputData>()?.Renderer == renderer);
            if (!reused)
                renderer.enabled = false;
        }
    }

    /// <summary>What the donor's wake reads, and what the driver gets to set.</summary>
    private static void LogWakeInputs(GameObject wake)
    {
        // The flag is static and ClearScene never resets it, so this logs once per session.
        if (_loggedWakeInputs) return;
        _loggedWakeInputs = true;
        try
        {
            foreach (var li in wake.GetComponentsInChildren<WaveHarmonic.Crest.LodInput>(true))
            {
                var renderer = li.GetData<WaveHarmonic.Crest.RendererLodInputData>()?.Renderer;
                var mat = renderer != null ? renderer.sharedMaterial : null;
                var heights = li is WaveHarmonic.Crest.AnimatedWavesLodInput lod
                    ? $", max vertical {lod.MaximumDisplacementVertical:0.##} m, reference height {WakeDriver.ReferenceHeight(lod):0.##} m"
                    : "";
                var strength = mat != null && mat.HasProperty("_Crest_Strength") ? $", strength {mat.GetFloat("_Crest_Strength"):0.##}" : "";
                Plugin.Detail($"Wake input {li.GetType().Name} on '{li.name}': weight {li.Weight:0.##}, "
                    + $"shader {(mat != null ? mat.shader.name : "none")}{strength}{heights}");
            }
        }
        catch (Exception e) { Plugin.Detail($"Couldn't list the wake inputs: {e.Message}"); }
    }
}
