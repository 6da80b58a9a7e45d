using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using UnluckSoftware;

namespace Birds
{
    /// <summary>
    /// A bird model taken from the game (Seagulls/Crows/Pigeons/…): the baked-mesh animation frames of
    /// their flap + glide clips, and the material (shader + texture) their own renderers use.
    ///
    /// The game draws each of its birds at a few metres across because they sit right next to the
    /// camera. Birds flying around the globe are drawn a long way away, where that looks like <i>no</i>
    /// bird at all. So a game bird's wingspan is taken from the mesh and the flock uses the bird's
    /// <i>real</i> wingspan for it.
    /// </summary>
    internal sealed class GameBirdModel
    {
        /// <summary>One full wingbeat; falls back to a single static frame if none.</summary>
        public Mesh[] FlapFrames;
        /// <summary>The frames to use while gliding (the game's own glide clip, or the flattest wings).</summary>
        public Mesh[] GlideFrames;
        public float GlideFps = 10f;
        public Material[] Materials;
        /// <summary>Maps a mesh vertex into the bird's root space (folds the mesh renderer's own transform in),
        /// scaled to a wingspan of 1.</summary>
        public Matrix4x4 MeshOffset;
        public string Description;

        /// <summary>The size the game draws it at: the glide pose's wingspan times the root's scale.</summary>
        public float GameWingspan;
        /// <summary>The mesh renderer's layer, so the copy is seen the same way.</summary>
        public int Layer;
        /// <summary>True when it can actually flap.</summary>
        public bool Animated => FlapFrames != null && FlapFrames.Length >= 2;

        /// <summary>
        /// Finds a displayable mesh-rendered bird under a game bird's prefab, its baked-mesh animations and
        /// its material. Returns null (with a log line) when the bird has none — e.g. "skinned mesh" birds,
        /// which can't be copied this way.
        /// </summary>
        public static GameBirdModel From(GameObject prefab, string source)
        {
            // Unity's overloaded null check also catches a destroyed prefab, not just a null
            // reference.
            if (prefab == null) return null;
            var root = prefab.transform;
            // Passing true includes inactive children, so a bird whose parts are switched off in
            // the prefab is still found.
            var animator = prefab.GetComponentInChildren<BakedMeshAnimator>(true);
            var renderer = animator != null ? animator.animationMeshRenderer : null;
            // With no animator, or one without a renderer set, any mesh renderer under the prefab
            // is used and it is treated as static.
            if (renderer == null) renderer = prefab.GetComponentInChildren<MeshRenderer>(true);
            if (renderer == null)
            {
                Plugin.Log.LogInfo($"Game bird '{prefab.name}' ({source}) has no mesh renderer (skinned?); using the simple model.");
                return null;
            }

            // Null slots are dropped so that materials[0], used for the log line, is a real
            // material.
            var materials = renderer.sharedMaterials?.Where(m => m != null).ToArray();
            if (materials == null || materials.Length == 0)
            {
                Plugin.Log.LogInfo($"Game bird '{prefab.name}' has no material; using the simple model.");
                return null;
            }

            // Animation frames, in the order the game's animator plays them: each BakedMeshAnimation's
            // meshes in sequence, played at its own playSpeed.
            var animations = new List<(string name, Mesh[] frames, float fps)>();
            if (animator != null && animator.animations != null)
            {
                foreach (var clip in animator.animations)
                {
                    if (clip == null || clip.meshes == null) continue;
                    var frames = clip.meshes.Where(m => m != null).ToArray();
                    // Empty clips are skipped, so every entry has at least one frame. A missing
                    // name becomes "" so Mentions can search it. A playSpeed of zero or less is
                    // replaced by 30 fps.
                    if (frames.Length > 0) animations.Add((clip.name ?? "", frames, clip.playSpeed > 0 ? clip.playSpeed : 30f));
                }
            }
            if (animations.Count == 0)
            {
                // The single static mesh gets 1 fps. Its flap list then has one frame, so Animated
                // stays false.
                var staticMesh = renderer.GetComponent<MeshFilter>();
                if (staticMesh != null && staticMesh.sharedMesh != null)
                    animations.Add(("static", new[] { staticMesh.sharedMesh }, 1f));
            }
            if (animations.Count == 0)
            {
                Plugin.Log.LogInfo($"Game bird '{prefab.name}' has no meshes; using the simple model.");
                return null;
            }

            // This maps renderer space into the prefab root's space, so every bounds below is
            // measured along the root's axes, with x as the wingspan.
            var offset = root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            var selected = new GameBirdModel { Materials = materials, Layer = renderer.gameObject.layer };
            string[] flapKeys = { "flap", "fly" }, glideKeys = { "glide", "soar" };
            var listing = new StringBuilder();
            listing.Append($"Game bird '{prefab.name}' from {source}: shader '{materials[0].shader?.name}', " +
                           $"material '{materials[0].name}', " +
                           $"layer {renderer.gameObject.layer} '{LayerMask.LayerToName(renderer.gameObject.layer)}', " +
                           $"root scale {root.localScale.x:F2}. Animations:");
            for (int i = 0; i < animations.Count; i++)
            {
                var (name, frames, fps) = animations[i];
                var b = Transform(offset, frames[0].bounds);
                listing.Append($" #{i} '{name}' {frames.Length} frames @ {fps:F0} fps (size {b.size.x:F2} x {b.size.y:F2} x {b.size.z:F2})");
            }
            Plugin.Log.LogInfo(listing.ToString());

            // Prefer the named clips; otherwise the animation with the biggest vertical stroke is the
            // flapping one.
            var flap = animations.FirstOrDefault(a => Mentions(a.name, flapKeys));
            // A default tuple has null frames, so this means no clip is named flap or fly. On a
            // tie, the earliest clip wins because the ordering is stable.
            if (flap.frames == null) flap = animations.OrderByDescending(Stroke).First();

            // The reference check stops a clip whose name matches both key sets from being picked
            // twice.
            var glide = animations.FirstOrDefault(a => !ReferenceEquals(a.frames, flap.frames) && Mentions(a.name, glideKeys));
            if (glide.frames == null)
            {
                // Otherwise the calmest other clip that isn't the flap or a landing/idle/walk loop, if its
                // stroke is clearly smaller than the flap's.
                var other = animations.Where(a => !ReferenceEquals(a.frames, flap.frames)
                                                  && !Mentions(a.name, "land", "idle", "walk", "sit", "peck", "takeoff", "take off"))
                                      .OrderBy(Stroke).ToList();
                // A calm clip must have under 60% of the flap's stroke. For example, with a flap
                // stroke of 0.5 only a clip below 0.3 becomes the glide.
                if (other.Count > 0 && Stroke(other[0]) < Stroke(flap) * 0.6f)
                    glide = other[0];
            }

            selected.FlapFrames = OneWingbeat(flap.frames, Measure);
            if (glide.frames != null)
            {
                selected.GlideFrames = glide.frames;
                selected.GlideFps = glide.fps;
            }
            else
            {
                // This is the flap frame with the smallest height, taken as the most level wings.
                // GlideFps keeps its default of 10.
                selected.GlideFrames = new[] { flap.frames.OrderBy(f => Measure(f).size.y).First() };
            }

            var flatBounds = Measure(selected.GlideFrames[0]);
            // The floor of 0.001 keeps the 1/drawnWingspan scale below finite when the mesh has no
            // width.
            float drawnWingspan = Mathf.Max(flatBounds.size.x, 0.001f);
            // This only warns. The model is still used with x taken as the wingspan.
            if (flatBounds.size.z > flatBounds.size.x * 1.5f)
                Plugin.Log.LogWarning($"Game bird model is longer ({flatBounds.size.z:F2}) than it is wide ({flatBounds.size.x:F2}); it may be turned the wrong way.");

            // Abs keeps a mirrored root (negative scale) from giving a negative size.
            selected.GameWingspan = drawnWingspan * Mathf.Abs(root.localScale.x);
            // The unit scale is applied after the offset. For example, a 2.5-wide glide pose is
            // multiplied by 0.4, so its wingspan becomes 1.
            selected.MeshOffset = Matrix4x4.Scale(Vector3.one / drawnWingspan) * offset;
            selected.Description = $"game gull ({selected.FlapFrames.Length} flap + {selected.GlideFrames.Length} glide frames)";
            Plugin.Log.LogInfo($"Using flap animation #{animations.IndexOf(flap)} ({selected.FlapFrames.Length} frames per wingbeat) and " +
                               (glide.frames != null ? $"glide animation #{animations.IndexOf(glide)} ({flatBounds.size.x:F2} m wingspan)" : "the flattest flap frame for gliding") +
                               $". The game draws this bird {selected.GameWingspan:F2} m across; birds here use real wingspans.");
            return selected;

            Bounds Measure(Mesh m) => Transform(offset, m.bounds);

            float Stroke((string name, Mesh[] frames, float fps) a) => VerticalStroke(a.frames);

            float VerticalStroke(Mesh[] frames)
            {
                // A one-frame clip scores 0, so a static clip never beats an animated one for the
                // flap.
                if (frames.Length < 2) return 0f;
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (var f in frames)
                {
                    // Only the top of each frame's bounds counts, so the stroke is how far the
                    // wingtips rise and fall.
                    var b = Measure(f).max.y;
                    if (b < lo) lo = b;
                    if (b > hi) hi = b;
                }
                return hi - lo;
            }
        }

        /// <summary>
        /// Trims a frame list to one wingbeat — from the raised pose to the next — judging each frame
        /// by how high the wingtips are in its bounds. Returns the input unchanged when it doesn't look
        /// periodic.
        /// </summary>
        private static Mesh[] OneWingbeat(Mesh[] frames, System.Func<Mesh, Bounds> bounds)
        {
            int n = frames.Length;
            // Under 6 frames is too few to find a repeat, so the clip is kept whole.
            if (n < 6) return frames;
            var heights = frames.Select(f => bounds(f).max.y).ToArray(); // wingtip height = local y is up
            float range = heights.Max() - heights.Min();
            if (range <= 1e-5f) return frames;
            // Count local maxima (circularly) that are a good way above the lowest point.
            int peaks = 0;
            for (int i = 0; i < n; i++)
            {
                // Neighbours wrap around, so the first and last frames are compared with each
                // other as in a loop.
                float prev = heights[(i - 1 + n) % n], next = heights[(i + 1) % n];
                // The test is strict on the left and not on the right, so a flat top of two equal
                // frames counts as one peak. A peak must also sit in the top 40% of the range.
                if (heights[i] > prev && heights[i] >= next && heights[i] > heights.Min() + range * 0.6f)
                    peaks++;
            }
            if (peaks <= 1) return frames;
            // The first n/peaks frames are kept. For example, 24 frames with 3 peaks keeps frames
            // 0 to 7. At least 2 are always kept.
            int take = Mathf.Max(2, n / peaks);
            return frames.Take(take).ToArray();
        }

        /// <summary>
        /// This is a case-insensitive substring match, so "fly" also matches "flying". n must not
        /// be null.
        /// </summary>
        internal static bool Mentions(string n, params string[] keys) =>
            keys.Any(k => n.IndexOf(k, System.StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// All eight corners are transformed, so a rotated box stays fully enclosed. The
        /// axis-aligned result can be larger than the rotated box.
        /// </summary>
        private static Bounds Transform(Matrix4x4 m, Bounds b)
        {
            var center = b.center; var ex = b.extents;
            var result = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = center + new Vector3((i & 1) == 0 ? -ex.x : ex.x,
                                                  (i & 2) == 0 ? -ex.y : ex.y,
                                                  (i & 4) == 0 ? -ex.z : ex.z);
                result.Encapsulate(m.MultiplyPoint3x4(corner));
            }
            return result;
        }
    }
}
