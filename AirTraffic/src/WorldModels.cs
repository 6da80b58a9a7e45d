/*
 * Turns one of the game's own aircraft prefabs into an AirlinerTemplate held in a static cache.
 * The prefab is loaded from Resources by the short name after "world:". Request is the way in: it
 * hands back a cached template, answers a recorded failure with null, or queues the callback and
 * starts one Build coroutine per name. Build waits for the asynchronous load and then runs the
 * Bake enumerator one step per frame. It records the result in Ready or Failed and then delivers
 * that result to every queued callback. ApplyPaint works later on spawned copies and shares
 * painted materials through a cache keyed by material and colour index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace AirTraffic
{
    // Builds an airliner template out of one of the game's own aircraft models.
    internal static class WorldModels
    {
        /// <summary>
        /// Ids of the form "world:name" select these models; Is matches the prefix ignoring case.
        /// </summary>
        public const string Prefix = "world:";
        /// <summary>
        /// The short name is appended to this to form the Resources path, so "cessna" loads
        /// "flight/worldobjects/vehicles/air/cessna".
        /// </summary>
        private const string ResourceRoot = "flight/worldobjects/vehicles/air/";

        // The models the game ships, by the name its own code passes around.
        public static readonly Dictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "cessna", "Cessna 172" },
            { "vplane", "Cirrus SR22" },
            { "private", "Citation X" },
            { "cropplane", "Crop Duster" },
            { "heli", "Helicopter" },
            { "hercules", "C-130 Hercules" },
            { "blimp", "Blimp" },
            { "hot air balloon", "Hot-Air Balloon" }
        };

        /// <summary>
        /// Finished templates by lowercase short name. Request drops an entry whose Prefab has been
        /// destroyed and builds it again.
        /// </summary>
        private static readonly Dictionary<string, AirlinerTemplate> Ready =
            new Dictionary<string, AirlinerTemplate>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Error text per name. While a name is here, Request answers null at once without
        /// retrying, until ForgetFailures clears it.
        /// </summary>
        private static readonly Dictionary<string, string> Failed =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A key here means a Build coroutine for that name is still running, so a later Request
        /// for it only adds its callback to the list.
        /// </summary>
        private static readonly Dictionary<string, List<Action<AirlinerTemplate>>> Waiting =
            new Dictionary<string, List<Action<AirlinerTemplate>>>(StringComparer.OrdinalIgnoreCase);

        // Parts the game turns to make things fly.
        private static readonly Regex PropName = new Regex(@"propel|^prop(_\d+)?$|^prop[ _-]?(left|right|l|r)$", RegexOptions.IgnoreCase);
        private static readonly Regex MainRotorName = new Regex(@"^point_blade_rotate$|main.?rotor", RegexOptions.IgnoreCase);
        private static readonly Regex TailRotorName = new Regex(@"^point_tail_rotate$|tail.?rotor", RegexOptions.IgnoreCase);

        // Parts that keep the shape of the airframe; never spun, not even as a part of one.
        private static readonly Regex AirframeName = new Regex(@"body|fuselage|cabin|cockpit|^tail$|wing", RegexOptions.IgnoreCase);
        // Landing gear, so it can be hidden when up.
        private static readonly Regex GearName = new Regex(@"^landing_gear", RegexOptions.IgnoreCase);
        // Engines, where the contrails start.
        private static readonly Regex EngineName = new Regex(@"engine", RegexOptions.IgnoreCase);

        /// <summary>
        /// Created on first use of Staging; every template root is parented under it.
        /// </summary>
        private static GameObject _staging;
        private static Transform Staging
        {
            get
            {
                // Unity's == treats a destroyed object as null, so a staging object destroyed
                // elsewhere is simply created again.
                if (_staging == null)
                {
                    _staging = new GameObject("AirTraffic_WorldModels");
                    // Kept inactive so template copies beneath it are never drawn and their
                    // scripts don't start. DontDestroyOnLoad keeps the templates across scene
                    // loads.
                    _staging.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_staging);
                }
                return _staging.transform;
            }
        }

        /// <summary>
        /// A null id gives false.
        /// </summary>
        public static bool Is(string id)
        {
            return id != null && id.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "world: Cessna " becomes "cessna". An id without the prefix, null included, comes back
        /// unchanged and not lowercased.
        /// </summary>
        public static string NameOf(string id)
        {
            return Is(id) ? id.Substring(Prefix.Length).Trim().ToLowerInvariant() : id;
        }

        /// <summary>
        /// "world:heli" gives "Helicopter". A name not in Known falls back to the short name
        /// itself.
        /// </summary>
        public static string DisplayName(string id)
        {
            string name;
            return Known.TryGetValue(NameOf(id), out name) ? name : NameOf(id);
        }

        public static bool HasFailed(string id) { return Failed.ContainsKey(NameOf(id)); }
        public static bool IsKnown(string id) { return Known.ContainsKey(NameOf(id)); }
        /// <summary>
        /// Unlike Peek, this does not check whether a template's Prefab still exists.
        /// </summary>
        public static IEnumerable<AirlinerTemplate> All { get { return Ready.Values; } }

        /// <summary>
        /// Never starts a build. Gives null when the template is not built yet, has failed, or its
        /// Prefab was destroyed.
        /// </summary>
        public static AirlinerTemplate Peek(string id)
        {
            AirlinerTemplate t;
            return Ready.TryGetValue(NameOf(id), out t) && t.Prefab != null ? t : null;
        }

        // Builds the model named after "world:" on the first call and hands every caller that model or failure together.
        public static void Request(MonoBehaviour host, string id, Action<AirlinerTemplate> onReady)
        {
            var name = NameOf(id);
            AirlinerTemplate ready;
            if (Ready.TryGetValue(name, out ready))
            {
                // A ready template is handed over synchronously, inside this call.
                if (ready.Prefab != null) { onReady(ready); return; }
                // The prefab was destroyed, so the stale entry is dropped and the build below runs
                // again.
                Ready.Remove(name);
            }
            if (Failed.ContainsKey(name)) { onReady(null); return; }

            List<Action<AirlinerTemplate>> waiting;
            // A build for this name is already in flight; this callback will be answered with the
            // others when it ends.
            if (Waiting.TryGetValue(name, out waiting)) { waiting.Add(onReady); return; }
            // The list exists before StartCoroutine runs. A Build that ends before its first
            // yield, as when LoadAsync throws, therefore still finds its waiters.
            Waiting[name] = new List<Action<AirlinerTemplate>> { onReady };
            host.StartCoroutine(Build(name));
        }

        /// <summary>
        /// The next Request for a name that failed earlier will try the build again.
        /// </summary>
        public static void ForgetFailures() { Failed.Clear(); }

        /// <summary>
        /// Runs as a coroutine on the requesting host. On success or failure it ends by recording
        /// the outcome and answering every waiting callback.
        /// </summary>
        private static IEnumerator Build(string name)
        {
            var watch = Stopwatch.StartNew();
            ResourceRequest request = null;
            string error = null;
            // An exception from LoadAsync becomes the error, and the wait below is skipped.
            try { request = Resources.LoadAsync<GameObject>(ResourceRoot + name); }
            catch (Exception e) { error = e.Message; }
            while (error == null && request != null && !request.isDone) yield return null;

            AirlinerTemplate template = null;
            if (error == null)
            {
                // Null when nothing is at that path or the asset there is not a GameObject.
                var asset = request?.asset as GameObject;
                if (asset == null)
                {
                    error = "the game has no such model";
                }
                else
                {
                    // Time spent waiting for the load, measured apart from the bake that follows.
                    var loadMs = watch.Elapsed.TotalMilliseconds;
                    double bakeMs = 0, longest = 0;
                    int frames = 0;
                    // Craft keeps the full "world:name" form of the id.
                    var t = new AirlinerTemplate { Craft = Prefix + name, WorldModel = true };

                    IEnumerator<object> steps = null;
                    // Calling Bake only creates its iterator; its body first runs in MoveNext
                    // below, so exceptions from the bake surface there.
                    try { steps = Bake(name, asset, t).GetEnumerator(); }
                    catch (Exception e) { error = e.ToString(); }

                    while (error == null)
                    {
                        // Each MoveNext runs Bake up to its next yield. Timing each call
                        // separately gives the total bake cost and the single heaviest frame for
                        // the log.
                        var frame = Stopwatch.StartNew();
                        bool more;
                        try { more = steps.MoveNext(); }
                        catch (Exception e) { error = e.ToString(); break; }
                        var ms = frame.Elapsed.TotalMilliseconds;
                        bakeMs += ms;
                        longest = Math.Max(longest, ms);
                        frames++;
                        // After the last step no extra frame is waited.
                        if (!more) break;
                        yield return null;    // the rest of the bake happens in later frames
                    }

                    if (error == null)
                    {
                        template = t;
                        // BuildMs is wall-clock time from the start of the load to the end of the
                        // bake, across all frames.
                        template.BuildMs = (float)watch.Elapsed.TotalMilliseconds;
                        Plugin.Log.LogInfo($"Built lightweight model '{DisplayName(name)}' ({name}): " +
                            $"waited {loadMs:F0} ms for the game to load it, " +
                            $"baked in {bakeMs:F1} ms over {frames} frames (longest {longest:F1} ms): {Describe(template)}.");
                    }
                    else if (t.Prefab != null) UnityEngine.Object.Destroy(t.Prefab);
                }
            }

            // The outcome is stored before callbacks run, so a callback that requests the same
            // name gets the cached answer at once instead of starting another build.
            if (template != null) Ready[name] = template;
            else { Failed[name] = error ?? "unknown error"; Plugin.Log.LogWarning($"Couldn't build the lightweight model '{name}': {error}"); }

            List<Action<AirlinerTemplate>> waiting;
            if (!Waiting.TryGetValue(name, out waiting)) yield break;
            // The entry is removed before delivery, so a Request made inside a callback doesn't
            // join a list that is already being answered.
            Waiting.Remove(name);
            // Waiters get the template, or null when the build failed.
            TemplateCache.Deliver(waiting, template, "Model spawn callback failed");
        }

        // Copies the game's model under a template root, strips what makes it act, finds the parts
        // that turn and measures it, one step a frame.
        private static IEnumerable<object> Bake(string name, GameObject asset, AirlinerTemplate t)
        {
            // The root becomes both Prefab and Source. Its hierarchy is root/Visual/Body/Model,
            // with root/Visual/Gear beside Body.
            var root = new GameObject("AirTraffic World Template " + name);
            root.transform.SetParent(Staging, false);
            t.Prefab = root;
            t.Source = root;
            var visual = TemplateCache.Child(root.transform, "Visual");
            var body = TemplateCache.Child(visual, "Body");
            var gear = TemplateCache.Child(visual, "Gear");
            // The copy is placed under the inactive staging tree, so its scripts don't wake. Its
            // local offset and rotation are reset so the model's origin sits on Body.
            var model = UnityEngine.Object.Instantiate(asset, body, false);
            model.name = "Model";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // Each yield ends one frame's share of the bake; Build counts the frames.
            yield return null;

            // The game's own spin and paint settings, read before its scripts go.
            var rotating = new Dictionary<Transform, (Vector3 axis, float speed)>();
            foreach (var script in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // A missing script shows up as a null entry and is skipped.
                if (script == null) continue;
                // Scripts are recognised by type name, and their fields are read through
                // reflection.
                var type = script.GetType().Name;
                try
                {
                    if (type == "VehicleInfoScript") ReadPaint(script, t);
                    else if (type == "RotateScript")
                    {
                        var axis = Field<Vector3>(script, "_axis");
                        var speed = Field<float>(script, "_speed");
                        // An axis of near-zero length, or a speed of 0.01 or less in either
                        // direction, leaves the node out.
                        if (axis.sqrMagnitude > 1e-6f && Mathf.Abs(speed) > 0.01f) rotating[script.transform] = (axis, speed);
                    }
                }
                catch (Exception e) { Plugin.Log.LogInfo(name + ": couldn't read " + type + " (" + e.Message + ")."); }
            }
            // Runs three times: a script that another component depends on can't be removed while
            // that one remains, so a later pass gets it.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var script in model.GetComponentsInChildren<MonoBehaviour>(true))
                    if (script != null) UnityEngine.Object.DestroyImmediate(script);
            }
            yield return null;

            // Joints go before rigidbodies, since a Joint needs a Rigidbody and would otherwise
            // keep it in place.
            foreach (var joint in model.GetComponentsInChildren<Joint>(true))
                if (joint != null) UnityEngine.Object.DestroyImmediate(joint);
            foreach (var collider in model.GetComponentsInChildren<Collider>(true))
                if (collider != null) UnityEngine.Object.DestroyImmediate(collider);
            foreach (var rb in model.GetComponentsInChildren<Rigidbody>(true))
                if (rb != null) UnityEngine.Object.DestroyImmediate(rb);
            // Audio sources are recognised by type name.
            foreach (var behaviour in model.GetComponentsInChildren<Behaviour>(true))
                if (behaviour != null && behaviour.GetType().Name == "AudioSource") UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var light in model.GetComponentsInChildren<Light>(true))
                if (light != null) UnityEngine.Object.DestroyImmediate(light);
            yield return null;

            // Only the most detailed level of a model is drawn.
            var lod = model.GetComponentInChildren<LODGroup>(true);
            List<Renderer> renderers = null;
            if (lod != null)
            {
                var lods = lod.GetLODs();
                // LOD 0 is the most detailed level; null entries in its list are dropped.
                if (lods.Length > 0) renderers = lods[0].renderers.Where(r => r != null).ToList();
            }
            // Falls back to every renderer when there is no LODGroup or LOD 0 lists none.
            if (renderers == null || renderers.Count == 0) renderers = model.GetComponentsInChildren<Renderer>(true).ToList();
            // Only MeshRenderers with a mesh are measured; skinned and other renderers are left
            // out.
            renderers = renderers.Where(r => r is MeshRenderer && r.GetComponent<MeshFilter>()?.sharedMesh != null).ToList();
            // Throwing here ends the bake; Build records the message as the failure.
            if (renderers.Count == 0) throw new Exception("the model has nothing to draw");
            // Counts all renderers, other LOD levels included, only for the log line.
            t.Renderers = model.GetComponentsInChildren<Renderer>(true).Length;

            var isHeli = name == "heli";
            // Kinds: 0 propeller, 1 main rotor, 2 tail rotor, 3 turned by the game's own
            // RotateScript.
            var spinners = new List<(Transform node, int kind)>();
            foreach (var node in model.GetComponentsInChildren<Transform>(true))
            {
                // Skips the model root and any node named as a collision part.
                if (node == model.transform || node.name.IndexOf("collision", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Nodes come parent first, so a part under an accepted spinner is skipped and
                // turns along with it.
                if (spinners.Any(s => node.IsChildOf(s.node))) continue;
                var kind = -1;
                // The game's own settings win over a name match. After them, the main rotor is
                // checked before the tail rotor, and the tail rotor before propellers.
                if (rotating.ContainsKey(node)) kind = 3;
                else if (MainRotorName.IsMatch(node.name)) kind = 1;
                else if (TailRotorName.IsMatch(node.name)) kind = 2;
                else if (PropName.IsMatch(node.name)) kind = 0;
                // A node with no mesh anywhere below it has nothing to show turning.
                if (kind < 0 || node.GetComponentsInChildren<MeshFilter>(true).Length == 0) continue;

                // The node is kept still if a mesh beneath it has an airframe name. It is also
                // kept still if the node's own name is an airframe name, unless it is kind 3 or
                // matches PropName. "propeller_wing" matches both patterns, so it still turns.
                var airframe = node.GetComponentsInChildren<MeshFilter>(true)
                    .FirstOrDefault(f => f.transform != node && AirframeName.IsMatch(f.name));
                if (airframe != null || kind != 3 && AirframeName.IsMatch(node.name) && !PropName.IsMatch(node.name))
                    Plugin.Log.LogInfo(name + ": '" + PathFrom(model.transform, node) + "' holds part of the airframe ('" +
                        (airframe != null ? airframe.name : node.name) + "'), so it doesn't turn.");
                else spinners.Add((node, kind));
            }
            // The log text gives the node name the main rotor pattern looks for.
            if (isHeli && !spinners.Any(s => s.kind == 1))
                Plugin.Log.LogWarning(name + ": no main rotor node found (Point_Blade_Rotate); its rotor won't turn.");

            // Renderers under a spinner stay out of the measured bounds but still count toward the
            // lowest point.
            var spinning = new HashSet<Renderer>(spinners.SelectMany(s => s.node.GetComponentsInChildren<Renderer>(true)));
            // A rough measure in the root frame, without shape or boxes. It is taken before any
            // turning round or gear move and is used only for the nose test below.
            var rough = Measure(root.transform, renderers, spinning, null, null, null, out _);
            var props = spinners.Where(s => s.kind == 0).ToList();
            // Propellers sit at the nose; where they lie behind the middle, the model is turned round.
            if (props.Count > 0 && rough.HasValue &&
                props.Average(s => SubtreeCentre(s.node, root.transform).z) < rough.Value.center.z - 0.5f)
            {
                // Visual is turned rather than the model, and the turn is kept so instances match
                // the template. Example: propellers averaging z -3 against a centre z of 0 give -3
                // < -0.5, so the model is turned.
                visual.localRotation = Quaternion.Euler(0f, 180f, 0f);
                t.ModelRotation = visual.localRotation;
            }

            // The list is copied before reparenting so the hierarchy isn't changed while it is
            // read. SetParent with worldPositionStays true leaves each gear part where it was.
            foreach (var node in model.GetComponentsInChildren<Transform>(true).Where(x => GearName.IsMatch(x.name)).ToList())
            {
                node.SetParent(gear, true);
                t.GearRenderers += node.GetComponentsInChildren<Renderer>(true).Length;
            }
            // HasGear is true only when the moved nodes carry renderers.
            t.HasGear = t.GearRenderers > 0;

            var shape = new ShapeExtents();
            var boxes = new List<Bounds>();
            float minY;
            // Measured again after the turn, this time filling the shape extents and the collider
            // boxes. minY still includes spinning parts.
            var measured = Measure(root.transform, renderers, spinning, shape, boxes, null, out minY);
            if (!measured.HasValue) throw new Exception("couldn't measure the model");
            var bounds = measured.Value;
            var pivot = bounds.center;
            // Distance from the centre down to the lowest point, at least 0.3 m. A centre at y 2.1
            // and a lowest point at 0.4 give 1.7.
            t.GearHeight = Mathf.Max(0.3f, pivot.y - minY);
            // Length is along z, span along x and height along y, in the root frame after any
            // turn.
            t.Length = bounds.size.z;
            t.Span = bounds.size.x;
            t.Height = bounds.size.y;
            t.ModelPivot = pivot;

            var index = 0;
            foreach (var (node, kind) in spinners)
            {
                // index advances even when AddSpinner throws. A part that fails is logged, and the
                // rest are still set up.
                try { AddSpinner(t, root.transform, node, kind, rotating, index++); }
                catch (Exception e) { Plugin.Log.LogInfo(name + ": couldn't set up '" + node.name + "' to turn (" + e.Message + ")."); }
            }
            yield return null;

            if (t.Spinners.Count > 0)
                Plugin.Log.LogInfo(name + ": turning parts: " + string.Join("; ",
                    t.Spinners.Select(x => $"'{x.Path}' about {AxisName(x.Axis)} at {x.DegreesPerSecond:F0} deg/s")) + ".");
            // Shifts Visual so the centre of the non-spinning bounds lands on the root's origin.
            // Lights and engines below subtract or add pivot to match.
            visual.localPosition = -pivot;

            try
            {
                t.Layout = BuildLights(name, shape, bounds, pivot, minY);
                // The layout's own objects are handed to the template's Owned list.
                t.Owned.AddRange(t.Layout.Owned);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't place the lights of " + name + ": " + e.Message);
                // An empty layout lets the template build without lights.
                t.Layout = new LightLayout();
            }

            try
            {
                // Only the "private" model gets contrail engines.
                if (name == "private")
                {
                    // A renderer counts as an engine when its own name or its parent's name
                    // contains "engine". Its mesh centre is taken in the root frame and shifted by
                    // pivot.
                    var engines = renderers
                        .Where(r => EngineName.IsMatch(r.name) || r.transform.parent != null && EngineName.IsMatch(r.transform.parent.name))
                        .Select(r => TemplateCache.TransformBounds(r.GetComponent<MeshFilter>().sharedMesh.bounds,
                            root.transform.worldToLocalMatrix * r.transform.localToWorldMatrix).center + pivot)
                        .ToList();
                    t.Engines = EngineLayout.Build(shape, pivot, pivot, engines, new List<Vector3>());
                }
            }
            catch (Exception e) { Plugin.Log.LogInfo(name + ": no contrails (" + e.Message + ")."); }

            // Collider boxes come from the second measure, which kept only pieces whose diagonal
            // exceeds 0.3 m.
            TemplateCache.BuildColliders(t, root.transform, boxes, pivot, bounds);
        }

        /// <summary>
        /// Builds the one-line summary for the log; the turned-round note appears only when
        /// ModelRotation is not identity.
        /// </summary>
        private static string Describe(AirlinerTemplate t)
        {
            return $"{t.Span:F1} m span x {t.Length:F1} m long x {t.Height:F1} m high, gear height {t.GearHeight:F1} m, " +
                $"{t.Renderers} renderers, {t.Spinners.Count} spinning parts, {t.Paint.Count} paintable materials, " +
                $"{(t.HasGear ? "retractable gear, " : "")}{t.Layout?.Describe() ?? "no lights"}, {t.Boxes} collider boxes" +
                (t.ModelRotation != Quaternion.identity ? ", turned round (its nose pointed backwards)" : "");
        }

        // Returns the bounds of everything that doesn't turn, and the lowest point of any part.
        private static Bounds? Measure(Transform frame, List<Renderer> renderers, HashSet<Renderer> spinning,
            ShapeExtents shape, List<Bounds> boxes, object unused, out float minY)
        {
            // Starts at MaxValue so the first mesh sets it.
            minY = float.MaxValue;
            Bounds? result = null;
            var toFrame = frame.worldToLocalMatrix;
            foreach (var r in renderers)
            {
                var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                // Maps mesh space into the frame's local space, so every box shares one frame.
                var m = toFrame * r.transform.localToWorldMatrix;
                var b = TemplateCache.TransformBounds(mesh.bounds, m);
                minY = Mathf.Min(minY, b.min.y);
                if (spinning.Contains(r)) continue;
                // Bounds is a struct, so it is copied, grown and stored back. The result stays
                // null when every renderer spins or has no mesh.
                if (result == null) result = b; else { var u = result.Value; u.Encapsulate(b); result = u; }
                shape?.AddMesh(mesh, m, null);
                // Only pieces whose diagonal is longer than 0.3 m become collider boxes.
                if (boxes != null && b.size.magnitude > 0.3f) boxes.Add(b);
            }
            if (minY == float.MaxValue && result != null) minY = result.Value.min.y;
            return result;
        }

        /// <summary>
        /// Centre of all meshes under the node, in the frame's space. Without meshes it falls back
        /// to the node's own position.
        /// </summary>
        private static Vector3 SubtreeCentre(Transform node, Transform frame)
        {
            var b = SubtreeBounds(node, frame);
            return b == null ? frame.InverseTransformPoint(node.position) : b.Value.center;
        }

        private static Bounds? SubtreeBounds(Transform node, Transform frame)
        {
            Bounds? result = null;
            // Without a frame the bounds are in world space.
            var toFrame = frame != null ? frame.worldToLocalMatrix : Matrix4x4.identity;
            foreach (var f in node.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                var b = TemplateCache.TransformBounds(f.sharedMesh.bounds, toFrame * f.transform.localToWorldMatrix);
                if (result == null) result = b; else { var u = result.Value; u.Encapsulate(b); result = u; }
            }
            return result;
        }

        private static void AddSpinner(AirlinerTemplate t, Transform root, Transform node, int kind,
            Dictionary<Transform, (Vector3 axis, float speed)> rotating, int index)
        {
            // Uses the game's values: the axis is normalised and the speed is scaled by the axis
            // length. An axis (0,0,2) at speed 300 gives the Z axis at 600 deg/s. The rest
            // rotation is stored so the spin can be applied on top of it.
            if (kind == 3)
            {
                var src = rotating[node];
                t.Spinners.Add(new SpinnerInfo
                {
                    Path = PathFrom(root, node), Base = node.localRotation,
                    Axis = src.axis.normalized, DegreesPerSecond = src.speed * src.axis.magnitude
                });
                return;
            }

            // A rotor the game has no rule for: it turns about whichever of its own axes lies nearest the way the rotor faces.
            if (kind == 1 || kind == 2)
            {
                // A main rotor should turn about the root's up and a tail rotor about its right.
                // The local axis whose world direction has the largest absolute dot product with
                // that wins, and on a tie the earlier one is kept. Main rotors spin at 1100 deg/s
                // and tail rotors at 2600 deg/s.
                var wanted = kind == 1 ? root.up : root.right;
                var axis = Vector3.forward;
                var best = -1f;
                foreach (var a in new[] { Vector3.right, Vector3.up, Vector3.forward })
                {
                    var m = Mathf.Abs(Vector3.Dot(node.TransformDirection(a), wanted));
                    if (m > best) { best = m; axis = a; }
                }
                t.Spinners.Add(new SpinnerInfo { Path = PathFrom(root, node), Base = node.localRotation, Axis = axis, DegreesPerSecond = kind == 1 ? 1100f : 2600f });
                return;
            }

            // No rule at all: the node gets a pivot of its own at its centre, so the spin is recorded by path.
            var parent = node.parent;
            var centre = SubtreeCentre(node, parent);
            // The new pivot sits at the centre of the node's meshes, with no rotation and unit
            // scale. Reparenting with worldPositionStays keeps the node in place, and it then
            // spins about its centre rather than its origin.
            var pivot = new GameObject("AirTraffic Spin " + index).transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = centre;
            pivot.localRotation = Quaternion.identity;
            pivot.localScale = Vector3.one;
            node.SetParent(pivot, true);
            var defaultAxis = kind == 2 ? root.right : kind == 1 ? root.up : root.forward;
            // Base is identity because the pivot starts unrotated; the axis is expressed in the
            // pivot's own space.
            t.Spinners.Add(new SpinnerInfo
            {
                Path = PathFrom(root, pivot), Base = Quaternion.identity,
                Axis = pivot.InverseTransformDirection(defaultAxis).normalized,
                DegreesPerSecond = kind == 2 ? 2600f : kind == 1 ? 1100f : 1500f
            });
        }

        /// <summary>
        /// Only exact unit axes get a name; any other axis is printed with two decimals.
        /// </summary>
        private static string AxisName(Vector3 a)
        {
            if (a == Vector3.right) return "its X axis";
            if (a == Vector3.up) return "its Y axis";
            if (a == Vector3.forward) return "its Z axis";
            return $"axis ({a.x:F2}, {a.y:F2}, {a.z:F2})";
        }

        /// <summary>
        /// Names from just below root down to node, joined with "/", such as "Model/Body/Prop_L". A
        /// node outside root walks up to the top of its hierarchy.
        /// </summary>
        private static string PathFrom(Transform root, Transform node)
        {
            var names = new List<string>();
            for (var t = node; t != null && t != root; t = t.parent) names.Add(t.name);
            names.Reverse();
            return string.Join("/", names);
        }

        // Reads a field on one of the game's own scripts by reflection, so a game release that
        // renamed it fails here and the rest of the template still builds.
        private static T Field<T>(object o, string field)
        {
            return Reflect.Get<T>(o, field, "propeller and rotor spin settings of the game's models");
        }

        // What the game covers this model with at random.
        private static void ReadPaint(MonoBehaviour info, AirlinerTemplate t)
        {
            // Each entry of the array is read through its Material and Colors fields by
            // reflection. Entries missing either, or with no colours, are skipped.
            var list = Reflect.Get<Array>(info, "_variableMaterials", "random paint of the game's models");
            if (list == null) return;
            foreach (var entry in list)
            {
                if (entry == null) continue;
                var type = entry.GetType();
                var m = type.GetField("Material")?.GetValue(entry) as Material;
                var colors = type.GetField("Colors")?.GetValue(entry) as Color[];
                if (m != null && colors != null && colors.Length > 0) t.Paint.Add(new PaintInfo { Material = m, Colors = colors });
            }
        }

        // Picks a colour from the list the game offers for every material that could have it.
        public static void ApplyPaint(GameObject instance, AirlinerTemplate t, int seed)
        {
            // Returns early when there is nothing to paint.
            if (instance == null || t == null || t.Paint.Count == 0) return;
            try
            {
                // One colour per paintable material, so that a wing tip and the side of the
                // fuselage are the same colour rather than two different ones.
                var rng = new System.Random(seed);
                // One pick per PaintInfo. The same seed always gives the same picks, so a given
                // seed repaints a copy identically.
                var picks = t.Paint.Select(p => rng.Next(p.Colors.Length)).ToArray();

                foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
                {
                    // sharedMaterials gives a copy of the array, so it is written back only when a
                    // slot changed.
                    var slots = r.sharedMaterials;
                    var changed = false;
                    for (int i = 0; i < slots.Length; i++)
                    {
                        for (int p = 0; p < t.Paint.Count; p++)
                        {
                            // Compared by reference with the game's material. A slot already
                            // holding a painted copy doesn't match, so it isn't painted again.
                            if (slots[i] != t.Paint[p].Material) continue;
                            slots[i] = PaintedMaterial(t.Paint[p], picks[p]);
                            changed = true;
                            break;
                        }
                    }
                    if (changed) r.sharedMaterials = slots;
                }
            }
            catch (Exception e) { Plugin.LogOnce("paint", "Couldn't paint a model: " + e.Message); }
        }

        /// <summary>
        /// Painted copies shared by every instance, keyed by the source material's instance id and
        /// the colour index.
        /// </summary>
        private static readonly Dictionary<long, Material> Painted = new Dictionary<long, Material>();

        private static Material PaintedMaterial(PaintInfo paint, int index)
        {
            // The material id moved up eight bits, XOR the index: id 5 with index 3 gives 1283.
            var key = ((long)paint.Material.GetInstanceID() << 8) ^ (uint)index;
            Material material;
            // A cached copy that has been destroyed counts as null and is made again.
            if (Painted.TryGetValue(key, out material) && material != null) return material;
            // A copy of the game's material with the chosen colour, the index clamped to the list.
            // DontUnloadUnusedAsset keeps Unity's unused-asset cleanup from unloading it.
            material = new Material(paint.Material)
            {
                name = paint.Material.name + " (AirTraffic paint " + index + ")",
                hideFlags = HideFlags.DontUnloadUnusedAsset,
                color = paint.Colors[Mathf.Clamp(index, 0, paint.Colors.Length - 1)]
            };
            Painted[key] = material;
            return material;
        }

        // The lamps a model has to put out, in a frame the mesh is in. Built during the bake,
        // while the lamp meshes and the extents of the set are both in hand.
        private static LightLayout BuildLights(string name, ShapeExtents shape, Bounds b, Vector3 pivot, float minY)
        {
            if (name == "hot air balloon")
            {
                var balloon = new LightLayout { HasBurner = true };
                var height = b.size.y;
                var radius = Mathf.Max(b.extents.x, b.extents.z);
                // The burner sits a little above the lowest point; six glows ring the envelope below its top.
                var burner = new Vector3(b.center.x, minY + Mathf.Clamp(0.13f * height, 2f, 4f), b.center.z);
                balloon.Points.Add(new GlowPoint { Local = burner - pivot, Kind = GlowKind.Burner, Size = 1.2f });
                // The ring lies 42% of the height below the top. Its six glows sit 60 degrees
                // apart at 90% of the radius, each facing outward.
                var equator = b.max.y - 0.42f * height;
                for (int i = 0; i < 6; i++)
                {
                    var a = i * 60f * Mathf.Deg2Rad;
                    var n = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                    balloon.Points.Add(new GlowPoint
                    {
                        Local = new Vector3(b.center.x, equator, b.center.z) + n * radius * 0.9f - pivot,
                        Kind = GlowKind.BalloonGlow, Normal = n, Size = radius * 0.9f
                    });
                }
                return balloon;
            }

            // Only the business jet is given cabin windows of its own.
            List<CabinWindow> windows = null;
            // Seven windows per side, fourteen in all.
            if (name == "private") windows = SynthWindows(shape, b, 7);
            var layout = LightLayout.Build(shape, pivot, pivot, null, windows);

            if (name == "blimp")
            {
                // The envelope of a blimp shines: four spots along it, on both sides.
                var r = Mathf.Max(2f, Mathf.Min(b.extents.x, b.extents.y * 0.6f));
                var y = b.max.y - r;
                // Four positions along the envelope, at 8% and 25% of its length either side of
                // the centre, each lit on both sides for eight glows.
                foreach (var f in new[] { -0.25f, -0.08f, 0.08f, 0.25f })
                {
                    var z = b.center.z + f * b.size.z;
                    foreach (var s in new[] { -1f, 1f})
                    {
                        layout.Points.Add(new GlowPoint {
                            Local = new Vector3(b.center.x + s * r * 0.92f, y, z) - pivot,
                            Kind = GlowKind.Envelope, Normal = new Vector3(s, 0, 0), Size = r * 0.9f });
                    }
                }
            }
            return layout;
        }

        // Places windows on both sides of the cabin, along the fuselage where it is found,
        // a little above the middle of its height.
        private static List<CabinWindow> SynthWindows(ShapeExtents shape, Bounds b, int perSide)
        {
            var list = new List<CabinWindow>();
            var cx = b.center.x;
            var length = b.size.z;
            // The first window is 22% of the length back from the front, and each next one a
            // further 4.5%. A 20 m body ending at z 10 places them at z 5.6, 4.7 and so on.
            var start = b.max.z - length * 0.22f;
            for (int i = 0; i < perSide; i++)
            {
                var z = start - length * 0.045f * i;
                // A slot where no fuselage section is found is left without windows.
                if (!shape.Spine(z, cx, out float top, out float bottom)) continue;
                var height = Mathf.Max(0.5f, top - bottom);
                var half = shape.HalfWidth(z, cx, Mathf.Max(0.9f, height * 0.7f));
                // A width under 0.4 m falls back to 45% of the section's height.
                if (half < 0.4f) half = height * 0.45f;
                // Windows sit 58% of the way from the bottom of the section to its top, set 97% of
                // the half width out to each side and facing outward.
                var y = Mathf.Lerp(bottom, top, 0.58f);
                foreach (var s in new[] { -1f, 1f })
                    list.Add(new CabinWindow { Position = new Vector3(cx + s * half * 0.97f, y, z), Normal = new Vector3(s, 0, 0), Size = 0.28f });
            }
            return list;
        }
    }
}
