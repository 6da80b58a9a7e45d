/*
 * Moves a fixed set of vehicles over a RoadGraph and turns those near the camera into particles.
 * Each car travels one edge at a time, from waypoint A to waypoint B at its segment's speed times
 * its own factor; when it passes B, Arrive asks NextWaypoint for the next waypoint and SetEdge
 * rebuilds the edge geometry, with Spawn used at the start and when no way on exists. Update steps
 * the cars, writes light particles into the caller's buffer and fills a BodyOutput with body
 * particles and shadow casters. All randomness comes from one xorshift state, so the same graph,
 * count and call order give the same traffic.
 */
using UnityEngine;

namespace NightTraffic
{
    /// <summary>
    /// The traffic itself: cars driving along the lane graph, each with its own position,
    /// speed and heading. Cars out of range are advanced in rotating slices; cars in range
    /// write their headlights and tail lights into the caller's particle buffer and, close
    /// by, their bodies into the body buffers.
    /// </summary>
    internal sealed class TrafficSim
    {
        /// <summary>Car bodies drawn by the world body path. Headlights/tail lights live in
        /// a separate buffer owned by the caller.</summary>
        public sealed class BodyOutput
        {
            /// <summary>
            /// One particle array per vehicle kind, indexed by Kind and left null here for the
            /// caller to supply; Counts holds how many entries of each were written, and a kind
            /// whose array is null or full gets no bodies.
            /// </summary>
            public readonly UnityEngine.ParticleSystem.Particle[][] Buffers = new UnityEngine.ParticleSystem.Particle[Shapes.KindCount][];
            public readonly int[] Counts = new int[Shapes.KindCount];
            public int ShadowCount;
            public const int MaxShadows = 64;
            public readonly ShadowCaster[] Shadows = new ShadowCaster[MaxShadows];
        }
        /// <summary>
        /// A body near enough to cast a shadow: its kind, its unlifted position and the same yaw
        /// and pitch as its body particle.
        /// </summary>
        public struct ShadowCaster
        {
            public int Kind;
            public Vector3 Position;
            public float Yaw;
            public float Pitch;
        }
        /// <summary>
        /// Per-call camera settings. Cars are culled when the cosine between CameraForward and the
        /// direction to the car is below CosCone, and MetresPerPixel times a car's distance gives
        /// the size of one pixel at the car.
        /// </summary>
        public struct View
        {
            public Vector3 Origin;          // scene -> world translation
            public Vector3 Camera;          // world space
            public Vector3 CameraForward;
            public float CosCone;
            public float MetresPerPixel;
            public float MaxDistance;
            public float NearFade;
            public float LightPixels;       // core size, pixels
            public bool DrawLights;
            public bool DrawBodies;
            public float BodyMaxDistance;
            public float BodyNearFade;
            public float ShadowDistance;
        }

        /// <summary>Cars out of range are advanced in this many slices, cycled by a frame counter.</summary>
        const int Slices = 8;
        /// <summary>
        /// HalfSpacing is half the sideways gap of a light pair; the heights are added above the
        /// lane point for headlights and tail lights.
        /// </summary>
        const float FadeInSeconds = 2f, HalfSpacing = .75f, HeadHeight = .7f, TailHeight = .85f;

        private readonly RoadGraph _graph;

        /// <summary>
        /// A vehicle on the edge from waypoint A to B: T is the distance covered along it, Len its
        /// length, PA its start and Dir its unit direction; RevA and RevB say which way each
        /// waypoint is passed.
        /// </summary>
        struct Car
        {
            public int A, B;
            public float T, Len;
            public Vector3 PA, Dir;
            public float Speed, SpeedFactor, Tint, Fade, LastTime;
            public float Yaw, Pitch;
            public float HalfLength;
            public Color32 Paint;
            public byte Lane;
            public byte Kind;
            public bool RevA, RevB, InRange;
        }
        private Car[] _cars;
        private int _frame;
        /// <summary>
        /// Seed of the xorshift state; it must not be zero, since a zero state stays zero.
        /// </summary>
        private uint _rng = 0x9e3779b9u;
        public int Count => _cars?.Length ?? 0;
        public int InRange { get; private set; }
        public int Drawn { get;  private set; }
        public int BodiesDrawn { get; private set; }
        public RoadGraph Graph => _graph;
        public TrafficSim(RoadGraph graph, int count) : this(graph, count, Time.time) { }
        public TrafficSim(RoadGraph graph, int count, float now)
        {
            _graph = graph;
            _cars = new Car[Mathf.Max(0, count)];
            for (int i = 0; i < _cars.Length; i++)
            {
                // SpeedFactor falls in [.88, 1.12) and Tint, which scales light brightness, in
                // [.75, 1.25).
                _cars[i].SpeedFactor = .88f + .24f * Rand();
                _cars[i].Tint = .75f + .5f * Rand();
                PickModel(ref _cars[i]);
                Spawn(ref _cars[i], now);
                // Spawn sets Fade to 0 for a fade-in; the first cars overwrite it so the traffic
                // shows at once, and InRange makes the first Update step every car.
                _cars[i].Fade = 1f;
                _cars[i].InRange = true;
            }
        }

        /// <summary>Advances the cars in range and one of Slices rotating groups of the rest, writes
        /// headlights and tail lights into buffer[start..] and returns the new end. Bodies go
        /// into the body buffers when they are drawn.</summary>
        public int Update(in View view, ParticleSystem.Particle[] buffer, BodyOutput bodies, int start = 0, bool appendBodies = false)
        {
            var cars = _cars;
            float now = Time.time;
            // phase runs 0 to 7 and round again; the mask only works because Slices is a power of
            // two.
            int phase = _frame++ & (Slices - 1);

            bool drawLights = view.DrawLights;
            bool drawBodies = view.DrawBodies && bodies != null;
            // Cars are stepped every frame within the farther of the light and body distances plus
            // 500; e.g. MaxDistance 2000 with bodies at 800 gives reach 2500.
            float reach = (drawLights ? view.MaxDistance : 0f);
            if (drawBodies && view.BodyMaxDistance > reach) reach = view.BodyMaxDistance;
            reach += 500f;
            float reachSq = reach * reach;
            float far = view.MaxDistance, fadeStart = far * .8f;
            float cx = view.Camera.x, cy = view.Camera.y, cz = view.Camera.z;
            float fx = view.CameraForward.x, fy = view.CameraForward.y, fz = view.CameraForward.z;
            float ox = view.Origin.x, oy = view.Origin.y, oz = view.Origin.z;
            int capacity = buffer.Length, n = Mathf.Clamp(start, 0, capacity);
            int inRange = 0, drawn = 0, bodyCount = 0;

            float bodyFar = view.BodyMaxDistance;
            float bodyFarStart = bodyFar * .85f;
            float shadowSq = view.ShadowDistance * view.ShadowDistance;
            // With appendBodies the counts from an earlier call are kept and this call writes
            // after them; otherwise the body lists start empty.
            if (drawBodies && !appendBodies)
            {
                for (int kind = 0; kind < Shapes.KindCount; kind++) bodies.Counts[kind] = 0;
                bodies.ShadowCount = 0;
            }

            for (int i = 0; i < cars.Length; i++)
            {
                ref var c = ref cars[i];
                // An out-of-range car is stepped only when its index masked by 7 equals phase,
                // i.e. every eighth frame, and its dt then spans all the time since its last step.
                if (!c.InRange && (i & (Slices - 1)) != phase) continue;
                float dt = now - c.LastTime;
                c.LastTime = now;
                // Capping dt at 1 limits the jump after a stall, and a negative dt would move the
                // car backwards; at 60 fps an out-of-range car's step of about .13 stays under the
                // cap.
                if (dt > 1f) dt = 1f; else if (dt < 0f) dt = 0f;
                c.T += c.Speed * dt;
                // the frame-hitch catch-up can pass a segment or two at once
                int guard = 0;
                while (c.T >= c.Len)
                {
                    c.T -= c.Len;
                    Arrive(ref c, now);
                    // The loop stops once the leftover fits the new edge, or after 24 edges so a
                    // run of .001-long edges cannot hold it; T is then clamped to the edge end.
                    if (c.T < c.Len || ++guard >= 24) break;
                }
                if (c.T > c.Len) c.T = c.Len;

                float wx = c.PA.x + c.Dir.x * c.T, wy = c.PA.y + c.Dir.y * c.T, wz = c.PA.z + c.Dir.z * c.T;
                float ltx = cx - wx, lty = cy - wy, ltz = cz - wz;
                float d2 = ltx * ltx + lty * lty + ltz * ltz;
                // Recomputed on every step, so a car that comes within reach returns to per-frame
                // stepping from its next slice visit.
                c.InRange = d2 < reachSq;
                if (!c.InRange) continue;

                inRange++;
                // Fade grows by dt over FadeInSeconds, so a respawned car is fully shown two
                // seconds of in-range stepping later.
                if (c.Fade < 1f) c.Fade = Mathf.Min(1f, c.Fade + dt / FadeInSeconds);
                float d = Mathf.Sqrt(d2);
                // Cars closer than 1 are skipped before dividing by d.
                if (d < 1f) continue;
                float inv = 1f / d;
                float tx = ltx * inv, ty = lty * inv, tz = ltz * inv;
                // t points from car to camera, so its negated dot with CameraForward is the cosine
                // of the car off the view axis; cars outside the cone get neither body nor lights.
                if (-(tx * fx + ty * fy + tz * fz) < view.CosCone) continue;

                if (drawBodies && d < bodyFar)
                    DrawBody(ref c, bodies, view, wx, wy, wz, d, lty, tx, ty, tz, bodyFarStart, shadowSq, ref bodyCount);

                if (!drawLights || d >= far) continue;

                // near fade: lights close to the camera are hidden and fade in beyond;
                // the fade distance shrinks when the camera is far above the car
                float near = view.NearFade;
                if (near > 0f)
                {
                    float below = lty;
                    // Example: a camera 400 above the car scales the near fade by 1 - 250/650,
                    // about .62, and from 800 up it is 0, so nothing is hidden.
                    if (below > 150f) near *= Mathf.Clamp01(1f - (below - 150f) / 650f);
                    if (d < near)
                    {
                        // The inner 70% of the near distance is hidden and the outer 30% eases in
                        // by smoothstep; with near 100, d 85 gives u .5 and a factor of .5.
                        if (d < near * .7f) continue;
                        float u = (d - near * .7f) / (near * .3f);
                        near = u * u * (3f - 2f * u);
                    }
                    else near = 1f;
                }
                else near = 1f;
                // Linear far fade from 1 at 80% of MaxDistance to 0 at MaxDistance; the last
                // factor of glow dims lights further, down to .65 at the far edge.
                float far3 = d > fadeStart ? 1f - (d - fadeStart) / (far - fadeStart) : 1f;
                float glow = near * far3 * c.Fade * c.Tint * (1f - .35f * d / far);
                // n + 4 leaves room for the most a car can write, a headlight pair and a
                // tail-light pair.
                if (glow <= .01f || n + 4 > capacity) continue;

                // da is the size of a pixel at the car; halo is the light core in world units, at
                // least .6, and along moves the particle towards the camera by at most 30% of d.
                float da = d * view.MetresPerPixel;
                float halo = Mathf.Max(.6f, da * view.LightPixels);
                float along = Mathf.Min(2f + halo * 1.5f, d * .3f);
                float hx = wx + ox + tx * along;
                float hy = wy + oy + ty * along;
                float hz = wz + oz + tz * along;

                // how far the car faces the camera
                float fa = c.Dir.x * tx + c.Dir.y * ty + c.Dir.z * tz;
                // fa is positive when the car drives towards the camera; toward goes from 0 at fa
                // -.25 to 1 at .25, and between them both head and tail lights are written,
                // weighted by toward and 1 - toward.
                float toward = Smooth(-.25f, .25f, fa);
                // horizontal perpendicular to the travel: the spacing of a light pair
                float qx = c.Dir.x, qy = c.Dir.y, qz = c.Dir.z;
                // (z, -x) is the travel direction turned a quarter turn in the horizontal plane; a
                // vertical Dir gives a length near 0 and is left unnormalised.
                float ipx = qz, ipz = -qx;
                float il = Mathf.Sqrt(ipx * ipx + ipz * ipz);
                if (il > .0001f) { ipx /= il; ipz /= il; }
                // When da is under .9 each light is written as two particles HalfSpacing either
                // side of the centre line; otherwise as one particle with em 1.5.
                bool lone = da < .9f;
                float em = lone ? 1f : 1.5f;

                // head lights
                if (toward > .02f)
                {
                    float f = glow * toward * (.45f + .55f * Mathf.Max(fa, 0f)) * em;
                    var col = Rgb(1f * f, .94f * f, .82f * f);
                    float ux = hx + qx * c.HalfLength, uy = hy + qy * c.HalfLength + HeadHeight, uz = hz + qz * c.HalfLength;
                    if (lone) { Write(buffer, n++, ux + ipx * HalfSpacing, uy, uz + ipz * HalfSpacing, halo, col); Write(buffer, n++, ux - ipx * HalfSpacing, uy, uz - ipz * HalfSpacing, halo, col); }
                    else Write(buffer, n++, ux, uy, uz, halo, col);
                }
                if (toward < .98f)
                {
                    float f = glow * (1f - toward) * (.5f + .3f * Mathf.Max(-fa, 0f)) * em;
                    var col = Rgb(1f * f, .1f * f, .06f * f);
                    float ax = hx - qx * c.HalfLength, ay = hy - qy * c.HalfLength + TailHeight, az = hz - qz * c.HalfLength;
                    float tailSize = halo * .85f;
                    if (lone) { Write(buffer, n++, ax + ipx * HalfSpacing, ay, az + ipz * HalfSpacing, tailSize, col); Write(buffer, n++, ax - ipx * HalfSpacing, ay, az - ipz * HalfSpacing, tailSize, col); }
                    else Write(buffer, n++, ax, ay, az, tailSize, col);
                }
                // Counts cars that wrote lights; at least one of the two blocks always runs, since
                // toward cannot be both at most .02 and at least .98.
                drawn++;
            }
            InRange = inRange;
            Drawn = drawn;
            BodiesDrawn = bodyCount;
            // The new end of the buffer, to pass as start to a further call filling the same
            // buffer.
            return n;
        }

        // ------------------------------------------------------------------ bodies

        static void DrawBody(ref Car c, BodyOutput bodies, in View view, float px, float py, float pz, float d, float dy, float tx, float ty, float tz, float farStart, float shadowSq, ref int drawn)
        {
            float fade = 1f;
            float near = view.BodyNearFade;
            if (near > 0f)
            {
                // dy is the camera's height above the car; the body near fade shrinks above 60 and
                // is gone from 300 up.
                if (dy > 60f) near *= Mathf.Clamp01(1f - (dy - 60f) / 240f);
                if (d < near)
                {
                    float core = near * .75f;
                    // The inner 75% of the near distance is hidden and the rest eases in by
                    // smoothstep.
                    if (d <= core) return;
                    float u = (d - core) / (near - core);
                    fade = u * u * (3f - 2f * u);
                }
            }
            // Linear fade from 85% of BodyMaxDistance to 0 at it, negatives clamped to 0; the
            // car's own fade-in multiplies in after.
            if (d > farStart) { float f = 1f - (d - farStart) / (view.BodyMaxDistance - farStart); fade *= f > 0f ? f : 0f; }
            fade *= c.Fade;
            if (fade < .03f) return;

            int kind = c.Kind;
            var buf = bodies.Buffers[kind];
            int i = bodies.Counts[kind];
            // A null or full array drops the body without an error, and Counts only advances for
            // bodies actually written.
            if (buf == null || i >= buf.Length) return;
            bodies.Counts[kind] = i + 1;
            drawn++;

            // lifted clear of the ground and pulled towards the camera in proportion to
            // the distance, shrunk by the same ratio so its apparent size stays the same
            float lift = d * .003f;
            float scale = (d - lift) / d;
            var org = view.Origin;
            buf[i].position = new Vector3(px + org.x + tx * lift, py + org.y + .03f + ty * lift, pz + org.z + tz * lift);
            buf[i].rotation3D = new Vector3(c.Pitch, c.Yaw, 0f);
            float size = fade * scale;
            buf[i].startSize3D = new Vector3(size, size, size);
            buf[i].startColor = c.Paint;

            // Shadow casters need a distance under ShadowDistance, fade above .5 and a free slot
            // of the 64; they use the unlifted position.
            if (d * d < shadowSq && fade > .5f && bodies.ShadowCount < BodyOutput.MaxShadows)
                bodies.Shadows[bodies.ShadowCount++] = new ShadowCaster { Kind = kind, Position = new Vector3(px + org.x, py + org.y + .03f, pz + org.z), Yaw = c.Yaw, Pitch = c.Pitch };
        }

        /// <summary>Cars dominate; vans and trucks make a minority; buses are rare.
        /// Car, van and truck colours come from weighted popularity pools, buses are
        /// painted like buses.</summary>
        void PickModel(ref Car c)
        {
            // Kind shares: 77% car, 12% van, 8% truck, 3% bus.
            float k = Rand();
            if (k < .77f) c.Kind = Shapes.KindCar;
            else if (k < .89f) c.Kind = Shapes.KindVan;
            else if (k < .97f) c.Kind = Shapes.KindTruck;
            else c.Kind = Shapes.KindBus;
            // the offsets place what their slots hold off the body centre for lights and
            // tail lights: each is half the model's extent less a fixed margin, so the
            // lights are set in from the ends of the body on every model rather than
            // short-changing the long ones and running off the short ones
            c.HalfLength = Shapes.HalfLength[c.Kind] - .05f;
            switch (c.Kind)
            {
                case Shapes.KindCar: c.Paint = Pick(CarPaints, CarPaintWeights); break;
                case Shapes.KindBus: c.Paint = Pick(BusPaints, BusPaintWeights); break;
                default: c.Paint = Pick(WorkPaints, WorkPaintWeights); break;
            }
        }

        /// <summary>
        /// Weighted pick: with CarPaintWeights, totalling 81, the first paint has odds 10/81.
        /// weights needs at least colors.Length entries, and the final return covers rounding at
        /// the top end.
        /// </summary>
        Color32 Pick(Color32[] colors, float[] weights)
        {
            float total = 0f;
            foreach (var wt in weights) total += wt;
            float r = Rand() * total;
            for (int i = 0; i < colors.Length; i++)
            {
                if (r < weights[i]) return colors[i];
                r -= weights[i];
            }
            return colors[colors.Length - 1];
        }

        // ------------------------------------------------------------------ light

        static void Write(ParticleSystem.Particle[] buffer, int i, float x, float y, float z, float size, Color32 color)
        {
            buffer[i].position = new Vector3(x, y, z);
            buffer[i].startSize = size;
            buffer[i].startColor = color;
        }

        static Color32 Rgb(float r, float g, float b) => new Color32(ToByte(r), ToByte(g), ToByte(b), 255);

        static byte ToByte(float v)
        {
            if (v <= 0f) return 0;
            if (v >= 1f) return 255;
            return (byte)(v * 255f);
        }

        /// <summary>
        /// Smoothstep of x between a and b; e.g. Smooth(-.25, .25, 0) is .5.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float t = (x - a) / (b - a);
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            return t * t * (3f - 2f * t);
        }

        private static readonly Color32[] CarPaints = { new Color32(236, 236, 234, 255), new Color32(225, 226, 228, 255), new Color32(242, 240, 232, 255), new Color32(30, 30, 32, 255), new Color32(18, 18, 20, 255), new Color32(128, 130, 134, 255), new Color32(92, 94, 98, 255), new Color32(170, 172, 176, 255), new Color32(190, 192, 195, 255), new Color32(32, 58, 112, 255), new Color32(60, 98, 160, 255), new Color32(150, 24, 26, 255), new Color32(185, 40, 34, 255), new Color32(40, 70, 48, 255), new Color32(170, 150, 112, 255), new Color32(96, 60, 40, 255), new Color32(210, 170, 40, 255) };
        // popularity weights, with a long tail of individual shades
        private static readonly float[] CarPaintWeights = { 10, 8, 4, 8, 5, 7, 6, 7, 6, 4, 3, 4, 3, 2, 2, 1, 1 };
        // semis and vans in white, grey and occasional fleet colours
        private static readonly Color32[] WorkPaints = { new Color32(240, 240, 238, 255), new Color32(236, 236, 234, 255), new Color32(200, 202, 205, 255), new Color32(40, 60, 120, 255), new Color32(170, 30, 30, 255), new Color32(220, 180, 40, 255), new Color32(40, 90, 60, 255) };
        private static readonly float[] WorkPaintWeights = { 10, 6, 4, 2, 2, 1, 1 };
        // buses, the classic liveries
        private static readonly Color32[] BusPaints = { new Color32(230, 230, 228, 255), new Color32(220, 180, 30, 255), new Color32(180, 35, 30, 255), new Color32(40, 80, 150, 255), new Color32(60, 130, 80, 255) };
        private static readonly float[] BusPaintWeights = { 3, 2, 2, 2, 1 };
        float Rand()
        {
            uint v = _rng;
            v ^= v << 13; v ^= v >> 17; v ^= v << 5;
            _rng = v;
            // The top 24 bits scaled by 2^-24 give a value in [0, 1).
            return (v >> 8) * (1f / 16777216f);
        }
        // ------------------------------------------------------------------ paths

        void Spawn(ref Car c, float now)
        {
            var g = _graph;
            // a start edge picked by the graph's cumulative spawn weights
            double pick = Rand() * g.SpawnTotal;
            int lo = 0, hi = g.SpawnCumulative.Length - 1;
            while (lo < hi) { int mid = (lo + hi) >> 1; if (g.SpawnCumulative[mid] < pick) lo = mid + 1; else hi = mid; }
            int edge = g.SpawnEdge[lo];
            // The edge runs from waypoint edge to its Next; on two-way segments half the cars take
            // it backwards.
            int start = g.Next[edge], seg = g.Seg[edge];
            bool reversed = !g.SegOneWay[seg] && Rand() < .5f;
            // Lane 1 is used by half the cars, and only where SegLane1 is above 0.
            c.Lane = (byte)(g.SegLane1[seg] > 0f && Rand() < .5f ? 1 : 0);
            if (reversed) { c.A = start; c.B = edge; } else { c.A = edge; c.B = start; }
            c.RevA = c.RevB = reversed;
            SetEdge(ref c);
            c.T = Rand() * c.Len;
            c.Speed = g.SegSpeed[seg] * c.SpeedFactor;
            c.Fade = 0f;
            c.LastTime = now;
        }

        void Arrive(ref Car c, float now)
        {
            int w = c.B;
            bool rev = c.RevB;
            // If neither direction has a way on, the car respawns at a new weighted start edge and
            // fades in again.
            if (!NextWaypoint(w, rev, c.Lane, out int next, out bool nextRev))
            {
                // reached a one-way end: turn around and head back down the segment
                rev = !rev;
                if (!NextWaypoint(w, rev, c.Lane, out next, out nextRev)) { Spawn(ref c, now); return; }
            }
            c.A = w; c.RevA = rev; c.B = next; c.RevB = nextRev;
            SetEdge(ref c);
            // The speed is that of the segment the new target waypoint lies on.
            c.Speed = _graph.SegSpeed[_graph.Seg[next]] * c.SpeedFactor;
        }

        /// <summary>With a continuation, the first matching connection is taken with its
        /// probability, otherwise the continuation; without one a connection is picked by
        /// weight, lane-matching ones first.</summary>
        bool NextWaypoint(int w, bool reversed, int lane, out int next, out bool nextReversed)
        {
            var g = _graph;
            // A continuation index below 0 means there is none in this direction.
            int cont = reversed ? g.Prev[w] : g.Next[w];
            int index = g.ConnStart[w], count = g.ConnCount[w];
            if (cont >= 0)
            {
                for (int i = index; i < index + count; i++)
                {
                    if (g.ConnForReverse[i] != reversed || (g.ConnLane[i] >= 0 && g.ConnLane[i] != lane)) continue;
                    // Only the first matching connection gets a roll: one with probability .3 is
                    // taken 30% of the time, otherwise the car continues; later connections are
                    // not tried here.
                    if (Rand() >= g.ConnProbability[i]) break;
                    next = g.ConnTarget[i];
                    nextReversed = g.ConnReversed[i];
                    return true;
                }
                next = cont;
                nextReversed = reversed;
                return true;
            }
            if (count > 0)
            {
                // Pass 0 counts only connections for this lane or any lane (negative ConnLane);
                // pass 1, reached when pass 0 finds none, drops the lane test. If every weight is
                // 0 or below, the first candidate is taken.
                for (int pass = 0; pass < 2; pass++)
                {
                    float total = 0f;
                    int candidates = 0, fallback = -1;
                    for (int i = index; i < index + count; i++)
                    {
                        if (g.ConnForReverse[i] != reversed) continue;
                        if (pass == 0 && g.ConnLane[i] >= 0 && g.ConnLane[i] != lane) continue;
                        total += Mathf.Max(0f, g.ConnProbability[i]);
                        candidates++;
                        if (fallback < 0) fallback = i;
                    }
                    if (candidates == 0) continue;
                    int chosen = fallback;
                    if (total > 0f)
                    {
                        float pick = Rand() * total;
                        for (int i = index; i < index + count; i++)
                        {
                            if (g.ConnForReverse[i] != reversed || (pass == 0 && g.ConnLane[i] >= 0 && g.ConnLane[i] != lane)) continue;
                            float weight = Mathf.Max(0f, g.ConnProbability[i]);
                            if (pick < weight) { chosen = i; break; }
                            pick -= weight;
                        }
                    }
                    next = g.ConnTarget[chosen];
                    nextReversed = g.ConnReversed[chosen];
                    return true;
                }
            }
            next = -1;
            nextReversed = reversed;
            return false;
        }

        void SetEdge(ref Car c)
        {
            // Both ends are taken through LanePosition with their own direction flag and the car's
            // lane.
            var a = _graph.LanePosition(c.A, c.RevA, c.Lane);
            var b = _graph.LanePosition(c.B, c.RevB, c.Lane);
            var d = b - a;
            float len = d.magnitude;
            c.PA = a;
            if (len > .001f)
            {
                d /= len;
                c.Dir = d;
                c.Len = len;
                // Yaw is 0 along +z and 90 along +x; pitch uses d.y clamped to ±.5, so at most 30
                // degrees, negative when climbing.
                c.Yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                c.Pitch = -Mathf.Asin(Mathf.Clamp(d.y, -.5f, .5f)) * Mathf.Rad2Deg;
                return;
            }
            else if (c.Dir.sqrMagnitude < .5f)
                c.Dir = Vector3.forward;
            c.Len = .001f;
        }
    }
}
