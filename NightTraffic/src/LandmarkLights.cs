/*
 * Finds the listed landmark sites through the game's proximity loader and builds a light layout
 * for each, then draws those lights every frame. On first sighting, Survey splits a site into
 * parts and gives each part a box measured from its meshes. Analyse then probes the parts a few at
 * a time with raycasts against their own colliders. It turns each part into obstruction rings,
 * roof lights, windows, door lamps, washes or spotlight positions, and later lays floodlight masts
 * over the ground slabs. Every position is kept in the site root's local space. Update runs the
 * throttled FindSites, then the budgeted Analyse, then Draw. Draw feeds particle batches, a few
 * real lights and up to four spotlights from the shared Site lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight.Proximity;
using Assets.Scripts.Flight.Proximity.Occlusion;
using Valdaren.Shared;
using UnityEngine;

namespace NightTraffic
{
    // Night lighting for landmarks: red obstruction lights on tall structures, lit windows and door lamps on
    // buildings, washes and spotlights on round towers, and floodlight masts over the paved ground around them.
    // Sites are found through the game's proximity loader.
    //
    // Everything about an object is measured from its meshes and from raycasts against its own colliders, so a
    // lamp is where the object actually is and the shape of the lighting follows the shape of the object.

    internal sealed class LandmarkLights : IDisposable
    {
        // Sites to light: a display name, the proximity loader that holds it, and the path of its root under it.
        private static readonly SiteDef[] Sites = {
            new SiteDef { Name = "Bannock Power Plant", Loader = "Bannock Industrial", Path = "Powerplant" },
        };

        // Parts whose names hold these words are not structural, whatever their bounds.
        private static readonly string[] SkipWords =
        {
            "pipe", "stair", "ladder", "vent", "fence", "door", "rail", "turner", "trigger", "thermal", "particle",
            "spawner", "sign", "label", "cable", "wire",
        };

        /// <summary>
        /// Lamp colours, all fully opaque; Rgb later scales the channels by a lamp's strength and
        /// keeps alpha at 255.
        /// </summary>
        private static readonly Color32 Red         = new Color32(255, 22, 10, 255);
        private static readonly Color32 SodiumC     = new Color32(255, 150, 52, 255);
        private static readonly Color32 LedC        = new Color32(205, 225, 255, 255);
        private static readonly Color32 WarmWindow = new Color32(255, 190, 110, 255);
        private static readonly Color32 CoolWindow = new Color32(190, 215, 255, 255);

        /// <summary>
        /// Surveyed sites, at most one per SiteDef; FindSites replaces an entry when its root
        /// transform changes and drops it when the root is destroyed.
        /// </summary>
        private readonly List<Site> _sites = new List<Site>();
        /// <summary>
        /// Shared drawing resources that Draw uses: the glow and ground-pool batches, pole
        /// materials and chunk drawing, and the pooled real lights.
        /// </summary>
        private readonly LampResources _res = new LampResources("NightTraffic Landmark Lights");
        /// <summary>
        /// A separate batch for wall washes, so their sizes and tint are submitted apart from the
        /// point glows.
        /// </summary>
        private readonly GlowBatch _wash = new GlowBatch("NightTraffic Landmark Wash", 4, Shapes.PoolTexture);

        /// <summary>
        /// Created on first use by SetSpot and marked DontDestroyOnLoad, so the spotlights outlive
        /// scene loads; Dispose destroys it.
        /// </summary>
        private GameObject _spotRoot;
        /// <summary>
        /// Spotlight slots; a tower gets three spots and only the nearest tower's are lit, so at
        /// most three of these are used at once.
        /// </summary>
        private readonly Light[] _spots = new Light[4];
        // The nearest floodlights this frame, kept sorted by distance, for the real lights.
        private readonly int[] _nearest = new int[8];
        /// <summary>
        /// Distances that run parallel to _nearest (lamp indexes) and _nearestSite; only the first
        /// realCap entries, at most four, are ever filled or read.
        /// </summary>
        private readonly float[] _nearestD = new float[8];
        private readonly Site[] _nearestSite = new Site[8];
        /// <summary>
        /// Unscaled time of the next FindSites; setting it to zero makes the next Update search
        /// straight away.
        /// </summary>
        private float _nextFind;

        /// <summary>
        /// Glow sprites submitted in the last Draw across all sites; SpotsOn and RealOn count the
        /// spotlights and real lights lit in that Draw.
        /// </summary>
        public int Drawn { get; private set; }
        public int SpotsOn { get; private set; }
        public int RealOn { get; private set; }

        /// <summary>
        /// The order matters: FindSites may add or drop sites, Analyse adds lamps to them, and Draw
        /// shows whatever has been measured so far.
        /// </summary>
        public void Update(in Frame f)
        {
            // Uses unscaled time, so the two-second search keeps running when the game is paused
            // or time is scaled.
            if (Time.unscaledTime >= _nextFind) { _nextFind = Time.unscaledTime + 2f; FindSites(); }

            // Measuring is spread over frames, a little at a time.
            Analyse(budgetMs: 1.2);
            // Draw works with partly analysed sites, so lights appear building by building while
            // measuring goes on.
            Draw(f);
        }

        /// <summary>
        /// Turns everything off but keeps the surveys and lamps; Draw calls it when there is
        /// nothing to show.
        /// </summary>
        public void Hide()
        {
            _res.Hide();
            _wash.Hide();
            HideSpots(0);
            Drawn = 0;
            SpotsOn = 0;
            RealOn = 0;
        }

        /// <summary>
        /// Drops every survey along with its pole mesh; with _nextFind back at zero, the next
        /// Update searches again at once.
        /// </summary>
        public void Clear()
        {
            foreach (var s in _sites) DestroyMesh(s);
            _sites.Clear();
            _nextFind = 0f;
            Hide();
        }

        /// <summary>
        /// Clear comes first so the pole meshes and lights are hidden before the batches they
        /// belong to are disposed.
        /// </summary>
        public void Dispose()
        {
            Clear();
            _res.Dispose();
            _wash.Dispose();
            if (_spotRoot != null) UnityEngine.Object.Destroy(_spotRoot);
            _spotRoot = null;
        }

        /// <summary>
        /// One status line per configured site, for example "name: 120 lights (measuring 10/40
        /// parts), floodlights pending, 30 drawn".
        /// </summary>
        public IEnumerable<string> Describe()
        {
            foreach (var def in Sites)
            {
                var s = _sites.FirstOrDefault(x => x.Def == def);
                if (s == null) { yield return def.Name + ": not loaded"; continue; }

                // Skip and slab parts are never analysed, so they count as measured here; this is
                // the same completion test Analyse uses before it reports.
                var measured = s.Parts.Count(p => p.Done || p.Kind == PartKind.Skip || p.Kind == PartKind.Slab);
                yield return $"{def.Name}: {s.Lamps.Count} lights"
                    + (measured < s.Parts.Count ? $" (measuring {measured}/{s.Parts.Count} parts)" : "")
                    + (s.FloodsPlaced ? "" : ", floodlights pending")
                    + $", {s.Drawn} drawn";
            }
        }

        private void FindSites()
        {
            // Unload: a destroyed site's mesh goes with it.
            for (int i = _sites.Count - 1; i >= 0; i--)
            {
                // A destroyed root transform compares equal to null through Unity's equality, so
                // this catches sites whose objects were unloaded.
                var s = _sites[i];
                if (s.Root == null) { DestroyMesh(s); _sites.RemoveAt(i); Plugin.Log.LogInfo($"Landmark Lights: '{s.Def.Name}' unloaded."); }
            }

            // Without the loader instance the search ends after the unload pass, and existing
            // sites are kept.
            var loader = ProximityLoader.Instance;
            if (loader == null) return;

            foreach (var def in Sites)
            {
                GameObject go;
                // A failing lookup is logged once under its key and the next site is tried.
                try { go = loader.GetProximityLoadedGameObject(def.Loader); }
                catch (Exception e) { Plugin.LogOnce("landmark-loader", $"Landmark Lights: can't ask the game for '{def.Loader}': {e.Message}"); continue; }
                // An inactive loaded object is treated the same as a missing one, and no site is
                // created for it.
                if (go == null || !go.activeInHierarchy) continue; // not loaded, or parked

                // An empty Path makes the loader's object itself the root.
                var root = string.IsNullOrEmpty(def.Path) ? go.transform : go.transform.Find(def.Path);
                if (root == null) { Plugin.LogOnce("landmark-path-" + def.Name, $"Landmark Lights: '{def.Loader}' has no '{def.Path}' (game updated?)."); continue; }

                // Entries are matched by SiteDef reference, and each SiteDef is a single static
                // instance.
                var existing = _sites.FirstOrDefault(x => x.Def == def);
                if (existing != null)
                {
                    // Same root: the existing survey and its progress are kept. A different root
                    // means the object was reloaded, so the old survey is thrown away and
                    // measuring starts again.
                    if (existing.Root == root) continue;
                    DestroyMesh(existing);
                    _sites.Remove(existing);
                }

                // Location is the loader object; Settles accepts a ground hit only from colliders
                // under it, or from terrain.
                try { var site = Survey(def, root); site.Location = go.transform; _sites.Add(site); }
                catch (Exception e) { Plugin.LogOnce("landmark-survey-" + def.Name, $"Landmark Lights: surveying '{def.Name}' failed: {e}"); }
            }
        }

        // ---- surveying a site's parts
        private static Site Survey(SiteDef def, Transform root)
        {
            var site = new Site { Def = def, Root = root, RootId = root.GetInstanceID() };
            // Every measurement goes into the root's local space, so lamps stay put relative to
            // the site if it moves or the floating origin shifts.
            var toSite = root.worldToLocalMatrix;

            foreach (var t in PartRoots(root))
            {
                var name = t.name.ToLowerInvariant();
                var p = new Part { T = t, Name = t.name };

                // A part whose live children hold no enabled mesh renderer gets no box and is left
                // out of the site entirely.
                if (!MeshBox(t, toSite, p)) continue;
                var skip = SkipWords.Any(name.Contains);
                // Example: a part 3 m high and 60 x 40 m (2400 > 1500) is a Slab whatever its
                // name, because this test runs before the skip words. Building is provisional;
                // AnalysePart assigns the final kind.
                if (p.Height < 4f && p.WidthX * p.WidthZ > 1500f) p.Kind = PartKind.Slab;
                else if (skip || p.Height < 3f || p.MaxWidth < 4f) p.Kind = PartKind.Skip;
                else p.Kind = PartKind.Building;

                site.Parts.Add(p);
            }

            // The ground: the median top of the ground slabs, or with no slabs at all the median base of the parts.
            var slabs = site.Parts.Where(p => p.Kind == PartKind.Slab).ToList();
            // Upper median: four slab tops 0.2, 0.3, 0.5 and 0.9 give index 2, so 0.5. With no
            // parts at all, DefaultIfEmpty supplies one 0 and index 0 returns it.
            site.Ground = slabs.Count > 0
                ? slabs.Select(p => p.Top).OrderBy(v => v).ElementAt(slabs.Count / 2)
                : site.Parts.Select(p => p.Base).DefaultIfEmpty(0f).OrderBy(v => v).ElementAt(site.Parts.Count / 2);

            // Centre and extent of everything that isn't skipped: what distances to the site are measured from.
            var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (var p in site.Parts.Where(p => p.Kind != PartKind.Skip))
            {
                // A square with half-side equal to the larger half-axis covers the part's rotated
                // footprint, whatever its yaw.
                var reach = UnityEngine.Mathf.Max(p.AxisX.magnitude, p.AxisZ.magnitude);
                // Centre is the bottom-centre point, so these offsets put the box's vertical range
                // from the part's Base to its Top.
                lo = Vector3.Min(lo, p.Centre - new Vector3(reach, 0f, reach) + Vector3.up * (p.Base - p.Centre.y));
                hi = Vector3.Max(hi, p.Centre + new Vector3(reach, 0f, reach) + Vector3.up * (p.Top - p.Centre.y));
            }
            // With no unskipped parts, lo stays above hi; both collapse to the origin so Centre
            // and Radius stay finite.
            if (lo.x > hi.x) lo = hi = Vector3.zero;
            site.Centre = (lo + hi) * 0.5f;
            // Half the box diagonal plus a 50 m margin; Draw subtracts it from the camera distance
            // to get the gap to the site's edge.
            site.Radius = (hi - lo).magnitude * 0.5f + 50f;

            // Absolute is only used for this log, so the reported coordinates do not shift with
            // the floating origin.
            var abs = Absolute(root.TransformPoint(site.Centre));
            Plugin.Log.LogInfo($"Landmark Lights: '{def.Name}' loaded (in '{def.Loader}') around ({abs.x:F0}, {abs.z:F0}), "
                + $"{site.Radius * 2:F0} m across, ground at {Absolute(root.TransformPoint(new Vector3(0, site.Ground, 0))).y:F1} m: "
                + $"{site.Parts.Count} parts ({slabs.Count} ground slabs, {site.Parts.Count(p => p.Kind == PartKind.Skip)} without lights).");
            return site;
        }

        // Parts of a site: the first transforms under its root, reached through active objects and occluder
        // pieces, that hold a renderer, a LOD group or a collider.
        private static List<Transform> PartRoots(Transform root)
        {
            // Depth-first walk. Children are pushed in reverse so they pop in hierarchy order, and
            // descent stops at the first transform with a renderer, LOD group or collider, so
            // everything below it belongs to that part.
            var parts = new List<Transform>();
            var stack = new Stack<Transform>();
            for (int i = root.childCount - 1; i >= 0; i--) stack.Push(root.GetChild(i));
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                // An inactive object is skipped together with its whole subtree, unless it is an
                // occluder piece.
                if (!t.gameObject.activeSelf && !OccludedOnly(t)) continue;
                if (t.GetComponent<Renderer>() != null || t.GetComponent<LODGroup>() != null || t.GetComponent<Collider>() != null)
                    parts.Add(t);
                else
                    for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
            }
            return parts;
        }

        // The root plus every descendant reached through active objects and occluder pieces.
        private static List<Transform> LiveTransforms(Transform root)
        {
            // Unlike PartRoots this includes the root itself, even when it is inactive, and keeps
            // going into the children of every transform it accepts.
            var ts = new List<Transform>();
            var stack = new Stack<Transform>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (t != root && !t.gameObject.activeSelf && !OccludedOnly(t)) continue;
                ts.Add(t);
                for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
            }
            return ts;
        }

        // Pieces of the game's occlusion system, which may be switched off while still part of the object's shape.
        private static bool OccludedOnly(Transform t)
        {
            // Any exception during the component lookups counts as not an occluder piece.
            try { return t.GetComponent<OccludableFeatureBase>() != null
             || (t.parent != null && t.parent.GetComponent<OccludableFeatureCollection>() != null); }
            catch (Exception) { return false; }
        }

        // Box of a transform's live meshes, put into the site's space: centre at the bottom, flat half-width axes,
        // base, top and widths. False when there is no enabled mesh renderer at all.
        private static bool MeshBox(Transform t, Matrix4x4 toSite, Part part)
        {
            var toPart = t.worldToLocalMatrix;
            var box = default(Bounds);
            var any = false;

            foreach (var d in LiveTransforms(t))
            {
                var mf = d.GetComponent<MeshFilter>();
                var r = d.GetComponent<Renderer>();
                var mesh = mf != null ? mf.sharedMesh : null;
                // Disabled renderers and particle renderers are left out, so the box only covers
                // solid visible geometry.
                if (mesh == null || r == null || !r.enabled || r is ParticleSystemRenderer) continue;

                // The mesh's own corners, in the part's space.
                var m = toPart * d.localToWorldMatrix;
                var bounds = mesh.bounds;
                // Bits 0, 1 and 2 of i pick the sign on x, y and z; for example i = 5 gives (+, -,
                // +), so the loop visits all eight corners.
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    // The first corner seeds a zero-size box; a default Bounds would otherwise
                    // always contain the origin.
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; } else box.Encapsulate(p);
                }
            }
            if (!any) return false;

            var partToSite = toSite * t.localToWorldMatrix;
            // Bottom-centre and top-centre of the box in site space; Min and Max below handle a
            // part that is flipped upside down.
            var lo = partToSite.MultiplyPoint3x4(new Vector3(box.center.x, box.min.y, box.center.z));
            var hi = partToSite.MultiplyPoint3x4(new Vector3(box.center.x, box.max.y, box.center.z));
            var x = partToSite.MultiplyVector(new Vector3(box.extents.x, 0, 0));
            var z = partToSite.MultiplyVector(new Vector3(0, 0, box.extents.z));
            // The half-axes keep the part's yaw and scale but are flattened, so the footprint is
            // the rectangle Centre ± AxisX ± AxisZ.
            x.y = 0; z.y = 0;

            part.Centre = lo;
            part.AxisX = x;
            part.AxisZ = z;
            part.Base = Mathf.Min(lo.y, hi.y);
            part.Top = Mathf.Max(lo.y, hi.y);
            // Full widths are twice the half-axis lengths; the Height, MinWidth and MaxWidth
            // properties all derive from these fields.
            part.WidthX = x.magnitude * 2f;
            part.WidthZ = z.magnitude * 2f;
            return true;
        }

        // ---- frame-budgeted measuring
        private void Analyse(double budgetMs)
        {
            // The budget is shared by every site in one call; once it is spent, nothing more is
            // done until the next frame.
            var watch = Stopwatch.StartNew();

            foreach (var site in _sites)
            {
                if (site.Root == null) continue;

                foreach (var part in site.Parts)
                {
                    // Checked before each part, so a part that has started always finishes even
                    // past the budget. Returning here also skips this frame's floodlight and
                    // report checks for the remaining sites.
                    if (watch.Elapsed.TotalMilliseconds >= budgetMs) return;
                    // Parts that are inactive or gone are not marked Done, so they are picked up
                    // once they become active.
                    if (part.Done || part.Kind == PartKind.Skip || part.Kind == PartKind.Slab || part.T == null || !part.T.gameObject.activeInHierarchy) continue;
                    // Marked before measuring, so a part that throws is logged once and is not
                    // retried every frame.
                    part.Done = true;
                    try { AnalysePart(site, part); }
                    catch (Exception e) { Plugin.LogOnce("landmark-part", $"Landmark Lights: measuring '{part.Name}' failed: {e}"); }
                }

                // The floodlight and report checks run at most once a second per site.
                if (Time.unscaledTime < site.NextCheck) continue;
                site.NextCheck = Time.unscaledTime + 1f;

                if (!site.FloodsPlaced)
                {
                    var slabs = site.Parts.Where(p => p.Kind == PartKind.Slab).ToList();
                    // A site with no slabs is ready at once (All is true on an empty list), and
                    // PlaceFloods then places nothing.
                    var ready = slabs.All(p => p.T != null && p.T.gameObject.activeInHierarchy);
                    var settled = site.Parts.All(p => p.T != null && p.T.gameObject.activeInHierarchy);
                    // Starts the 60-second clock the first time the check runs.
                    if (site.FloodsSince <= 0f) site.FloodsSince = Time.unscaledTime;
                    // Floodlights wait for all the ground slabs, and for every other part or a minute, whichever
                    // comes first.
                    if (ready && (settled || Time.unscaledTime - site.FloodsSince > 60f))
                    {
                        site.FloodsPlaced = true; // whatever happens, don't try again
                        try { PlaceFloods(site, slabs); }
                        catch (Exception e) { Plugin.LogOnce("landmark-floods", $"Landmark Lights: floodlights for '{site.Def.Name}' failed: {e}"); }
                    }
                }

                // Reported once, only after floodlights are placed and every analysable part has
                // been measured.
                if (!site.Reported && site.FloodsPlaced && site.Parts.All(p => p.Done || p.Kind == PartKind.Skip || p.Kind == PartKind.Slab))
                {
                    site.Reported = true;
                    Plugin.Log.LogInfo($"Landmark Lights: '{site.Def.Name}' done: {site.Lamps.Count(l => l.Kind == LampKind.Obstruction)} obstruction lights, "
                        + $"{site.Lamps.Count(l => l.Kind == LampKind.Flood)} floodlights, {site.Lamps.Count(l => l.Kind == LampKind.Window)} windows, "
                        + $"{site.Lamps.Count(l => l.Kind == LampKind.Door)} door lamps, {site.Washes.Count} wash lights on "
                        + $"{site.Spots.Select(s => s.Item1).Distinct().Count()} floodlit towers.");
                }
            }
        }

        /// <summary>
        /// Only enabled, non-trigger colliders on active objects under the part; these are what
        /// every probe ray is tested against.
        /// </summary>
        private static List<Collider> Colliders(Part part) =>
            part.T.GetComponentsInChildren<Collider>(false).Where(c => c.enabled && !c.isTrigger).ToList();

        /// <summary>
        /// Tests each listed collider with Collider.Raycast, so the rest of the scene is ignored,
        /// and keeps the nearest hit. Entries destroyed since the list was built are skipped.
        /// </summary>
        private static bool Cast(List<Collider> colliders, Ray ray, float distance, out RaycastHit best)
        {
            best = default;
            var any = false;
            foreach (var c in colliders)
            {
                if (c == null || !c.Raycast(ray, out var hit, distance)) continue;
                if (!any || hit.distance < best.distance) { best = hit; any = true; }
            }
            return any;
        }

        // Radius of a part at height y: sixteen rays fired inward from outside its footprint against its own
        // colliders. Three quarters of them must hit; returns the mean distance from the part's centre and the
        // spread of those distances relative to the mean.
        private static (float, float) Radii(Transform site, Part part, List<Collider> colliders, float y)
        {
            // Rays start outside the footprint: a part 40 m at its widest starts 50 m from its
            // centre, and the sixteen directions are 22.5° apart.
            var reach = part.MaxWidth * 0.75f + 20f;
            var got = new List<float>(16);
            const int n = 16;

            for (int i = 0; i < n; i++)
            {
                var a = i * Mathf.PI / 8f;
                var outward = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                var from = new Vector3(part.Centre.x, y, part.Centre.z) + outward * reach;
                var ray = new Ray(site.TransformPoint(from), (site.TransformDirection(-outward)).normalized);
                // The ray runs in world space, so its length is scaled by the root's x scale, with
                // 5 m of slack.
                if (Cast(colliders, ray, reach * site.lossyScale.x + 5f, out var hit))
                {
                    // The hit goes back into site space, and only its horizontal distance from the
                    // part's centre axis counts.
                    var p = site.InverseTransformPoint(hit.point);
                    got.Add(new Vector2(p.x - part.Centre.x, p.z - part.Centre.z).magnitude);
                }
            }
            // Fewer than 12 of the 16 rays hit, so NaN is returned and callers fall back to
            // estimates from the box.
            if (got.Count < n * 0.75f) return (float.NaN, float.NaN); // not enough of it was there to measure

            var mean = got.Average();
            // Population standard deviation. The spread is returned relative to the mean, for
            // example radii of about 20 ± 1 give about 0.05. A mean near zero returns 1, which
            // never counts as round.
            var sd = Mathf.Sqrt(got.Sum(v => (v - mean) * (v - mean)) / got.Count);
            return (mean, mean > 0.01f ? sd / mean : 1f);
        }

        private void AnalysePart(Site site, Part part)
        {
            var root = site.Root;
            var colliders = Colliders(part);
            // Height is measured from the site's ground and not the part's own base, so a part on
            // a plinth counts from the ground.
            var height = part.Top - site.Ground;
            var round = false;

            // Round in plan when the radii at half its height (up to 40 m) barely scatter.
            if (colliders.Count > 0 && height >= 8f)
            {
                // Sampled halfway up, but no higher than 40 m above the base: a part 120 m tall is
                // probed at base + 40, one 30 m tall at base + 15.
                var (r, sd) = Radii(root, part, colliders, part.Base + Mathf.Min(height * 0.5f, 40f));
                if (!float.IsNaN(r)) { round = sd < 0.08f; part.Radius = r; }
            }

            // Tall and slim footprints are stacks; round ones are towers, domes or tanks by size; the rest buildings.
            if (height >= 45f && (part.MaxWidth <= 40f || height >= 3.5f * part.MaxWidth))
                part.Kind = PartKind.Stack;
            else if (round && height >= 45f && part.MinWidth >= 35f) part.Kind = PartKind.Tower;
            else if (round && part.MinWidth >= 30f) part.Kind = PartKind.Dome;
            else if (round) part.Kind = PartKind.Tank;
            else if (height >= 45f) part.Kind = PartKind.TallBuilding;
            else part.Kind = PartKind.Building;

            // Used only for the detailed log line.
            var c = Absolute(root.TransformPoint(part.Centre));
            var sb = new System.Text.StringBuilder();
            var lampsBefore = site.Lamps.Count;

            switch (part.Kind)
            {
                case PartKind.Tower:
                case PartKind.Stack:
                {
                    // Rim ring just below the top, its radius measured where possible.
                    var rim = float.NaN;
                    if (colliders.Count > 0)
                    {
                        // First probe 1.5 m below the top, then 4 m below, in case a lip or cap
                        // leaves too few hits near the very top.
                        rim = Radii(root, part, colliders, part.Top - 1.5f).Item1;
                        if (float.IsNaN(rim)) rim = Radii(root, part, colliders, part.Top - 4f).Item1;
                    }
                    var measured = !float.IsNaN(rim);
                    // Without a measurement, the rim is taken as a fraction of the narrower width.
                    if (!measured) rim = part.MinWidth * (part.Kind == PartKind.Tower ? 0.31f : 0.42f);
                    part.RimRadius = rim;
                    var flash = height >= 150f;
                    // Towers get about one light per 28 m of rim, for example rim 30 m → 2π·30/28
                    // ≈ 6.7 → 7, clamped to 4..12; stacks always get 4.
                    var perRing = part.Kind == PartKind.Tower ? Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * 2 * rim / 28f), 4, 12) : 4;

                    // The top ring sits 0.8 m under the top and 0.4 m outside the measured wall,
                    // so the lamps are not inside the surface.
                    AddRing(site, part, part.Top - 0.8f, rim + 0.4f, perRing, flash, 0f);
                    // Lower levels roughly every 90 m on parts at least 105 m tall.
                    var levels = Mathf.FloorToInt(height / 90f);
                    // Example: 300 m tall gives 3 levels, so rings at ground + 100 and + 200. 180
                    // m gives one ring at + 90. Under 105 m there are none, and any ring within 30
                    // m of the top is dropped.
                    for (int i = 1; i < levels && height >= 105f; i++)
                    {
                        var y = site.Ground + height * i / levels;
                        if (y > part.Top - 30f) break;
                        var r = colliders.Count > 0 ? Radii(root, part, colliders, y).Item1 : float.NaN;
                        // Unmeasured levels get a radius interpolated between half the narrower
                        // width at the base and the rim radius at the top.
                        if (float.IsNaN(r)) r = Mathf.Lerp(part.MinWidth * 0.5f, rim, (y - part.Base) / Mathf.Max(1f, part.Height));
                        // Lower rings have four lamps, rotated 45° from the top ring's starting
                        // angle.
                        AddRing(site, part, y, r + 0.4f, 4, flash, 45f);
                    }

                    sb.Append($"{(part.Kind == PartKind.Tower ? "round tower" : "stack")} '{part.Name}' {height:F0} m tall, {part.MaxWidth:F0} m wide at ({c.x:F0}, {c.z:F0}): "
                        + $"{perRing} red lights on the rim (r {rim:F1} m{(measured ? "" : ", estimated")})"
                        + $"{(levels > 1 && height >= 105f ? $" + {levels - 1} lower levels" : "")}, {(flash ? "flashing" : "steady")}");

                    // Only towers, not stacks, get washes and spotlights. RimRadius is already set
                    // at this point, and AddWash uses it to aim the spots.
                    if (part.Kind == PartKind.Tower) { AddWash(site, part, colliders); sb.Append(", floodlit"); }
                    break;
                }
                case PartKind.Dome:
                    AddWash(site, part, colliders);
                    sb.Append($"dome '{part.Name}' {height:F0} m tall, {part.MaxWidth:F0} m wide at ({c.x:F0}, {c.z:F0}): floodlit");
                    break;
                case PartKind.Tank:
                    // AddDoors places nothing when the part has no colliders.
                    AddDoors(site, part, colliders, 1);
                    sb.Append($"tank '{part.Name}' {height:F0} m at ({c.x:F0}, {c.z:F0}): a door lamp");
                    break;
                case PartKind.Building:
                case PartKind.TallBuilding:
                {
                    var roofLamps = 0;
                    if (part.Kind == PartKind.TallBuilding) roofLamps = AddRoofObstruction(site, part, colliders, height);
                    var windows = AddWindows(site, part, colliders);
                    // Buildings wider than 60 m try for two door lamps, the rest for one.
                    var doors = AddDoors(site, part, colliders, part.MaxWidth > 60 ? 2 : 1);
                    sb.Append($"{(part.Kind == PartKind.TallBuilding ? "tall building" : "building")} '{part.Name}' {height:F0} m tall, {part.WidthX:F0} x {part.WidthZ:F0} m "
                        + $"at ({c.x:F0}, {c.z:F0}): {windows} lit windows, {doors} door lamps"
                        + (roofLamps > 0 ? $", {roofLamps} red lights on the roof" : ""));
                    break;
                }
            }

            // Without colliders every probe is skipped, so only box estimates were used, and
            // windows and doors are missing.
            if (colliders.Count == 0) sb.Append(" (no colliders: shape not probed)");
            // Counts the lamps this part added, from the lamp count before it was measured.
            if (Plugin.DetailedLog) Plugin.Log.LogInfo($"Landmark Lights: {sb}; {site.Lamps.Count - lampsBefore} lights.");
        }

        // Red lights evenly round a column at height y.
        private static void AddRing(Site site, Part part, float y, float radius, int count, bool flash, float offsetDeg)
        {
            for (int i = 0; i < count; i++)
            {
                // Evenly spaced from offsetDeg, for example count 4 with a 45° offset gives 45,
                // 135, 225 and 315°.
                var a = (offsetDeg + i * 360f / count) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                site.Lamps.Add(new Lamp
                {
                    P = new Vector3(part.Centre.x, y, part.Centre.z) + dir * radius,
                    C = Red, Kind = LampKind.Obstruction, Flash = flash,
                });
            }
        }

        // ---- roofs: a red light at each extreme corner of the highest roof hits, found by a 7 x 7 grid of rays
        // cast down on the part; without any hits, at the four corners of its outline.
        private static int AddRoofObstruction(Site site, Part part, List<Collider> colliders, float h)
        {
            var root = site.Root;
            var tops = new List<Vector3>();

            if (colliders.Count > 0)
                for (int x = 0; x < 7; x++)
                    for (int z = 0; z < 7; z++)
                    {
                        // x / 3 - 1 runs from -1 to 1 in thirds; the 0.95 keeps the outer rays
                        // just inside the footprint edge.
                        var from = part.Centre + part.AxisX * (x / 3f - 1f) * 0.95f + part.AxisZ * (z / 3f - 1f) * 0.95f;
                        from.y = part.Top + 5f;
                        // Rays start 5 m above the top and are long enough to pass the part's
                        // base, scaled to world units.
                        if (Cast(colliders, new Ray(root.TransformPoint(from), root.TransformDirection(Vector3.down).normalized),
                                (part.Height + 10f) * root.lossyScale.y, out var hit))
                            tops.Add(root.InverseTransformPoint(hit.point));
                    }

            var lamps = new List<Vector3>();
            if (tops.Count > 0)
            {
                var maxY = tops.Max(p => p.y);
                // Hits within 3 m of the highest one count as the top roof level.
                var high = tops.Where(p => p.y >= maxY - 3f).ToList();
                var ax = part.AxisX.normalized; var az = part.AxisZ.normalized;
                // Each function ranks points by how far they lie along one of ±AxisX or ±AxisZ.
                // The dot products skip the part's centre, but that only shifts every score by the
                // same amount, so the ranking is unchanged.
                Func<Vector3, float>[] corners =
                {
                    p => Vector3.Dot(p, ax), p => -Vector3.Dot(p, ax),
                    p => Vector3.Dot(p, az), p => -Vector3.Dot(p, az),
                };
                foreach (var pick in corners)
                {
                    var best = high.OrderByDescending(pick).First();
                    // A pick within 4 m (16 = 4²) of one already chosen is dropped, so a roof gets
                    // between one and four lamps.
                    if (lamps.All(q => (q - best).sqrMagnitude > 16f)) lamps.Add(best);
                }
            }
            else
            {
                // No hits: the corners of the outline.
                foreach (var (sx, sz) in new[] { (1f, 1f), (-1f, 1f), (1f, -1f), (-1f, -1f) })
                {
                    // Fallback lamps sit at 90% of the half-axes on each corner of the outline, at
                    // the box top.
                    var p = part.Centre + part.AxisX * (sx * 0.9f) + part.AxisZ * (sz * 0.9f);
                    p.y = part.Top;
                    lamps.Add(p);
                }
            }

            // Same 150 m threshold that makes tower and stack rings flash.
            var flash = h >= 150f;
            foreach (var p in lamps)
                site.Lamps.Add(new Lamp { P = p + Vector3.up * 0.6f, C = Red, Kind = LampKind.Obstruction, Flash = flash });
            return lamps.Count;
        }

        // ---- window lamps: rays cast at each facade on a grid of floors and bays; a seeded fraction of the spots
        // they hit get a warm or cool window glow.
        private static int AddWindows(Site site, Part part, List<Collider> colliders)
        {
            // Buildings under 6 m or without colliders get no windows.
            if (colliders.Count == 0 || part.Height < 6f) return 0;
            var root = site.Root;
            var n = 0;
            // Seeded per building: the same windows always light up.
            var seed = Hash(site.Def.Name + "/" + part.Name);
            // Tall buildings light a smaller share of their window spots.
            var fraction = part.Height > 25f ? 0.2f : 0.26f;
            var first = Mathf.Max(part.Base, site.Ground) + 2.6f;
            // Floors are 4.2 m apart from 2.6 m above the ground or base. Example: base at ground
            // and top 20 m gives floor(15.6 / 4.2) + 1 = 4 floors, at 2.6, 6.8, 11 and 15.2 m,
            // capped at 24.
            var levels = Mathf.Clamp(Mathf.FloorToInt((part.Top - 1.8f - first) / 4.2f) + 1, 0, 24);

            // Each pair is one facade: dir is the half-axis pointing out through it, side the
            // half-axis running along it.
            foreach (var (dir, side) in new[] { (part.AxisX, part.AxisZ), (-part.AxisX, part.AxisZ), (part.AxisZ, part.AxisX), (-part.AxisZ, part.AxisX) })
            {
                var reach = dir.magnitude;
                var span = side.magnitude;
                var outward = dir.normalized;
                var sideU = side.normalized;
                // About one bay per 7 m of facade (span × 2 is the full width), for example 35 m →
                // 5 bays, clamped to 1..30.
                var across = Mathf.Clamp(Mathf.FloorToInt(span * 2f / 7f), 1, 30);

                for (int y = 0; y < levels; y++)
                {
                    // n counts across all facades, so a building stops at 90 windows; later
                    // facades may get none.
                    for (int x = 0; x < across && n < 90; x++)
                    {
                        // Keyed by facade, floor and bay.
                        var key = Hash(seed + ":" + Mathf.RoundToInt(Vector3.Dot(outward, Vector3.right) * 10) + ":"
                            + Mathf.RoundToInt(Vector3.Dot(outward, Vector3.forward) * 10) + ":" + y + ":" + x);
                        // The low ten bits act as a fraction in [0, 1): for example 150/1024 ≈
                        // 0.15 is lit at a 0.2 share, and 300/1024 is not.
                        if ((key & 1023) / 1024f >= fraction) continue;

                        // Bay centre mapped onto [-1, 1] along the facade, for example bay 0 of 5
                        // → -0.8.
                        var u = (x + 0.5f) / across * 2f - 1f;
                        // Starts 4 m beyond the facade plane; the 0.94 keeps the outer bays off
                        // the corner edges.
                        var from = part.Centre + sideU * (u * span * 0.94f) + dir + outward * 4f;
                        from.y = first + y * 4.2f;

                        var ray = new Ray(root.TransformPoint(from), root.TransformDirection(-outward).normalized);
                        // Long enough to reach the part's centre from the start point, so a
                        // recessed wall is still found.
                        if (!Cast(colliders, ray, (reach + 4f) * root.lossyScale.x, out var hit)) continue;
                        var nrm = root.InverseTransformDirection(hit.normal).normalized;
                        // Also drops hits on surfaces turned well away from the facade, such as
                        // sides of recesses, since the dot must reach 0.4.
                        if (Vector3.Dot(nrm, outward) < 0.4f) continue; // not facing the way the ray came

                        // The lamp sits 0.3 m out along the hit normal, and N makes Draw show it
                        // only from in front.
                        site.Lamps.Add(new Lamp
                        {
                            P = root.InverseTransformPoint(hit.point) + nrm * 0.3f,
                            N = nrm,
                            C = (key >> 10 & 3) == 0 ? CoolWindow : WarmWindow,
                            Kind = LampKind.Window,
                        });
                        n++;
                    }
                }
            }
            return n;
        }

        // ---- door lamps: a sodium lamp at gateway height on the longest facades, with a warm pool on the ground
        // in front of it.
        private static int AddDoors(Site site, Part part, List<Collider> colliders, int count)
        {
            if (colliders.Count == 0) return 0;
            var root = site.Root;
            var n = 0;
            var seed = Hash(site.Def.Name + "/door/" + part.Name);
            // Facades are ordered by length (the side half-axis), longest first; ties are broken
            // by a hash, so the order is fixed for each building.
            var faces = new[] { (part.AxisX, part.AxisZ), (-part.AxisX, part.AxisZ), (part.AxisZ, part.AxisX), (-part.AxisZ, part.AxisX) }
                .OrderByDescending(s => s.Item2.magnitude).ThenBy(s => Hash(seed + s.Item1.ToString()) & 255).ToList();
            // Gateway height is 3.4 m above the higher of the part's base and the site ground.
            var gateY = Mathf.Max(part.Base, site.Ground) + 3.4f;

            foreach (var (dir, side) in faces)
            {
                // A facade whose ray misses is passed over, so a building can end up with fewer
                // door lamps than asked for.
                if (n >= count) break;
                var outward = dir.normalized;
                // Offset along the facade within ±0.4 of the half-width, hashed by the door number
                // so a second door lands elsewhere.
                var u = ((Hash(seed + ":" + n) & 255) / 255f - 0.5f) * 0.8f;
                var from = part.Centre + side * u + dir + outward * 4f;
                from.y = gateY;
                var ray = new Ray(root.TransformPoint(from), root.TransformDirection(-outward).normalized);
                if (!Cast(colliders, ray, (dir.magnitude + 4f) * root.lossyScale.x, out var hit)) continue;
                var nrm = root.InverseTransformDirection(hit.normal).normalized;
                if (Vector3.Dot(nrm, outward) < 0.4f) continue;

                // Lamp 0.35 m out from the wall; Height is its rise above the site ground.
                var lp = root.InverseTransformPoint(hit.point) + nrm * 0.35f;
                site.Lamps.Add(new Lamp
                {
                    P = lp,
                    N = nrm,
                    C = SodiumC,
                    Kind = LampKind.Door,
                    Height = lp.y - site.Ground,
                    Pool = new Vector3(lp.x, site.Ground + 0.12f, lp.z) + nrm * 2.5f,
                    PoolSize = 8f,
                });
                n++;
            }
            return n;
        }

        // ---- wash lights: glows set round the wall of a round tower (eight) or a dome (six), facing outward;
        // towers also get three ground spotlights aimed up their side.
        private void AddWash(Site site, Part part, List<Collider> colliders)
        {
            var root = site.Root;
            var height = part.Top - site.Ground;
            var dome = part.Kind == PartKind.Dome;
            // The wash ring sits at 45% of the height on domes and 30% on towers, where the wall
            // radius is then probed.
            var wallY = site.Ground + height * (dome ? 0.45f : 0.3f);
            var reach = colliders.Count > 0 ? Radii(root, part, colliders, wallY).Item1 : float.NaN;
            // Fallback radius when the probe fails or the part has no colliders.
            if (float.IsNaN(reach)) reach = part.MinWidth * (dome ? 0.4f : 0.47f);

            var around = dome ? 6 : 8;
            // A start angle of 0..359° from the part's name, so the same part always gets the same
            // layout.
            var offset = Hash(part.Name) % 360;
            for (int i = 0; i < around; i++)
            {
                var a = (offset + i * 360f / around) * Mathf.Deg2Rad;
                var outward = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                site.Washes.Add(new Wash
                {
                    P = new Vector3(part.Centre.x, wallY, part.Centre.z) + outward * (reach + 2f),
                    N = outward,
                    Size = dome ? Mathf.Max(height * 1.1f, part.MaxWidth * 0.45f) : height * 0.5f,
                });
            }

            if (dome) return; // domes get no spotlights

            // Spotlights: three, 120° apart, standing on the ground outside the tower and aimed at its side.
            var flatReach = part.MinWidth * 0.5f;
            for (int i = 0; i < 3; i++)
            {
                // Three directions at offset + 60, + 180 and + 300°.
                var a = (offset + 60f + 120f * i) * Mathf.Deg2Rad;
                var outward = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Each spot stands 1.5 m above the ground, 22 m beyond the tower's half-width.
                var pos = new Vector3(part.Centre.x, site.Ground + 1.5f, part.Centre.z) + outward * (flatReach + 22f);
                // Aimed at 60% of the height, on the rim radius when AddRing set one, else 70% of
                // the half-width.
                var aim = new Vector3(part.Centre.x, site.Ground + height * 0.6f, part.Centre.z) + outward * (part.RimRadius > 0 ? part.RimRadius : flatReach * 0.7f);
                site.Spots.Add((part, pos, aim));
            }
        }

        // ---- floodlights: 12 m sodium masts along the edges of each ground slab and 16 m LED masts on a grid
        // inside it, only where the ground below is that slab and no building stands close by.
        private void PlaceFloods(Site site, List<Part> slabs)
        {
            var root = site.Root;
            var slabColliders = new HashSet<Collider>();
            // A hit on any of these colliders counts as paved ground in Settles.
            foreach (var s in slabs) foreach (var c in Colliders(s)) slabColliders.Add(c);
            // Every analysable part blocks masts, including parts still marked Building from the
            // survey and not yet measured.
            var blockers = site.Parts.Where(p => p.Kind == PartKind.Building || p.Kind == PartKind.TallBuilding
                || p.Kind == PartKind.Tower || p.Kind == PartKind.Stack || p.Kind == PartKind.Dome || p.Kind == PartKind.Tank).ToList();
            var placed = new List<Vector3>(); // feet of the masts placed so far
            var ringPlaced = 0;
            var yardPlaced = 0;
            var unusable = 0;
            // Shared hit buffer; RaycastNonAlloc fills at most 16 hits, and any further hits are
            // not seen.
            var hits = new RaycastHit[16];

            // Ordinal name order makes the layout, and so which masts win the spacing checks, the
            // same on every load.
            foreach (var part in slabs.OrderBy(s => s.Name, StringComparer.Ordinal))
            {
                // Checked only before each slab, so the last slab can take the count somewhat past
                // 400.
                if (placed.Count >= 400) break;
                var ax = part.AxisX; var az = part.AxisZ;
                var hw = ax.magnitude;
                var hd = az.magnitude;
                // Slabs with a half-axis under 1 m are skipped, which also avoids dividing by
                // near-zero lengths below.
                if (hw < 1f || hd < 1f) continue;
                var uu = ax / hw; var vv = az / hd;
                var c = part.Centre;

                // Edge masts about every 40 m along each side, stepped inward until the ground settles.
                foreach (var (lo, hi, inward) in new[]
                {
                    (c - ax - az, c + ax - az, vv),
                    (c + ax - az, c + ax + az, -uu),
                    (c + ax + az, c - ax + az, -vv),
                    (c - ax + az, c - ax - az, uu),
                })
                {
                    var along = (hi - lo).magnitude;
                    // Example: a 130 m side gives round(3.25) = 3 masts at 1/6, 3/6 and 5/6 of its
                    // length; short sides still get one.
                    var count = Mathf.Max(1, Mathf.RoundToInt(along / 40f));
                    for (int k = 0; k < count; k++)
                    {
                        var f = Vector3.Lerp(lo, hi, (k + 0.5f) / count) + inward * 4f;
                        int tries = 0;
                        float g = 0f;
                        // Five checks, at 4, 12, 20, 28 and 36 m inside the edge; if all fail, the
                        // spot is counted unusable.
                        while (tries < 5 && !Settles(f, out g)) { f += inward * 8f; tries++; }
                        if (tries == 5) { unusable++; continue; } // nothing settles
                        f.y = g;
                        // Masts closer than 22 m to any mast already placed, on any slab, are
                        // skipped.
                        if (NearPlaced(f, 22f)) continue;
                        // Pointed at the slab's centre, so the lamp head leans in over the slab.
                        Pole(site, f, c, 12f, false, placed);
                        ringPlaced++;
                    }
                }

                // Yard masts every 65 m, the grid offset per slab.
                var key = Hash(site.Def.Name + "/" + part.Name);
                // Shifts of 0..20 m on each axis, fixed per slab, so grids on neighbouring slabs
                // do not line up.
                var shiftX = ((key & 63) / 63f) * 20f;
                var shiftZ = (((key >> 6) & 63) / 63f) * 20f;
                // Example: half-width 100 m and shift 10 gives px = -60, 5 and 70; a slab narrower
                // than 60 m gets no yard masts.
                for (float px = -hw + 30f + shiftX; px <= hw - 30f; px += 65f)
                    for (float pz = -hd + 30f + shiftZ; pz <= hd - 30f; pz += 65f)
                    {
                        var f = c + uu * px + vv * pz;
                        if (!Settles(f, out var g)) { unusable++; continue; }
                        f.y = g;
                        if (NearPlaced(f, 35f)) continue;
                        // A hashed coin flip points each yard mast's head along +AxisX or -AxisX.
                        Pole(site, f, f + uu * (((Hash(key + ":" + px + ":" + pz) & 1) == 0 ? 1f : -1f)), 16f, true, placed);
                        yardPlaced++;
                    }
            }

            var gv = Absolute(root.TransformPoint(site.Centre));
            Plugin.Log.LogInfo($"Landmark Lights: '{site.Def.Name}': {ringPlaced} edge floodlights (12 m, sodium) and {yardPlaced} yard masts (16 m, LED) on "
                + $"{slabs.Count} ground slabs around ({gv.x:F0}, {gv.z:F0}); {unusable} spots not open or not paved.");

            // A position settles when no building's footprint is near it and the nearest hit below it, ignoring
            // moving bodies and anything outside the site but terrain, is one of the ground slabs.
            bool Settles(Vector3 p, out float groundY)
            {
                groundY = 0f;
                foreach (var b in blockers)
                {
                    var rel = p - b.Centre;
                    var ax = b.AxisX.magnitude + 5f;
                    var az = b.AxisZ.magnitude + 5f;
                    // The test uses the building's footprint grown by 5 m on each side. The axes
                    // are flat, so the height of p plays no part.
                    if (Mathf.Abs(Vector3.Dot(rel, b.AxisX.normalized)) < ax && Mathf.Abs(Vector3.Dot(rel, b.AxisZ.normalized)) < az) return false;
                }
                // Cast down from 120 m above the site ground over 200 m, both in site units,
                // scaled to the world.
                var top = root.TransformPoint(new Vector3(p.x, site.Ground + 120f, p.z));
                var down = root.TransformDirection(Vector3.down).normalized;
                var n = Physics.RaycastNonAlloc(new Ray(top, down), hits, 200f * root.lossyScale.y, ~0, QueryTriggerInteraction.Ignore);
                var best = float.MaxValue; Collider bestC = null; Vector3 wp = Vector3.zero;
                for (int i = 0; i < n; i++)
                {
                    var c = hits[i].collider;
                    // Colliders on moving, non-kinematic rigidbodies are ignored, so vehicles or
                    // loose objects do not hide the ground.
                    if (c == null || (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic)) continue;
                    // Only terrain, or colliders under the site's loader object, count as ground
                    // candidates.
                    if (c.GetType().Name != "TerrainCollider" && (site.Location == null || !c.transform.IsChildOf(site.Location))) continue;
                    if (hits[i].distance >= best) continue;
                    best = hits[i].distance; bestC = c; wp = hits[i].point;
                }
                // The nearest candidate must be one of the slabs; terrain or a roof above the slab
                // makes the spot unusable.
                if (bestC == null || !slabColliders.Contains(bestC)) return false;
                groundY = root.InverseTransformPoint(wp).y;
                return true;
            }

            // Horizontal distance only, compared squared.
            bool NearPlaced(Vector3 p, float r) =>
                placed.Any(q => new Vector2(q.x - p.x, q.z - p.z).sqrMagnitude < r * r);
        }

        // A pole with its lamp at the head, a little outward towards where it points, and a light pool at its foot.
        private static void Pole(Site site, Vector3 foot, Vector3 towards, float height, bool led, List<Vector3> placed)
        {
            // A flat unit direction towards the target; a zero direction falls back to forward.
            var outward = towards - foot; outward.y = 0f; outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.forward;
            // The lamp head is 0.35 m below the pole top and 1.15 m out along the arm.
            var head = foot + Vector3.up * (height - 0.35f) + outward * 1.15f;
            // BuildPoleMesh turns these entries into the site's pole mesh.
            site.Poles.Add((foot, outward, height, led));
            site.Lamps.Add(new Lamp { P = head, C = led ? LedC : SodiumC, Kind = LampKind.Flood,
                Height = height, Pool = foot + outward * 1.7f + Vector3.up * 0.15f, PoolSize = height * 2.3f });
            placed.Add(foot);
        }

        // What the lights are told each frame.
        public struct Frame
        {
            /// <summary>
            /// Filled in by the caller each frame and passed by reference; Draw reads every field.
            /// </summary>
            public Camera Camera;
            public float Night;            // 0 daytime, 1 night
            public float Brightness;
            /// <summary>
            /// Always shows the red lights at any hour; Night shows them only when Night is above
            /// zero.
            /// </summary>
            public ObstructionMode Obstruction;
            /// <summary>
            /// Draw takes its cosine with Mathf.Cos, so it is in radians.
            /// </summary>
            public float ConeAngle;
            public float MetresPerPixel;
            public float LightPixels;
            public float MaxDistance;
            public float PolesDistance;
            public float PoolsDistance;
            /// <summary>
            /// Draw clamps this to 0..4, and it applies only at night.
            /// </summary>
            public int RealLights;
        }

        private void Draw(in Frame f)
        {
            Drawn = 0;
            var cam = f.Camera;
            var night = f.Night > 0.001f;
            // Obstruction lights can show by day; everything else needs night.
            var red = f.Obstruction == ObstructionMode.Always || (f.Obstruction == ObstructionMode.Night && night);
            if (_sites.Count == 0 || (!night && !red)) { Hide(); return; }
            // Without the glow batch nothing is drawn at all, not even pools or washes.
            if (!_res.Glows.Ensure()) { Hide(); return; }

            var lampCount = 0;
            foreach (var s in _sites) lampCount += s.Lamps.Count;
            // Reserves room for every lamp plus slack; lamps that do not fit in the buffer are
            // skipped below.
            _res.Glows.Reserve(lampCount + 64);
            var pools = night && f.PoolsDistance > 0f && _res.Pools.Ensure();
            // Pools are capped at 2048 + 64 however many lamps there are.
            if (pools) _res.Pools.Reserve(Mathf.Min(lampCount, 2048) + 64);
            var wash = night && _wash.Ensure();
            if (wash) { var w = 0; foreach (var s in _sites) w += s.Washes.Count; _wash.Reserve(w + 16); }
            var poles = night && f.PolesDistance > 0f && _res.EnsureMaterials();

            var buf = _res.Glows.Buffer;
            var poolBuf = _res.Pools.Buffer;
            var washBuf = _wash.Buffer;
            var g = 0; var pool = 0; var splash = 0;
            var camPos = cam.transform.position;
            var camFwd = cam.transform.forward;
            var coneCos = Mathf.Cos(f.ConeAngle);
            // Draw distances: obstruction lights reach farthest, windows least.
            var far = Mathf.Min(f.MaxDistance, cam.farClipPlane * 0.98f);
            var obstructionFar = Mathf.Min(Mathf.Max(f.MaxDistance, 30000f), cam.farClipPlane * 0.98f);
            var windowFar = Mathf.Min(6000f, far);
            var poolReach = f.PoolsDistance;

            var realCap = night ? Mathf.Clamp(f.RealLights, 0, 4) : 0;
            // Resets the nearest-floodlight list to empty before this frame's lamps are inserted.
            for (int i = 0; i < realCap; i++) { _nearest[i] = -1; _nearestD[i] = float.MaxValue; _nearestSite[i] = null; }

            // Flashing obstruction lights: a pulse every 1.5 s.
            var phase = Mathf.Repeat(Time.time / 1.5f, 1f);
            // Each 1.5 s cycle lights for its first 40% as √sin, peaking at 0.2, then stays dark
            // for about 0.9 s.
            var pulse = phase < 0.4f ? Mathf.Sqrt(Mathf.Sin(phase / 0.4f * Mathf.PI)) : 0f;

            Site spotSite = null;
            Part spotPart = null;
            // Only spot positions closer than 2.5 km are candidates for the tower spotlights.
            var spotGap = 2500f;

            foreach (var s in _sites)
            {
                s.Drawn = 0;
                var t = s.Root;
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                var m = t.localToWorldMatrix;
                // Distance from the camera to the edge of the site's bounding sphere; whole sites
                // beyond red-light range are skipped.
                var gap = (m.MultiplyPoint3x4(s.Centre) - camPos).magnitude - s.Radius;
                if (gap > obstructionFar) continue;

                if (poles && s.FloodsPlaced && s.Poles.Count > 0 && gap < f.PolesDistance)
                {
                    // Built once, on the first frame the poles are in range; after a failure the
                    // flag stops any retry.
                    if (s.PoleMesh == null && !s.PoleMeshFailed) BuildPoleMesh(s);
                    if (s.PoleMesh != null)
                    {
                        var meshBounds = s.PoleMesh.bounds;
                        // Culling bounds from the mesh's diagonal, scaled up by the site's scale
                        // when that is above 1.
                        var bounds = new Bounds(m.MultiplyPoint3x4(meshBounds.center), Vector3.one * (meshBounds.size.magnitude * Mathf.Max(1f, t.lossyScale.x)));
                        _res.DrawChunk(s.PoleMesh, s.PoleSodium, s.PoleLed, m, bounds, cam, false);
                    }
                }

                var lamps = s.Lamps;
                for (int i = 0; i < lamps.Count; i++)
                {
                    var l = lamps[i];
                    var obst = l.Kind == LampKind.Obstruction;
                    if (obst ? !red : !night) continue;
                    var maxDist = obst ? obstructionFar
                        : l.Kind == LampKind.Window ? windowFar : far;

                    var p = m.MultiplyPoint3x4(l.P);
                    var toCam = camPos - p;
                    var d2 = toCam.sqrMagnitude;
                    // Also skips lamps within 0.5 m of the camera, which keeps 1/d below from
                    // blowing up.
                    if (d2 >= maxDist * maxDist || d2 < 0.25f) continue;
                    var d = Mathf.Sqrt(d2);
                    var inv = 1f / d;
                    var tx = toCam.x * inv;
                    var ty = toCam.y * inv;
                    var tz = toCam.z * inv;
                    // Cosine between the camera's forward and the direction to the lamp; 1 means
                    // dead ahead.
                    var dot = -(tx * camFwd.x + ty * camFwd.y + tz * camFwd.z);
                    var strength = 1f;

                    // Lamps with a normal (windows, doors) vanish from behind and fade near
                    // edge-on: facing 0.2 gives 0.6, and a third or more gives full strength.
                    if (l.N != Vector3.zero)
                    {
                        var world = m.MultiplyVector(l.N);
                        var facing = (world.x * tx + world.y * ty + world.z * tz) / Mathf.Max(1e-4f, world.magnitude);
                        if (facing <= 0.02f) continue;
                        strength *= Mathf.Clamp01(facing * 3f);
                    }

                    if ((l.Kind == LampKind.Flood || l.Kind == LampKind.Door) && night)
                    {
                        // The nearest floodlights get real lights.
                        if (realCap > 0 && l.Kind == LampKind.Flood && d < 200f) InsertNearest(s, i, d, realCap);

                        // The cone is widened by 25/d in cosine, so pools of nearby lamps still
                        // draw when the lamp itself is just out of view.
                        if (pools && d < poolReach + 10f && pool < poolBuf.Length && dot > coneCos - 25f * inv)
                        {
                            // Pools fade out over the last 30% of their range.
                            var start = poolReach * 0.7f;
                            // Example: pool reach 300 starts fading at 210, so a lamp at 255 m
                            // gets k = 0.5.
                            var k = d > start ? Mathf.Clamp01(1f - (d - start) / (poolReach - start)) : 1f;
                            if (k > 0.01f)
                            {
                                var pp = m.MultiplyPoint3x4(l.Pool);
                                poolBuf[pool].position = pp;
                                // Pools turn with the site's yaw.
                                poolBuf[pool].rotation3D = new Vector3(0f, t.eulerAngles.y, 0f);
                                poolBuf[pool].startSize3D = new Vector3(l.PoolSize, 1f, l.PoolSize);
                                poolBuf[pool].startColor = Rgb(l.C, k * (l.Kind == LampKind.Door ? 0.6f : 1f));
                                pool++;
                            }
                        }
                    }

                    // Outside the view cone, or no room left.
                    if (dot < coneCos || g >= buf.Length) continue;

                    // Fading out over the last fifth of the draw distance.
                    var fadeStart = maxDist * 0.8f;
                    // Example: a 6000 m limit starts fading at 4800, so a lamp at 5400 m gets half
                    // strength.
                    if (d > fadeStart) strength *= 1f - (d - fadeStart) / (maxDist - fadeStart);

                    var maxSize = l.Kind == LampKind.Obstruction ? f.LightPixels * 1.1f
                        : l.Kind == LampKind.Flood ? f.LightPixels * 1.15f
                        : l.Kind == LampKind.Door ? f.LightPixels * 0.75f : f.LightPixels * 0.55f;
                    var minSize = l.Kind == LampKind.Obstruction ? 1.6f
                        : l.Kind == LampKind.Flood ? 1.3f
                        : l.Kind == LampKind.Door ? 0.8f : 1.1f;
                    if (l.Kind == LampKind.Obstruction && l.Flash) strength *= pulse;
                    if (l.Kind == LampKind.Door) strength *= 0.85f;
                    if (l.Kind == LampKind.Window) strength *= 0.55f;
                    if (strength <= 0.01f) continue;

                    // Screen-constant size: the world size grows with distance to stay about
                    // maxSize pixels wide, never below minSize metres.
                    var size = Mathf.Max(minSize, d * f.MetresPerPixel * maxSize * 1.25f);
                    // The sprite is pulled towards the camera and shrunk to match.
                    var pull = Mathf.Min(1f + size * 0.5f, d * 0.25f);
                    size *= (d - pull) * inv;
                    buf[g].position = new Vector3(p.x + tx * pull, p.y + ty * pull, p.z + tz * pull);
                    buf[g].startSize = size;
                    buf[g].startColor = Rgb(l.C, strength);
                    g++;
                    s.Drawn++;
                }

                if (wash)
                {
                    foreach (var w in s.Washes)
                    {
                        if (splash >= washBuf.Length) break;
                        var p = m.MultiplyPoint3x4(w.P);
                        var camRay = camPos - p;
                        var dd = camRay.magnitude;
                        // Washes use the general draw distance, and anything within 1 m of the
                        // camera is skipped.
                        if (dd > far || dd < 1f) continue;
                        var normal = m.MultiplyVector(w.N);
                        var facing = Vector3.Dot(normal.normalized, camRay / dd);
                        // Only washes whose wall faces the camera are shown; the cone is widened
                        // by Size/dd so large washes at the screen edge still show.
                        if (facing < 0.1f || Vector3.Dot(-camRay / dd, camFwd) < coneCos - w.Size / dd) continue;

                        // Fades with how squarely the wash faces the camera, and over the last 20%
                        // of the draw distance.
                        var fade = Mathf.Clamp01(facing * 1.5f) * (dd > far * 0.8f ? 1f - (dd - far * 0.8f) / (far * 0.2f) : 1f);
                        // Pulled towards the camera, and shrunk to match.
                        var depth = Mathf.Min(w.Size * 0.35f, dd * 0.3f);
                        washBuf[splash].position = p + camRay / dd * depth;
                        washBuf[splash].startSize = w.Size * (dd - depth) / dd;
                        washBuf[splash].startColor = Rgb(new Color32(255, 225, 185, 255), fade);
                        splash++;
                    }
                }

                // The nearest tower with spotlights, within 2.5 km.
                foreach (var (part, pos, _) in s.Spots)
                {
                    var camRay = m.MultiplyPoint3x4(pos) - camPos;
                    var d = camRay.magnitude;
                    if (d < spotGap) { spotGap = d; spotSite = s; spotPart = part; }
                }

                Drawn += s.Drawn;
            }

            // By night every glow is scaled by Night and Brightness; by day only red lights draw,
            // at Brightness alone.
            var dim = f.Brightness * (night ? f.Night : 1f);
            if (g > 0) _res.Glows.Submit(g, new Color(dim, dim, dim));
            else _res.Glows.Hide();

            if (pools && pool > 0)
            {
                var k = 0.32f * dim;
                _res.Pools.Submit(pool, new Color(k, k, k));
            }
            else _res.Pools.Hide();

            if (wash && splash > 0)
            {
                var k = 0.1f * dim;
                _wash.Submit(splash, new Color(k, k, k));
            }
            else _wash.Hide();

            // Lens colours follow the night level and brightness, but only while poles are drawn.
            if (poles) _res.UpdateLensColours(f.Night, f.Brightness);

            var lit = 0;
            // The list is sorted nearest first and filled from the front, so the first empty slot
            // ends the loop.
            for (int i = 0; i < realCap; i++)
            {
                var idx = _nearest[i];
                var s = _nearestSite[i];
                if (idx < 0 || s == null || s.Root == null) break;
                var l = s.Lamps[idx];
                // Full within 120 m, falling to zero at 200 m; for example 160 m gives 0.5.
                var k = Mathf.Clamp01(1f - (_nearestD[i] - 120f) / 80f);
                // The bulb sits 0.25 m below the glow point.
                var bulb = s.Root.TransformPoint(l.P) - Vector3.up * 0.25f;
                _res.SetRealLight(lit++, bulb, l.C, k * f.Night * f.Brightness * 1.5f, l.PoolSize);
            }
            // Pooled real lights beyond the ones set this frame are turned off.
            _res.HideRealLights(lit);
            RealOn = lit;

            // Spotlights on the nearest floodlit tower, fading in from 2.5 km to 1.8 km.
            var spotOn = 0;
            if (night && spotPart != null)
            {
                var m = spotSite.Root.localToWorldMatrix;
                // Fades in from 2.5 km down to 1.8 km; for example 2150 m gives 0.5.
                var k = Mathf.Clamp01(1f - (spotGap - 1800f) / 700f);
                foreach (var (part, pos, aim) in spotSite.Spots)
                {
                    // Only the chosen tower's three spots are lit, each in its own slot.
                    if (!ReferenceEquals(part, spotPart) || spotOn >= _spots.Length) continue;
                    var from = m.MultiplyPoint3x4(pos);
                    var to = m.MultiplyPoint3x4(aim);
                    // The spot's reach is its distance to the aim point, which sets both range and
                    // intensity in SetSpot.
                    var d = (to - from).magnitude;
                    SetSpot(spotOn++, from, to, d, k * f.Night * f.Brightness);
                }
            }
            // Slots not used this frame are switched off, including all of them by day.
            HideSpots(spotOn);
            SpotsOn = spotOn;
        }

        // Sorted insert into the nearest-floodlight list.
        private void InsertNearest(Site site, int index, float d, int count)
        {
            // A distance not closer than the last kept entry is ignored. Otherwise larger entries
            // shift down one place and the last falls off: [50, 90, 150] with d = 70 becomes [50,
            // 70, 90].
            if (d >= _nearestD[count - 1]) return;
            int k = count - 1;
            while (k > 0 && _nearestD[k - 1] > d) { _nearestD[k] = _nearestD[k - 1]; _nearest[k] = _nearest[k - 1]; _nearestSite[k] = _nearestSite[k - 1]; k--; }
            _nearestD[k] = d; _nearest[k] = index; _nearestSite[k] = site;
        }

        private void SetSpot(int slot, Vector3 position, Vector3 aim, float reach, float strength)
        {
            // Light objects are created on first use under _spotRoot and reused after that.
            var spot = _spots[slot];
            if (spot == null)
            {
                if (_spotRoot == null) { _spotRoot = new GameObject("NightTraffic Landmark Spots"); UnityEngine.Object.DontDestroyOnLoad(_spotRoot); }
                var go = new GameObject("Tower Floodlight " + slot);
                go.transform.SetParent(_spotRoot.transform, false);
                spot = go.AddComponent<Light>();
                spot.type = LightType.Spot;
                spot.shadows = LightShadows.None;
                spot.renderMode = LightRenderMode.ForcePixel;
                spot.color = new Color(1.0f, 0.9f, 0.75f);
                _spots[slot] = spot;
            }

            var tr = spot.transform;
            tr.position = position;
            tr.rotation = Quaternion.LookRotation((aim - position).normalized, Vector3.up);
            spot.spotAngle = 75f;
            spot.innerSpotAngle = 35f;
            spot.range = reach * 1.8f;
            // Intensity grows with the square of reach, so farther walls stay lit: reach 80 at
            // full strength gives 2880. The range is 1.8 times the reach.
            spot.intensity = 0.45f * reach * reach * strength;
            // Enabled only when needed, so a light already on is not set again each frame.
            if (!spot.enabled) spot.enabled = true;
        }

        private void HideSpots(int from)
        {
            // Switches off every slot from the given index to the end; unset slots are skipped.
            for (int i = from; i < _spots.Length; i++)
                if (_spots[i] != null && _spots[i].enabled) _spots[i].enabled = false;
        }

        // ---- one mesh of all a site's poles: submesh 0 the poles, 1 sodium lenses, 2 LED lenses

        private void BuildPoleMesh(Site site)
        {
            try
            {
                // Three submeshes as in the heading; each pole is appended with a submesh map that
                // chooses the sodium or LED lens submesh.
                var mesh = new MeshData(3);
                var sodium = new[] { 0, 1 };
                var led = new[] { 0, 2 };
                // Pole shapes cached by height; Pole only uses 12 and 16 m, so at most two shapes
                // are built.
                var steel = new Dictionary<float, MeshData>();
                foreach (var (foot, outward, height, isLed) in site.Poles)
                {
                    if (!steel.TryGetValue(height, out var column)) steel[height] = column = Shapes.Pole(height, 1.1f);
                    // Each pole is turned so its arm points along its stored outward direction.
                    var m = Matrix4x4.TRS(foot, Quaternion.LookRotation(outward, Vector3.up), Vector3.one);
                    mesh.Append(column, m, isLed ? led : sodium);
                }

                // Records whether each lens submesh has any triangles; both flags are passed to
                // DrawChunk.
                site.PoleSodium = mesh.T[1].Count > 0;
                site.PoleLed = mesh.T[2].Count > 0;
                var unity = mesh.ToMesh("NightTraffic Landmark Poles");
                // Uploaded with markNoLongerReadable, so the CPU copy of the mesh is freed after
                // upload.
                unity.UploadMeshData(true);
                site.PoleMesh = unity;
            }
            catch (Exception e)
            {
                // Marking the failure stops Draw from trying to build again every frame.
                site.PoleMeshFailed = true;
                Plugin.LogOnce("landmark-poles", $"Landmark Lights: pole mesh failed: {e}");
            }
        }

        private static void DestroyMesh(Site s)
        {
            // Site meshes are made at runtime, so they must be destroyed by hand; clearing the
            // field lets a new one be built.
            if (s.PoleMesh != null) UnityEngine.Object.Destroy(s.PoleMesh);
            s.PoleMesh = null;
        }

        // World position with the floating origin taken out.
        private static Vector3 Absolute(Vector3 frame)
        {
            var world = GameWorld.Instance;
            // ReferenceEquals skips Unity's overloaded null check; without a world the position is
            // returned unchanged.
            if (ReferenceEquals(world, null)) return frame;
            return frame + world.FloatingOriginOffset;
        }

        /// <summary>
        /// Scales the colour channels and keeps alpha opaque, for example 255 at k = 0.5 becomes
        /// 127.
        /// </summary>
        private static Color32 Rgb(Color32 c, float k)
        {
            k = Mathf.Clamp01(k);
            return new Color32((byte)(c.r * k), (byte)(c.g * k), (byte)(c.b * k), 255);
        }

        // FNV-1a with a final mix; always non-negative.
        private static int Hash(string s)
        {
            // The same string always gives the same value, so seeded choices come out the same on
            // every run; the shifts and multiply after the loop mix the bits.
            uint h = 2166136261u;
            foreach (var ch in s)
            {
                h ^= ch;
                h *= 16777619u;
            }
            h ^= h >> 15;
            h *= 2246822519u;
            h ^= h >> 13;
            // Clearing the sign bit keeps results non-negative, so callers can use % and bit masks
            // directly.
            return (int)h & int.MaxValue;
        }

        /// <summary>
        /// P and Pool are in the site root's space; a zero N means the lamp shows from all sides.
        /// Height and the pool are only set for floods and doors.
        /// </summary>
        private struct Lamp { public Vector3 P, N; public Color32 C; public LampKind Kind; public bool Flash; public float Height;
            public Vector3 Pool; public float PoolSize; } // where the lamp's light pool lies on the ground, and its size
        private enum LampKind : byte { Obstruction, Flood, Window, Door }
        private enum PartKind : byte { Skip, Slab, Building, TallBuilding, Tower, Stack, Dome, Tank }
        /// <summary>
        /// Wash position and outward normal in site space; Size is the sprite's world size before
        /// it is pulled towards the camera.
        /// </summary>
        private struct Wash { public Vector3 P, N; public float Size; }

        /// <summary>
        /// One measured piece of a site; its box fields come from MeshBox, and Kind is refined by
        /// AnalysePart.
        /// </summary>
        private sealed class Part
        {
            public Transform T;
            public string Name;
            public PartKind Kind;
            public Vector3 Centre, AxisX, AxisZ;
            public float Base, Top, WidthX, WidthZ;
            /// <summary>
            /// Set when analysis starts, whether or not it succeeds.
            /// </summary>
            public bool Done;
            public float Radius; // horizontal radius measured off the part itself, where it could be
            /// <summary>
            /// Zero until a tower or stack ring sets it; AddWash only uses it when it is above
            /// zero.
            /// </summary>
            public float RimRadius;
            public float Height => Top - Base;
            public float MinWidth => Mathf.Min(WidthX, WidthZ);
            public float MaxWidth => Mathf.Max(WidthX, WidthZ);
        }

        /// <summary>
        /// All state for one landmark: its survey, the lamps built from it, and per-frame draw
        /// bookkeeping.
        /// </summary>
        private sealed class Site
        {
            public SiteDef Def;
            public Transform Root, Location;
            public int RootId;
            /// <summary>
            /// Height of the ground in root space, the reference for part heights, window floors,
            /// pools and masts.
            /// </summary>
            public float Ground;
            public bool FloodsPlaced, Reported;
            public float FloodsSince, NextCheck;
            public Vector3 Centre;
            public float Radius;
            public readonly List<Part> Parts = new List<Part>();
            public readonly List<Lamp> Lamps = new List<Lamp>();
            public readonly List<Wash> Washes = new List<Wash>();
            public readonly List<(Vector3 foot, Vector3 outward, float height, bool led)> Poles = new List<(Vector3, Vector3, float, bool)>();
            /// <summary>
            /// Set by AddWash: the tower, the spot's foot and its aim point, in site space.
            /// </summary>
            public readonly List<(Part, Vector3, Vector3)> Spots = new List<(Part, Vector3, Vector3)>(); // part, spot, aim
            public Mesh PoleMesh;
            public bool PoleMeshFailed, PoleSodium, PoleLed;
            /// <summary>
            /// Glows this site submitted in the last Draw.
            /// </summary>
            public int Drawn;
        }

        /// <summary>
        /// Compared by reference; each site is one static instance in Sites.
        /// </summary>
        private sealed class SiteDef
        {
            public string Name, Loader, Path;
        }
    }
}
