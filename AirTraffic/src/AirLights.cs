/*
 * Draws the emissive lights of registered aircraft each frame: nav lamps, strobes, beacons,
 * landing lights, cabin and cockpit glow, burners and balloon envelopes. Each owner registers a
 * transform, a layout of light points and optional callbacks through Add, and Remove or the
 * per-frame prune drops it. Draw walks every carrier, works out which lights are lit from a
 * per-aircraft phase clock, and fades each by night level, range, view angle and cloud cover.
 * Surviving points go as sized, coloured particles into a main glow batch, or into a separate
 * window batch for cabin and cockpit glows. Cabin window panes are drawn as meshes.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Flight;
using Valdaren.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace AirTraffic;

/// <summary>
/// The positional lights of the airliners we fly: nav lamps, strobes, beacons, landing light
/// and cabin glow, drawn as emissive <see cref="GlowBatch"/> particles plus cabin window panes.
/// Each airliner contributes the points its own <see cref="LightLayout"/> describes.
/// </summary>
internal static class AirLights
{
    /// <summary>
    /// The strobe double-flashes once per period: on for Flash seconds from the start of the cycle,
    /// then again from SecondFlash to SecondFlash + Flash, i.e. 0–0.075 s and 0.18–0.255 s of every
    /// 1.1 s.
    /// </summary>
    public const float StrobePeriod = 1.1f;
    // The shared anti-collision beat, exactly 60/min.
    public const float BeaconPeriod = 1.0f;
    public const float Flash = 0.075f;
    public const float SecondFlash = 0.18f;
    /// <summary>
    /// Fallback landing-light height used when the path has no profile.
    /// </summary>
    private const float LandingLightHeight = 915f;

    /// <summary>
    /// One entry per owner, because Add removes any earlier entry first.
    /// </summary>
    private static readonly List<Carrier> Carriers = new();
    private static GlowBatch _batch;
    private static GlowBatch _windowBatch;
    private static MaterialPropertyBlock _paneBlock;
    private static readonly int FaceColorId = Shader.PropertyToID("_FaceColor");
    private static readonly int OutlineColorId = Shader.PropertyToID("_OutlineColor");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    /// <summary>
    /// Starts at -1 as a "not yet set" mark, so the first UpdateNight snaps straight to the target
    /// instead of easing from zero; Night clamps the mark to 0 for readers.
    /// </summary>
    private static float _night = -1f;
    /// <summary>
    /// Cloud attenuation factor refreshed each frame, multiplied into every sprite and pane level.
    /// </summary>
    private static float _cloudDim = 1f;
    public static int Drawn { get; private set; }
    public static int PanesDrawn { get; private set; }
    public static int Count => Carriers.Count;
    public static float Night => Mathf.Max(0f, _night);
    public static bool BulbsOn => Night >= 0.5f;
    /// <summary>
    /// Reports "none" until the first Draw has created the main batch.
    /// </summary>
    public static string ShaderName => _batch?.ShaderName ?? "none";

    /// <summary>landing() decides whether the landing light burns; mask() masks off kinds for this flight.</summary>
    public static void Add(UnityEngine.Object owner, Transform frame, LightLayout layout, Func<bool> landing, Func<int> mask = null)
    {
        // Returns without registering anything if the owner, frame or layout is null, or the
        // layout has no points.
        if (owner == null || frame == null || layout == null || layout.Points.Count == 0) return;
        Remove(owner);  // refresh of this flight
        // The random phase, up to four strobe periods, keeps aircraft from flashing in lockstep.
        Carriers.Add(new Carrier
        {
            Owner = owner, Frame = frame, Layout = layout, Landing = landing,
            Mask = mask,
            Phase = UnityEngine.Random.value * StrobePeriod * 4f,
        });
    }

    public static void Remove(UnityEngine.Object owner)
    {
        // Walks backwards so RemoveAt does not skip the element that slides into the freed index;
        // ReferenceEquals matches even an owner Unity has already destroyed.
        for (var i = Carriers.Count - 1; i >= 0; i--)
            if (ReferenceEquals(Carriers[i].Owner, owner)) Carriers.RemoveAt(i);
    }

    /// <summary>Landing/takeoff lights on during the ground roll and below the profile's landing-light height over the nearer runway.</summary>
    public static bool LandingLightsOn(PathFlyer flyer)
    {
        // Overflights and flyers without a path never show landing lights.
        if (flyer == null || flyer.Path == null || flyer.Path.Overflight) return false;
        switch (flyer.Phase)
        {
            case PuppetPhase.TakeoffRoll:
            case PuppetPhase.Rollout: return true;
            case PuppetPhase.Done: return false;
        }
        var path = flyer.Path;
        // Height is measured against the departure ground only while a path that starts on the
        // ground is in its first half; otherwise it uses the arrival ground. Example: ground 100,
        // gear 3, y 900 gives 797 above ground, which is under 915, so the light is on.
        var ground = !path.OnGroundAtStart || flyer.Distance > path.Length * 0.5f
            ? path.GroundEndY : path.GroundStartY;
        var llh = path.Profile != null ? path.Profile.LandingLightHeight : LandingLightHeight;
        return flyer.Absolute.y - path.GearHeight - ground < llh;
    }

    /// <summary>Render-loop entry: draws all registered lights, hiding them if drawing fails.</summary>
    public static void Draw()
    {
        // Any exception is logged once under a fixed key and all lights are hidden, so a failing
        // frame leaves no stale sprites.
        try { DrawInternal(); }
        catch (Exception ex)
        {
            Plugin.LogOnce("lights-draw", $"Drawing airliner lights failed: {ex}");
            HideAll();
        }
    }

    // Daylight glow stops beyond this range from the camera.
    private const float DayRange = 12000f;
    /// <summary>
    /// Day glow is zero closer than DayNear and reaches full strength at DayFull.
    /// </summary>
    private const float DayNear = 1000f;
    private const float DayFull = 2000f;
    private const float DayPixels = 0.6f;
    private const float CabinRange = 3000f;
    private const float CabinFade = 2000f;
    private const float CabinPixels = 1.6f;
    private const float EnvelopeRange = 6000f;
    /// <summary>
    /// Burner day glow fades out by this range, well short of the night range.
    /// </summary>
    private const float BurnerDayRange = 4000f;
    private const float PaneGain = 1.4f;
    /// <summary>
    /// Panes start showing when a window spans 0.8 pixels and are at full strength from 2 pixels.
    /// </summary>
    private const float PanePixelsOff = 0.8f;
    private const float PanePixelsFull = 2f;
    private const float CabinHalo = 0.25f;
    private const float SoftGain = 0.4f;

    private static void DrawInternal()
    {
        // Prune entries whose owner/transform was destroyed without Remove() running.
        for (var i = Carriers.Count - 1; i >= 0; i--)
            if (Carriers[i].Owner == null || Carriers[i].Frame == null) Carriers.RemoveAt(i);

        var scene = FlightSceneScript.Instance;
        var camera = UnityEngine.Camera.main;
        if (scene != null) UpdateNight(scene);

        if (Carriers.Count == 0 || scene == null || camera == null)
        {
            Drawn = 0;
            PanesDrawn = 0;
            HideAll();
            return;
        }

        var night = Night;
        var day = Plugin.DayStrobes.Value;
        var dayK = 1f - night;
        // With no night, day strobes off and no burner on any aircraft, nothing can emit, so the
        // batches are hidden.
        if (night <= 0.001f && !day && !AnyDayGlow())
        {
            Drawn = 0;
            PanesDrawn = 0;
            HideAll();
            return;
        }

        if (_batch == null)
        {
            _batch = new GlowBatch("AirTraffic Lights", 10, () =>
                GlowTextures.Point("AirTraffic Glow", 14f, SoftGain, true));
        }
        // The cabin runs on a soft halo sprite.
        if (_windowBatch == null)
        {
            _windowBatch = new GlowBatch("AirTraffic Window Glows", 10, () =>
                GlowTextures.Soft("AirTraffic Soft Glow", true));
        }
        // Without a usable main batch nothing is drawn; the counters are zeroed and no batch is
        // hidden.
        if (!_batch.Ensure())
        {
            Drawn = 0;
            PanesDrawn = 0;
            return;
        }
        // If the window batch cannot be prepared, cabin and cockpit glows fall back into the main
        // buffer.
        var split = _windowBatch.Ensure();

        var capacity = 0;
        // Reserves one slot per layout point in total; the window batch gets the same count
        // because any point could be routed there.
        foreach (var c in Carriers) capacity += c.Layout.Points.Count;
        _batch.Reserve(capacity);
        if (split) _windowBatch.Reserve(capacity);

        _cloudDim = CloudLayer.DimFor(scene, camera);

        var cam = camera.transform;
        var camPos = cam.position;
        var forward = cam.forward;
        var tanHalf = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // Half-angle of the screen diagonal, widened by 8% plus 0.03 rad and capped at 1.55 rad.
        // Example: fov 60, aspect 16:9 gives atan(0.577 × 2.04) ≈ 0.867 rad, widened to about
        // 0.966 rad, so cullCos ≈ 0.57.
        var cullCos = Mathf.Cos(Mathf.Min(Mathf.Atan(tanHalf * Mathf.Sqrt(1f + camera.aspect * camera.aspect)) * 1.08f + 0.03f, 1.55f));
        // Multiplied by distance, this gives the world size of one pixel. Example: fov 60 and 1080
        // px give about 0.00107, so one pixel spans roughly 1.07 units at 1000 units.
        var pixelsPerUnit = 2f * tanHalf / Mathf.Max(1, camera.pixelHeight);
        var maxLightUnits = Plugin.MaxLightDistanceKm.Value * 1000f;
        var dayMax = Mathf.Min(maxLightUnits, DayRange);
        var farLimit = camera.farClipPlane * 0.9f;
        var sizePx = Plugin.LightSizePx.Value;
        var time = Time.time;
        // Sprites run 20% brighter in full day, easing to the plain setting at night.
        var brightness = Plugin.LightBrightness.Value * Mathf.Lerp(1.2f, 1f, night);
        var cabin = Plugin.CabinLights.Value && night > 0.001f;
        // Dividing by brightness offsets the brightness tint applied at Submit, so cabin glow
        // follows its own setting; the 0.05 floor avoids dividing by zero.
        var cabinGain = Plugin.CabinBrightness.Value / Mathf.Max(0.05f, brightness);
        var beaconGain = 1f / Mathf.Max(0.05f, brightness) * 1.5f;

        var points = _batch.Buffer;
        var windows = split ? _windowBatch.Buffer : points;
        var n = 0;
        var nw = 0;
        var drawn = 0;
        foreach (var car in Carriers)
        {
            var t = car.Frame;
            var right = t.right;
            var up = t.up;
            var fwd = t.forward;
            // Cabin and cockpit glow only within range of the camera.
            var inside = cabin && (t.position - camPos).sqrMagnitude < 6200f * 6200f;
            var clock = time + car.Phase;
            var stroboT = clock % StrobePeriod;
            // `on` covers both strobe flashes, while `tail` is only the first flash. The two
            // beacons share a one-second beat half a period apart: top at 0–0.12 s, bottom at
            // 0.5–0.62 s.
            var on = stroboT < Flash || (stroboT >= SecondFlash && stroboT < SecondFlash + Flash);
            var tail = stroboT < Flash;
            var beacon = clock % BeaconPeriod;
            var topBeaconOn = beacon < 0.12f;
            var bottomBeaconOn = beacon >= 0.5f && beacon < 0.62f;
            var landing = false;
            // A throwing callback counts as false (landing) or as all kinds enabled (mask -1), so
            // one bad flight does not stop the frame.
            try { landing = car.Landing != null && car.Landing(); }
            catch { }
            var mask = -1;
            try { if (car.Mask != null) mask = car.Mask(); }
            catch { }

            // A mask of 0 hides the whole carrier, panes included; -1 means every kind is allowed.
            if (mask != 0)
            {
            // The on-screen size of one window decides how strongly the panes show.
            var paneK = 0f;
            var panes = car.Layout.Panes;
            // The cabin bit gates the window panes.
            if (inside && panes != null && (mask & (1 << (int)GlowKind.Cabin)) != 0)
            {
                var toWin = Vector3.Distance(t.position, camPos);
                // Window size in pixels. Example: WindowSize 0.3 at 200 units with 0.00107 per
                // unit gives about 1.4 px, so Smooth gives paneK ≈ 0.5.
                var pxWin = panes.WindowSize / Mathf.Max(1e-5f, toWin * pixelsPerUnit);
                paneK = Smooth(PanePixelsOff, PanePixelsFull, pxWin);
                if (paneK > 0.002f) drawn += DrawPanes(t, panes, paneK * night * _cloudDim, camera, camPos);
            }
            foreach (var pt in car.Layout.Points)
            {
                // Kinds masked off for this flight.
                if (mask != -1 && (mask & (1 << (int)pt.Kind)) == 0) continue;
                float intensity;
                float dayWeight;
                float pixels;
                float size;
                bool windowLike = false;
                float windowMax = CabinRange;
                Color c;
                switch (pt.Kind)
                {
                    // Nav lamps carry no day glow; by day the strobes do the work.
                    case GlowKind.NavRed: intensity = 0.85f; dayWeight = 0f; pixels = 1.0f; size = 0.9f; c = new Color(1, 0.07f, 0.04f); break;
                    case GlowKind.NavGreen: intensity = 0.85f; dayWeight = 0f; pixels = 1.0f; size = 0.9f; c = new Color(0.1f, 1f, 0.35f); break;
                    case GlowKind.TailNav: intensity = 0.5f; dayWeight = 0f; pixels = 0.8f; size = 0.7f; c = new Color(1, 0.97f, 0.9f); break;
                    case GlowKind.Strobe:
                        if (!on) continue;
                        intensity = 1f; dayWeight = 0.5f; pixels = 1.7f; size = 2f; c = new Color(0.92f, 0.96f, 1f);
                        break;
                    case GlowKind.TailStrobe:
                        if (!tail) continue;
                        intensity = 1f; dayWeight = 0.45f; pixels = 1.5f; size = 1.8f; c = new Color(0.92f, 0.96f, 1f);
                        break;
                    case GlowKind.BeaconTop:
                        if (!topBeaconOn) continue;
                        intensity = 1f; dayWeight = 0f; pixels = 1.3f; size = 1.4f; c = new Color(1, 0.10f, 0.05f);
                        break;
                    case GlowKind.BeaconBottom:
                        if (!bottomBeaconOn) continue;
                        intensity = 1f; dayWeight = 0f; pixels = 1.3f; size = 1.4f; c = new Color(1, 0.10f, 0.05f);
                        break;
                    case GlowKind.Landing:
                        if (!landing) continue;
                        intensity = 1f; dayWeight = 0.35f; pixels = 2f; size = 2.5f; c = new Color(1, 0.95f, 0.85f);
                        break;
                    // Interior illumination, never by day.
                    case GlowKind.Cabin:
                        if (!inside) continue;
                        // As the panes appear, the cabin point sprite drops to a quarter-strength
                        // halo so the two do not add up too bright.
                        intensity = cabinGain * SoftGain * (panes != null ? Mathf.Lerp(1f, CabinHalo, paneK) : 1f);
                        dayWeight = 0f; pixels = 1f; size = pt.Size * 2.2f; c = CabinColor;
                        windowLike = true;
                        break;
                    case GlowKind.Cockpit:
                        if (!inside) continue;
                        intensity = cabinGain * 0.22f;
                        dayWeight = 0f; pixels = 1f; size = pt.Size * 1.8f; c = CockpitColor;
                        windowLike = true;
                        break;
                    // The burner flame flickers and keeps a day glow.
                    case GlowKind.Burner:
                        intensity = 1f * (0.75f + 0.25f * Mathf.PerlinNoise(clock * 9f, car.Phase));
                        dayWeight = 0.45f; pixels = 1.4f; size = pt.Size;
                        c = new Color(1f, 0.55f, 0.15f);
                        break;
                    // The envelope at night: softly lit from inside.
                    case GlowKind.Envelope:
                        intensity = 0.3f * beaconGain;
                        dayWeight = 0f; pixels = 1f; size = pt.Size;
                        c = new Color(1f, 0.93f, 0.8f);
                        windowLike = true;
                        windowMax = EnvelopeRange;
                        break;
                    case GlowKind.BalloonGlow:
                        intensity = 0.45f * beaconGain * (0.8f + 0.2f * Mathf.PerlinNoise(clock * 7f, car.Phase + 3f));
                        dayWeight = 0f; pixels = 1f; size = pt.Size;
                        c = new Color(1f, 0.6f, 0.25f);
                        windowLike = true;
                        windowMax = EnvelopeRange;
                        break;
                    default: continue;
                }

                // Burners keep their day weight even when day strobes are switched off; every
                // other kind loses it.
                if (!day && pt.Kind != GlowKind.Burner) dayWeight = 0f;
                var nightGlow = intensity * night;
                var dayGlow = dayWeight * dayK;
                // Skips lights that cannot reach visible brightness before any distance or
                // position work.
                if (nightGlow + dayGlow <= 0.001f) continue;

                var world = t.TransformPoint(pt.Local);
                var toLight = camPos - world;
                var dist = toLight.magnitude;
                // Lights practically at the camera are skipped; this also keeps the division below
                // away from zero.
                if (dist < 0.5f) continue;
                var dir = toLight / dist;
                // dir points from the light to the camera, so its negated dot with forward is the
                // cosine off the view axis; anything outside the widened frustum cone is culled.
                if (-Vector3.Dot(dir, forward) < cullCos) continue;

                // Window lights thin then vanish with range; exterior lights run to the far clip.
                if (windowLike)
                {
                    if (dist > windowMax) continue;
                    // Fades from full at two-thirds of windowMax to zero at windowMax, with an
                    // extra linear dimming of up to 45% toward the edge.
                    var w = Smooth(windowMax, windowMax * 0.66f, dist) * (1f - 0.45f * dist / windowMax);
                    nightGlow *= w;
                }
                else if (pt.Kind == GlowKind.Burner)
                {
                    nightGlow *= RangeFade(dist, maxLightUnits);
                    dayGlow *= RangeFade(dist, BurnerDayRange);
                }
                else
                {
                    nightGlow *= RangeFade(dist, maxLightUnits);
                    // Day glow wears thin well before the night cut.
                    dayGlow *= RangeFade(dist, dayMax) * Smooth(DayNear, DayFull, dist);
                }
                float combined = nightGlow + dayGlow;
                if (combined <= 0.002f) continue;
                // Bands and beams light only the aircraft side they look out of.
                switch (pt.Kind)
                {
                    // Red shows to the left of the aircraft: full at a right-dot of -0.05 or less,
                    // zero from 0.55. Example: at 0.25 it is at half strength. Green mirrors this
                    // on the right.
                    case GlowKind.NavRed: combined *= Smooth(0.55f, -0.05f, Vector3.Dot(dir, right)); break;
                    case GlowKind.NavGreen: combined *= Smooth(-0.55f, 0.05f, Vector3.Dot(dir, right)); break;
                    // The tail light is seen from behind: full at a forward-dot of -0.35 or less,
                    // gone from 0.25.
                    case GlowKind.TailNav: combined *= Smooth(0.25f, -0.35f, Vector3.Dot(dir, fwd)); break;
                    // The top beacon hides when seen from well below (up-dot -0.45 or less) and
                    // the bottom beacon when seen from well above.
                    case GlowKind.BeaconTop: combined *= Smooth(-0.45f, -0.1f, Vector3.Dot(dir, up)); break;
                    case GlowKind.BeaconBottom: combined *= Smooth(0.45f, 0.1f, Vector3.Dot(dir, up)); break;
                    case GlowKind.Landing:
                        var off = Vector3.Dot(dir, fwd);
                        // The landing light shows only from ahead: zero at a forward-dot of 0.2 or
                        // less, full from 0.85.
                        combined *= Smooth(0.2f, 0.85f, off);
                        // The beam grows toward the nose-on view.
                        pixels *= 0.6f + 0.6f * Mathf.Clamp01(off);
                        break;
                    case GlowKind.Cabin:
                    case GlowKind.Cockpit:
                        // Cabin and cockpit glows show only toward the side their window normal
                        // faces.
                        combined *= Smooth(-0.05f, 0.35f, Vector3.Dot(dir, t.TransformDirection(pt.Normal)));
                        break;
                }

                // Cloud dimming: radiance dims with cloud opacity.
                combined *= _cloudDim;
                if (combined <= 0.002f) continue;

                bool routed = split && (pt.Kind == GlowKind.Cabin || pt.Kind == GlowKind.Cockpit);
                var bufferSize = routed ? windows.Length : points.Length;
                var i = routed ? nw : n;
                // When the target buffer is full, further points are dropped for this frame.
                if ((routed ? nw : n) >= bufferSize) continue;

                float worldSize;
                Vector3 spot;
                if (windowLike)
                {
                    // The glow keeps a minimum on-screen size; a shrunk one gives up brightness instead.
                    worldSize = Mathf.Max(size, dist * pixelsPerUnit * CabinPixels);
                    var shrink = 2f * size / worldSize;
                    if (shrink < 1f)
                    {
                        // Too faint after shrinking to show at all.
                        if (combined * shrink * 255f < 1.5f) continue;
                        combined *= shrink;
                    }
                    // Lift the glow off the hull toward the camera.
                    var lift = Mathf.Min(0.3f * worldSize, 0.05f + 0.01f * dist);
                    spot = world + t.TransformDirection(pt.Normal) * 0.06f + dir * lift;
                    dist -= lift;
                    // After moving the sprite closer by `lift`, the size is scaled by the distance
                    // ratio so its on-screen size stays the same.
                    worldSize *= dist / (dist + lift);
                }
                else
                {
                    // By day the pixel size is capped at 1.2 and cut to 60%; at night the kind's
                    // full pixel size is used. Example: strobe 1.7 gives 0.72 by day and 1.7 by
                    // night, times the size setting.
                    var pixStrong = sizePx * Mathf.Lerp(Mathf.Min(pixels, 1.2f) * DayPixels, pixels, night);

                    // Past the far clip, pull the point in and keep its screen size.
                    if (dist > farLimit)
                    {
                        // Keeps the sprite inside the far clip plane while the distance-based size
                        // preserves its apparent pixel size.
                        dist = farLimit;
                        spot = camPos - dir * dist;
                        worldSize = dist * pixelsPerUnit * pixStrong;
                    }
                    else
                    {
                        // The physical-size floor applies only in proportion to night; by day the
                        // size is purely pixel-based.
                        worldSize = Mathf.Max(size * night, dist * pixelsPerUnit * pixStrong);
                        var lift = Mathf.Min(0.5f + worldSize * 0.6f, dist * 0.3f);
                        spot = world + dir * lift;
                        dist -= lift;
                        worldSize *= dist / (dist + lift);
                    }
                }

                var buffer = routed ? windows : points;
                ref var slot = ref buffer[i];
                slot.position = spot;
                slot.startSize = worldSize;
                // Colour bytes saturate at 255 once combined pushes a channel past 1.
                slot.startColor = new Color32(ToByte(c.r * combined), ToByte(c.g * combined), ToByte(c.b * combined), 255);
                if (routed) nw++; else n++;
            }
            }
        }

        // Drawn counts sprites in both buffers; PanesDrawn counts pane meshes.
        Drawn = n + nw;
        PanesDrawn = drawn;
        // One brightness knob scales both the sprites and the cabin glows.
        var white = new Color(brightness, brightness, brightness, 1f);
        if (n == 0) _batch.Hide();
        else _batch.Submit(n, white);

        // Cabin and cockpit windows ride their own batch with the halo sprite.
        if (split)
        {
            if (nw == 0) _windowBatch.Hide();
            else _windowBatch.Submit(nw, white);
        }
    }

    /// <summary>
    /// Standing glow for the cabin window panes: each pane mesh is drawn tinted with the
    /// cabin colour at the given level. Returns the number of panes drawn.
    /// </summary>
    private static int DrawPanes(Transform frame, CabinPanes panes, float level, UnityEngine.Camera camera, Vector3 cam)
    {
        // The level already carries paneK, night and cloud dimming; the result is scaled by the
        // cabin brightness setting and the pane gain.
        var color = PaneColor * (Plugin.CabinBrightness.Value * PaneGain * level);
        color.a = 1f;
        // Under 0.004 a channel would round to zero in 8-bit, so nothing is drawn.
        if (color.maxColorComponent < 0.004f) return 0;
        if (_paneBlock == null) _paneBlock = new MaterialPropertyBlock();
        var matrix = frame.localToWorldMatrix;
        var layer = frame.gameObject.layer;
        // Falls back to layer 0 when the camera's culling mask excludes the frame's layer, so the
        // panes still render for this camera.
        if ((camera.cullingMask & (1 << layer)) == 0) layer = 0;  // layer not rendered by this camera
        var drawn = 0;
        foreach (var pane in panes.Meshes)
        {
            if (pane.Mesh == null) continue;
            // Glyph panes keep their own material; plain panes use the shared quad material.
            var mat = pane.Glyph ? pane.Material : CabinPanes.QuadMaterial;
            if (mat == null) continue;
            // Skip panes facing away from the camera.
            if (pane.Normal != Vector3.zero)
            {
                var toCam = cam - frame.TransformPoint(pane.Centre);
                var off = Vector3.Dot(frame.TransformDirection(pane.Normal), toCam);
                // A pane is skipped when the camera sits more than about 8.6° behind its plane,
                // since the sine of that angle is 0.15. A zero normal means the pane is always
                // drawn.
                if (off < -0.15f * toCam.magnitude) continue;
            }
            // One property block is reused for every pane, so it is cleared before each new colour
            // is set.
            _paneBlock.Clear();
            if (pane.Glyph) { _paneBlock.SetColor(FaceColorId, color); _paneBlock.SetColor(OutlineColorId, color); }
            else _paneBlock.SetColor(BaseColorId, color);
            // Draws for this camera only, with no shadows, probes or lighting.
            Graphics.DrawMesh(pane.Mesh, matrix, mat, layer, camera, 0, _paneBlock,
                ShadowCastingMode.Off, false, null, LightProbeUsage.Off, null);
            drawn++;
        }
        return drawn;
    }

    private static void HideAll()
    {
        _batch?.Hide();
        _windowBatch?.Hide();
    }

    private static readonly Color CabinColor = new Color(1f, 0.72f, 0.42f);
    private static readonly Color PaneColor = new Color(1f, 0.8f, 0.55f);
    private static readonly Color CockpitColor = new Color(1f, 0.86f, 0.7f);

    /// <summary>Fades out over the last quarter of the range, zero beyond it.</summary>
    private static float RangeFade(float d, float max)
        => d <= max ? Smooth(max, max * 0.75f, d) * (1f - 0.3f * d / max) : 0f;

    /// <summary>Eases the night level toward its target over about three seconds.</summary>
    private static void UpdateNight(FlightSceneScript scene)
    {
        var target = NightTarget(scene);
        // MoveTowards at one third per unscaled second covers the full 0–1 swing in three seconds,
        // even when the game is paused or time-scaled.
        _night = _night < 0f ? target
            : Mathf.MoveTowards(_night, target, Time.unscaledDeltaTime / 3f);
    }

    /// <summary>Night level 0–1 for the scene's environment.</summary>
    public static float NightTarget(FlightSceneScript scene)
        => NightLight.Target(scene?.Environment, 0.04f, 0.06f);

    /// <summary>Drop the lights (scene change / mod dispose).</summary>
    public static void Hide() => HideAll();

    private static bool AnyDayGlow()
    {
        // Burners are the only kind that may glow by day without the day-strobe setting.
        foreach (var c in Carriers) if (c.Layout.HasBurner) return true;
        return false;
    }

    private static float Smooth(float a, float b, float x)
    {
        // Smoothstep over a to b; when a > b it falls instead of rising, which the fade calls use
        // to make values drop as x grows.
        var v = Mathf.Clamp01((x - a) / (b - a));
        return v * v * (3f - 2f * v);
    }

    private static byte ToByte(float v)
    {
        if (v <= 0f) return 0;
        if (v >= 1f) return 255;
        // Clamps to 0–255; values inside the range truncate rather than round.
        return (byte)(v * 255f);
    }

    private class Carrier
    {
        public UnityEngine.Object Owner;
        public Transform Frame;
        public LightLayout Layout;
        public Func<bool> Landing;
        public Func<int> Mask;
        /// <summary>
        /// Seconds added to Time.time so each aircraft runs its own strobe and beacon clock.
        /// </summary>
        public float Phase;
    }
}
