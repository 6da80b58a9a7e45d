using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.CraftFiles;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Craft.Parts.Modifiers;
using UnityEngine;
using UnityEngine.Rendering;

namespace AirTraffic
{
    /// <summary>
    /// Builds lightweight copies of the airliner model.
    ///
    /// Once per craft and per scene, this cache builds a plain GameObject holding the same look
    /// with the meshes merged per material, the lights, the cabin windows, the engine positions
    /// and a few collision boxes. The result is a <see cref="AirlinerTemplate"/>, which also
    /// records the geometry — length and landing gear height — so nothing has to carry the
    /// original craft object just to know where the ground is.
    /// </summary>
    internal static class TemplateCache
    {
        /// <summary>
        /// Finished templates by craft name. Request drops an entry whose prefab is gone, or whose
        /// source craft is gone when it was not loaded from the cache, and builds that craft again.
        /// </summary>
        private static readonly Dictionary<string, AirlinerTemplate> Ready = new Dictionary<string, AirlinerTemplate>();
        /// <summary>
        /// A key here means a Build coroutine for that craft is running. Later requests join its
        /// list instead of starting a second build.
        /// </summary>
        private static readonly Dictionary<string, List<Action<AirlinerTemplate>>> Waiting = new Dictionary<string, List<Action<AirlinerTemplate>>>();
        /// <summary>
        /// Craft name to failure reason. Request answers these crafts with null at once until
        /// ClearScene empties the dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> Failed = new Dictionary<string, string>();
        /// <summary>
        /// Callbacks that already have their template, with the text to log if they throw.
        /// PumpCallbacks takes one per call, and ClearScene answers whatever is left with null.
        /// </summary>
        private static readonly Queue<(Action<AirlinerTemplate>, AirlinerTemplate, string)> Deferred = new Queue<(Action<AirlinerTemplate>, AirlinerTemplate, string)>();
        private static GameObject _staging;
        /// <summary>
        /// Build generation. Build captures it when it starts and gives up at any check where it no
        /// longer matches, which is how ClearScene cancels builds in flight.
        /// </summary>
        private static int _token;

        /// <summary>Every template built or loaded so far, in no particular order.</summary>
        public static IEnumerable<AirlinerTemplate> All { get { return Ready.Values; } }

        /// <summary>Templates still being built, for the info window.</summary>
        public static int BuildingCount { get { return Waiting.Count; } }

        /// <summary>True once a craft is known to be unusable (it failed to load or to build).</summary>
        public static bool HasFailed(string craft) { return Failed.ContainsKey(craft); }

        /// <remarks>A GameObject that is never activated, holding every template.</remarks>
        internal static Transform Staging
        {
            get
            {
                // Unity's overloaded null test is also true for a destroyed object, so the holder
                // is created again after ClearScene destroys it.
                if (_staging == null)
                {
                    _staging = new GameObject("AirTraffic_Templates");
                    // Kept inactive so every template prefab and source craft parented here is
                    // inactive in the hierarchy: none of them is drawn or collides.
                    _staging.SetActive(false);
                }
                return _staging.transform;
            }
        }

        /// <summary>Hands over the template for a craft, or starts building it and calls <paramref name="onReady"/> when done.</summary>
        public static void Request(MonoBehaviour host, string craft, Action<AirlinerTemplate> onReady)
        {
            AirlinerTemplate cached;
            if (Ready.TryGetValue(craft, out cached))
            {
                // A cache hit must still have its prefab, and either its source craft or a
                // model-cache origin. Validate runs again on every hit, so materials that became
                // unusable since the build are swapped for dark glass before the caller sees them.
                if (cached.Prefab != null && (cached.Source != null || cached.FromCache))
                {
                    Validate(cached);
                    // A hit is answered synchronously, unlike freshly built templates, which reach
                    // their callers through Deferred.
                    onReady(cached);
                    return;
                }
                Ready.Remove(craft);
            }
            // Failures are checked only after Ready, so a craft that is in both is still served
            // from Ready.
            if (Failed.ContainsKey(craft)) { onReady(null); return; }

            List<Action<AirlinerTemplate>> waiting;
            // The first request for a craft creates its waiting list and starts the coroutine with
            // the current token. Any later request only adds its callback.
            if (Waiting.TryGetValue(craft, out waiting)) { waiting.Add(onReady); return; }
            Waiting[craft] = new List<Action<AirlinerTemplate>> { onReady };
            host.StartCoroutine(Build(craft, _token));
        }

        /// <summary>Destroys every template and cancels everything still in progress. Called when leaving a scene.</summary>
        public static void ClearScene()
        {
            // Every running Build compares this token at its next check and stops, destroying what
            // it made up to that point.
            _token++;
            // The waiting callbacks are collected before the dictionaries are cleared, so each one
            // can still be answered below.
            var pending = Waiting.Values.SelectMany(l => l).ToList();
            Waiting.Clear();
            // Each template's own meshes and material copies are destroyed. The shared dark glass,
            // glow materials and sphere are not in any Owned list and survive.
            foreach (var t in Ready.Values)
                foreach (var o in t.Owned)
                    if (o != null) UnityEngine.Object.Destroy(o);
            Ready.Clear();
            Failed.Clear();
            // Destroying the holder also takes every prefab and every source craft that Bake moved
            // under it.
            if (_staging != null) UnityEngine.Object.Destroy(_staging);
            _staging = null;
            // Anyone still waiting gets "no template", so nothing is left hanging on a
            // template that will never arrive.
            while (Deferred.Count > 0) pending.Add(Deferred.Dequeue().Item1);
            // Exceptions are swallowed so that one throwing callback cannot stop the rest from
            // getting their null.
            foreach (var cb in pending) { try { cb(null); } catch { } }
        }

        /// <summary>
        /// Without a waiting list for the craft, nothing happens: the template is not stored in
        /// Ready and no one is called.
        /// </summary>
        private static void Finish(string craft, AirlinerTemplate template)
        {
            List<Action<AirlinerTemplate>> callbacks;
            if (!Waiting.TryGetValue(craft, out callbacks)) return;
            Waiting.Remove(craft);
            // Only a real template is stored. A null result leaves Ready untouched, and Fail has
            // already recorded the reason.
            if (template != null) Ready[craft] = template;
            // Callbacks run exactly once; those with a template go through the queue below.
            Deliver(callbacks, template, "Airliner spawn callback failed");
        }

        // Callbacks with a template are not called directly from the code that finished
        // building it: they wait in a queue that PumpCallbacks works through one at a time.
        // Callbacks without a template are called at once.
        internal static void Deliver(List<Action<AirlinerTemplate>> callbacks, AirlinerTemplate template, string failure)
        {
            // Null results are called in list order during this call, while non-null results are
            // queued in the same order for PumpCallbacks.
            foreach (var cb in callbacks)
            {
                if (template == null)
                {
                    try { cb(null); } catch (Exception e) { Plugin.Log.LogWarning($"{failure}: {e}"); }
                    continue;
                }
                Deferred.Enqueue((cb, template, failure));
            }
        }

        /// <summary>
        /// Handles at most one queued callback per call, so a caller that pumps once per update
        /// spreads the work of many waiting spawns over that many updates.
        /// </summary>
        public static void PumpCallbacks()
        {
            if (Deferred.Count == 0) return;
            var (cb, template, failure) = Deferred.Dequeue();
            // The prefab may have been destroyed between queueing and delivery, for example by
            // ClearScene. In that case the callback gets null instead of a dead template.
            if (template != null && template.Prefab == null) template = null;   // destroyed meanwhile
            try { cb(template); } catch (Exception e) { Plugin.Log.LogWarning($"{failure}: {e}"); }
        }

        private static void Fail(string craft, string reason)
        {
            // The reason is recorded before Finish runs the callbacks. A Request made from inside
            // a null callback therefore gets null at once instead of starting a new build.
            Failed[craft] = reason;
            // Bundled crafts and crafts from the Crafts folder get different wording. Both kinds
            // are answered with null, and the callers pick the replacement model.
            Plugin.Log.LogWarning(Bundled.Is(craft)
                ? $"Couldn't build a lightweight model of the bundled airliner {Models.DisplayName(craft)} " +
                  $"({reason}); using a fallback model."
                : $"Couldn't build a lightweight model of {craft} ({reason}); another airliner model is used instead.");
            Finish(craft, null);
        }

        /// <summary>Loads a template from the model cache, or loads the craft file, generates the craft and bakes it.</summary>
        private static IEnumerator Build(string craft, int token)
        {
            // StartCoroutine runs the coroutine up to its first yield inside Request, so the
            // actual work starts a frame later. The token check right after catches a ClearScene
            // in between.
            yield return null;
            if (token != _token) yield break;

            var total = Stopwatch.StartNew();
            ModelCache.Entry entry = null;
            // Lookup can return null, in which case the cache is skipped, or a task that is polled
            // once per frame rather than blocked on.
            var lookup = ModelCache.Lookup(craft);
            if (lookup != null)
            {
                while (!lookup.IsCompleted) yield return null;
                if (token != _token) yield break;
                // A faulted or cancelled lookup counts as a miss. The entry is kept even without
                // data, because BeginCapture and Save receive it after a full build.
                entry = lookup.Status == TaskStatus.RanToCompletion ? lookup.Result : null;
                if (entry?.Data != null)
                {
                    var made = Stopwatch.StartNew();
                    // If Instantiate returns null, control falls through to the full build from
                    // the craft file.
                    var loaded = ModelCache.Instantiate(entry, Staging);
                    if (loaded != null)
                    {
                        loaded.BuildMs = (float)total.Elapsed.TotalMilliseconds;
                        Plugin.Log.LogInfo($"Loaded lightweight airliner '{craft}' from the model cache in {loaded.BuildMs:F0} ms " +
                                           $"(made in {made.Elapsed.TotalMilliseconds:F0} ms): {loaded.Describe()}.");
                        // A failed material check is only logged. The loaded template is still
                        // delivered.
                        try { Validate(loaded); }
                        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't check the materials of {craft}: {e.Message}"); }
                        Finish(craft, loaded);
                        yield break;
                    }
                }
            }

            // The craft XML comes either from the bundled set or from the game's craft database.
            // Any exception thrown while reading becomes the failure reason.
            string error = null;
            XElement xml = null;
            try
            {
                if (Bundled.Is(craft))
                {
                    xml = Bundled.Load(craft);
                    if (xml == null) error = "the bundled craft file couldn't be read";
                }
                else
                {
                    CraftFileInfo file;
                    if (!Assets.Scripts.Game.Instance.CraftDatabase.TryGetCraft(craft, out file))
                        error = "it isn't in your Crafts folder";
                    else
                    {
                        xml = file.LoadXml(false);
                        if (xml == null) error = "the craft file couldn't be read";
                    }
                }
            }
            catch (Exception e) { error = e.Message; }
            if (error != null) { Fail(craft, error); yield break; }

            // Parsing runs on the thread pool and is polled each frame. A fault reports the
            // innermost exception's message, and Result is read only when the task did not fault.
            var parse = Task.Run(() => new AircraftData(xml, CraftLoadContext.Flight));
            while (!parse.IsCompleted) yield return null;
            if (token != _token) yield break;
            if (parse.IsFaulted || parse.Result == null)
            {
                Fail(craft, parse.Exception?.GetBaseException().Message ?? "the craft couldn't be parsed");
                yield break;
            }

            GameObject source = null;
            bool done = false;
            try
            {
                // No joints, no rigidbody and no wing script: the generated craft is used only as
                // a source of meshes, parts and lights.
                var info = new PartData.PartCreationInfo
                {
                    CreateHingeJoints = false, IsRigidBodyKinematic = true, CreateRigidBody = false, EnableWingScript = false
                };
                // Generation is spread over several frames and calls back through done when it is
                // complete. The loop below waits for that.
                source = AircraftData.GenerateGameObjectMultipleFrames(parse.Result, info, 0, () => done = true);
                source.name = "AirTraffic Template Source " + craft;
                // The craft is parked 20000 units below the origin. Bake works in the root's local
                // space, so this position does not leak into the template.
                source.transform.SetPositionAndRotation(new Vector3(0f, -20000f, 0f), Quaternion.identity);
            }
            catch (Exception e) { error = e.Message; }

            // Real time is used so the 120 second limit does not depend on the game's time scale.
            float started = Time.realtimeSinceStartup;
            while (error == null && !done)
            {
                // Cancelled mid-generation: the half-built craft is destroyed here because nothing
                // else holds it yet.
                if (token != _token)
                {
                    if (source != null) UnityEngine.Object.Destroy(source);
                    yield break;
                }
                if (source == null) { error = "the craft was destroyed while it loaded"; break; }
                if (Time.realtimeSinceStartup - started > 120f) { error = "it took too long to load"; break; }
                yield return null;
            }

            // After generation the coroutine waits three more frames before baking; it skips them
            // if an error is already set.
            for (int frame = 0; frame < 3 && error == null; frame++) yield return null;
            if (token != _token)
            {
                if (source != null) UnityEngine.Object.Destroy(source);
                yield break;
            }
            // The craft can still be destroyed during those extra frames. That is reported as the
            // same failure as during generation.
            if (error == null && source == null) error = "the craft was destroyed while it loaded";

            AirlinerTemplate template = null;
            if (error == null)
            {
                var bake = Stopwatch.StartNew();
                // EndCapture sits in finally, so a capture started here is always closed even when
                // Bake throws. Save runs only when a template came out.
                ModelCache.BeginCapture(entry);
                try
                {
                    template = Bake(craft, source);
                    if (template != null) ModelCache.Save(entry, template);
                }
                catch (Exception e) { error = e.ToString(); }
                finally { ModelCache.EndCapture(); }
                if (template != null)
                {
                    template.BuildMs = (float)total.Elapsed.TotalMilliseconds;
                    Plugin.Log.LogInfo($"Built lightweight airliner '{craft}' in {template.BuildMs:F0} ms " +
                                       $"(bake {bake.Elapsed.TotalMilliseconds:F0} ms): {template.Describe()}.");
                }
            }
            if (template == null)
            {
                // The source craft is destroyed only on failure. On success Bake has moved it
                // under Staging and it lives on as template.Source.
                if (source != null) UnityEngine.Object.Destroy(source);
                Fail(craft, error ?? "unknown error");
                yield break;
            }

            // Two more frames pass before delivery. A ClearScene during them destroys the
            // template's owned objects here, while its prefab and source go with the staging
            // holder.
            for (int frame = 0; frame < 2; frame++) yield return null;
            if (token != _token)
            {
                foreach (var o in template.Owned)
                    if (o != null) UnityEngine.Object.Destroy(o);
                yield break;
            }
            try { Validate(template); }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't check the materials of {craft}: {e.Message}"); }
            Finish(craft, template);
        }

        private static AirlinerTemplate Bake(string craft, GameObject go)
        {
            // Bake fills one AirlinerTemplate from a generated craft. It turns visible renderers
            // into merged or separate meshes, measures the model, builds lights, windows, light
            // layout, engine positions and colliders, and moves the craft root under Staging.
            var aircraft = go.GetComponent<AircraftScript>();
            if (aircraft == null) throw new Exception("no AircraftScript on the generated craft");
            // The craft's own reflection probe is turned off; any error while doing so is ignored.
            try { if (aircraft.ReflectionProbe != null) aircraft.ReflectionProbe.enabled = false; } catch { }

            var t = new AirlinerTemplate { Craft = craft, Source = go };
            var root = go.transform;
            // World to craft-root space. All gathered geometry is expressed relative to the root,
            // so its parked world position does not matter.
            var toRoot = root.worldToLocalMatrix;

            // Lights are built on their own, so the parts carrying them stay out of the merge.
            var gearParts = FindGearParts(aircraft);
            var lights = new List<LightSource>();
            // Beacon scripts and plain light scripts are both collected, and each needs a part and
            // light data to count. Only beacons are marked IsBeacon, which goes into their
            // grouping key.
            foreach (var b in go.GetComponentsInChildren<BeaconLightScript>(true))
                if (b.PartScript != null && b.BeaconLight != null)
                    lights.Add(new LightSource { Part = b.PartScript, Data = b.BeaconLight, IsBeacon = true });
            foreach (var l in go.GetComponentsInChildren<LightScript>(true))
                if (l.PartScript != null && l.BeaconLight != null)
                    lights.Add(new LightSource { Part = l.PartScript, Data = l.BeaconLight });
            // Renderers on these parts are skipped in the loop below. Their look is rebuilt by
            // BuildLights instead.
            var lightParts = new HashSet<PartScript>(lights.Select(l => l.Part));

            // Collections filled by the loop: merge groups, meshes kept separate, per-part boxes
            // for collision, the airframe outline, cabin windows, text labels and copied
            // materials. A lowest value still at MaxValue means no point was seen.
            var merged = new Dictionary<GroupKey, List<CombineInstance>>();
            var ownMesh = new List<Separate>();
            var parts = new List<Bounds>();
            var shape = new ShapeExtents();
            var windows = new List<CabinWindow>();
            var labels = new List<string>();
            var copies = new Dictionary<Material, Material>();
            float lowest = float.MaxValue;
            Bounds? all = null;

            // Inactive objects are excluded by the call itself, and disabled renderers by the test
            // below.
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(false))
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                var part = renderer.GetComponentInParent<PartScript>();
                if (part != null && lightParts.Contains(part)) continue;
                // SourceRenderers counts every renderer that passes the light-part filter. Skipped
                // counts those that are then dropped.
                t.SourceRenderers++;

                var mr = renderer as MeshRenderer;
                var mf = mr != null ? mr.GetComponent<MeshFilter>() : null;
                var mesh = mf != null ? mf.sharedMesh : null;
                // Only MeshRenderers with a mesh count. Renderers that only cast shadows are left
                // out of the visible copy.
                if (mr == null || mesh == null || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                { t.Skipped++; continue; }                 // ShadowsOnly: the aircraft's own invisible shadow shells

                var materials = mr.sharedMaterials;
                // A single missing material drops the whole renderer rather than drawing part of
                // it.
                if (materials.Length == 0 || materials.Any(m => m == null)) { t.Skipped++; continue; }

                var gear = part != null && gearParts.Contains(part.Part);
                var toLocal = toRoot * mr.transform.localToWorldMatrix;
                // label is true for TextMeshPro text and for decals alike. decal marks only the
                // latter.
                bool decal, label = IsText(mr, out decal);
                if (label)
                {
                    // Text and decals: their own copies of the materials, apart from the
                    // fuselage paint.
                    materials = materials.Select(original => CopyOf(original, copies, t)).ToArray();
                    // Window labels are gathered only off the gear, with the renderer's first
                    // material passed along.
                    if (!gear) CabinWindows.Collect(mr, mesh, toLocal, windows, labels, materials.Length > 0 ? materials[0] : null);
                }

                // The lowest point sets the gear height; it comes from the vertices where the
                // mesh can be read, from its bounds otherwise.
                var bounds = TransformBounds(mesh.bounds, toLocal);
                // Readable meshes give the exact lowest vertex. An unreadable one falls back to
                // the bottom of its transformed bounds, which can sit lower than the mesh itself.
                var verts = mesh.isReadable ? mesh.vertices : null;
                if (verts != null)
                    for (int k = 0; k < verts.Length; k++)
                    {
                        float y = toLocal.MultiplyPoint3x4(verts[k]).y;
                        if (y < lowest) lowest = y;
                    }
                else lowest = Mathf.Min(lowest, bounds.min.y);
                // The outline only takes airframe meshes that are neither gear nor text, and it is
                // what windows, lights and engines are later placed from.
                if (!gear && !label) shape.AddMesh(mesh, toLocal, verts);
                if (!gear)
                {
                    // The overall box leaves the gear out, so Length and the pivot describe the
                    // airframe only. The lowest point above does include the gear.
                    if (all == null) all = bounds;
                    else { var b = all.Value; b.Encapsulate(bounds); all = b; }
                    // Only parts whose box diagonal exceeds 0.4 feed the collision grid.
                    if (bounds.size.magnitude > 0.4f) parts.Add(bounds);
                }

                // An unreadable mesh can't be combined on the CPU, so it is kept as its own
                // renderer. A readable decal mesh is copied so the template owns its own copy,
                // while an unreadable one keeps the shared mesh.
                if (!mesh.isReadable || decal)
                {
                    var m = mesh;
                    if (decal && mesh.isReadable)
                    {
                        m = UnityEngine.Object.Instantiate(mesh);
                        m.name = mesh.name + " (AirTraffic copy)";
                        t.Owned.Add(m);
                    }
                    ownMesh.Add(new Separate { Mesh = m, Materials = materials, Matrix = toLocal, Gear = gear,
                                               Layer = mr.gameObject.layer, Shadows = mr.shadowCastingMode, ReceiveShadows = mr.receiveShadows });
                    continue;
                }
                Mesh baked = mesh;
                // A negative determinant means a mirrored transform, for example scale (-1, 1, 1),
                // and that reverses the triangle winding. The flipped copy keeps the faces turned
                // outwards after the merge.
                if (toLocal.determinant < 0f) { baked = FlipWinding(mesh); t.Owned.Add(baked); }
                // Each submesh joins the group of its material. If there are fewer materials than
                // submeshes, the last material is reused: with 3 submeshes and 2 materials,
                // submesh 2 uses materials[1].
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    var key = new GroupKey { Material = materials[Mathf.Min(sub, materials.Length - 1)], Gear = gear,
                        Shadows = mr.shadowCastingMode, ReceiveShadows = mr.receiveShadows, Layer = mr.gameObject.layer };
                    List<CombineInstance> list;
                    if (!merged.TryGetValue(key, out list)) merged[key] = list = new List<CombineInstance>();
                    list.Add(new CombineInstance { mesh = baked, subMeshIndex = sub, transform = toLocal });
                }
            }
            // A craft whose visible meshes are all gear, lights or skipped has no box and fails
            // here.
            if (all == null) throw new Exception("the craft has nothing to draw");

            var total = all.Value;
            // The pivot is the box centre unless the centre of mass is a number and lies inside
            // the box grown by 2, that is 1 unit on each side. Any error while reading it keeps
            // the box centre.
            var pivot = total.center;
            try {
                // The centre of mass, if it lies within the model.
                var com = aircraft.CenterOfMass.CenterOfMass;
                var grown = total; grown.Expand(2f);
                if (!float.IsNaN(com.x) && grown.Contains(com)) pivot = com;
            } catch { }
            // Example: pivot.y 3.2 and lowest 0.4 give a gear height of 2.8. Pivot.y 0.3 and
            // lowest 0.1 would give 0.2, which is raised to the 0.5 minimum.
            t.GearHeight = Mathf.Max(0.5f, pivot.y - (lowest == float.MaxValue ? total.min.y : lowest));
            t.Length = total.size.z;

            var prefab = new GameObject("AirTraffic Template " + craft);
            prefab.transform.SetParent(Staging, false);
            t.Prefab = prefab;
            var visual = new GameObject("Visual").transform;
            visual.SetParent(prefab.transform, false);
            // The merged meshes are in craft-root space. Shifting Visual by -pivot puts the pivot
            // at the prefab's origin.
            visual.localPosition = -pivot;

            var body = Child(visual, "Body");
            var gearRoot = Child(visual, "Gear");
            var materialSet = new HashSet<Material>();
            foreach (var group in merged)
            {
                // Each group becomes one mesh. mergeSubMeshes makes it a single submesh, drawn
                // with the group's one material under Body or Gear.
                var mesh = new Mesh { name = "AirTraffic " + craft + " " + group.Key.Material.name };
                // Merged meshes can pass 65k vertices; 16-bit indices would not reach them.
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.CombineMeshes(group.Value.ToArray(), mergeSubMeshes: true, useMatrices: true);
                mesh.RecalculateBounds();
                ModelCache.Seal(mesh);
                t.Owned.Add(mesh);
                MakeRenderer(group.Key.Gear ? gearRoot : body, "Merged " + group.Key.Material.name, mesh, new[] { group.Key.Material },
                    group.Key.Layer, group.Key.Shadows, group.Key.ReceiveShadows);
                materialSet.Add(group.Key.Material);
                t.Renderers++;
                if (group.Key.Gear) t.GearRenderers++;
                t.Vertices += mesh.vertexCount;
            }
            // Separate meshes keep their original mesh, and their matrix is split back into
            // position, rotation and scale on their own object.
            foreach (var s in ownMesh)
            {
                var tr = MakeRenderer(s.Gear ? gearRoot : body, "Part " + s.Mesh.name, s.Mesh, s.Materials, s.Layer, s.Shadows, s.ReceiveShadows).transform;
                SetLocalMatrix(tr, s.Matrix);
                foreach (var m in s.Materials) materialSet.Add(m);
                t.Renderers++; t.Unmerged++;
                if (s.Gear) t.GearRenderers++;
                t.Vertices += s.Mesh.vertexCount;
            }
            t.Materials = materialSet.Count;
            t.TextMaterials = copies.Count;
            t.HasGear = t.GearRenderers > 0;
            // At this point problem materials are only reported. Validate does the replacing
            // later, before delivery.
            foreach (var m in materialSet)
            {
                var problem = Problem(m);
                if (problem != null) Plugin.Log.LogWarning($"{craft}: material '{m.name}' {problem}; it will be drawn as dark glass.");
            }
            // BuildLights returns the airframe light positions that the light layout uses below.
            var offOrigin = BuildLights(t, aircraft, lights, gearParts, visual, toRoot);

            // Cabin windows along the fuselage for aircraft whose own labels say nothing about them.
            t.WindowSource = WindowFallback(craft, shape, windows, labels);

            // External light positions from the model itself.
            try
            {
                // A failed layout leaves an empty LightLayout in its place, so the template is
                // still usable.
                t.Layout = LightLayout.Build(shape, pivot, pivot, offOrigin, windows);
                t.Owned.AddRange(t.Layout.Owned);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't place the external lights of {craft}: {e.Message}");
                t.Layout = new LightLayout();
            }
            // Engine candidates are found on the generated craft in root space. On failure Engines
            // stays null, and the template is still delivered.
            try { var emissiveParts = new List<Vector3>(); var enginesEmissive = new List<Vector3>();
                  EngineLayout.FindCandidates(go, toRoot, emissiveParts, enginesEmissive);
                  t.Engines = EngineLayout.Build(shape, pivot, pivot, emissiveParts, enginesEmissive); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't place the contrails of {craft}: {e.Message}");
                t.Engines = null;
            }

            // Collision comes from the per-part boxes, which are in root space and moved by the
            // same pivot offset as the visuals.
            BuildColliders(t, prefab.transform, parts, pivot, total);

            // The craft root keeps its world position but becomes inactive under Staging. It is
            // kept as t.Source, which Request checks on cache hits.
            root.SetParent(Staging, worldPositionStays: true);
            return t;
        }

        internal static Transform Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, worldPositionStays: false);
            return go.transform;
        }

        /// <summary>
        /// Light and reflection probes are blended on every renderer made here, whatever the
        /// original renderer used.
        /// </summary>
        private static MeshRenderer MakeRenderer(Transform parent, string name, Mesh mesh, Material[] materials,
            int layer, ShadowCastingMode shadows, bool receiveShadows)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = materials;
            mr.shadowCastingMode = shadows;
            mr.receiveShadows = receiveShadows;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
            return mr;
        }

        private static void SetLocalMatrix(Transform tr, Matrix4x4 m)
        {
            // The upper 3×3 columns are the scaled local axes, and shear is not represented. For a
            // mirrored matrix the x axis is negated so LookRotation gets a proper rotation, and
            // the sign moves into scale. Example: an axis-aligned matrix with scale (-2, 1, 1)
            // becomes the identity rotation with scale (-2, 1, 1).
            var col0 = new Vector3(m.m00, m.m10, m.m20);
            var col1 = new Vector3(m.m01, m.m11, m.m21);
            var col2 = new Vector3(m.m02, m.m12, m.m22);
            bool mirrored = m.determinant < 0f;
            if (mirrored) col0 = -col0;
            tr.localPosition = new Vector3(m.m03, m.m13, m.m23);
            // If either axis used for the rotation is degenerate, the rotation falls back to
            // identity.
            tr.localRotation = col2.sqrMagnitude > 1e-12f && col1.sqrMagnitude > 1e-12f
                ? Quaternion.LookRotation(col2, col1) : Quaternion.identity;
            tr.localScale = new Vector3(mirrored ? -col0.magnitude : col0.magnitude, col1.magnitude, col2.magnitude);
        }

        /// <summary>
        /// Cabin windows from the model itself: window labels along the cabin where present
        /// (<paramref name="windows"/>), otherwise windows made up along the fuselage from its
        /// own outline.
        /// </summary>
        internal static string WindowFallback(string craft, ShapeExtents shape,
                                              List<CabinWindow> windows, List<string> labels)
        {
            // The return value is only a description of where the windows came from. Synthesized
            // windows are appended to the caller's list, and any exception yields "none" after a
            // warning.
            try
            {
                if (windows.Count > 0)
                    return $"{windows.Count} from window labels";
                // Each label is cut to 24 characters plus "..." in the description, so a 30
                // character label shows only its first 24.
                string seen = labels.Count > 0
                    ? "labels seen: " + string.Join(", ", labels.Select(l => "'" + (l.Length > 24 ? l.Substring(0, 24) + "..." : l) + "'"))
                    : "no labels";
                if (!shape.Any) return "none (" + seen + ")";
                // tl is the fore-aft length. The cabin is sampled 45% of that length back from the
                // front: MinZ.z -20 and MaxZ.z 20 give tl 40 and chord 2.
                float tl = shape.MaxZ.z - shape.MinZ.z;
                float mx = (shape.MinX.x + shape.MaxX.x) * 0.5f;
                float chord = shape.MaxZ.z - tl * 0.45f;
                float mxY, mnY;
                // No windows are made for an outline shorter than 14 units, for a failed Spine
                // call, or for one that reports less than 2 units between its two heights.
                if (tl < 14f || !shape.Spine(chord, mx, out mxY, out mnY) || mxY - mnY < 2f)
                    return "none (too small for a cabin; " + seen + ")";
                windows.AddRange(CabinWindows.Synthesize(shape, 0.15f, 0.74f, 0.55f, 0.24f, 60));
                return $"none in its labels, {windows.Count} made up along the fuselage ({seen})";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{craft}: couldn't make up cabin windows: {e.Message}");
                return "none";
            }
        }

        // ---- Model checks and fallbacks ----

        internal static bool IsText(Component renderer, out bool decal)
        {
            // The renderer's own object is checked for a TextMeshPro component and a TextDecal.
            // Without text there, the loop stops after that first object.
            decal = false;
            bool text = false;
            for (Transform t = renderer.transform; t != null && !decal; t = t.parent)
            {
                foreach (var behaviour in t.GetComponents<MonoBehaviour>())
                {
                    if (behaviour == null) continue;
                    var type = behaviour.GetType();
                    if (type.Name == "TextDecal") decal = true;
                    else if (t == renderer.transform && type.Namespace == "TMPro") text = true;
                }
                // With text, the walk goes on up through the parents until a decal is found, an
                // ancestor with a PartScript has been checked, or the root is reached.
                if (!text || t != renderer.transform && t.GetComponent<PartScript>() != null) break;
            }
            return text || decal;
        }

        private static Material CopyOf(Material original, Dictionary<Material, Material> copies, AirlinerTemplate t)
        {
            // A null material passes through as null. Each original is copied once per dictionary,
            // and the copy is owned by the template.
            if (original == null) return null;
            Material copy;
            if (copies.TryGetValue(original, out copy)) return copy;
            copy = new Material(original) { name = original.name + " (AirTraffic)" };
            copies[original] = copy;
            t.Owned.Add(copy);
            return copy;
        }

        private static string Problem(Material material)
        {
            // Returns a short phrase that is inserted into log messages, or null for a material
            // that can be drawn.
            if (material == null) return "is missing (destroyed)";
            var shader = material.shader;
            if (shader == null) return "has no shader";
            if (shader.name == "Hidden/InternalErrorShader") return "uses the error shader";
            if (!shader.isSupported) return "uses shader '" + shader.name + "', which isn't supported here";
            return null;
        }

        /// <summary>Replaces every material of a template that can't be drawn with dark glass.</summary>
        internal static void Validate(AirlinerTemplate t)
        {
            // Inactive renderers are included. The array is changed locally and assigned back only
            // if some entry was replaced. A material already swapped for dark glass passes the
            // check later, so Replaced does not count it twice.
            if (t?.Prefab == null) return;
            foreach (var renderer in t.Prefab.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                bool any = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    var problem = Problem(materials[i]);
                    if (problem != null)
                    { Plugin.Log.LogWarning($"{t.Craft}: '{renderer.name}' material {i} {problem}; drawing it as dark glass instead."); materials[i] = DarkGlass; any = true; t.Replaced++; }
                }
                if (any) renderer.sharedMaterials = materials;
            }
        }

        /// <remarks>Shared by all templates, so it is in no template's owned list.</remarks>
        private static Material DarkGlass
        {
            get
            {
                // Built once and reused by all templates. ClearScene does not destroy it, and its
                // hide flag keeps it from being unloaded as unused.
                if (_darkGlass != null) return _darkGlass;
                // Shader.Find only sees shaders it can look up by name, so the already loaded
                // shaders are searched too. If Lit is still missing or unsupported, three simpler
                // shaders are tried in turn.
                var shader = Shader.Find("Universal Render Pipeline/Lit")
                    ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s != null && s.name == "Universal Render Pipeline/Lit");
                if (shader == null || !shader.isSupported)
                    shader = Shader.Find("Universal Render Pipeline/Simple Lit")
                        ?? Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
                _darkGlass = new Material(shader) { name = "AirTraffic dark glass", hideFlags = HideFlags.DontUnloadUnusedAsset };
                var ink = new Color(0.04f, 0.055f, 0.07f, 1f);
                // Each property is set only if the chosen shader has it, so the same code works
                // whichever fallback shader was picked.
                if (_darkGlass.HasProperty("_BaseColor")) _darkGlass.SetColor("_BaseColor", ink);
                if (_darkGlass.HasProperty("_Color")) _darkGlass.SetColor("_Color", ink);
                if (_darkGlass.HasProperty("_Smoothness")) _darkGlass.SetFloat("_Smoothness", 0.92f);
                if (_darkGlass.HasProperty("_Metallic")) _darkGlass.SetFloat("_Metallic", 0.2f);
                return _darkGlass;
            }
        }
        private static Material _darkGlass;

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            // The bits of i pick the sign of each extent: i = 5 (binary 101) is the corner at +x,
            // -y, +z. The result is the axis-aligned box around all eight transformed corners,
            // which for a rotated box is larger than the box itself.
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = -min;
            for (int i = 0; i < 8; i++)
            {
                var corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = m.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, p); max = Vector3.Max(max, p);
            }
            var r = new Bounds(); r.SetMinMax(min, max); return r;
        }

        private static Mesh FlipWinding(Mesh mesh)
        {
            // The copy is returned to Bake, which adds it to the template's Owned list.
            var result = UnityEngine.Object.Instantiate(mesh);
            result.name = mesh.name + " (mirrored)";
            for (int sub = 0; sub < result.subMeshCount; sub++)
            {
                // Only triangle submeshes are flipped; other topologies are copied unchanged.
                if (result.GetTopology(sub) != MeshTopology.Triangles) continue;
                var tris = result.GetTriangles(sub);
                // Swapping the first two indices, so (a, b, c) becomes (b, a, c), reverses the
                // winding of every triangle.
                for (int i = 0; i + 2 < tris.Length; i += 3) { int x = tris[i]; tris[i] = tris[i + 1]; tris[i + 1] = x; }
                result.SetTriangles(tris, sub, false);
            }
            return result;
        }

        /// <summary>
        /// The craft's landing gear: the parts that move a joint on the landing-gear input, with
        /// everything reachable from the airframe only through them, plus the parts whose own
        /// modifiers are landing gear. Ignored when it would take in more than 40% of the parts.
        /// </summary>
        private static HashSet<PartData> FindGearParts(AircraftScript aircraft)
        {
            // Any failure, including a craft with no enabled parts where First throws, ends with
            // an empty set, which means no gear is split out.
            var found = new HashSet<PartData>();
            try
            {
                var parts = aircraft.Aircraft.Assembly.Parts.Where(p => p != null && p.Enabled).ToList();
                // Carriers are parts driven by the LandingGear input that also have a joint-like
                // modifier.
                var carriers = new HashSet<PartData>(parts.Where(p => HasLandingGearInput(p) && HasLandingGearModifier(p)));
                if (carriers.Count > 0)
                {
                    // The cockpit, or else the first part, is the airframe.
                    var start = parts.FirstOrDefault(p => p.IsCockpit) ?? parts.First();
                    var body = new HashSet<PartData> { start };
                    var queue = new Queue<PartData>();
                    queue.Enqueue(start);
                    while (queue.Count > 0)
                    {
                        var p = queue.Dequeue();
                        if (carriers.Contains(p)) continue;     // gear is a dead end
                        foreach (var c in p.PartConnections)
                        {
                            var q = c.PartA == p ? c.PartB : c.PartA;
                            if (q != null && body.Add(q)) queue.Enqueue(q);
                        }
                    }
                    // The second walk starts from the carriers' neighbours that the first walk did
                    // not reach, and collects everything behind them. Carriers reached by the
                    // first walk are not added to the gear unless they match GearPart.
                    var second = new Queue<PartData>();
                    foreach (var carrier in carriers)
                        foreach (var c in carrier.PartConnections)
                        {
                            var q = c.PartA == carrier ? c.PartB : c.PartA;
                            if (q != null && !body.Contains(q) && found.Add(q)) second.Enqueue(q);
                        }
                    while (second.Count > 0)
                    {
                        var p = second.Dequeue();
                        foreach (var c in p.PartConnections)
                        {
                            var q = c.PartA == p ? c.PartB : c.PartA;
                            if (q != null && !body.Contains(q) && found.Add(q)) second.Enqueue(q);
                        }
                    }
                }
                // Plus the parts that are landing gear themselves.
                foreach (var p in parts.Where(GearPart)) found.Add(p);
                // Example: with 100 enabled parts, finding 41 gear parts clears the set, while 40
                // keeps it.
                if (found.Count > parts.Count * 0.4f)
                {
                    Plugin.Log.LogInfo($"Landing gear detection found {found.Count} of {parts.Count} parts; ignoring it (gear always shown).");
                    found.Clear();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo($"Couldn't work out the landing gear ({e.Message}); it stays down.");
                found.Clear();
            }

            bool GearPart(PartData p)
            {
                // Decided by the modifier type's name alone: the name contains LandingGear or
                // starts with GearLeg.
                return p.Modifiers.Any(m => m != null &&
                    (m.GetType().Name.Contains("LandingGear") || m.GetType().Name.StartsWith("GearLeg")));
            }

            return found;
        }

        // ---- How the landing-gear parts are recognised ----
        internal static bool HasLandingGearInput(PartData p)
        {
            // True when any input controller on the part is bound to the input named LandingGear.
            return p.Modifiers.OfType<InputControllerData>().Any(ic => ic.Input == "LandingGear");
        }

        internal static bool HasLandingGearModifier(PartData p)
        {
            // A joint is recognised only by its modifier type name containing Rotator, Piston,
            // Hinge or JointMotor.
            return p.Modifiers.Any(m => m != null &&
                (m.GetType().Name.Contains("Rotator") || m.GetType().Name.Contains("Piston")
                 || m.GetType().Name.Contains("Hinge") || m.GetType().Name.Contains("JointMotor")));
        }

        /// <summary>
        /// One merge group: meshes join only if material, gear flag, shadow mode, shadow receiving
        /// and layer all match. Materials are compared by reference, and the hash uses the instance
        /// ID.
        /// </summary>
        private struct GroupKey : IEquatable<GroupKey>
        {
            public Material Material; public bool Gear;
            public ShadowCastingMode Shadows; public bool ReceiveShadows;
            public int Layer;
            public bool Equals(GroupKey o) => Material == o.Material && Gear == o.Gear && Shadows == o.Shadows && ReceiveShadows == o.ReceiveShadows && Layer == o.Layer;
            public override bool Equals(object obj) { return obj is GroupKey k && Equals(k); }
            public override int GetHashCode() => (Material != null ? Material.GetInstanceID() : 0) * 31 + (Gear ? 1 : 0) * 7 + (int)Shadows * 3 + Layer;
        }

        private class LightSource { public PartScript Part; public BeaconLightData Data; public bool IsBeacon; }

        /// <summary>A mesh kept apart from the merge: it can't be read, or it belongs to a decal.</summary>
        private class Separate
        {
            public Mesh Mesh; public Material[] Materials; public Matrix4x4 Matrix;
            public bool Gear; public int Layer; public ShadowCastingMode Shadows; public bool ReceiveShadows;
        }

        // ---- Lights ----

        /// <summary>
        /// The model's lights, grouped by material, colour, intensity, blink program and whether
        /// they sit on the landing gear. Each group gets one merged lit mesh under "Lights" and
        /// its unlit look under "LightsOff".
        /// </summary>
        /// <returns>Positions of the lights that stay on the airframe, with their colour
        /// (gear lights move and are left out).</returns>
        private static List<(Vector3 pos, Color color)> BuildLights(AirlinerTemplate t, AircraftScript aircraft,
            List<LightSource> lights, HashSet<PartData> gearParts, Transform visual, Matrix4x4 toRoot)
        {
            // A craft with no lights gets no Lights or LightsOff objects at all.
            var offOrigin = new List<(Vector3, Color)>();
            if (lights.Count == 0) return offOrigin;

            var lit = Child(visual, "Lights");
            var off = Child(visual, "LightsOff");
            var groupIndex = new Dictionary<string, int>();
            var merged = new List<List<CombineInstance>>();
            var materials = new List<Material>();
            var materialByKey = new Dictionary<string, Material>();
            var unlitMerged = new List<Dictionary<Material, List<CombineInstance>>>();
            var unlitOwn = new List<List<(Mesh, Material[], Matrix4x4)>>();

            foreach (var light in lights)
            {
                try
                {
                    var color = Color.white;
                    // The colour comes from the theme material of the part's first material ID.
                    // Any failure leaves it white.
                    try { var colors = aircraft.Theme.Theme.GetMaterial(light.Part.Part.MaterialIds[0]); color = colors.PrimaryColor; } catch { }
                    bool gear = gearParts.Contains(light.Part.Part);
                    // The part's own transform and all of its descendants are searched for the
                    // first object named LitMesh.
                    var litTr = FindChild(light.Part.transform, "LitMesh");
                    var litMr = litTr != null ? litTr.GetComponent<MeshRenderer>() : null;
                    var litMf = litTr != null ? litTr.GetComponent<MeshFilter>() : null;
                    Mesh lightMesh = litMf != null ? litMf.sharedMesh : null;
                    Matrix4x4 xf; Mesh mesh; Vector3 worldPos;
                    if (lightMesh != null)
                    {
                        // The lit mesh itself where it can be merged; a sphere of its size otherwise.
                        var local = toRoot * litTr.localToWorldMatrix;
                        var lb = lightMesh.bounds;
                        worldPos = local.MultiplyPoint3x4(lb.center);   // the mesh's own centre
                        // The real lit mesh is merged only when it is readable and not mirrored.
                        // Otherwise a sphere stands in, sized to its largest extent and clamped to
                        // 0.1 to 2: a 0.05 wide lamp gets a 0.1 sphere.
                        if (lightMesh.isReadable && local.determinant > 0f)
                        { mesh = lightMesh; xf = local; }
                        else
                        {
                            lb = TransformBounds(lightMesh.bounds, local);
                            var s = lb.size;
                            mesh = Sphere; xf = Matrix4x4.TRS(worldPos, Quaternion.identity, Vector3.one * Mathf.Clamp(Mathf.Max(s.x, s.y, s.z), 0.1f, 2f));
                        }
                    }
                    else { worldPos = toRoot.MultiplyPoint3x4(light.Part.transform.position); mesh = Sphere; xf = Matrix4x4.TRS(worldPos, Quaternion.identity, Vector3.one * 0.3f); }

                    var srcMat = litMr != null ? litMr.sharedMaterial : null;
                    // Lights that share source material, colour, intensity and beacon flag share
                    // one material copy, made once per key and owned by the template.
                    var key = (srcMat != null ? srcMat.GetInstanceID() : 0) + " " + color.ToString() + " " + light.Data.Intensity + " " + light.IsBeacon;
                    Material mat;
                    if (!materialByKey.TryGetValue(key, out mat))
                    {
                        if (srcMat != null)
                        {
                            mat = new Material(srcMat) { name = "AirTraffic light " + color };
                            if (mat.HasProperty("_Emission")) mat.SetFloat("_Emission", light.Data.Intensity);
                            if (mat.HasProperty("_MainColor")) mat.SetColor("_MainColor", color);
                            if (mat.HasProperty("_Color") || mat.HasProperty("_BaseColor")) mat.color = color;
                        }
                        else mat = new Material(Glow(color)) { name = "AirTraffic light " + color };
                        t.Owned.Add(mat);
                        materialByKey[key] = mat;
                    }

                    // The durations of the first four blink steps, joined as text, form the blink
                    // signature. Lights are grouped by that signature, the material key and the
                    // gear flag, so each group can blink as one mesh.
                    var schedule = string.Join(",", Enumerable.Range(0, 4).Select(i => light.Data.GetDurationForBlinkProgramStep(i).ToString("F2")));
                    var groupKey = schedule + "|" + key + "|" + gear;
                    if (!groupIndex.TryGetValue(groupKey, out int group))
                    {
                        // A new group's index is its position in t.LightGroups. The four parallel
                        // lists are extended at the same time so that index is valid in all of
                        // them.
                        group = groupIndex[groupKey] = t.LightGroups.Count;
                        t.LightGroups.Add(new LightGroupInfo { Blink = LightGroupInfo.ProgramOf(light.Data), Gear = gear, Color = color });
                        merged.Add(new List<CombineInstance>());
                        materials.Add(mat);
                        unlitMerged.Add(new Dictionary<Material, List<CombineInstance>>());
                        unlitOwn.Add(new List<(Mesh, Material[], Matrix4x4)>());
                    }
                    t.LightGroups[group].Count++;
                    merged[group].Add(new CombineInstance { mesh = mesh, subMeshIndex = 0, transform = xf });
                    AddUnlit(light.Part.transform, toRoot, unlitMerged[group], unlitOwn[group]);
                    // Gear lights are left out of the returned positions because they move with
                    // the gear.
                    if (!gear) offOrigin.Add((worldPos, color));
                    t.Lights++;
                }
                catch (Exception e) { Plugin.Log.LogInfo($"Skipped a light while building {t.Craft}: {e.Message}"); }
            }
            for (int g = 0; g < t.LightGroups.Count; g++)
            {
                // Each group's lit mesh goes under Lights with layer 0 and no shadows, and its
                // unlit meshes go under a matching G child of LightsOff.
                var mesh = new Mesh { name = $"AirTraffic {t.Craft} lights {g}" };
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.CombineMeshes(merged[g].ToArray(), mergeSubMeshes: true, useMatrices: true);
                mesh.RecalculateBounds();
                ModelCache.Seal(mesh);
                t.Owned.Add(mesh);
                MakeRenderer(lit, "G" + g, mesh, new[] { materials[g] }, 0, ShadowCastingMode.Off, false);
                t.Renderers++;
                var gOff = Child(off, "G" + g);
                // A failure while merging one material of the unlit look only skips that material.
                foreach (var kv in unlitMerged[g])
                {
                    try
                    {
                        var m = new Mesh { name = $"AirTraffic {t.Craft} lights off {g}" };
                        m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        m.CombineMeshes(kv.Value.ToArray(), mergeSubMeshes: true, useMatrices: true);
                        m.RecalculateBounds();
                        ModelCache.Seal(m);
                        t.Owned.Add(m);
                        MakeRenderer(gOff, "Merged " + kv.Key.name, m, new[] { kv.Key }, 0, ShadowCastingMode.Off, true);
                        t.Renderers++;
                    }
                    catch (Exception e) { Plugin.Log.LogInfo($"Skipped the unlit look of some lights of {t.Craft}: {e.Message}"); }
                }
                foreach (var (om, mats, mat) in unlitOwn[g])
                {
                    var tr = MakeRenderer(gOff, "Part " + om.name, om, mats, 0, ShadowCastingMode.Off, true).transform;
                    SetLocalMatrix(tr, mat);
                    t.Renderers++;
                }
            }
            return offOrigin;
        }

        private static void AddUnlit(Transform part, Matrix4x4 toRoot,
            Dictionary<Material, List<CombineInstance>> merged, List<(Mesh, Material[], Matrix4x4)> separate)
        {
            // The unlit look is the part's object named UnlitMesh. Parts without one, or with any
            // missing material, add nothing.
            try
            {
                var tr = FindChild(part, "UnlitMesh");
                var mr = tr != null ? tr.GetComponent<MeshRenderer>() : null;
                var mf = tr != null ? tr.GetComponent<MeshFilter>() : null;
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mr == null || mesh == null) return;
                var materials = mr.sharedMaterials;
                if (materials.Length == 0 || materials.Any(m => m == null)) return;
                var matrix = toRoot * tr.localToWorldMatrix;
                // Unreadable or mirrored meshes are kept whole with their matrix, so their winding
                // is kept as it is rather than flipped.
                if (!mesh.isReadable || matrix.determinant <= 0f)
                { separate.Add((mesh, materials, matrix)); return; }
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    var m = materials[Mathf.Min(sub, materials.Length - 1)];
                    List<CombineInstance> list;
                    if (!merged.TryGetValue(m, out list)) merged[m] = list = new List<CombineInstance>();
                    list.Add(new CombineInstance { mesh = mesh, subMeshIndex = sub, transform = matrix });
                }
            }
            catch (Exception e) { Plugin.Log.LogInfo($"Skipped a light's unlit look: {e.Message}"); }
        }

        /// <summary>
        /// Depth-first and parent first: the first match in that order wins, and the part itself
        /// counts.
        /// </summary>
        private static Transform FindChild(Transform parent, string name)
        {
            if (parent.name == name) return parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                var found = FindChild(parent.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>One shared emissive material per colour, for lights without a material of their own.</summary>
        private static Material Glow(Color color)
        {
            // Keep the hue at full brightness.
            float m = Mathf.Max(color.r, color.g, color.b);
            // The colour is scaled so its brightest channel becomes 1: (0.5, 0.25, 0) becomes (1,
            // 0.5, 0). Near-black colours, with no channel above 0.05, become white.
            color = m > 0.05f ? new Color(color.r / m, color.g / m, color.b / m, 1f) : Color.white;
            Material mat;
            if (GlowMaterials.TryGetValue(color, out mat) && mat != null) return mat;
            if (_unlit == null)
                _unlit = Shader.Find("Universal Render Pipeline/Unlit")
                    ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s != null && s.name == "Universal Render Pipeline/Unlit");
            mat = new Material(_unlit != null ? _unlit : Shader.Find("Sprites/Default")) { name = "AirTraffic glow " + color, hideFlags = HideFlags.DontUnloadUnusedAsset };
            // The normalised colour is multiplied by 6, pushing the glow above plain white
            // brightness.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color * 6f);
            if (mat.HasProperty("_Color")) mat.color = color * 6f;
            GlowMaterials[color] = mat;
            return mat;
        }
        /// <summary>
        /// Glow materials are cached by normalised colour, are never destroyed by ClearScene, and
        /// belong to no template.
        /// </summary>
        private static readonly Dictionary<Color, Material> GlowMaterials = new Dictionary<Color, Material>();
        private static Shader _unlit;

        /// <summary>A low-poly sphere of unit diameter, shared by every light without a mesh of its own.</summary>
        private static Mesh Sphere
        {
            get
            {
                if (_sphere != null) return _sphere;
                // 7 rings of 11 vertices make 77 vertices and 120 triangles. The seam column is
                // doubled so the ring closes, and the ones at the poles collapse to zero area.
                const int rows = 6, step = 10;
                var verts = new List<Vector3>(); var normals = new List<Vector3>(); var tris = new List<int>();
                for (int r = 0; r <= rows; r++)
                {
                    float phi = Mathf.PI * r / rows;
                    for (int j = 0; j <= step; j++)
                    {
                        float theta = 2 * Mathf.PI * j / step;
                        var n = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                        // The vertices sit at radius 0.5, which gives the unit diameter that
                        // BuildLights scales to the light's size.
                        verts.Add(n * 0.5f); normals.Add(n);
                    }
                }
                for (int r = 0; r < rows; r++)
                    for (int j = 0; j < step; j++)
                    {
                        int a = r * (step + 1) + j, b = a + step + 1;
                        tris.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                    }
                _sphere = new Mesh { name = "AirTraffic sphere", hideFlags = HideFlags.DontUnloadUnusedAsset };
                _sphere.SetVertices(verts);
                _sphere.SetNormals(normals);
                _sphere.SetTriangles(tris, 0);
                _sphere.RecalculateBounds();
                return _sphere;
            }
        }
        private static Mesh _sphere;

        // ---- Collision ----

        /// <summary>
        /// Collision as a few boxes rather than one box per part: an occupancy grid of the parts,
        /// grown greedily into boxes, with the cell size raised until there are at most 24.
        /// </summary>
        internal static void BuildColliders(AirlinerTemplate t, Transform prefab, List<Bounds> parts, Vector3 pivot, Bounds total)
        {
            // Layer 21 where it doesn't collide with the default layer.
            int layer = UnityEngine.Physics.GetIgnoreLayerCollision(0, 21) ? 21 : 0;
            var holder = new GameObject("Colliders") { layer = layer };
            holder.transform.SetParent(prefab, worldPositionStays: false);
            var size = total.size;
            // The cell size is the longest side divided by 28, at least 0.75: a 40 × 12 × 45 box
            // starts at 45 / 28 ≈ 1.61.
            float cell = Mathf.Max(0.75f, Mathf.Max(size.x, size.y, size.z) / 28f);
            List<Bounds> grown = null;
            // Each try makes the cells 1.35 times larger. If the seventh try still yields more
            // than 24 boxes, that result is used anyway.
            for (int attempt = 0; attempt < 7; attempt++)          // up to seven cell sizes
            {
                grown = GreedyBoxes(parts, total, cell);
                if (grown.Count <= 24) break;
                cell *= 1.35f;
            }
            foreach (var b in grown)
            {
                var c = holder.AddComponent<BoxCollider>();
                // The holder sits at the prefab origin, where the pivot lies, so the centres are
                // moved by -pivot just like Visual.
                c.center = b.center - pivot;
                c.size = b.size;
            }
            t.Boxes = grown.Count;
        }

        /// <summary>Boxes grown greedily from an occupancy grid built out of the parts themselves.</summary>
        private static List<Bounds> GreedyBoxes(List<Bounds> parts, Bounds total, float cell)
        {
            // The grid covers the overall box, with at least one cell per axis. Part boxes outside
            // it are clamped to its edge cells by Ix.
            var origin = total.min;
            int nx = Mathf.Max(1, Mathf.CeilToInt(total.size.x / cell));
            int ny = Mathf.Max(1, Mathf.CeilToInt(total.size.y / cell));
            int nz = Mathf.Max(1, Mathf.CeilToInt(total.size.z / cell));
            var filled = new bool[nx, ny, nz];
            foreach (var b in parts)
            {
                var lo = b.min - origin; var hi = b.max - origin;
                // 1e-3 is taken off each upper edge so a part that ends exactly on a cell boundary
                // does not claim the next cell. With a cell size of 2, a part from 0 to 4 fills
                // cells 0 and 1 only.
                int x0 = Ix(lo.x, nx, cell), x1 = Ix(hi.x - 1e-3f, nx, cell), y0 = Ix(lo.y, ny, cell), y1 = Ix(hi.y - 1e-3f, ny, cell), z0 = Ix(lo.z, nz, cell), z1 = Ix(hi.z - 1e-3f, nz, cell);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                        for (int z = z0; z <= z1; z++) filled[x, y, z] = true;
            }
            var used = new bool[nx, ny, nz];
            var result = new List<Bounds>();
            for (int y = 0; y < ny; y++)
                for (int z = 0; z < nz; z++)
                    for (int x = 0; x < nx; x++)
                    {
                        // From each free filled cell, the run is grown along x, then row by row
                        // along z, then layer by layer along y. Every cell in it is marked used,
                        // so no two boxes overlap.
                        if (!filled[x, y, z] || used[x, y, z]) continue;
                        int x1x = x; while (x1x + 1 < nx && filled[x1x + 1, y, z] && !used[x1x + 1, y, z]) x1x++;
                        int z1 = z; while (z1 + 1 < nz && Enumerable.Range(x, x1x - x + 1).All(i => filled[i, y, z1 + 1] && !used[i, y, z1 + 1])) z1++;
                        int y1 = y; while (y1 + 1 < ny && Enumerable.Range(x, x1x - x + 1).All(i => Enumerable.Range(z, z1 - z + 1).All(k => filled[i, y1 + 1, k] && !used[i, y1 + 1, k]))) y1++;
                        for (int i = x; i <= x1x; i++) for (int j = y; j <= y1; j++) for (int k = z; k <= z1; k++) used[i, j, k] = true;
                        var min = origin + new Vector3(x, y, z) * cell;
                        // The far edge is capped at the overall box, so the last cells do not
                        // stick out past the model.
                        var max = Vector3.Min(origin + new Vector3(x1x + 1, y1 + 1, z1 + 1) * cell, total.max);
                        var b = new Bounds(); b.SetMinMax(min, max); result.Add(b);
                    }
            return result;
        }

        private static int Ix(float v, int n, float cell)
        {
            // The cell index is clamped to 0 to n - 1, so values outside the grid land in its edge
            // cells.
            return Mathf.Clamp(Mathf.FloorToInt(v / cell), 0, n - 1);
        }
    }
}
