using System;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Environment;
using BepInEx.Logging;
using Valdaren.Shared;
using UnityEngine;

namespace SeaTraffic
{
    /// <summary>Every light of every ship and harbour in one draw call, plus two revolving beams for each
    /// lighthouse.
    ///
    /// GlowBatch draws each light with a radial-falloff texture, so the light appears to come from a point
    /// with nothing hard-edged in sight, and additive blend sums the overlaps.
    ///
    /// Sizes are angular, not metric: far away a lantern stays a small glowing speck.</summary>
    internal static class SeaLights
    {
        private static GlowBatch _batch;
        private static BeamBatch _beams;

        /// <summary>How far along a bearing a lighthouse beam's reach is traced.</summary>
        public const float BeamReach = 3000f;
        const float BeamLength = 2600f;              // rock to the far end of the light
        const float BeamTilt = -0.7f;                // degrees above the horizontal
        const float BeamSpread = 0.008f;             // half-width growth per metre of beam: diverging
        const float BeamStartHalfWidth = 0.8f;       // where the ribbon starts — no visible emitter cone
        const float FlashWidth = 3f;                 // degrees: how wide the flash is across the sweep
        const float FlashHeight = 8f;                // degrees: how tall it is above and below the beam
        // The beam's state for the frame, read from the weather before the particles are built.
        static bool _lanterns;
        static float _fog, _beamBrightness, _flashBrightness, _beamLength, _beamRange;

        // How long each bearing keeps the reach measured for it, and how many new measurements
        // a frame may take across all beacons — see ReachAt.
        const int ReachBins = 180;                   // one per 2 degrees
        /// <summary>
        /// The fractions must rise from 0 to 1; each is multiplied by the beam's length to place a
        /// station.
        /// </summary>
        static readonly float[] Along =              // even spacing looks gridded at long range
            { 0f, 0.004f, 0.012f, 0.025f, 0.045f, 0.075f, 0.12f, 0.18f, 0.26f, 0.36f, 0.48f, 0.62f, 0.78f, 0.9f, 1f };
        static readonly float[] Samples = new float[24];   // the stations plus the camera's crossing

        /// <summary>The reach along each bearing of each beacon, remembered across frames.
        ///
        /// Measuring walks the ground, so a bearing is measured at most once every 20 s, one bin every
        /// 2 degrees, and a frame takes at most eight new bearings (four when frames run slow).</summary>
        static readonly Dictionary<long, ReachTable> Reaches = new Dictionary<long, ReachTable>();
        static int _reachFrame = -1;
        static int _reachBudget;
        sealed class ReachTable
        {
            public readonly float[] Reach = new float[ReachBins], When = new float[ReachBins];
            public ReachTable()
            {
                // -1000 marks a bin never measured; Bin and ReachAt compare against this exact
                // value.
                for (int i = 0; i < ReachBins; i++) When[i] = -1000f;   // never measured
            }
        }

        /// <summary>The lights drawn this frame, shown by the tuning controls' status line.</summary>
        public static int Drawn { get; private set; }
        public static int ShipCount => Ships.Count;
        public static float Night => Math.Max(0f, _night);
        public static string ShaderName => _batch?.ShaderName ?? "none";

        /// <summary>A ship as the lighting sees it: its frame, its lights, and the moment its position
        /// was last seen, so its speed can be reconstructed when it has no ship component.</summary>
        class ShipLights
        {
            public Ship Ship;
            public Transform Frame;
            public List<LightPoint> Points;
            public bool Moored;
            public Vector3 LastPosition;
            public float Speed;
            /// <summary>Scales how far the ship's lights are drawn, from the ship's own light range.</summary>
            public float Range = 1f;
        }
        static readonly List<ShipLights> Ships = new List<ShipLights>();
        static float _night = -1f;                           // negative until first set
        static float _cloudDim = 1f;

        /// <summary>Clears scene state only — the batches survive for the next scene.</summary>
        public static void ClearScene()
        {
            // _night and _haze are not reset, so in the next scene they ease on from their last
            // values.
            Ships.Clear();
            Reaches.Clear();
            _batch?.Hide();
            _beams?.Hide();
            Drawn = 0;
            Beams = 0;
        }

        public static void Dispose()
        {
            _batch?.Dispose(); _batch = null;
            _beams?.Dispose(); _beams = null;
        }

        /// <summary>Lays out the lights of one ship. Called when a ship spawns; the layout cannot change
        /// while the ship exists.</summary>
        public static void AddShip(Ship ship)
        {
            if (ship == null) return;
            // Adding a ship again replaces its earlier layout.
            RemoveShip(ship);                       // never listed twice
            List<LightPoint> points;
            try { points = ShipLightLayout.Build(ship); }
            catch (Exception e) { Errors.Report("light-layout", "Couldn't lay out a ship's lights", e, LogLevel.Warning); return; }
            // A ship with no lights is not listed, so its speed is never tracked.
            if (points.Count == 0) return;
            // Range is floored at 0.05, so a ship's lights always reach at least 5% of the light
            // distance.
            Ships.Add(new ShipLights { Ship = ship, Frame = ship.transform, Points = points,
                                       Moored = ship.Docked, Range = Math.Max(0.05f, ship.LightRange) });
        }

        /// <summary>A vessel of the game's own that is not a Ship, handed over with its frame and its
        /// light points; its speed is read from how its frame moves.</summary>
        public static void AddGameShip(Transform frame, List<LightPoint> points)
        {
            if (frame == null || points == null || points.Count == 0) return;
            // Frames are compared with every entry, including those added through AddShip, so a
            // frame is listed once.
            foreach (var s in Ships) if (s.Frame == frame) return;   // an entry already carries its own lights
            // Moored is always true here, so deck lights use the brighter moored intensity.
            // LastPosition is seeded so the first speed reading is not measured from the origin.
            Ships.Add(new ShipLights { Frame = frame, Points = points, Moored = true,
                                       LastPosition = frame.position });
        }

        public static void RemoveShip(Ship ship)
        {
            // Walking backwards removes every entry for this ship without skipping any.
            for (int i = Ships.Count - 1; i >= 0; i--)
                if (ReferenceEquals(Ships[i].Ship, ship)) Ships.RemoveAt(i);
        }

        /// <summary>Draws this frame's lights.</summary>
        public static void Draw(bool shipLights, bool harbourLights)
        {
            try { DrawInternal(shipLights, harbourLights); }
            catch (Exception e) { Errors.Report("lights-draw", "Drawing sea lights failed", e, LogLevel.Warning); Hide(); }
        }

        public static void Hide()
        {
            Drawn = 0;
            Beams = 0;
            _batch?.Hide();
            _beams?.Hide();
        }

        // ---------- drawing ----------

        static void DrawInternal(bool shipLights, bool harbourLights)
        {
            // Drop entries whose frame or ship has been destroyed.
            for (int i = Ships.Count - 1; i >= 0; i--)
            {
                var s = Ships[i];
                bool gone = s.Frame == null ||
                            (s.Ship == null && !ReferenceEquals(s.Ship, null));   // recorded ship lost its component
                if (gone) Ships.RemoveAt(i);
            }

            var scene = FlightSceneScript.Instance;
            var cam = Camera.main;
            var world = GameWorld.Instance;
            if (scene == null || cam == null || world == null) { Hide(); return; }

            UpdateNight(scene);
            float night = Night;
            // Below this darkness everything is hidden, beams included.
            if (night <= 0.001f || (!shipLights && !harbourLights)) { Hide(); return; }

            _batch ??= new GlowBatch("SeaTraffic Lights", 10,
                () => GlowTextures.Point("SeaTraffic Glow", 14f, 0.4f, true));
            if (!_batch.Ensure()) { Drawn = 0; return; }

            int total = 0;
            if (shipLights) foreach (var s in Ships) total += s.Points.Count;
            if (harbourLights) foreach (var a in Harbours.Areas) total += a.LightCount;
            // The reserve counts every light before culling, so the loops' n >= buffer.Length
            // checks guard the rest.
            _batch.Reserve(total + 16);

            // Lights dim with the overcast around them.
            _cloudDim = CloudLayer.DimFor(scene, cam);

            // The engine builds its particles in world space, and so does this shader.
            Vector3 camPos = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            // This is the half-angle of the frustum's diagonal. For a 60° vertical FOV at 16:9,
            // tan 30° × √(1 + 3.16) ≈ 1.18, giving atan ≈ 0.87 rad.
            float viewHalfAngle = Mathf.Atan(Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f) *
                                         Mathf.Sqrt(1f + cam.aspect * cam.aspect));   // half-angle of the view cone
            // CosCone widens that half-angle by 8% plus 0.03 rad, capped at 1.55 rad so the cone
            // stays under 90° and its cosine stays positive. MetresPerPixel is the size of one
            // pixel at 1 m: at 60° FOV and 1080 px it is 0.00107, so 1.07 m per pixel at 1 km.
            var view = new View
            {
                Cam = camPos, Fwd = fwd,
                CosCone = Mathf.Cos(Mathf.Min(viewHalfAngle * 1.08f + 0.03f, 1.55f)),
                MetresPerPixel = 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, cam.pixelHeight),
                DrawLimit = cam.farClipPlane * 0.9f,
                Pixels = Plugin.LightSize.Value, MaxDistance = Plugin.LightDistanceKm.Value * 1000f,
                Right = cam.transform.right, Up = cam.transform.up,
                Near = cam.nearClipPlane,
                SeaY = SeaMap.SeaLevel - world.FloatingOriginOffset.y,
            };

            // The lighthouse beams belong to the harbour lights, so they are set up whether or not
            // ship lights are on.
            _lanterns = false;
            Beams = 0;
            if (harbourLights)
            {
                _beams ??= new BeamBatch();
                _lanterns = _beams.Ensure();
                if (_lanterns) { _beams.Begin(); UpdateBeamLook(scene, night); }
            }

            var buf = _batch.Buffer;
            int n = 0;
            if (shipLights) n = DrawShips(in view, buf, n);
            if (harbourLights) n = DrawHarbours(in view, buf, n, world.FloatingOriginOffset);

            // The beams are submitted with a range of at least BeamReach, or the far clip plane if
            // that is larger.
            if (_lanterns) _beams!.Submit(view.Cam, Math.Max(BeamReach, cam.farClipPlane));
            else _beams?.Hide();
            Drawn = n;

            if (n == 0) { _batch.Hide(); return; }
            // Brightness reaches the particles through the tint, so each light's own colour is
            // multiplied by it.
            float t = Plugin.LightBrightness.Value * night * _cloudDim;
            _batch.Submit(n, new Color(t, t, t, 1f));
        }

        // A vessel with no ship component still has a transform that moves, so its speed is the change
        // in its position over the frame time: no ticking, no state advanced here.
        static int DrawShips(in View view, ParticleSystem.Particle[] buffer, int n)
        {
            float dt = Math.Max(0.0001f, Time.deltaTime);
            foreach (var s in Ships)
            {
                var t = s.Frame;
                Vector3 here = t.position;
                float speed;
                if (s.Ship != null)
                {
                    if (s.Ship.Sinking) continue;                // a sinking ship goes dark
                    speed = s.Ship.Speed;
                }
                else
                {
                    // dt is floored so a zero frame time cannot divide by zero.
                    float reading = (here - s.LastPosition).magnitude / dt;   // a floating-origin shift reads as a jump
                    s.LastPosition = here;
                    // Readings over 200 keep the previous speed. LastPosition is still moved, so
                    // the next frame measures from the new place. Otherwise the speed moves 5% of
                    // the way to the reading each frame.
                    s.Speed = reading > 200f ? s.Speed : Mathf.Lerp(s.Speed, reading, 0.05f);
                    speed = s.Speed;
                }

                Vector3 castVec = here - view.Cam;
                float dist = castVec.magnitude;
                if (dist > view.MaxDistance * Mathf.Min(1f, s.Range) + 500f) continue;
                // Cheap cone pre-test for the whole ship; generous so side lights at oblique angles survive.
                float dot = Vector3.Dot(castVec, view.Fwd);
                // The 600 m slack in both terms keeps a ship whose centre lies just outside the
                // cone, but whose lights may be inside it.
                if (dist > 600f && dot <= view.CosCone * dist - 600f) continue;

                // Running lights mean way is on; the anchor light means it is not.
                bool mastheadsOn = speed >= 0.6f;

                var right = t.right;
                var fwd = t.forward;
                foreach (var p in s.Points)
                {
                    float intensity, scale, physical, rangeFactor;
                    Color color;
                    switch (p.Kind)
                    {
                        case LightKind.Masthead:
                            if (!mastheadsOn) continue;
                            intensity = 1f; scale = 1f; physical = 0.8f; rangeFactor = 1.0f; color = White;
                            break;
                        case LightKind.SidePort:
                            if (!mastheadsOn) continue;
                            intensity = 0.9f; scale = 0.95f; physical = 0.7f; rangeFactor = 1f; color = Red;
                            break;
                        case LightKind.SideStarboard:
                            if (!mastheadsOn) continue;
                            intensity = 0.9f; scale = 0.95f; physical = 0.7f; rangeFactor = 1f; color = Green;
                            break;
                        case LightKind.Stern:
                            if (!mastheadsOn) continue;
                            intensity = 0.7f; scale = 0.85f; physical = 0.6f; rangeFactor = 0.8f; color = White;
                            break;
                        case LightKind.Anchor:
                            if (mastheadsOn) continue;
                            intensity = 0.75f; scale = 0.9f; physical = 0.7f; rangeFactor = 0.9f; color = White;
                            break;
                        case LightKind.AllRound:
                            intensity = 0.8f; scale = 0.85f; physical = 0.4f; rangeFactor = 1f; color = White;
                            break;
                        case LightKind.Deck:
                            // Deck lights on a moored ship burn at 0.6 against 0.35 under way.
                            intensity = s.Moored ? 0.6f : 0.35f; scale = 0.7f; physical = 1.5f; rangeFactor = 0.3f; color = Warm;
                            break;
                        case LightKind.Accommodation:
                            intensity = 0.5f; scale = 0.7f; physical = 1f; rangeFactor = 0.6f; color = Window;
                            break;
                        case LightKind.Obstruction:
                            intensity = 0.8f; scale = 0.9f; physical = 0.8f; rangeFactor = 1f; color = Red;
                            break;
                        case LightKind.DeckEdge:
                            intensity = 0.3f; scale = 0.55f; physical = 0.5f; rangeFactor = 0.3f; color = DeckBlue;
                            break;
                        case LightKind.Flood:
                            intensity = 0.7f; scale = 1.1f; physical = 2.5f; rangeFactor = 0.6f; color = FloodWhite;
                            break;
                        default: continue;
                    }

                    var world = t.TransformPoint(p.Local);

                    // Within half a metre of the eye the light is skipped.
                    Vector3 toCam = view.Cam - world;
                    float dCam = toCam.magnitude;
                    // Closer than 0.5 m the direction to the camera would be unreliable.
                    if (dCam < 0.5f) continue;
                    Vector3 dir = toCam / dCam;

                    // Per-light test against the view cone.
                    if (-Vector3.Dot(dir, view.Fwd) < view.CosCone) continue;

                    // Direction rules: each side light fades on the side it is blind to, and the
                    // stern and masthead lights fade across their cut-off angles so nothing burns through a hull.
                    switch (p.Kind)
                    {
                        // dir points from the light to the camera. Masthead is full while dot(dir,
                        // fwd) ≥ -0.3 (within about 107° of the bow) and dark past -0.5 (120°).
                        case LightKind.Masthead: intensity *= Smooth(-0.5f, -0.3f, Vector3.Dot(dir, fwd)); break;
                        // Port is full once the camera is 0.1 onto the port side and dark from
                        // 0.08 starboard. The bow cut-off is the same as the masthead's.
                        case LightKind.SidePort: intensity *= Smooth(0.08f, -0.1f, Vector3.Dot(dir, right)) * Smooth(-0.5f, -0.3f, Vector3.Dot(dir, fwd)); break;
                        case LightKind.SideStarboard: intensity *= Smooth(-0.08f, 0.1f, Vector3.Dot(dir, right)) * Smooth(-0.5f, -0.3f, Vector3.Dot(dir, fwd)); break;
                        // Stern is dark within about 105° of the bow and full beyond about 117°,
                        // overlapping the masthead's fade band.
                        case LightKind.Stern: intensity *= Smooth(-0.26f, -0.46f, Vector3.Dot(dir, fwd)); break;
                    }
                    if (intensity <= 0.01f) continue;                    // heading the wrong way

                    // Once the buffer is full no more lights are written this frame; DrawHarbours
                    // checks too, before each light.
                    if (n >= buffer.Length) return n;
                    n = Emit(in view, buffer, n, world, dir, dCam, color, intensity, scale, physical, rangeFactor * s.Range);
                }
            }
            return n;
        }

        // Harbour lights are culled with their whole area first, then light by light.
        static int DrawHarbours(in View view, ParticleSystem.Particle[] buffer, int n, Vector3 offset)
        {
            float now = Time.time;
            foreach (var area in Harbours.Areas)
            {
                var lights = area.AllLights;
                if (lights.Count == 0) continue;
                // Harbour positions are stored without the floating-origin offset, so it is taken
                // off here.
                Vector3 toCentre = area.LightCentre - offset - view.Cam;
                float centreDist = toCentre.magnitude;
                if (centreDist - area.LightRadius > view.MaxDistance) continue;
                if (centreDist > area.LightRadius + 100f)
                {
                    // An area wholly outside the view cone, widened by the area's own angular radius, is skipped.
                    float halfAngle = Mathf.Acos(view.CosCone) + Mathf.Asin(Mathf.Clamp01((area.LightRadius + 100) / centreDist));
                    // The cone's half-angle is widened by the area's angular radius, asin((R +
                    // 100) / d). Once the sum reaches π the area is everywhere in view and the
                    // test is skipped.
                    if (halfAngle < Mathf.PI && Vector3.Dot(toCentre, view.Fwd) < Mathf.Cos(halfAngle) * centreDist) continue;
                }
                for (int i = 0; i < lights.Count; i++)
                {
                    var l = lights[i];
                    Vector3 world = l.Position - offset;

                    if (l.Kind == LightKind.Lighthouse)
                    {
                        if (n >= buffer.Length) return n;
                        n = Lighthouse(in view, buffer, n, world, l, now);
                        continue;
                    }
                    Vector3 toCam = view.Cam - world;
                    float dCam = toCam.magnitude;
                    if (dCam < 0.5f) continue;
                    Vector3 dir = toCam / dCam;
                    if (-Vector3.Dot(dir, view.Fwd) < view.CosCone) continue;
                    float intensity, scale, physical, rangeFactor;
                    Color color;
                    switch (l.Kind)
                    {
                        case LightKind.DockLamp:
                            intensity = 0.75f; scale = 0.85f; physical = 1.6f; rangeFactor = 0.8f; color = Sodium; break;
                        case LightKind.Flood:
                            intensity = 0.8f; scale = 1.1f; physical = 3f; rangeFactor = 0.8f; color = FloodWhite; break;
                        case LightKind.CraneRed:
                            intensity = 0.9f; scale = 1f; physical = 1.2f; rangeFactor = 1f; color = Red; break;
                        case LightKind.PierRed:
                        case LightKind.PierGreen:
                            // A pier light is lit only for the first 0.9 s of each period.
                            if (Mathf.Repeat(now + l.Phase, l.Period) > 0.9f) continue;   // quick flash
                            intensity = 1f; scale = 1.15f; physical = 1.2f; rangeFactor = 1f; color = l.Kind == LightKind.PierRed ? Red : Green; break;
                        default: continue;
                    }
                    if (n >= buffer.Length) return n;
                    n = Emit(in view, buffer, n, world, dir, dCam, color, intensity, scale, physical, rangeFactor);
                }
            }
            return n;
        }

        /// <summary>How many lighthouse beams were drawn this frame — the tuning status line reports it.</summary>
        public static int Beams { get; private set; }

        /// <summary>How hazy the air is right now, 0-1, eased the same way as the fog — see UpdateBeamLook.</summary>
        public static float Haze => Math.Max(0f, _haze);
        static float _haze = -1f;                            // negative until first set

        // How hazy the beam reads and how far it reaches. Fog, overcast and bad weather raise the haze,
        // which brightens the shafts; fog alone shortens them. Both ease rather than snap.
        static void UpdateBeamLook(FlightSceneScript scene, float night)
        {
            float fog = 0f, haze = 0f;
            try
            {
                if (scene.Environment is IEnvironment env)
                {
                    fog = Mathf.InverseLerp(0.03f, 0.40f, env.Fogginess);
                    float overcast = Mathf.InverseLerp(-0.5f, 0.3f, env.CloudsCoverage);
                    float weatherValue = env.WeatherValue;   // 0 clear, up to -0.6 rain, 1.0-2.0 storm
                    float storm = Mathf.Max(Mathf.InverseLerp(0f, -0.6f, weatherValue),
                                            Mathf.InverseLerp(1f, 2f, weatherValue));

                    haze = Mathf.Max(new[] { fog, 0.75f * overcast, 0.8f * storm });
                }
            }
            catch (Exception) { }            // the environment can lag the flight scene; the haze then eases to rest

            // Both the haze and the fog ease at this rate.
            float rate = Time.unscaledDeltaTime / 4f;        // a full swing takes four seconds
            // The first value is taken as it is; after that the haze eases on unscaled time, so it
            // keeps moving while game time is slowed or paused. _fog starts at 0 and always eases.
            _haze = _haze < 0f ? haze : Mathf.MoveTowards(_haze, haze, rate);
            // Fog eases on the same rate rather than snapping, so neither the particles nor the shafts step.
            _fog = Mathf.MoveTowards(_fog, fog, rate);
            // Haze scales the shafts from 0.3 in clear air to 1 at full haze.
            _beamBrightness = Plugin.LighthouseBeams.Value
                ? 0.6f * Plugin.BeamBrightness.Value * night * _cloudDim * (0.3f + 0.7f * _haze) : 0f;
            // The flash ignores haze and the beam setting. In the thickest fog the beam below
            // shrinks to 2600 × 0.55 = 1430 m and is drawn out to 6 km.
            _flashBrightness = 0.6f * Plugin.LightBrightness.Value * night * _cloudDim;
            // Fog shortens the beam rather than spreading it thinner.
            _beamLength = BeamLength * Mathf.Lerp(1f, 0.55f, _fog);
            // How far away a beam is still drawn: 16 km in clear air, 6 km in the thickest fog.
            _beamRange = Mathf.Lerp(16000f, 6000f, _fog);
        }

        /// <summary>A lighthouse: its lens as a point of light that flares as the sweep passes the
        /// camera, and two opposite beams revolving with the lens.</summary>
        static int Lighthouse(in View view, ParticleSystem.Particle[] buffer, int n, Vector3 lamp, HarbourLight light, float now)
        {
            // The sweep period is held to 10–20 s. Phase is added in degrees.
            float period = Mathf.Clamp(light.Period, 10f, 20f);
            float azimuth = Mathf.Repeat(now / period * 360f + light.Phase, 360f);

            // What the lens looks like from here: brightest when a beam points at the camera, both across
            // the sweep and above or below the beam.
            Vector3 toCam = view.Cam - lamp;
            float dCam = toCam.magnitude;
            if (dCam < 0.5f) return n;
            Vector3 dir = toCam / dCam;
            float toBearingCam = Mathf.Atan2(toCam.x, toCam.z) * Mathf.Rad2Deg;
            float sweep = Mathf.Abs(Mathf.DeltaAngle(azimuth, toBearingCam));
            // There are two opposite beams, so only the nearer one counts: a sweep of 170° becomes
            // 10°.
            sweep = Mathf.Min(sweep, 180f - sweep);
            float elevCam = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg - BeamTilt;
            // The Gaussian widths are FlashWidth (3°) and FlashHeight (8°). With the camera 3° off
            // the sweep the first factor is e^-0.5 ≈ 0.61. The 0.15 floor keeps some flare for a
            // camera well above or below the beam.
            float flash = Mathf.Exp(-0.5f * sweep * sweep / (FlashWidth * FlashWidth)) *
                          Mathf.Max(0.15f, Mathf.Exp(-0.5f * elevCam * elevCam / (FlashHeight * FlashHeight)));

            if (-Vector3.Dot(dir, view.Fwd) >= view.CosCone)
            {
                n = Emit(in view, buffer, n, lamp, dir, dCam, LighthouseWhite,
                         0.3f + 0.7f * flash, 0.85f + 0.4f * flash, 1.2f, 1f);
                // Flashes under 0.03 add no billboard.
                if (_lanterns && flash > 0.03f) Flash(in view, lamp, dir, dCam, flash);
            }

            // Beams: two, opposite each other, drawn only while the lamp stands above the sea.
            if (!_lanterns || _beamBrightness <= 0.0005f || dCam > _beamRange + BeamReach) return n;

            // The lamp must stand at least 4 m above the sea for beams to be drawn.
            if (lamp.y - view.SeaY < 4f) return n;
            // The beam is at full strength within 0.6 of the range and gone at range + BeamReach:
            // 9.6 km and 19 km in clear air.
            float fade = Smooth(_beamRange + BeamReach, _beamRange * 0.6f, dCam);
            for (int b = 0; b < 2; b++)
            {
                float az = azimuth + b * 180f;
                float bearing = az * Mathf.Deg2Rad, tilt = BeamTilt * Mathf.Deg2Rad;
                // BeamTilt is negative, so axis.y is negative and the beam descends towards the
                // sea. The bearing is measured from +z towards +x, the same way as the Atan2(x, z)
                // used for the camera.
                var axis = new Vector3(Mathf.Sin(bearing) * Mathf.Cos(tilt), Mathf.Sin(tilt), Mathf.Cos(bearing) * Mathf.Cos(tilt));

                // The beam ends where the land along its bearing stops it, or where it meets the sea.
                float reach = Mathf.Min(_beamLength, ReachAt(light, lamp, az, now));
                // This is the distance along the axis until the beam falls to 1 m above the sea.
                // With the lamp 30 m up and axis.y = sin(-0.7°) ≈ -0.0122, 29 / 0.0122 ≈ 2374 m.
                if (axis.y < 0f) reach = Mathf.Min(reach, ((lamp.y - view.SeaY - 1f) / -axis.y));
                // Reaches under 40 m are not drawn.
                if (reach < 40f) continue;
                Beam(in view, lamp, axis, reach, fade);
            }
            return n;
        }

        /// <summary>The revolving lantern: a bright billboard just in front of the lens as the sweep passes
        /// the camera, sized by its distance and the flash.</summary>
        static void Flash(in View view, Vector3 lamp, Vector3 dir, float d, float flash)
        {
            // Nothing past the light distance.
            float maxDist = view.MaxDistance;
            if (d > maxDist) return;
            float bright = _flashBrightness * flash * Smooth(maxDist, maxDist * 0.75f, d);
            if (bright <= 0.01f) return;

            // A lens beyond the draw limit is drawn on the ray at the limit. Otherwise the flash
            // sits up to 3 m, or 0.3 of the distance, in front of the lens.
            Vector3 centre = d > view.DrawLimit
                ? view.Cam - dir * view.DrawLimit
                : lamp + dir * Mathf.Min(3f, d * 0.3f);
            float camDistance = (view.Cam - centre).magnitude;
            // The half-size in metres comes from the on-screen pixel size at camDistance, grown with the
            // flash.
            float half = 0.5f * camDistance * view.MetresPerPixel * view.Pixels * (1.2f + 0.8f * flash);
            _beams.Billboard(centre, view.Right * half, view.Up * half, new Color(LighthouseWhite.r * bright, LighthouseWhite.g * bright, LighthouseWhite.b * bright, 1f));
        }

        /// <summary>One beam: a ribbon strip along the axis, facing the camera, widening with distance from
        /// the lens and fading towards its end.
        ///
        /// Each station is dimmed by how edge-on the ribbon is to the camera, brightened when the camera
        /// looks up the beam, and widened to a minimum on-screen width with its brightness dropped to
        /// match.</summary>
        static void Beam(in View view, Vector3 lamp, Vector3 axis, float end, float fade)
        {
            Vector3 toCam = view.Cam - lamp;
            // right is perpendicular to both the axis and the line to the camera, so the ribbon
            // faces the camera. Its length is |toCam|·sin of the angle between them.
            Vector3 right = Vector3.Cross(axis, toCam);
            float rightLen = right.magnitude;
            if (rightLen < 0.01f) return;             // beam points straight down the camera axis — nothing to light up
            right /= rightLen;
            // The ribbon's vertical drop across its half-width is halfWidth × horiz; the limit
            // below keeps that drop 0.3 m above the sea.
            float horiz = Mathf.Abs(right.y);           // how steeply the ribbon's width leans towards the sea

            // Stations along the beam, dense near the lens and sparser down its length.
            int count = 0;
            foreach (float f in Along) Samples[count++] = f * end;
            // Where the beam passes closest to the camera, add a station so the ribbon turns there smoothly.
            float camAlong = Vector3.Dot(toCam, axis);
            // Sorting keeps the stations in order along the axis, so the strip does not fold back
            // on itself. Along has 15 entries plus this one, within Samples' 24.
            if (camAlong > 0f && camAlong < end) { Samples[count++] = camAlong; Array.Sort(Samples, 0, count); }

            // The far end fades over its last fifth, at least 60 m.
            float fogDrop = Mathf.Max(60f, 0.2f * end);
            // Stations this near the eye fade out.
            float near = view.Near * 3f + 5f;

            _beams.BeginStrip();
            for (int i = 0; i < count; i++)
            {
                float f = Samples[i];
                Vector3 world = lamp + axis * f;
                Vector3 toEye = view.Cam - world;
                float dCam = toEye.magnitude;
                if (dCam < 0.01f) dCam = 0.01f;                          // sample behind/at the camera: no division

                float halfWidth = BeamStartHalfWidth + BeamSpread * f;   // diverging beam
                // No wider than the height above the sea allows, so the ribbon never dips into the water.
                if (horiz > 0.05f) halfWidth = Mathf.Min(halfWidth, Mathf.Max(0.3f, (world.y - view.SeaY - 0.3f) / horiz));
                // Widen to at least ~0.75 px at this camera distance, dimming to conserve the light.
                float pixelFloor = 0.75f * dCam * view.MetresPerPixel;
                float thinness = 1f;
                // Width × brightness stays constant, so a beam thinner than the floor is widened
                // and dimmed in the same proportion.
                if (halfWidth < pixelFloor) { thinness = halfWidth / pixelFloor; halfWidth = pixelFloor; }
                // t runs over BeamLength, not end, so a fog-shortened beam keeps the brightness it
                // would have at that distance. At f = 1300, t = 0.5 and 0.5^1.6 ≈ 0.33.
                float t = f / BeamLength;
                // Smooth with a > b gives a falling edge, which fades the last fogDrop metres of
                // the strip.
                float u = Mathf.Pow(Mathf.Clamp01(1f - t), 1.6f) * Smooth(end, end - fogDrop, f) * thinness;
                // Fades where the viewpoint is edge-on to the beam and brightens looking up it.
                float across = Mathf.Clamp01(rightLen / Mathf.Max(dCam, rightLen));
                // Looking straight up the beam (along = 1) multiplies the brightness by 2.5; along
                // is zero from the side or behind.
                float along = Mathf.Max(0f, Vector3.Dot(axis, toEye) / dCam);
                u *= Smooth(0.02f, 0.2f, across) * (1f + 1.5f * along * along * along * along);
                // Fades out as the strip nears the camera.
                u *= Smooth(near, near + 40f + 2f * halfWidth, dCam);
                float bright = _beamBrightness * fade * u;
                // Additive blend: RGB carries the brightness.
                _beams.StripPoint(world, right * halfWidth, new Color(
                    LighthouseWhite.r * bright, LighthouseWhite.g * bright, LighthouseWhite.b * bright, 1f));
            }
            Beams++;
        }

        // ---------- reach ----------

        // How far the beam along this bearing actually travels from the lens, traced against the shore.
        static float ReachAt(HarbourLight light, Vector3 lamp, float azimuth, float now)
        {
            // Measurements are spread over frames: each frame gets a fresh budget of new bearings.
            if (Time.frameCount != _reachFrame)
            {
                _reachFrame = Time.frameCount;
                // The budget is shared by all beacons in the frame and reset on the first ReachAt
                // call of each frame.
                _reachBudget = FrameBudget.Slow ? 4 : 8;
            }
            // The key comes from the position rounded to whole metres, before the floating-origin
            // offset is taken off, so an origin shift keeps the same table. x fills the high 32
            // bits, z (as uint) the low 32, and y is XORed in from bit 48.
            long key = ((long)Mathf.RoundToInt(light.Position.x) << 32)
                     ^ (uint)Mathf.RoundToInt(light.Position.z)
                     ^ ((long)Mathf.RoundToInt(light.Position.y) << 48);
            if (!Reaches.TryGetValue(key, out var table))
            {
                table = new ReachTable();
                Reaches[key] = table;
            }

            // The two bins either side of the bearing; the shorter reach wins.
            int bin = Mathf.FloorToInt(Mathf.Repeat(azimuth, 360f) / 2f) % ReachBins;
            // Bin i covers bearings [2i, 2i+2) and is measured at its centre. A bearing of 359.9°
            // gives bin 179, and "other" wraps to bin 0.
            int other = (bin + 1) % ReachBins;
            float near = Bin(table, bin, lamp, now), far = Bin(table, other, lamp, now);
            if (near >= 0 && far >= 0) return Mathf.Min(near, far);
            float best = float.MaxValue;
            if (near >= 0) best = near;
            if (far >= 0) best = Mathf.Min(best, far);
            // Not measured yet: fall back on the shortest reach measured within four bins either side.
            for (int off = 1; off <= 4; off++)
            {
                int below = (bin - off + ReachBins) % ReachBins, above = (other + off) % ReachBins;
                if (table.When[below] > -1000f) best = Mathf.Min(best, table.Reach[below]);
                if (table.When[above] > -1000f) best = Mathf.Min(best, table.Reach[above]);
            }
            // With no bin measured nearby this returns 0, so the caller's reach drops below 40 m
            // and the beam is skipped until a measurement arrives.
            return best < float.MaxValue ? best : 0f;
        }

        // The reach along one bearing, measured again at most every 20 s. With no budget left it returns
        // the stale value, or -1 if the bearing was never measured.
        static float Bin(ReachTable table, int i, Vector3 lamp, float now)
        {
            // When starts at -1000, so a bin never measured always fails this test. Throughout, a
            // When above -1000 means "measured at least once".
            if (now - table.When[i] < 20f) return table.Reach[i];
            // A stale reach is preferred to no reach. -1 tells ReachAt to look at the neighbouring
            // bins.
            if (_reachBudget <= 0) return table.When[i] > -1000f ? table.Reach[i] : -1f;
            _reachBudget--;

            float degrees = (i + 0.5f) * 2f;
            float bearing = degrees * Mathf.Deg2Rad, tilt = BeamTilt * Mathf.Deg2Rad;
            var axis = new Vector3(Mathf.Sin(bearing) * Mathf.Cos(tilt), Mathf.Sin(tilt), Mathf.Cos(bearing) * Mathf.Cos(tilt));
            float reach;
            try { reach = Shore.Reach(lamp, axis, BeamReach, 12f); }
            catch (Exception e) { Errors.Report("beam-reach", "Couldn't trace a lighthouse beam", e, LogLevel.Warning); reach = BeamReach; }
            table.Reach[i] = reach;
            table.When[i] = now;
            return reach;
        }

        // ---------- one light ----------

        /// <summary>Writes one light's particle and returns the next insert position. Lights beyond the draw
        /// limit are moved onto the ray at the limit with their angular size held; nearer ones are drawn at
        /// least at their physical size and moved a little towards the camera, shrunk to keep the same
        /// solid angle.</summary>
        static int Emit(in View view, ParticleSystem.Particle[] buffer, int n,
                        Vector3 world, Vector3 dir, float d, Color color,
                        float intensity, float scale, float physical, float rangeFactor)
        {
            float maxDist = view.MaxDistance * rangeFactor;
            if (d > maxDist) return n;       // too far for this light

            // Fade out smoothly over the last quarter of the range, and dim gently with distance.
            intensity *= Smooth(maxDist, maxDist * 0.75f, d) * (1f - 0.3f * d / maxDist);

            // At d = 0.875 of the range, Smooth gives 0.5 and the distance dimming 0.74, so
            // intensity × 0.37.
            if (intensity <= 0.01f) return n;

            float pixels = view.Pixels * scale;

            float size;
            Vector3 emitAt;
            if (d > view.DrawLimit)
            {
                // Stand the spot on the ray at the limit: its angular size is held.
                emitAt = view.Cam - dir * view.DrawLimit;
                // Beyond the limit the size grows with the limit, not the distance, so the spot
                // keeps the same pixel size as at the limit.
                size = view.DrawLimit * view.MetresPerPixel * pixels;
            }
            else
            {
                // Near lights are never drawn smaller than their physical size in metres.
                size = Mathf.Max(physical, d * view.MetresPerPixel * pixels);
                // Move towards the camera, never more than 0.3 of the way.
                float grow = Mathf.Min(0.5f + size * 0.6f, d * 0.3f);
                emitAt = world + dir * grow;
                // Shrinking by (d - grow) / d keeps the solid angle. For d = 10 and size 2: grow =
                // min(1.7, 3) = 1.7, and size becomes 2 × 8.3 / 10 = 1.66.
                size *= (d - grow) / d;                        // constant solid angle across the move
            }

            buffer[n].position = emitAt;
            buffer[n].startSize = size;
            buffer[n].startColor = Rgb(color, intensity);      // alpha is ignored by the additive material
            return n + 1;
        }

        static void UpdateNight(FlightSceneScript scene)
        {
            // How dark it is, eased so the lights come on and go out gradually.
            float target = Plugin.LightsInDaytime.Value
                ? 1f
                : NightLight.Target(scene.Environment, NightLight.FadeBefore, NightLight.FadeAfter);

            // The first value snaps; after that it eases.
            _night = _night < 0f ? target : NightLight.Ease(_night, target, 3f);
        }

        /// <summary>
        /// a and b must differ. With a &gt; b the step falls from 1 to 0.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float t = (x - a) / (b - a);
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            return t * t * (3f - 2f * t);
        }

        static Color32 Rgb(Color c, float k) =>
            new Color32(ToByte(c.r * k), ToByte(c.g * k), ToByte(c.b * k), 255);

        /// <summary>
        /// Values are clamped and then truncated, so intensities above 1 saturate.
        /// </summary>
        static byte ToByte(float v) => v <= 0f ? (byte)0 : v >= 1f ? (byte)255 : (byte)(v * 255f);

        static readonly Color White = new Color(1.0f, 0.97f, 0.90f);
        static readonly Color Red = new Color(1.0f, 0.08f, 0.05f);
        static readonly Color Green = new Color(0.10f, 1.0f, 0.35f);
        static readonly Color Warm = new Color(1.0f, 0.72f, 0.40f);      // deck working lights
        static readonly Color Window = new Color(1.0f, 0.82f, 0.55f);    // cabin windows
        static readonly Color DeckBlue = new Color(0.80f, 0.88f, 1.0f);  // safety edge strip: outlines only
        static readonly Color FloodWhite = new Color(1.0f, 0.92f, 0.75f); // floodlights
        static readonly Color Sodium = new Color(1.0f, 0.58f, 0.20f);    // onshore sodium lamps
        static readonly Color LighthouseWhite = new Color(1.0f, 0.95f, 0.80f);

        struct View
        {
            public Vector3 Cam;
            public Vector3 Fwd;
            public Vector3 Right;
            public Vector3 Up;
            public float CosCone;
            public float MetresPerPixel;
            public float DrawLimit;
            public float Pixels;
            public float MaxDistance;
            public float Near;
            public float SeaY;
        }
    }
}
