/*
 * Moves a ship by script instead of physics thrust: Pos, Heading and Speed on the sea plane are
 * the ship's real state, and the Rigidbody is only pushed to match them. Setup must run first,
 * since it stores the shape, base height, body, renderers and colliders that every later step
 * reads. Each physics step either sinks the ship, lets the fleet or pilot steer it, or leaves it
 * in place; it then adds wave heave, pitch and roll and moves the body. Each frame it samples wave
 * height, may fire missiles, and every half second switches visibility, shadows, colliders,
 * targeting and the wake. Hits lower health, set off an explosion at each lost quarter, and at
 * zero start a sink that ends by destroying the object.
 */
using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Combat;
using Assets.Scripts.Flight.Damage;
using Assets.Scripts.Flight.Explosions;
using BepInEx.Logging;
using Valdaren.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WaveHarmonic.Crest;

namespace SeaTraffic
{
    // A ship driven by scripted heading and speed rather than by physics thrust.
    internal class Ship : UnityEngine.MonoBehaviour, IDamageableObject
    {
        public Vector2 Offset;
        public float Cruise;            // m/s
        public float MaxSpeed;          // m/s
        public float Accel;             // m/s per second
        public float TurnRadius;        // meters
        public IShipPilot Pilot;        // null when the fleet drives this ship
        public float HideDistance;      // per-class override of Plugin.HideDistanceKm, meters
        public float ShadowRange;       // per-class override of Plugin.ShadowDistance, meters
        public float WakeRange = float.MaxValue; // per-class override of Plugin.WakeRange
        public float PlaneTrim = 3f;    // planing bow-up trim at top speed, degrees
        public float PlaneSpeed = 20f;  // m/s at which a boat is fully on plane
        public float ExtraRoll;         // per-class roll amplitude, degrees
        public float LightRange = 1f;   // per-class multiplier on the lamps
        public List<LightPoint> LightPlan;
        public string DisplayName { get; private set; }
        public ShipShape Shape { get; private set; }
        public Fleet Fleet { get; set; }

        public string Model { get; set; }

        // Tied to a quay until something needs it (attack / evacuate).
        public bool Docked { get; set; }
        /// <summary>
        /// Set only by Sink and never cleared; once true it stops steering, wave queries, weapons,
        /// targeting and the wake.
        /// </summary>
        public bool Sinking { get; private set; }

        /// <summary>
        /// Horizontal position in absolute coordinates: x maps to world x and y maps to world z.
        /// The floating-origin offset is subtracted only when writing the transform.
        /// </summary>
        public Vector2 Pos;
        /// <summary>
        /// Heading is in degrees, with 0 facing +z and 90 facing +x (see Forward); Steer keeps it
        /// in [0, 360). Speed is in m/s.
        /// </summary>
        public float Heading, Speed;

        /// <summary>
        /// Height of the hull origin above sea level, given by Setup and added into
        /// AbsolutePosition.
        /// </summary>
        private float _baseY;
        private WakeDriver _wake;

        // Everything rendered for this ship.
        private readonly List<Renderer> _renderers = new List<Renderer>();
        /// <summary>
        /// Only colliders that were enabled and not triggers at Setup; SetColliders switches these
        /// together.
        /// </summary>
        private readonly List<Collider> _colliders = new List<Collider>();
        // Renderers under a water input, kept forced off and out of the visibility switching.
        private readonly List<Renderer> _waterInputRenderers = new List<Renderer>();
        /// <summary>
        /// Last applied states, so UpdateLod only touches renderers and colliders when a state
        /// flips.
        /// </summary>
        private bool _visible = true;
        private bool _shadows = true;
        private bool _collide = true;

        public float Health => _health;
        public float MaxHealth => _maxHealth;
        /// <summary>
        /// Picks the planing-boat attitude model and full wave heave in UpdateAttitude; hulls of 80
        /// m or more use the damped displacement model.
        /// </summary>
        public bool Small => Shape.Length < 80f;

        /// <summary>
        /// Example: Heading 90 gives (1, 0), i.e. +x; Heading 180 gives (0, -1).
        /// </summary>
        public Vector2 Forward =>
            new Vector2(Mathf.Sin(Heading * Mathf.Deg2Rad), Mathf.Cos(Heading * Mathf.Deg2Rad));

        // FloatingOriginPosition of the hull.
        public Vector3 AbsolutePosition => new Vector3(Pos.x, SeaMap.SeaLevel + _baseY + _waveY - _sinkDepth, Pos.y);

        public int RendererCount => _renderers.Count;
        public int ColliderCount => _colliders.Count;

        /// <summary>
        /// Must be called before the first FixedUpdate and Place, since it fills _body, Shape and
        /// _baseY. Example of the health rule: a 100 m hull gets 6000 times Toughness; any hull
        /// under about 8.3 m gets the 500 floor.
        /// </summary>
        public void Setup(string displayName, ShipShape shape, float baseY, WakeDriver wake)
        {
            DisplayName = displayName;
            Shape = shape;
            _baseY = baseY;
            _wake = wake;
            _body = GetComponent<Rigidbody>();
            // Random offset in seconds on the sway clock, so ships do not pitch and roll in step.
            _phase = UnityEngine.Random.value * 100f;
            // First missile can come no sooner than 4 s and no later than 10 s after setup.
            _fireTimer = UnityEngine.Random.Range(4f, 10f);
            var particleRenderers = new HashSet<Renderer>(GetComponentsInChildren<ParticleSystemRenderer>(true));
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers are left out, so later visibility switching never turns them
                // on; particle renderers are left out so effects keep their own state.
                if (!r.enabled || particleRenderers.Contains(r))
                    continue;
                // Renderers under a water input would draw into the view, so they are forced off
                // and kept apart from _renderers.
                if (r.GetComponentInParent<LodInput>(true) != null)
                {
                    r.forceRenderingOff = true;
                    _waterInputRenderers.Add(r);
                }
                else
                {
                    _renderers.Add(r);
                }
            }
            _colliders.AddRange(GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger));
            // Off single-player, colliders start off, and UpdateLod keeps them off because
            // needsCollision is false there.
            if (!Plugin.IsSinglePlayer)
            {
                SetColliders(false);
            }
            _maxHealth = _health = Mathf.Max(500f, shape.Length * 60f) * Plugin.Toughness.Value;
        }

        // Places the ship at a position, heading and speed.
        public void Place(Vector2 position, float heading, float speed)
        {
            Pos = position;
            Heading = heading;
            Speed = speed;
            // The transform lives in the floating-origin frame, so the origin offset is subtracted
            // from the absolute position.
            var absolute = AbsolutePosition - GameWorld.Instance.FloatingOriginOffset;
            var rot = Quaternion.Euler(0f, heading, 0f);
            transform.SetPositionAndRotation(absolute, rot);
            // The body is set directly as well, so the next MovePosition does not sweep from its
            // old place.
            if (_body != null)
            {
                _body.position = absolute;
                _body.rotation = rot;
            }
        }

        /// <summary>
        /// Each registration made here is undone in OnDestroy.
        /// </summary>
        private void Start()
        {
            All.Add(this);
            if (FloatingOriginScript.Instance != null)
            {
                FloatingOriginScript.Instance.Repositioned += OnRepositioned;
            }
            UpdateTargeting();
            SeaLights.AddShip(this);
        }

        // Samples deck heights over a grid along and across the hull by casting
        // straight down onto the ship's own colliders.
        //
        // Colliders that are switched off are switched on and synced for the
        // probe, and switched back afterwards.
        public DeckProbe ProbeDecks(int along, int across)
        {
            var probe = default(DeckProbe);
            var mine = new List<(Collider c, Bounds b)>();
            // Off-state colliders cannot be hit by Raycast, so they are enabled for the probe.
            bool wasOff = !_collide;
            if (wasOff)
            {
                SetColliders(true);
                // Makes the freshly enabled colliders use the current transform before bounds are
                // read and rays cast.
                Physics.SyncTransforms();
            }
            try
            {
                foreach (var c in _colliders)
                {
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy)
                    {
                        // Bounds are read once per probe and reused for every grid cell.
                        mine.Add((c, c.bounds));
                    }
                }
                return ProbeDecks(along, across, probe, mine);
            }
            finally
            {
                // Restores the off state even when probing throws.
                if (wasOff)
                    SetColliders(false);
            }
        }
        /// <summary>
        /// Casts one ray per cell centre of an along by across grid. Example: along 4, SternZ -50,
        /// BowZ 50 gives rows at z = -37.5, -12.5, 12.5, 37.5. Each ray starts 30 m above TopY and
        /// reaches 30 m below BottomY. The cell keeps the highest hit in hull-local y, or NaN for
        /// no hit.
        /// </summary>
        private DeckProbe ProbeDecks(int along, int across, DeckProbe probe,
                                     List<(Collider c, Bounds b)> colliders)
        {
            var shape = Shape;
            var heights = new float[along * across];
            float down = shape.TopY - shape.BottomY + 60f;
            var all = new List<float>();
            for (int a = 0; a < along; a++)
            {
                float z = shape.SternZ + (a + 0.5f) / along * (shape.BowZ - shape.SternZ);
                for (int b = 0; b < across; b++)
                {
                    float x = -shape.Beam * 0.5f + (b + 0.5f) / across * shape.Beam;
                    var start = transform.TransformPoint(new Vector3(x, shape.TopY + 30f, z));
                    var ray = new Ray(start, -transform.up);
                    float best = float.NaN;
                    // Bounds rejection keeps the per-collider raycasts cheap.
                    foreach (var (c, bounds) in colliders)
                    {
                        // A coarse prefilter on world x/z with a 1 m margin; the Raycast itself
                        // decides the hit.
                        if (start.x < bounds.min.x - 1f || start.x > bounds.max.x + 1f ||
                            start.z < bounds.min.z - 1f || start.z > bounds.max.z + 1f)
                            continue;
                        if (!c.Raycast(ray, out var hit, down))
                            continue;
                        float y = transform.InverseTransformPoint(hit.point).y;
                        if (float.IsNaN(best) || y > best)
                            best = y;
                    }
                    heights[a * across + b] = best;
                    // Hits at the keel don't count as deck.
                    if (!float.IsNaN(best) && best > shape.BottomY + 0.5f)
                        all.Add(best);
                }
            }
            // With fewer than six deck-height samples the default probe comes back, Ok false.
            if (all.Count < 6)
                return probe;
            all.Sort();
            probe.Ok = true;
            // DeckY is the 5th percentile, so a few low stray hits are ignored. Example: 40
            // samples picks index 2. TopY is the highest sample.
            probe.DeckY = all[Mathf.Clamp(Mathf.FloorToInt(all.Count * 0.05f), 0, all.Count - 1)];
            probe.TopY = all[all.Count - 1];

            // The superstructure is where the height rises more than 55% of the
            // way from the deck to the top.
            float threshold = probe.DeckY + 0.55f * (probe.TopY - probe.DeckY);
            // With under 2 m between deck and top there is no superstructure to find, and
            // HouseFound stays false.
            if (probe.TopY - probe.DeckY > 2f)
            {
                var hmin = new Vector2(float.MaxValue, float.MaxValue);
                var hmax = -hmin;
                // Half a cell's width and length, so the house box covers whole cells, not just
                // their centres.
                float halfA = shape.Beam / across * 0.5f;
                float halfL = (shape.BowZ - shape.SternZ) / along * 0.5f;
                for (int a = 0; a < along; a++)
                {
                    float z = shape.SternZ + (a + 0.5f) / along * (shape.BowZ - shape.SternZ);
                    for (int b = 0; b < across; b++)
                    {
                        float h = heights[a * across + b];
                        if (float.IsNaN(h) || h < threshold)
                            continue;
                        float x = -shape.Beam * 0.5f + (b + 0.5f) / across * shape.Beam;
                        hmin = Vector2.Min(hmin, new Vector2(x - halfA, z - halfL));
                        hmax = Vector2.Max(hmax, new Vector2(x + halfA, z + halfL));
                    }
                }
                // Holds only if at least one cell reached the threshold; otherwise hmin stays at
                // +MaxValue.
                if (hmin.x <= hmax.x)
                {
                    probe.HouseFound = true;
                    probe.HouseMin = hmin;
                    probe.HouseMax = hmax;
                    probe.HouseTop = probe.TopY;
                }
            }

            // Per row along the hull, the left and right extent of the deck near
            // deck height; rows narrower than a fifth of the beam count as none.
            probe.EdgeZ = new float[along];
            probe.EdgeLeft = new float[along];
            probe.EdgeRight = new float[along];
            for (int a = 0; a < along; a++)
            {
                probe.EdgeZ[a] = shape.SternZ + (a + 0.5f) / along * (shape.BowZ - shape.SternZ);
                float left = float.NaN, right = float.NaN;
                for (int b = 0; b < across; b++)
                {
                    float h = heights[a * across + b];
                    // Only cells within 2.5 m of DeckY count as deck for the edges.
                    if (float.IsNaN(h) || Mathf.Abs(h - probe.DeckY) > 2.5f)
                        continue;
                    float x = -shape.Beam * 0.5f + (b + 0.5f) / across * shape.Beam;
                    if (float.IsNaN(left) || x < left) left = x;
                    if (float.IsNaN(right) || x > right) right = x;
                }
                // Example: beam 20 m needs at least 4 m between left and right; a single matching
                // cell gives width 0 and is dropped to NaN.
                if (!float.IsNaN(left) && right - left < shape.Beam * 0.2f)
                    left = right = float.NaN;
                probe.EdgeLeft[a] = left;
                probe.EdgeRight[a] = right;
            }
            return probe;
        }

        /// <summary>
        /// _collide follows the request even when some colliders have been destroyed.
        /// </summary>
        private void SetColliders(bool on)
        {
            _collide = on;
            foreach (var c in _colliders)
            {
                if (c != null)
                    c.enabled = on;
            }
        }
        /// <summary>
        /// Wants a target only in single-player, while not sinking, and when either all boats are
        /// targetable or this is an attack squadron with hostile boats enabled. It is called from
        /// Start and each LOD pass, so a config change takes effect on the next pass. Unregister
        /// errors are swallowed so _target is still cleared.
        /// </summary>
        private void UpdateTargeting()
        {
            bool want = !Sinking && Plugin.IsSinglePlayer &&
                        (Plugin.Targetable.Value || (Fleet?.Kind == FleetKind.AttackSquadron && Plugin.HostileBoats.Value));
            if (!want && _target != null)
            {
                try { FlightSceneScript.Instance?.TargetRegistry?.UnregisterTarget(_target); }
                catch (Exception) { }
                _target = null;
            }
            if (want && _target == null && FlightSceneScript.Instance?.TargetRegistry != null)
            {
                try
                {
                    _target = new GroundTarget(DisplayName, transform, 8000f, 2);
                    FlightSceneScript.Instance.TargetRegistry.RegisterTarget(_target);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't make " + DisplayName + " a target: " + e.Message);
                    _target = null;
                }
            }
        }

        /// <summary>
        /// Reverses Start and also leaves the fleet and target registry.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            if (FloatingOriginScript.Instance != null)
            {
                FloatingOriginScript.Instance.Repositioned -= OnRepositioned;
            }
            if (_target != null && FlightSceneScript.Instance?.TargetRegistry != null)
            {
                try { FlightSceneScript.Instance.TargetRegistry.UnregisterTarget(_target); } catch (Exception) { }
            }
            SeaLights.RemoveShip(this);
            Fleet?.Remove(this);
        }

        // Origin shift: keep the transform at the ship's absolute position.
        private void OnRepositioned(object sender, FloatingOriginUpdatedEventArgs e)
        {
            // The Unity null check skips a component that has already been destroyed.
            if (this == null || GameWorld.Instance == null)
                return;
            var absolute = AbsolutePosition - GameWorld.Instance.FloatingOriginOffset;
            // An origin shift is a pure translation, so rotation is left as it is.
            transform.position = absolute;
            if (_body != null)
                _body.position = absolute;
        }

        // Turn toward a target at finite rate and accelerate toward a target
        // speed.
        public void Steer(float desiredHeading, float targetSpeed, float dt)
        {
            // Rate ~ V / R, with a floor so a stopped ship can still be trimmed.
            float maxRate = Mathf.Max(0.3f, Speed / Mathf.Max(20f, TurnRadius) * Mathf.Rad2Deg);
            // Example: Speed 10 and TurnRadius 200 give 10 / 200 rad/s, about 2.9 deg/s; a stopped
            // ship turns at 0.3 deg/s. DeltaAngle takes the shorter way round.
            float diff = Mathf.Clamp(Mathf.DeltaAngle(Heading, desiredHeading), -maxRate * dt, maxRate * dt);
            // Signed turn rate in deg/s, read by UpdateAttitude for heel and by the wake.
            _turnRate = dt > 0f ? diff / dt : 0f;
            Heading = Mathf.Repeat(Heading + diff, 360f);
            targetSpeed = Mathf.Clamp(targetSpeed, 0f, MaxSpeed);
            // Slowing is 1.5 times faster than speeding up.
            float rate = targetSpeed > Speed ? Accel : Accel * 1.5f;
            Speed = Mathf.MoveTowards(Speed, targetSpeed, rate * dt);
            // Position moves with the new heading and speed. Nothing in this class calls Steer; it
            // only changes Pos, Heading and Speed, which FixedUpdate then writes to the body.
            Pos += Forward * (Speed * dt);
        }

        /// <summary>
        /// Set in Setup; while null, FixedUpdate does nothing and Place only moves the transform.
        /// </summary>
        private Rigidbody _body;
        private float _turnRate;
        private float _pitch, _roll;
        /// <summary>
        /// _waveY eases toward _waveTarget, which QueryWaves fills from the water system.
        /// </summary>
        private float _waveY, _waveTarget;
        private float _phase;
        /// <summary>
        /// Allows only one wave query at a time.
        /// </summary>
        private bool _waveQueryPending;
        private float _nextWaveQuery;
        private float _nextLod;
        private float _health, _maxHealth;
        /// <summary>
        /// Window after one of this ship's own explosions during which explosive force is ignored.
        /// </summary>
        private float _ignoreExplosionsUntil;
        private float _sinkTime;
        /// <summary>
        /// Grows while sinking and is subtracted from the hull height in AbsolutePosition.
        /// </summary>
        private float _sinkDepth;
        private float _sinkRoll, _sinkPitch;
        private float _fireTimer;
        /// <summary>
        /// Number of health quarters already marked by an explosion, from 0 to 4.
        /// </summary>
        private int _damageStep;
        private GroundTarget _target;

        // Moves the body to the ship's logical position and attitude each physics step.
        private void FixedUpdate()
        {
            if (GameWorld.Instance == null || _body == null)
                return;
            // Order matters: steering runs first, attitude then reads this step's _turnRate, and
            // the body is moved last. With neither Fleet nor Pilot the ship holds still. An
            // exception is reported and that step skipped.
            float dt = Time.fixedDeltaTime;
            try
            {
                if (Sinking)
                {
                    SinkStep(dt);
                }
                else if (Fleet != null)
                {
                    Fleet.SteerShip(this, dt);
                }
                else if (Pilot != null)
                {
                    Pilot.Steer(this, dt);
                }
                UpdateAttitude(dt);
                var absolute = AbsolutePosition - GameWorld.Instance.FloatingOriginOffset;
                _body.MovePosition(absolute);
                // Negative pitch tips the bow up in this Euler order, which is why planing trim is
                // negated.
                _body.MoveRotation(Quaternion.Euler(_pitch, Heading, _roll));
            }
            catch (Exception e)
            {
                Errors.Report("ship-fixed", "Ship movement failed", e, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Lerp by dt times 1.5 is exponential easing: at a 0.02 s step each value covers 3% of the
        /// remaining gap.
        /// </summary>
        private void UpdateAttitude(float dt)
        {
            if (Sinking)
            {
                // Heel and trim move toward their sink targets at fixed rates, 0.6 and 0.25 deg/s;
                // a 20 degree heel takes about 33 s.
                _roll = Mathf.MoveTowards(_roll, _sinkRoll, 0.6f * dt);
                _pitch = Mathf.MoveTowards(_pitch, _sinkPitch, 0.25f * dt);
                return;
            }
            float t = Time.time + _phase;
            float targetPitch, targetRoll;
            if (Small)
            {
                // On plane: bow up, more the faster she goes, and heeling into turns.
                targetPitch = -PlaneTrim * Mathf.Clamp01(Speed / Mathf.Max(1f, PlaneSpeed)) + Mathf.Sin(t * 1.3f) * 1.2f;
                // Turning at 4 deg/s gives -6 degrees of heel, clamped to 12 either way.
                targetRoll = Mathf.Clamp(-_turnRate * 1.5f, -12f, 12f) + Mathf.Sin(t * 0.9f) * 2f + ExtraRoll;
            }
            else
            {
                // Displacement hulls move less, the longer the hull.
                float size = Mathf.Clamp01(150f / Mathf.Max(50f, Shape.Length));
                targetPitch = Mathf.Sin(t * 0.35f) * 0.4f * size;
                // Heel here has the opposite sign to the small-boat case and is clamped to 3
                // degrees.
                targetRoll = Mathf.Clamp(_turnRate * 0.6f, -3f, 3f) + Mathf.Sin(t * 0.25f) * 0.8f * size;
            }
            _pitch = Mathf.Lerp(_pitch, targetPitch, dt * 1.5f);
            _roll = Mathf.Lerp(_roll, targetRoll, dt * 1.5f);
            // Wave heave is scaled to full for small boats, 0.4 for mid hulls and 0.15 past 250 m.
            float damp = Small ? 1f : (Shape.Length > 250f ? 0.15f : 0.4f);
            _waveY = Mathf.Lerp(_waveY, _waveTarget * damp, dt * 1.5f);
        }

        // Seconds between visibility, collision and targeting updates.
        private const float UpdateInterval = 0.5f;

        private void Update()
        {
            if (GameWorld.Instance == null)
                return;
            try
            {
                var cam = Camera.main;
                var pos = transform.position;
                // With no main camera the distance is 0, so the ship counts as near for waves and
                // LOD.
                float toCamera = cam != null ? (cam.transform.position - pos).magnitude : 0f;
                QueryWaves(toCamera);
                if (Fleet?.Kind == FleetKind.AttackSquadron && Plugin.HostileNow && !Sinking)
                {
                    UpdateWeapons();
                }
                // Off single-player, while colliders or a target remain, LOD runs every frame. The
                // pass then turns colliders off and drops the target, and the flag clears.
                bool dueColliders = !Plugin.IsSinglePlayer && (_collide || _target != null);
                if (Time.unscaledTime < _nextLod && !dueColliders)
                {
                    return;
                }
                // Uses unscaled time, so the half-second throttle keeps running when game time is
                // paused or slowed.
                _nextLod = Time.unscaledTime + UpdateInterval;
                UpdateLod(toCamera);
            }
            catch (Exception e)
            {
                Errors.Report("ship-update", "Ship update failed", e, LogLevel.Warning);
            }
        }

        private void UpdateLod(float toCamera)
        {
            // Keep parked water-input renderers off.
            foreach (var parked in _waterInputRenderers)
            {
                if (parked != null && !parked.forceRenderingOff)
                {
                    parked.forceRenderingOff = true;
                }
            }
            // Example: a 10 km global hide distance with a class HideDistance of 3000 gives 3000
            // m; a zero or negative override leaves the global value.
            float hide = Plugin.HideDistanceKm.Value * 1000f, shadow = Plugin.ShadowDistance.Value;
            if (HideDistance > 0f) hide = Mathf.Min(hide, HideDistance);
            if (ShadowRange > 0f) shadow = Mathf.Min(shadow, ShadowRange);
            bool visible = toCamera < hide;
            // Shadows need the ship to be visible as well as inside shadow range.
            bool shadows = visible && toCamera < shadow;
            if (shadows != _shadows)
            {
                _shadows = shadows;
                var mode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                foreach (var r in _renderers)
                {
                    if (r != null)
                        r.shadowCastingMode = mode;
                }
            }
            if (visible != _visible)
            {
                _visible = visible;
                foreach (var r in _renderers)
                {
                    if (r != null)
                        r.enabled = visible;
                }
            }
            // Collision is checked against the nearer of the player and the camera.
            var localPlayer = FlightSceneScript.Instance?.LocalPlayer;
            // Both positions are absolute, so the floating origin plays no part here.
            float toPlayer = localPlayer != null
                ? (localPlayer.GlobalPosition - AbsolutePosition).magnitude : toCamera;
            // Example: player 900 m away, camera 300 m, CollisionDistance 500: colliders go on.
            bool needsCollision = Plugin.IsSinglePlayer && Mathf.Min(toPlayer, toCamera) < Plugin.CollisionDistance.Value;
            if (needsCollision != _collide)
            {
                SetColliders(needsCollision);
            }
            UpdateTargeting();
            if (Sinking)
            {
                // A sinking ship stops its wake every pass.
                _wake?.Stop();
                return;
            }
            // Wakes stop at WakeRange.
            _wake?.Update(Speed, visible && Plugin.Wakes.Value && toCamera < WakeRange, _turnRate);
        }

        private void QueryWaves(float toCamera)
        {
            // At most one query every 0.25 s, none past 4000 m and none while sinking. When
            // skipped for other reasons, the last target height stays.
            if (toCamera > 4000f || _waveQueryPending || Time.time < _nextWaveQuery || Sinking)
            {
                // Past wave range the sea is treated as flat.
                if (toCamera > 4000f) _waveTarget = 0f;
                return;
            }
            var waterQueries = FlightSceneScript.Instance?.WaterQueryManager;
            // Returns before the timer is advanced, so the query is tried again next frame.
            if (waterQueries == null)
                return;
            _nextWaveQuery = Time.time + 0.25f;
            _waveQueryPending = true;
            var local = new Vector3(Pos.x, SeaMap.SeaLevel, Pos.y) - GameWorld.Instance.FloatingOriginOffset;
            waterQueries.QueryHeightDisplacement(local, (float h) =>
            {
                _waveQueryPending = false;
                // NaN and heights of 30 m or more are thrown away, leaving the previous target.
                if (!float.IsNaN(h) && Mathf.Abs(h) < 30f)
                    _waveTarget = h;
            });
        }

        private void UpdateWeapons()
        {
            var player = FlightSceneScript.Instance?.LocalPlayer?.Aircraft;
            if (player == null || player.Target == null)
                return;
            // Range is measured from the ship to the player's current target.
            if ((player.Target.Position - transform.position).magnitude > Plugin.FireRange.Value)
                return;
            // The timer only counts down while that target is in range.
            _fireTimer -= Time.deltaTime;
            if (_fireTimer > 0f)
                return;
            // Example: FireInterval 10 gives the next shot between 7 and 13 s.
            _fireTimer = Plugin.FireInterval.Value * UnityEngine.Random.Range(0.7f, 1.3f);
            // Launches 5 m above the shape's deck height at z = 0.4 times SternZ in hull space.
            Combat.FireMissile(transform.TransformPoint(new Vector3(0f, Shape.DeckY + 5f, Shape.SternZ * 0.4f)), player.Target);
        }

        public Rigidbody RigidBody => _body;

        public void OnDamageReceived(DamageType type, float damage, int? playerId, Vector3? position = null, Vector3? normal = null)
        {
            // Damage of this type is ignored.
            if (type == DamageType.BaseWithShield)
                return;
            TakeDamage(damage, position);
        }

        public void OnExplosiveForce(float force, int? playerId, Vector3 position, Vector3? normal)
        {
            // Explosion also sets this window, so the ship's own blasts do not feed back into more
            // damage.
            if (Time.time < _ignoreExplosionsUntil)
                return; // our own explosions
            TakeDamage(force * 10f, position);
        }

        public void OnStandardBulletHit(float damage, int? playerId, Vector3 hitLocation, Vector3 hitNormal)
        {
            TakeDamage(damage, hitLocation);
        }

        private void TakeDamage(float damage, Vector3? position)
        {
            // Damage does nothing when destruction is off, off single-player, while sinking, or
            // when it is zero or less.
            if (!Plugin.Destructible.Value || !Plugin.IsSinglePlayer || Sinking || damage <= 0f)
                return;
            _health -= damage;
            // Example: max 6000, health 4200 gives 0.3 times 4 = 1.2, step 1, so one explosion. A
            // single hit that crosses two quarters still gives only one.
            int step = Mathf.FloorToInt((1f - Mathf.Clamp01(_health / _maxHealth)) * 4f);
            if (_health <= 0f)
            {
                Sink(position);
            }
            else if (step > _damageStep)
            {
                // An explosion at each quarter of health lost.
                _damageStep = step;
                Explosion(position ?? transform.position, "ShipBulletDamageExplosion", 1f);
            }
        }

        private void Explosion(Vector3 framePosition, string prefab, float scale)
        {
            // Only created locally, and only in single-player.
            if (!Plugin.IsSinglePlayer)
                return;
            try
            {
                var net = FlightSceneScript.Instance?.FlightSceneNetwork;
                if (net == null)
                    return;
                // Set before the call, so force from this blast arriving during creation is
                // ignored.
                _ignoreExplosionsUntil = Time.time + 0.5f;
                net.CreateExplosionLocal(new CreateExplosionInfo
                {
                    ExplosionPrefabName = prefab,
                    GlobalPosition = (Vector3d)Utility.ConvertFloatingOriginToAbsolutePosition(framePosition),
                    ExplosionScale = scale,
                    ImpactType = ExplosiveWeaponImpactType.Misc,
                });
            }
            catch (Exception e)
            {
                // Logged once under its key, so repeated failures do not flood the log.
                Plugin.LogOnce("explosion", "Couldn't create an explosion: " + e.Message);
            }
        }

        // Takes her out: heel over, explode and go under.
        public void Sink(Vector3? hit)
        {
            if (Sinking)
                return;
            Sinking = true;
            _sinkTime = 0f;
            // With no hit point, a random point within 0.3 of the hull length around the origin
            // decides the heel side.
            Vector3 local = hit.HasValue ? transform.InverseTransformPoint(hit.Value) : UnityEngine.Random.insideUnitSphere * Shape.Length * 0.3f;
            // The ship heels away from the struck side by 12 to 28 degrees, and trims by 2 to 6
            // degrees by whether the hit was fore or aft.
            _sinkRoll = (local.x >= 0f ? -1f : 1f) * UnityEngine.Random.Range(12f, 28f);
            _sinkPitch = (local.z >= 0f ? 1f : -1f) * UnityEngine.Random.Range(2f, 6f);
            _target?.MarkAsDead();
            _wake?.Stop();
            // Example: a 120 m hull gives a scale of 3; short hulls get 1 and long ones at most 6.
            Explosion(hit ?? transform.position, "MissileExplosion", Mathf.Clamp(Shape.Length / 40f, 1f, 6f));
            Plugin.Detail(DisplayName + " is sinking.");
            Fleet?.OnShipSinking(this);
        }

        private void SinkStep(float dt)
        {
            _sinkTime += dt;
            // Way is lost at 0.4 m/s each second; 10 m/s takes 25 s.
            Speed = Mathf.MoveTowards(Speed, 0f, 0.4f * dt);
            Pos += Forward * (Speed * dt);
            // Slowly at first, faster as time goes on.
            _sinkDepth += (0.12f + 0.012f * _sinkTime) * dt;
            // Example: a 20 m tall hull needs 40 m depth, reached at about 72 s. The object is
            // destroyed after 240 s at the latest.
            if (_sinkDepth > Shape.TopY - Shape.BottomY + 20f || _sinkTime > 240f)
                Destroy(gameObject);
        }

        /// <summary>
        /// Shared list of live ships; Start adds and OnDestroy removes.
        /// </summary>
        public static readonly List<Ship> All = new List<Ship>();
    }
}
