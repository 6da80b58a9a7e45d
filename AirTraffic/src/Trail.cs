using System;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.Environment;
using Assets.Scripts.Flight;
using UnityEngine;
using UnityEngine.Rendering;

namespace AirTraffic
{
    /// <summary>
    /// Contrails for the AI jets.
    ///
    /// There is one trail per source. Each is sampled along its flight, drifts with the wind, widens and
    /// fades with age, and is drawn as camera-facing ribbons, one per engine, that merge onto the wingtip
    /// vortices as they age. All trails share one mesh and one material.
    /// </summary>
    internal static class Contrails
    {
    #region Tunables

        /// <summary>Seconds between samples of where a contrail begins.</summary>
        public const float Interval = 1.0f;

        /// <summary>Samples kept per trail, more than the longest lifetime the menu allows.</summary>
        private const int Capacity = 420;
        /// <summary>Metres behind the aircraft before the contrail begins.</summary>
        private const float Gap = 40f;
        /// <summary>Seconds over which a contrail fades in once it begins.</summary>
        private const float FadeIn = 1.2f;
        /// <summary>Seconds over which each engine's trail drifts onto the vortex at its side.</summary>
        private const float MergeAge = 14f;

        /// <summary>Width factor of the trail at the aircraft.</summary>
        private const float StartWidth = 2.5f;
        /// <summary>Width factor of the trail at the end of its life.</summary>
        private const float EndWidth = 70f;
        /// <summary>Metres of trail per repeat of the texture.</summary>
        private const float TextureLength = 600f;

        /// <summary>Nothing is drawn beyond this.</summary>
        private const float MaxDistance = 85000f;
        private const float FadeDistance = 55000f;
        /// <summary>Nothing may be narrower than this many pixels at its distance.</summary>
        private const float MinPixels = 1.6f;

        /// <summary>How far either side of the onset height the contrail fades in.</summary>
        private const float FormationBand = 150f;

    #endregion

    #region State

        private static readonly List<Trail> Trails = new List<Trail>();
        /// <summary>Scratch points of the trail being meshed.</summary>
        private static Point[] _points = new Point[Capacity + 16];
        private static Vector3[] _vertices = Array.Empty<Vector3>();
        private static Vector2[] _uvs = Array.Empty<Vector2>();
        private static Color32[] _colors = Array.Empty<Color32>();
        private static int[] _indices = Array.Empty<int>();
        private static readonly Plane[] Planes = new Plane[6];

        private static GameObject _go;
        private static Mesh _mesh;
        private static MeshRenderer _renderer;
        private static Material _material;
        private static Texture2D _texture;
        private static FloatingOriginScript _subscribed;
        /// <summary>Colour the material was last given, so it is only set when it changes.</summary>
        private static Color _materialColor = new Color(-1f, 0f, 0f);
        /// <summary>Night amount, eased towards its target.</summary>
        private static float _night = -1f;
        private static bool _loggedShader;
        /// <summary>While backfilling a new trail, its bounds are computed once at the end.</summary>
        private static bool _deferBounds;
        private static float _gapAge;

        private static readonly string[] ShaderNames = {
            "Universal Render Pipeline/Particles/Unlit",
            "Legacy Shaders/Particles/Alpha Blended",
            "Sprites/Default",
        };

    #endregion

    #region Sources

        /// <summary>
        /// Starts a trail for a source. A trail the owner already has is detached and left to age out;
        /// the new one is backfilled along the route, so the aircraft arrives with a contrail already
        /// behind it.
        /// </summary>
        public static void Add(UnityEngine.Object owner, Transform frame, PathFlyer flyer, EngineLayout engines)
        {
            // A layout with no engines would give nothing to draw.
            if (owner == null || frame == null || flyer == null || engines == null || engines.Offsets.Length == 0) return;

            try
            {
                // Any trail this owner already has stops producing first, so an owner never has
                // two attached trails.
                Detach(owner);
                var trail = new Trail { Owner = owner, Frame = frame, Flyer = flyer, Engines = engines, Attached = true };
                Trails.Add(trail);
                Backfill(trail);

                // Set after the backfill, so the first live sample comes one interval later.
                trail.NextSampleAt = Time.time + Interval;
            }
            catch (Exception e) { Plugin.LogOnce("contrail-add", $"Couldn't start a contrail: {e}"); }
        }

        private static void DetachTrail(Trail t)
        {
            t.Attached = false;
            t.Owner = null;
            t.Frame = null;
            t.Flyer = null;
        }

        /// <summary>
        /// The owner has stopped: stop producing, but keep the trail exactly as it has formed so it
        /// ages out on its own.
        /// </summary>
        public static void Detach(UnityEngine.Object owner)
        {
            foreach (var t in Trails)
            {
                if (!t.Attached || t.Owner != owner) continue;
                DetachTrail(t);
            }
        }

        /// <summary>The world is rebuilding: nothing has a known path or producer any more.</summary>
        public static void Clear()
        {
            Trails.Clear();
            Hide();
        }

        public static void Hide()
        {
            Drawn = 0;
            Vertices = 0;
            if (_renderer != null && _renderer.enabled) _renderer.enabled = false;
        }

    #endregion

    #region Collection

        /// <summary>1 above the onset band, 0 below it.</summary>
        private static float Formation(float y)
        {
            float c = Plugin.ContrailOnset.Value;
            // Example with onset 8000: 0 below 7850 m, 1 above 8150 m, smooth between.
            return Smooth(c - FormationBand, c + FormationBand, y);
        }

        private static Sample MakeSample(Trail t, Vector3 reference, Quaternion rotation, float time)
        {
            var s = new Sample {
                Position = reference + rotation * t.Engines.Centre, Right = rotation * Vector3.right,
                Time = time, Index = t.NextIndex++, Strength = 0f,
            };
            s.Strength = Formation(s.Position.y);
            // U counts texture repeats along the trail. 200 m between samples adds 200 / 600 =
            // 1/3.
            s.U = t.HasLast ? t.Last.U + (s.Position - t.Last.Position).magnitude / TextureLength : 0f;
            return s;
        }

        /// <summary>
        /// Samples are stored while a contrail forms, and one more after it ends. A stored sample that follows
        /// the newest stored one within three seconds continues it; otherwise a break is marked. When a trail
        /// starts again shortly after an unstored sample, that sample is stored first, so the contrail begins at
        /// the edge of the band rather than at whatever sample happened to follow the crossing.
        /// </summary>
        private static void Store(Trail t, Sample s)
        {
            // True when the newest stored sample was still forming. This lets exactly one sample
            // past the end of the band be stored, so the strip's strength falls to zero there.
            bool wasInBand = t.LastStored && t.Count > 0 && t.Get(0).Strength > 0.001f;
            if (s.Strength > 0.001f || wasInBand)
            {
                // A gap of three seconds or more between stored samples starts a new strip instead
                // of bridging the gap.
                if (t.LastStored && t.Count > 0 && s.Time - t.Get(0).Time < 3f) Push(t, s, false);
                else if (t.HasLast && !t.LastStored && s.Time - t.Last.Time < 3f)
                {
                    Push(t, t.Last, true);
                    Push(t, s, false);
                }
                else Push(t, s, true);
                t.LastStored = true;
            }
            else t.LastStored = false;
            t.Last = s;
            t.HasLast = true;
        }

        private static void Push(Trail t, Sample s, bool breakBefore)
        {
            s.Break = breakBefore;
            t.Newest = (t.Newest + 1) % Capacity;
            t.Ring[t.Newest] = s;
            // Once full, each push overwrites the oldest sample.
            t.Count = Mathf.Min(t.Count + 1, Capacity);
            if (!_deferBounds) UpdateBounds(t);
        }

        private static void UpdateBounds(Trail t)
        {
            if (t.Count == 0) return;
            var min = t.Get(0).Position; var max = min;
            for (int k = 1; k < t.Count; k++) { var p = t.Get(k).Position; min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            t.Min = min; t.Max = max;
        }

        /// <summary>Fills a new trail back along the route, so the aircraft already has a contrail behind it.</summary>
        private static void Backfill(Trail t)
        {
            var flyer = t.Flyer;
            var path = flyer.Path;
            // Nothing is backfilled for an aircraft less than 500 m into its route.
            if (path == null || flyer.Distance < 500f) return;

            // Speed is floored at 30 m/s.
            float speed = Mathf.Max(flyer.Speed, 30f);
            float now = Time.time;
            int N = Mathf.Min(Capacity - 2, Mathf.CeilToInt(Plugin.ContrailLifetime.Value * 1.2f / Interval));

            // Bounds are computed once at the end; the finally clears the flag even on a throw,
            // otherwise every later Push would skip its bounds update.
            _deferBounds = true;
            try
            {
                // Oldest first, so Store sees the samples in time order, spaced speed x Interval
                // metres back along the route. Distances before the route start are skipped.
                for (int k = N; k >= 1; k--)
                {
                    float d = flyer.Distance - speed * k * Interval;
                    if (d < 0f) continue;
                    var xz = path.PositionXZ(d);
                    var abs = new Vector3(xz.x, path.HeightAt(d), xz.y);
                    Store(t, MakeSample(t, abs, Quaternion.Euler(0f, path.HeadingAt(d), 0f), now - k * Interval));
                }
            }
            finally
            {
                _deferBounds = false;
                UpdateBounds(t);
            }
        }

        /// <summary>
        /// Detaches a source that stopped producing, samples one that still is, and ages the trail out.
        /// A detached trail dies on its own schedule instead of disappearing with its owner.
        /// </summary>
        private static void UpdateTrail(Trail t, float now, float life)
        {
            // A trail whose owner, frame or flyer is gone detaches here and then only ages.
            if (t.Attached && !t.Producing) DetachTrail(t);

            if (t.Producing && now >= t.NextSampleAt)
            {
                t.NextSampleAt = now + Interval;
                Store(t, MakeSample(t, t.Flyer.Absolute, t.Flyer.Rotation, now));
            }

            int before = t.Count;
            while (t.Count > 0 && now - t.Get(t.Count - 1).Time > life) t.Count--;
            if (t.Count != before) UpdateBounds(t);
        }

    #endregion

    #region Drawing

        public static void Draw()
        {
            var clock = System.Diagnostics.Stopwatch.GetTimestamp();
            try { DrawInternal(); }
            catch (Exception e) { Plugin.LogOnce("contrails-draw", $"Drawing contrails failed: {e}"); Hide(); }
            float ms = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - clock) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
            // Exponential average: each frame moves the reading 5 % towards the latest time.
            Milliseconds = Mathf.Lerp(Milliseconds, ms, 0.05f);
        }

        public static int Count => Trails.Count;
        public static int Active { get { int n = 0; foreach (var t in Trails) if (t.Count > 0) n++; return n; } }
        public static int Drawn { get; private set; }
        public static int Vertices { get; private set; }
        public static float Milliseconds { get; private set; }
        public static string ShaderName => _material != null && _material.shader != null ? _material.shader.name : "none";

        private static void DrawInternal()
        {
            if (!Plugin.ContrailsEnabled.Value)
            {
                // Turning contrails off discards every trail, so nothing is left to reappear when
                // they come back on.
                if (Trails.Count > 0) Trails.Clear();
                Hide();
                return;
            }

            var scene = FlightSceneScript.Instance;
            var cam = Camera.main;
            GameWorld world = GameWorld.Instance;
            if (scene == null || cam == null || world == null) { Hide(); return; }

            Subscribe();
            float night = UpdateNight(scene);
            SkyState sky = ReadEnvironment(scene);
            float lifetime = Plugin.ContrailLifetime.Value * sky.LifeScale;
            float now = Time.time;

            // Detached trails stop sampling but keep ageing on their own schedule; they are dropped once empty.
            for (int i = Trails.Count - 1; i >= 0; i--)
            {
                var t = Trails[i];
                UpdateTrail(t, now, lifetime);

                // Only detached trails are removed; an attached trail with no samples yet stays.
                if (!t.Attached && t.Count == 0) Trails.RemoveAt(i);
            }

            if (Trails.Count == 0) { Hide(); return; }
            if (!Ensure()) { Hide(); return; }

            Vector3 origin = world.FloatingOriginOffset;
            Vector3 camPos = cam.transform.position;
            float camAbs = camPos.y + origin.y;
            float tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float invPixel = 2f * tanHalf / Mathf.Max(1, cam.pixelHeight);
            // Vertices farther than this are pulled in towards the camera so they stay inside the far clip.
            float farLimit = cam.farClipPlane * 0.9f;

            GeometryUtility.CalculateFrustumPlanes(cam, Planes);

            float width = Plugin.ContrailWidth.Value;
            float brightness = Plugin.ContrailOpacity.Value * sky.Visibility * Mathf.Lerp(1f, 0.5f, night);
            Vector3 wind = sky.Wind;
            // Boxes are grown by what can move a point off its samples: wind drift over a
            // lifetime, the formation band, the widest ribbon, plus slack. Example: 10 m/s wind,
            // 300 s lifetime, width 1 gives 3000 + 150 + 70 + 60 = 3280 m.
            float margin = wind.magnitude * lifetime + FormationBand + (EndWidth * width) + 60f;
            float cloudLayer = sky.CloudLayer(camAbs);

            int vertices = 0, indices = 0, drawn = 0;

            foreach (var trail in Trails)
            {
                if (trail.Count == 0 && !trail.Producing) continue;
                Vector3 lo = (trail.Count > 0 ? trail.Min : trail.Flyer.Absolute) - origin - Vector3.one * margin;
                Vector3 hi = (trail.Count > 0 ? trail.Max : trail.Flyer.Absolute) - origin + Vector3.one * margin;
                if (!InView(lo, hi)) continue;

                // Nearest point of the grown box to the camera; the separation is 0 when the
                // camera is inside it.
                Vector3 nearest = Vector3.Max(lo, Vector3.Min(camPos, hi));
                float separation = (nearest - camPos).magnitude;
                if (separation > MaxDistance) continue;

                int n = Gather(trail, now, lifetime, separation);
                if (n < 2) continue;

                // Drift, sink, width and fade of every point.
                float peak = 0f;
                for (int j = 0; j < n; j++)
                {
                    float age = _points[j].Age;
                    float endFade = Mathf.Clamp01(age / lifetime);
                    float sink = 1.2f * Mathf.Min(age, 60f) + 0.25f * Mathf.Max(0f, age - 60f);
                    Vector3 abs = _points[j].Abs + wind * age;
                    abs.y -= sink;
                    _points[j].Frame = abs - origin;
                    Vector3 viewpath = camPos - _points[j].Frame;
                    float distance = viewpath.magnitude;
                    // 67.5 is EndWidth - StartWidth, so the half width runs from width x 2.5 at
                    // birth to width x 70 at the end of life. The 0.7 power makes most of the
                    // growth happen early.
                    float half = width * (StartWidth + 67.5f * Mathf.Pow(endFade, 0.7f));
                    float alpha = brightness * _points[j].Strength * Smooth(_gapAge, _gapAge + FadeIn, age)
                        * (1f - Smooth(0.5f * lifetime, lifetime, age)) * (1f - 0.45f * Mathf.Sqrt(endFade));
                    // Dims a point by how far it is, in cloud layers, from the camera. A trail on
                    // the far side of the cloud deck loses up to CloudHide of its alpha.
                    alpha *= 1f - sky.CloudHide * Mathf.Abs(sky.CloudLayer(abs.y) - cloudLayer);
                    // Fades out between 55 and 85 km, drops up to 30 % with distance, and fades in
                    // over the first 15 to 165 m from the camera.
                    alpha *= (1f - Smooth(FadeDistance, MaxDistance, distance)) * (1f - 0.3f * distance / MaxDistance)
                        * Mathf.Clamp01((distance - 15f) / 150f);

                    // Nothing is narrower than MinPixels on screen; what has to be widened to reach it is faded instead.
                    float minimum = half * 0.5f;
                    // invPixel is metres per pixel per metre of distance. Example: 60 degree field
                    // of view, 1080 pixels high gives about 0.00107. At 10 km a pixel covers about
                    // 10.7 m, so the half width floor is 10.7 x 1.6 / 2 = about 8.6 m.
                    float distinctWidth = distance * invPixel * MinPixels * .5f;
                    if (minimum < distinctWidth)
                    {
                        alpha *= Mathf.Max(.3f, Mathf.Sqrt(minimum / distinctWidth));
                        minimum = distinctWidth;
                    }
                    _points[j].Half = minimum;
                    _points[j].Alpha = Mathf.Clamp01(alpha);
                    // Vertices past the far limit are scaled along their view ray towards the
                    // camera. They keep their place on screen but stay inside the far clip plane.
                    _points[j].Scale = distance > farLimit ? farLimit / distance : 1f;
                    if (_points[j].Alpha > peak) peak = _points[j].Alpha;
                }
                // Below this the whole trail would round to nothing once alpha is stored in a byte
                // (1/255 is about 0.0039).
                if (peak < 0.004f) continue;

                for (int j = 0; j < n; j++)
                {
                    int before = j > 0 && !_points[j].Start ? j - 1 : j;
                    int after = j + 1 < n && !_points[j + 1].Start ? j + 1 : j;
                    // The ribbon's width runs perpendicular to both the trail direction and the
                    // view ray, so it faces the camera. The neighbours never come from across a
                    // strip start.
                    Vector3 side = Vector3.Cross(_points[after].Frame - _points[before].Frame, camPos - _points[j].Frame);
                    float length = side.magnitude;
                    // Looking straight along the trail makes the cross product vanish; the
                    // aircraft's right vector is used instead.
                    _points[j].Side = length > 0.0001f ? side / length : _points[j].Right;
                }

                // Every strip starts and ends fully transparent: the point of each start and the
                // point just before it, which ends the previous strip, get zero alpha.
                for (int j = 0; j < n; j++)
                {
                    if (!_points[j].Start) continue;
                    _points[j].Alpha = 0f;
                    if (j > 0) _points[j - 1].Alpha = 0f;
                }

                // Same for the oldest point, so the tail fades out rather than being cut off.
                _points[n - 1].Alpha = 0f;

                EngineLayout engines = trail.Engines;
                int count = engines.Offsets.Length;
                // Worst case is every point on every engine, two vertices and six indices each.
                EnsureCapacity(vertices + n * count * 2, indices + n * count * 6);

                for (int e = 0; e < count; e++)
                {
                    float offset = engines.Offsets[e];
                    // With age each engine's trail moves onto the vortex at its side.
                    float primaryOffset = Mathf.Sign(offset) * engines.VortexHalf;
                    bool secondary = engines.Secondary[e];
                    bool hasDetail = !secondary && HasSecondaryOnSide(engines, offset);
                    int previous = -1;
                    for (int j = 0; j < n; j++)
                    {
                        // A strip start resets the chain, so no quad bridges two strips.
                        if (_points[j].Start) previous = -1;
                        float age = _points[j].Age;

                        float detail = Smooth(9.8f, 19.6f, age);
                        float alpha = _points[j].Alpha;
                        if (secondary)
                        {
                            // Secondary (inner) ribbons fade out between 9.8 and 19.6 s of age and are not
                            // drawn past that. The main ribbon on the same side brightens up to
                            // 1.6 times to carry on.
                            if (detail >= 1f) { previous = -1; continue; }
                            alpha *= 1f - detail;
                        }
                        else if (hasDetail) alpha = Mathf.Min(1f, alpha * (1f + 0.6f * detail));
                        float centre = Mathf.Lerp(offset, primaryOffset, Smooth(0f, MergeAge, age));
                        Vector3 c = _points[j].Frame + _points[j].Right * centre;
                        Vector3 step = _points[j].Side * _points[j].Half;
                        Vector3 left = c - step, right = c + step;
                        if (_points[j].Scale < 1f)
                        {
                            left = camPos + (left - camPos) * _points[j].Scale;
                            right = camPos + (right - camPos) * _points[j].Scale;
                        }

                        byte value = ToByte(alpha);
                        _vertices[vertices] = left; _vertices[vertices + 1] = right;
                        _uvs[vertices] = new Vector2(_points[j].U, 0f); _uvs[vertices + 1] = new Vector2(_points[j].U, 1f);
                        _colors[vertices] = new Color32(255, 255, 255, value);
                        _colors[vertices + 1] = new Color32(255, 255, 255, value);
                        // Two triangles per quad, between this pair of vertices and the previous
                        // pair.
                        if (previous >= 0)
                        {
                            _indices[indices++] = previous; _indices[indices++] = vertices; _indices[indices++] = previous + 1;
                            _indices[indices++] = previous + 1; _indices[indices++] = vertices; _indices[indices++] = vertices + 1;
                        }

                        previous = vertices;
                        vertices += 2;
                    }
                }
                drawn++;
            }

            Drawn = drawn; Vertices = vertices;
            if (indices == 0) { Hide(); return; }

            _mesh.Clear(true);
            _mesh.SetVertices(_vertices, 0, vertices, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            _mesh.SetUVs(0, _uvs, 0, vertices, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            _mesh.SetColors(_colors, 0, vertices, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            _mesh.SetIndices(_indices, 0, indices, MeshTopology.Triangles, 0, false);
            // Bounds centred on the camera and wider than anything drawable, so Unity never culls
            // the shared mesh. Per-trail culling is done above.
            _mesh.bounds = new Bounds(camPos, Vector3.one * (Mathf.Min(farLimit, MaxDistance) * 2.2f));

            // Identity: the vertices are already relative to the floating origin.
            _go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

            Color tint = sky.SunHue * (Plugin.ContrailBrightness.Value * sky.SunLevel * Mathf.Lerp(1f, 0.12f, night));
            tint.a = 1f;
            if (tint != _materialColor)
            {
                _materialColor = tint;
                if (_material.HasProperty("_BaseColor")) _material.SetColor("_BaseColor", tint);
                if (_material.HasProperty("_Color")) _material.SetColor("_Color", tint);
                if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", tint * 0.5f);
            }
            if (!_renderer.enabled) _renderer.enabled = true;
        }

        /// <summary>Whether a secondary source sits on the same side as the given offset.</summary>
        private static bool HasSecondaryOnSide(EngineLayout engines, float offset)
        {
            for (int i = 0; i < engines.Offsets.Length; i++)
                if (engines.Secondary[i] && Mathf.Sign(engines.Offsets[i]) == Mathf.Sign(offset)) return true;
            return false;
        }

        /// <summary>
        /// Points from the aircraft back along the stored samples, skipping more of them with age and distance,
        /// with extra points where the contrail begins and where it reaches full strength. A break in the
        /// samples starts a new strip.
        /// </summary>
        private static int Gather(Trail t, float now, float life, float distance)
        {
            Point previous;
            int n = 0;
            // A detached trail has no flyer speed, so 100 m/s is assumed for the gap.
            float speed = t.Producing ? Mathf.Max(t.Flyer.Speed, 30f) : 100f;
            _gapAge = Gap / speed;
            float fullAge = _gapAge + FadeIn;
            // Under 15 km: every sample for the first 16 s, every second one up to 60 s, then
            // every fourth.
            float fine = distance < 15000f ? 16f : distance < 40000f ? 6f : 3f;
            int stride = distance < 40000f ? 4 : 8;
            bool havePrevious = false, pendingStart = false;

            void Emit(Point point)
            {
                // _points holds Capacity + 16, room for every sample plus the inserted points.
                // Anything beyond is dropped.
                if (n >= _points.Length) return;
                // The first point always starts a strip.
                point.Start = n == 0 | pendingStart;
                pendingStart = false;
                _points[n++] = point;
            }

            void Consider(Point point, bool joined)
            {
                if (!joined) pendingStart = true;

                if (havePrevious & joined)
                {
                    // Inserts points exactly at the gap age and at the full-strength age, so the
                    // fade-in starts and ends where it should even when the neighbouring samples
                    // are far apart. At 200 m/s the gap age is 40 / 200 = 0.2 s and full strength
                    // comes at 1.4 s.
                    if (previous.Age < _gapAge && point.Age > _gapAge)
                        Emit(Lerp(previous, point, (_gapAge - previous.Age) / (point.Age - previous.Age)));
                    if (previous.Age < fullAge && point.Age > fullAge)
                        Emit(Lerp(previous, point, (fullAge - previous.Age) / (point.Age - previous.Age)));
                }
                // Points younger than the gap age are never emitted, so the drawn contrail begins
                // about Gap metres behind the aircraft.
                if (point.Age >= _gapAge) Emit(point);
                previous = point; havePrevious = true;
            }

            previous = default;
            bool continuous = false;


            if (t.Producing)
            {
                var frame = t.Frame;
                Vector3 abs = frame.position + GameWorld.Instance.FloatingOriginOffset + frame.rotation * t.Engines.Centre;
                continuous = t.Count > 0 && t.LastStored;
                Consider(new Point {
                    Abs = abs, Right = frame.right, Age = 0f,
                    Strength = Formation(abs.y), U = t.Count > 0 ? t.Get(0).U + (abs - t.Get(0).Position).magnitude / TextureLength : 0f,
                }, true);
            }

            for (int k = 0; k < t.Count; k++)
            {
                ref Sample s = ref t.Get(k);
                float age = now - s.Time;
                // Samples are newest first, so everything after this one is older still.
                if (age > life) break;

                // Samples are newest first; a sample joins the one before it unless that one
                // carries a break. The newest joins the live point only when the latest sample was
                // stored.
                bool joined = k == 0 ? continuous : !t.Get(k - 1).Break;
                bool last = s.Break || k == t.Count - 1;
                int step = age < fine ? 1 : age < 60f ? 2 : stride;
                if (age >= 30f && distance >= 15000f) step = stride;
                // Skipping by the sample's own Index rather than by k keeps the same samples
                // chosen from frame to frame as new ones arrive. The last sample of a run and any
                // sample after a break are always kept, so strip ends stay where they are.
                if (step > 1 && s.Index % step != 0 && !last && joined) continue;

                Consider(new Point { Abs = s.Position, Right = s.Right, Age = age, U = s.U, Strength = s.Strength }, joined);
            }
            return n;
        }

        private static Point Lerp(Point a, Point b, float f) => new Point {
            Abs = Vector3.Lerp(a.Abs, b.Abs, f),
            Right = Vector3.Lerp(a.Right, b.Right, f).normalized,
            Age = Mathf.Lerp(a.Age, b.Age, f),
            U = Mathf.Lerp(a.U, b.U, f),
            Strength = Mathf.Lerp(a.Strength, b.Strength, f),
        };

        private static bool InView(Vector3 min, Vector3 max)
        {
            // Only the four side planes are tested; Unity orders them left, right, bottom, top.
            // Distance is handled by MaxDistance instead of the near and far planes.
            for (int i = 0; i < 4; i++)
            {
                var n = Planes[i].normal;
                // The box corner farthest along the plane normal. If even that is behind the
                // plane, the whole box is outside.
                var corner = new Vector3(n.x >= 0f ? max.x : min.x, n.y >= 0f ? max.y : min.y, n.z >= 0f ? max.z : min.z);
                if (Planes[i].GetDistanceToPoint(corner) < 0f) return false;
            }
            return true;
        }

        private static void EnsureCapacity(int vertices, int indices)
        {
            if (_vertices.Length < vertices)
            {
                int n = Mathf.NextPowerOfTwo(Mathf.Max(1024, vertices));
                Array.Resize(ref _vertices, n); Array.Resize(ref _uvs, n); Array.Resize(ref _colors, n);
            }
            if (_indices.Length < indices) Array.Resize(ref _indices, Mathf.NextPowerOfTwo(Mathf.Max(4096, indices)));
        }

    #endregion

    #region Environment

        private struct SkyState
        {
            /// <summary>0.6 in bad weather up to 1.2 in clear sky.</summary>
            public float LifeScale;
            public float Visibility;
            public Vector3 Wind;
            public float CloudBottom, CloudTop, CloudHide;
            public Color SunHue;
            public float SunLevel;

            /// <summary>0 below the cloud base, 1 above the tops; 0 when the clouds hide nothing.</summary>
            public float CloudLayer(float y) => CloudHide > 0f ? Smooth(CloudBottom, CloudTop, y) : 0f;
        }

        private static SkyState ReadEnvironment(FlightSceneScript scene)
        {
            var s = new SkyState { LifeScale = 1f, Visibility = 1f, SunHue = Color.white, SunLevel = 1f, CloudTop = 1f };
            try { if (scene.WindManager != null) s.Wind = scene.WindManager.WindVelocity; } catch {}
            try
            {
                var env = scene.Environment;
                if (env == null) return s;

                float weather = env.WeatherValue;
                if (Plugin.ContrailWeather.Value)
                    s.LifeScale = weather <= 0f ? 0.6f : Mathf.Lerp(0.6f, 1.2f, Mathf.Clamp01(weather));

                // Bad weather dims the trails.
                if (weather < 0f) s.Visibility = Mathf.Lerp(0.1f, 1f, Mathf.Clamp01(1f + weather));

                if (weather > 0f)
                {
                    try
                    {
                        // Coverage of -0.6 or less counts as clear, 0 or more as full cover.
                        float cover = Mathf.InverseLerp(-0.6f, 0f, env.CloudsCoverage);
                        s.CloudBottom = env.CloudBottomHeight;
                        // The top is kept at least 100 m above the bottom, so CloudLayer's
                        // smoothstep never divides by zero. The default CloudTop of 1 serves the
                        // same purpose.
                        s.CloudTop = Mathf.Max(env.CloudTopHeight, s.CloudBottom + 100f);
                        s.CloudHide = 0.9f * Mathf.Pow(cover, 1.2f);
                    }
                    catch { s.CloudHide = 0f; }
                }

                var light = env.Light;
                if (light != null)
                {
                    // Toward white: a plume reads by scattering in the airmass between it and the
                    // viewer, which is not something we can know here.
                    var colour = light.color;
                    float peak = Mathf.Max(colour.r, Mathf.Max(colour.g, colour.b));
                    if (peak > 0.01f)
                        s.SunHue = Color.Lerp(Color.white, new Color(colour.r / peak, colour.g / peak, colour.b / peak), 0.75f);
                    // Dimmer with the sun low or below the horizon, but never dark.
                    float above = -light.transform.forward.y;
                    s.SunLevel = Mathf.Lerp(0.6f, 1f, Smooth(-0.05f, 0.25f, above));
                }
            }
            catch {}
            return s;
        }

        private static float UpdateNight(FlightSceneScript scene)
        {
            float target = AirLights.NightTarget(scene);
            // The first call jumps straight to the target. After that night moves at most 1/3 per
            // unscaled second, so a full change takes 3 s whatever the time scale.
            _night = _night < 0f ? target : Mathf.MoveTowards(_night, target, Time.unscaledDeltaTime / 3f);
            return _night;
        }

        private static void Subscribe()
        {
            var origin = FloatingOriginScript.Instance;
            // Rebinds when the floating origin instance changes, unsubscribing from the old one.
            if (origin == _subscribed) return;
            try { if (_subscribed != null) _subscribed.Repositioned -= OnRepositioned; } catch {}
            _subscribed = origin;
            if (origin != null) origin.Repositioned += OnRepositioned;
        }

        /// <summary>The floating origin moved: the mesh moves with it.</summary>
        private static void OnRepositioned(object sender, FloatingOriginUpdatedEventArgs e)
        {
            // Keeps the mesh in place until the next draw, which rebuilds the vertices from the
            // new offset and resets the transform to identity.
            if (_go != null) _go.transform.position -= e.Delta;
        }

    #endregion

    #region Rendering resources

        private static bool Ensure()
        {
            if (_go != null && _renderer != null && _mesh != null && _material != null) return true;
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null;

            if (_material == null) _material = CreateMaterial();
            if (_material == null) return false;

            if (_mesh == null)
            {
                // 32-bit indices, since many trails with several engines can pass 65535 vertices.
                _mesh = new Mesh { name = "AirTraffic Contrails", indexFormat = IndexFormat.UInt32 };
                _mesh.MarkDynamic();   // vertices are updated every frame
            }

            _go = new GameObject("AirTraffic Contrails");
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = _go.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            _renderer.allowOcclusionWhenDynamic = false;
            _renderer.enabled = false;
            // A new renderer always gets its colour set on the next draw.
            _materialColor = new Color(-1f, 0f, 0f);
            return true;
        }

        /// <summary>
        /// A particle shader, set up to draw transparently. The URP Particles/Unlit is opaque unless it is
        /// explicitly given _Surface = 1, so that is set along with the blend; the legacy alpha-blended shader
        /// and Sprites/Default are the fallbacks.
        /// </summary>
        private static Material CreateMaterial()
        {
            Shader shader = null;
            foreach (var name in ShaderNames)
            {
                var s = Shader.Find(name);
                if (s != null && s.isSupported) { shader = s; break; }
            }
            if (shader == null)
            {
                Plugin.LogOnce("contrail-shader", "No usable particle shader found; contrails can't be drawn.");
                return null;
            }
            if (!_loggedShader) { _loggedShader = true; Plugin.Log.LogInfo($"Contrail shader: {shader.name}"); }

            if (_texture == null) _texture = TrailTexture();

            var m = new Material(shader) { name = "AirTraffic Contrails" };
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", _texture);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", _texture);

            // URP Particles/Unlit
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);     // transparent
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);         // alpha
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_SrcBlendAlpha")) m.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
            if (m.HasProperty("_DstBlendAlpha")) m.SetFloat("_DstBlendAlpha", (float)BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)CullMode.Off);
            if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0f);
            if (m.HasProperty("_FlipbookBlending")) m.SetFloat("_FlipbookBlending", 0f);
            if (m.HasProperty("_SoftParticlesEnabled")) m.SetFloat("_SoftParticlesEnabled", 0f);
            if (m.HasProperty("_CameraFadingEnabled")) m.SetFloat("_CameraFadingEnabled", 0f);
            if (m.HasProperty("_DistortionEnabled")) m.SetFloat("_DistortionEnabled", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            foreach (var kw in new[] {
                "_ALPHAPREMULTIPLY_ON", "_ALPHAMODULATE_ON", "_ALPHATEST_ON", "_FLIPBOOKBLENDING_ON",
                "_SOFTPARTICLES_ON", "_FADING_ON", "_DISTORTION_ON", "_COLOROVERLAY_ON", "_COLORCOLOR_ON",
                "_COLORADDSUBDIFF_ON", "_NORMALMAP", "_EMISSION" }) m.DisableKeyword(kw);

            // Legacy Alpha Blended
            m.SetOverrideTag("RenderType", "Transparent");

            // After the opaque world, just ahead of the transparent queue.
            m.renderQueue = 2995;          // after the opaque world, just ahead of the transparent queue
            m.enableInstancing = false;    // one mesh, one material: instancing has nothing to gain
            return m;
        }

        /// <summary>
        /// 64x32. U is along the trail, repeated; V across, clamped and transparent at both edges. A few sine
        /// harmonics along the length vary the density and the width, so the edges are ragged and uneven
        /// rather than two straight rules.
        /// </summary>
        private static Texture2D TrailTexture()
        {
            const int width = 64, height = 32;
            var t = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = "AirTraffic Contrail" };
            t.wrapModeU = TextureWrapMode.Repeat;
            t.wrapModeV = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;

            var pixels = new Color32[width * height];
            for (int x = 0; x < width; x++)
            {
                float along = (float)x / width * Mathf.PI * 2f;
                float f = 0.5f * Mathf.Sin(2f * along + 1.3f) + 0.3f * Mathf.Sin(5f * along + 0.4f) + 0.2f * Mathf.Sin(11f * along + 2.1f);
                float outline = 0.6f * Mathf.Sin(3f * along + 2.7f) + 0.4f * Mathf.Sin(7f * along + 0.9f);

                // f lies in -1..1, so the density scale runs from 1 down to 0.76 along the length.
                float half = 1f - 0.12f * (f + 1f);
                float softness = 1f + 0.12f * outline;
                for (int y = 0; y < height; y++)
                {
                    // Distance from the strip's centre line in -1..1, stretched by the ragged
                    // outline. Alpha is forced to 0 at the edges.
                    float v = ((y + 0.5f) / height - 0.5f) * 2f / softness;
                    float ramp = Mathf.Clamp01((1f - Mathf.Abs(v)) * 4f);
                    float a = Mathf.Exp(-v * v * 3.2f) * ramp * half;
                    pixels[y * width + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(a)));
                }
            }
            t.SetPixels32(pixels);
            // Builds the mipmaps and releases the CPU copy of the pixels.
            t.Apply(true, true);
            return t;
        }

    #endregion

    #region Small helpers

        /// <summary>Smoothstep from a to b.</summary>
        private static float Smooth(float a, float b, float x)
        {
            float t = (x - a) / (b - a);
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            return t * t * (3f - 2f * t);
        }

        private static byte ToByte(float v)
        {
            if (v <= 0f) return 0;
            if (v >= 1f) return 255;
            // Truncates, so only exactly 1 or more reaches 255.
            return (byte)(v * 255f);
        }

    #endregion

    #region Types

        private sealed class Trail
        {
            public UnityEngine.Object Owner;
            public Transform Frame;
            public PathFlyer Flyer;
            public EngineLayout Engines;
            public bool Attached;
            /// <summary>
            /// Number of valid samples, counted back from Newest.
            /// </summary>
            public int Count;
            public int NextIndex;
            public float NextSampleAt;
            public bool HasLast;
            public Sample Last;
            public bool LastStored;
            /// <summary>
            /// Bounds of the stored samples in absolute coordinates, before drift.
            /// </summary>
            public Vector3 Min;
            public Vector3 Max;
            public readonly Sample[] Ring = new Sample[Capacity];
            /// <summary>Ring index of the newest sample.</summary>
            public int Newest = -1;

            public bool Producing => Attached && Owner != null && Frame != null && Flyer != null;

            /// <summary>The k-th newest sample.</summary>
            public ref Sample Get(int k) => ref Ring[((Newest - k) % Capacity + Capacity) % Capacity];
        }

        private struct Point
        {
            public Vector3 Abs;
            public Vector3 Right;
            public float Age;
            public float U;
            public float Strength;
            public bool Start;
            /// <summary>
            /// Position relative to the floating origin after drift and sinking; the ribbons are
            /// built from this.
            /// </summary>
            public Vector3 Frame;
            public Vector3 Side;
            public float Half;
            public float Alpha;
            public float Scale;
        }

        private struct Sample
        {
            public Vector3 Position;
            public Vector3 Right;
            public float Time;
            public float U;
            public float Strength;
            public bool Break;
            public int Index;
        }

    #endregion
    }
}
