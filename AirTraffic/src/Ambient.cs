/*
 * Spawns and retires slow scenery aircraft around the player: at most one circling blimp and up to
 * a configured number of drifting hot-air balloons. Tick runs both each call, or despawns
 * everything when traffic isn't allowed or there is no scene or runway list. Models load
 * asynchronously through Models.Request, so a loading flag and counter keep requests from stacking
 * up while one is pending, and timers space out spawn attempts. Spawn points are chosen where the
 * camera can't see them. Fill reports whichever aircraft are still alive into a traffic list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight;
using BepInEx.Configuration;
using UnityEngine;

namespace AirTraffic
{
    /// <summary>Slow aircraft that aren't going anywhere in particular, to look at. There is
    /// never more than one blimp at a time: it circles somewhere out of the way on its own.</summary>
    internal static class Ambient
    {
        private static Airliner _blimp;
        /// <summary>
        /// True from a blimp model request until its callback runs, whatever the callback then
        /// receives.
        /// </summary>
        private static bool     _blimpLoading;
        /// <summary>
        /// Time.time before which no new blimp is attempted.
        /// </summary>
        private static float    _nextBlimp;

        // Hot-air balloons drift around at dawn and dusk.
        private static readonly List<(Airliner Actor, DriftFlyer Flyer)> Balloons =
            new List<(Airliner, DriftFlyer)>();
        private static float _nextBalloon;
        /// <summary>
        /// Balloon model requests still outstanding; they count towards the balloon limit.
        /// </summary>
        private static int   _balloonsLoading;

        public static int  BalloonCount => Balloons.Count;
        public static bool HasBlimp      => _blimp != null && !_blimp.Destroyed;

        /// <summary>
        /// Resetting both timers to zero lets the next Tick try a spawn straight away.
        /// </summary>
        public static void Clear()
        {
            DespawnAll();
            _nextBlimp = _nextBalloon = 0f;
        }

        public static void DespawnAll()
        {
            if (_blimp != null) _blimp.Despawn();
            _blimp = null;
            foreach (var b in Balloons) if (b.Actor != null) b.Actor.Despawn();
            Balloons.Clear();
        }

        // Dawn (5-9.5) and dusk (16-20) on the world's clock.
        public static bool BalloonHours(FlightSceneScript scene)
        {
            // Hour returns NaN when the time is unknown, and every comparison with NaN is false,
            // so there are no balloon hours then.
            float h = Hour(scene);
            return h >= 5f && h <= 9.5f || h >= 16f && h <= 20f;
        }

        // NaN when there's no scene or environment, or it doesn't report a time.
        public static float Hour(FlightSceneScript scene)
        {
            // Mathf.Repeat wraps the clock into 0..24, so 25.5 becomes 1.5.
            try
            { return scene?.Environment is { } e ? Mathf.Repeat(e.TimeOfDay, 24f) : float.NaN; }
            catch { return float.NaN; }
        }

        public static void Tick(MonoBehaviour host, Vector3 player, List<RunwayEnd> runways,
            List<(string Name, Vector3 Pos)> pois, bool allowed)
        {
            try
            {
                var scene = FlightSceneScript.Instance;
                // A missing runway list also despawns everything, since both tick methods use it
                // without a null check.
                if (!allowed || scene == null || runways == null) { DespawnAll(); return; }
                TickBlimp(host, player, runways, pois);
                TickBalloons(host, player, runways, scene);
            }
            catch (Exception e) { Plugin.LogOnce("ambient", "Ambient traffic failed: " + e); }
        }

        private static void TickBlimp(MonoBehaviour host, Vector3 player, List<RunwayEnd> runways,
            List<(string Name, Vector3 Pos)> pois)
        {
            if (!Plugin.BlimpEnabled.Value)
            {
                if (_blimp != null) _blimp.Despawn();
                _blimp = null;
                return;
            }
            // Destroyed behind our back: forget it.
            if (_blimp != null && (_blimp.Destroyed || _blimp == null)) _blimp = null;

            if (_blimp != null)
            {
                // Stays put so it circles where it's spotted. Despawns only once you've
                // flown far away from it and can no longer see it.
                if (Flat(_blimp.AbsolutePosition - player) > 40000f && !InView(_blimp.AbsolutePosition, 30000f))
                { _blimp.Despawn(); _blimp = null; _nextBlimp = Time.time + 30f; }
                return;
            }
            if (_blimpLoading || Time.time < _nextBlimp) return;

            // The timer is set before the search, so a try that finds no centre or no hidden start
            // point is retried after 20 s.
            _nextBlimp = Time.time + 20f;

            // Somewhere 3-20 km out there's something to look at (a POI or a runway threshold).
            List<Vector3> centres = pois.Select(p => p.Pos)
                .Concat(runways.Select(r => r.Threshold))
                .Where(p => Flat(p - player) > 3000f && Flat(p - player) < 20000f).ToList();
            if (centres.Count == 0) return;

            Vector3 centre = centres[UnityEngine.Random.Range(0, centres.Count)];
            float radius = UnityEngine.Random.Range(1600f, 2600f), groundMax = 0f;
            // Samples the ground every 30 degrees around the circle and keeps the highest point,
            // never below zero. With samples up to 150 m, the blimp flies at 450 to 570 m.
            for (int i = 0; i < 12; i++)
            {
                Vector2 dir = FlightPath.Dir(i * 30f);
                float? h = TerrainMap.Height(new Vector2(centre.x, centre.z) + dir * radius, runways);
                if (h != null) groundMax = Mathf.Max(groundMax, h.Value);
            }
            float height = Mathf.Max(groundMax, 0f) + UnityEngine.Random.Range(300f, 420f);
            bool clockwise = UnityEngine.Random.value < 0.5f;

            // A point on the circle to start from that isn't in view.
            float angle = -1f;
            // Up to 12 random start angles are tried. The first whose point at the chosen height
            // isn't in view within 8 km is kept; if none qualifies, this attempt ends.
            for (int i = 0; i < 12 && angle < 0f; i++)
            {
                float a = UnityEngine.Random.Range(0f, 360f);
                Vector2 p = new Vector2(centre.x, centre.z) + FlightPath.Dir(a) * radius;
                if (!InView(new Vector3(p.x, height, p.y), 8000f)) angle = a;
            }
            if (angle < 0f) return;

            _blimpLoading = true;
            // The callback may run later, using the captured centre, radius, height, direction and
            // angle. It checks the setting again because the blimp may have been switched off
            // during the load.
            Models.Request(host, "world:blimp", template =>
            {
                _blimpLoading = false;
                if (template == null || GameWorld.Instance == null || !Plugin.BlimpEnabled.Value) return;
                try
                {
                    var flyer = new LoopFlyer(new Vector2(centre.x, centre.z), radius, height,
                        UnityEngine.Random.Range(11f, 15f), clockwise, angle);
                    _blimp = Airliner.Create(template, flyer, "Blimp", true,
                        () => GlowMask.Flying, UnityEngine.Random.Range(0, int.MaxValue));
                    _blimp.Sound = EngineSound.Blimp;
                    Plugin.Verbose($"Blimp circling {centre.x:F0}, {centre.z:F0} ({radius:F0} m radius) at {height:F0} m.");
                }
                catch (Exception e) { Plugin.LogOnce("blimp", "Couldn't spawn the blimp: " + e); }
            });
        }

        // Only at dawn and dusk; out of those hours they go once out of sight.
        private static void TickBalloons(MonoBehaviour host, Vector3 player,
            List<RunwayEnd> runways, FlightSceneScript scene)
        {
            bool inHours = BalloonHours(scene);
            // Walks backwards so that RemoveAt doesn't skip the next entry.
            for (int i = Balloons.Count - 1; i >= 0; i--)
            {
                var a = Balloons[i].Actor;
                if (a == null || a.Destroyed) { Balloons.RemoveAt(i); continue; }
                float d = Flat(a.AbsolutePosition - player);
                // A balloon goes when balloons are disabled or it is over 20 km away. Outside
                // balloon hours it also goes once it isn't in view within 12 km.
                if (!Plugin.BalloonsEnabled.Value || d > 20000f
                    || (!inHours && !InView(a.AbsolutePosition, 12000f)))
                { a.Despawn(); Balloons.RemoveAt(i); }
            }
            if (!Plugin.BalloonsEnabled.Value || !inHours || Time.time < _nextBalloon) return;
            // Pending loads count against the limit. With a limit of 3, two live balloons and one
            // loading, nothing more is requested.
            if (Balloons.Count + _balloonsLoading >= Plugin.BalloonCount.Value) return;
            // A new balloon is tried at most every 4 s.
            _nextBalloon = Time.time + 4f;

            // A spot 2-8 km out (over land above 2 m, if one turns up), out of sight and
            // clear of the other balloons, some way above the ground.
            Vector3 at = Vector3.zero;
            bool ok = false;
            for (int i = 0; i < 12 && !ok; i++)
            {
                Vector2 dir = FlightPath.Dir(UnityEngine.Random.Range(0f, 360f));
                Vector2 p = new Vector2(player.x, player.z) + dir * UnityEngine.Random.Range(2000f, 8000f);
                float? h = TerrainMap.Height(p, runways);
                // The first 8 tries skip points where the height is unknown or 2 m or below. The
                // last 4 accept any point and treat unknown ground as 0.
                if (i < 8 && !(h > 2f)) continue;
                float ground = Mathf.Max(0f, h ?? 0f);
                at = new Vector3(p.x, ground + UnityEngine.Random.Range(250f, 700f), p.y);
                // The spot must be out of view within 5 km and at least 500 m horizontally from
                // every live balloon.
                ok = !InView(at, 5000f) && !Balloons.Any(b => b.Actor != null && Flat(b.Actor.AbsolutePosition - at) < 500f);
            }
            if (!ok) return;
            // The ground under the chosen spot gives the flyer its starting height above ground,
            // at.y minus groundY.
            float groundY = Mathf.Max(0f, TerrainMap.Height(new Vector2(at.x, at.z), runways) ?? 0f);

            _balloonsLoading++;
            Models.Request(host, "world:hot air balloon", template =>
            {
                _balloonsLoading--;
                if (template == null || GameWorld.Instance == null || !Plugin.BalloonsEnabled.Value) return;
                try
                {
                    // Starts drifting at 1.5 in a random horizontal direction.
                    var flyer = new DriftFlyer(at, at.y - groundY, groundY,
                        FlightPath.Dir(UnityEngine.Random.Range(0f, 360f)) * 1.5f, runways);
                    // The burner glow is always on; the balloon glow lights only while the flyer
                    // reports its burner on.
                    var actor = Airliner.Create(template, flyer, "Hot-air balloon", true,
                        () => GlowMask.Of(GlowKind.Burner) | (flyer.BurnerOn ? GlowMask.Of(GlowKind.BalloonGlow) : 0),
                        UnityEngine.Random.Range(0, int.MaxValue));
                    Balloons.Add((actor, flyer));
                }
                catch (Exception e) { Plugin.LogOnce("balloon", "Couldn't spawn a balloon: " + e); }
            });
        }

        // Adds the blimp and the balloons to a list of traffic.
        public static void Fill(List<(string Name, string Cat, Vector3 Pos, float Heading, float Alt, float Speed)> into)
        {
            if (_blimp != null && !_blimp.Destroyed)
            { var p = _blimp.AbsolutePosition; into.Add(("Blimp", "Blimp", p, _blimp.Heading, p.y, _blimp.Speed)); }
            // Balloon speed comes from the flyer, while the blimp's comes from its actor.
            foreach (var b in Balloons)
            {
                var a = b.Actor;
                if (a == null || a.Destroyed) continue;
                var p = a.AbsolutePosition;
                into.Add(("Hot-air balloon", "Balloon", p, a.Heading, p.y, b.Flyer.Speed));
            }
        }

        private static bool InView(Vector3 absolute, float within)
        {
            var cam = Camera.main;
            var gw = GameWorld.Instance;
            if (cam == null || gw == null) return false;
            // Converts the absolute position to scene coordinates by taking off the
            // floating-origin offset, which puts it in the same frame as the camera.
            Vector3 local = absolute - gw.FloatingOriginOffset;
            if ((local - cam.transform.position).magnitude > within) return false;
            Vector3 vp = cam.WorldToViewportPoint(local);
            // Counts as visible only in front of the camera and within 15% beyond each screen
            // edge. A point off to the side or behind is out of view even when close.
            return vp.z > 0f && vp.x > -0.15f && vp.x < 1.15f && vp.y > -0.15f && vp.y < 1.15f;
        }

        /// <summary>
        /// Horizontal distance, ignoring height.
        /// </summary>
        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
    }
}
