/*
 * Builds each civil airliner as a kinematic, gravity-free rigidbody carrying an instantiated
 * template model, and hands all motion to an IFlyer. FixedUpdate steps the flyer and moves the
 * body to the flyer's absolute position minus the floating-origin offset. Update measures the
 * start ground, keeps contrails on the current path, and every half second switches visibility,
 * shadows, gear and colliders by distance. LateUpdate blinks light groups and turns spinners.
 * Setup and Start register the airliner with Live, AirLights, Contrails and the target registry,
 * and OnDestroy and Explode undo those registrations. LightGroupInfo supplies blink timings and
 * AirlinerTemplate holds the shared prefab and its build figures.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Damage;
using UnityEngine;

namespace AirTraffic;

/// <summary>
/// One civil airliner: a plane model on a kinematic rigidbody with
/// gravity off, steered along a flight path, with its own renderers,
/// lights and collision colliders.
/// </summary>
internal class Airliner : MonoBehaviour, IDamageableObject
{
    /// <summary>
    /// Each airliner adds itself here at the end of Setup and is removed only in OnDestroy, so an
    /// exploded airliner stays listed for the half second before its object is destroyed.
    /// </summary>
    public static readonly List<Airliner> Live = new();

    public AirlinerTemplate Template { get; private set; }
    public IFlyer Flyer { get; private set; }
    /// <summary>
    /// Resolves to the flyer itself, a LegFlyer's current leg, or a GroundFlyer's inner path, in
    /// that order, and is null for any other flyer.
    /// </summary>
    public PathFlyer PathFlyer => Flyer as PathFlyer
                              ?? (Flyer as LegFlyer)?.Current
                              ?? (Flyer as GroundFlyer)?.InnerPath;
    public EngineSound Sound { get; set; }
    /// <summary>
    /// The reference comparison picks the path flyer's own velocity only when the flyer is that
    /// path flyer; a GroundFlyer gives its own velocity, and any other flyer gives forward along
    /// its rotation times its speed.
    /// </summary>
    public Vector3 Velocity => Flyer == null ? Vector3.zero
        : (PathFlyer is { } p && p == (object)Flyer ? p.Velocity
           : (Flyer is GroundFlyer g ? g.Velocity
              : Flyer.Rotation * Vector3.forward * Flyer.Speed));
    public string Label { get; private set; }
    public bool Destroyed { get; private set; }

    public PuppetPhase Phase => Flyer?.Phase ?? PuppetPhase.Done;
    public Vector3 AbsolutePosition => Flyer?.Absolute ?? Vector3.zero;
    public float Heading => Flyer?.Heading ?? 0f;
    public float Speed => Flyer?.Speed ?? 0f;
    /// <summary>
    /// Each light group counts as one bulb plus its Off renderers, whether or not a bulb node was
    /// found.
    /// </summary>
    public int RendererCount => _bodyRenderers.Count + _gearRenderers.Count + _groups.Sum(g => 1 + g.Off.Length);
    public int ColliderCount => _colliders.Count;

    private readonly List<Renderer> _bodyRenderers = [];
    private readonly List<Renderer> _gearRenderers = [];
    private readonly List<Renderer> _shadowRenderers = [];
    private readonly List<Collider> _colliders = [];
    private readonly List<LightGroup> _groups = [];
    private readonly List<Spinner> _spinners = [];
    private Rigidbody _body;
    /// <summary>
    /// _spinNear is recomputed in the half-second check; _bulbs mirrors the global bulb switch last
    /// applied.
    /// </summary>
    private bool _spinNear, _bulbs;
    /// <summary>
    /// These hold the state last applied, so Update touches renderers and colliders only when a
    /// computed value differs from them.
    /// </summary>
    private bool _visible = true, _shadows = true, _collide = true, _gearDown = true;
    /// <summary>
    /// _nextLod runs on unscaled time, so the distance checks continue while the game is paused;
    /// _nextGroundCheck runs on game time.
    /// </summary>
    private float _nextLod, _nextGroundCheck;
    /// <summary>
    /// Health is set once in Setup; _ignoreExplosionsUntil is pushed five seconds past the
    /// airliner's own explosion.
    /// </summary>
    private float _health, _ignoreExplosionsUntil;
    private bool _startGroundKnown;
    private Assets.Scripts.Flight.Combat.Target _target;
    /// <summary>
    /// Passed to the flyer's step and to ground probes so the airliner's own colliders are skipped.
    /// </summary>
    private System.Func<Collider, bool> _isOwn;
    /// <summary>
    /// The path flyer the contrails are currently attached to, used by FollowContrail to notice a
    /// path change.
    /// </summary>
    private PathFlyer _contrailFlyer;

    /// <summary>Builds an airliner that flies a single flight path.</summary>
    public static Airliner Create(AirlinerTemplate template, FlightPath path, Vector3 startAbsolute,
                                  float heading, float speed, string label, bool startGroundKnown,
                                  float startDistance = 0f)
    {
        var flyer = new PathFlyer(path, speed, heading, startAbsolute);
        // A positive startDistance puts the flyer partway along the path before the model is
        // placed; zero or less starts at the path's beginning.
        if (startDistance > 0f) flyer.StartAt(startDistance);
        return Create(template, flyer, label, startGroundKnown);
    }

    /// <summary>
    /// Builds an airliner around any flyer, placed at the flyer's
    /// absolute position and rotation.
    /// </summary>
    public static Airliner Create(AirlinerTemplate template, IFlyer flyer, string label,
                                  bool startGroundKnown, System.Func<int> lights = null, int seed = 0)
    {
        // The flyer's absolute position is converted to the local frame by subtracting the
        // floating-origin offset.
        var frame = flyer.Absolute;
        var go = new GameObject("AirTraffic Airliner " + label);
        var body = go.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        body.mass = 50000f;                                  // for collision maths only
        // The body is moved only by MovePosition in FixedUpdate, so interpolation smooths the
        // rendered model between fixed steps.
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

        var local = frame - GameWorld.Instance.FloatingOriginOffset;
        var rotation = flyer.Rotation;
        go.transform.SetPositionAndRotation(local, rotation);
        // Setting the body as well as the transform makes both agree before the first physics
        // step.
        body.position = local;
        body.rotation = rotation;

        // Parented with worldPositionStays false, so the model takes the root's position and
        // rotation.
        var model = Object.Instantiate(template.Prefab, go.transform, false);
        model.name = "Model";
        if (template.WorldModel) WorldModels.ApplyPaint(model, template, seed);
        // Setup is called directly after the component is added, so Start, which runs later, finds
        // _body and Label already set.
        var airliner = go.AddComponent<Airliner>();
        airliner.Setup(template, model.transform, flyer, label, startGroundKnown, lights);
        return airliner;
    }

    private void Setup(AirlinerTemplate template, Transform model, IFlyer flyer, string label,
                       bool startGroundKnown, System.Func<int> lights)
    {
        Template = template;
        Flyer = flyer;
        Label = label;
        _body = GetComponent<Rigidbody>();
        _isOwn = c => c.attachedRigidbody == _body;
        _startGroundKnown = startGroundKnown;
        // Health grows with length with a floor of 500: a 40 m template gets 2400, anything under
        // about 8.3 m gets 500.
        _health = Mathf.Max(500f, template.Length * 60f);

        // Missing Body, Gear or Colliders nodes simply leave the matching lists empty.
        var body = model.Find("Visual/Body");
        var gear = model.Find("Visual/Gear");
        if (body != null) _bodyRenderers.AddRange(body.GetComponentsInChildren<Renderer>(true));
        if (gear != null) _gearRenderers.AddRange(gear.GetComponentsInChildren<Renderer>(true));
        // Only renderers that cast shadows at build time are kept, so the distance switch never
        // turns shadows on for parts built without them.
        _shadowRenderers.AddRange(_bodyRenderers.Concat(_gearRenderers).Where(r => r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.On));
        var colliders = model.Find("Colliders");
        // Colliders are taken from the Colliders node itself, not from its children.
        if (colliders != null) _colliders.AddRange(colliders.GetComponents<Collider>());
        if (!Plugin.IsSinglePlayer)
        {
            // Outside single player the model only follows its path; no colliders.
            foreach (var c in _colliders) if (c != null) c.enabled = false;
            _collide = false;
        }

        // Group i is matched by index to the nodes Visual/Lights/G{i} and Visual/LightsOff/G{i}.
        for (var i = 0; i < template.LightGroups.Count; i++)
        {
            var g = new LightGroup { Info = template.LightGroups[i] };
            var bulb = model.Find($"Visual/Lights/G{i}");
            g.Bulb = bulb != null ? bulb.GetComponent<Renderer>() : null;
            var off = model.Find($"Visual/LightsOff/G{i}");
            if (off != null) g.Off = off.GetComponentsInChildren<Renderer>(true);
            // A non-blinking group gets float.MaxValue here, so its timer never reaches the
            // duration.
            g.Duration = g.Info.BlinkStep(0);
            _groups.Add(g);
        }

        foreach (var spinner in template.Spinners)
        {
            var node = model.Find(spinner.Path);
            if (node != null)
                _spinners.Add(new Spinner
                {
                    Node = node,
                    Base = spinner.Base,
                    Axis = spinner.Axis,
                    Rate = spinner.DegreesPerSecond * UnityEngine.Random.Range(0.93f, 1.07f),
                    Angle = UnityEngine.Random.Range(0f, 360f)
                });
        }

        // The gear and bulb states are captured before the first ApplyVisibility, so the model
        // starts out matching the flyer.
        _gearDown = Flyer.GearDown;
        _bulbs = AirLights.BulbsOn;
        ApplyVisibility();
        // Landing lights are read through a delegate, so AirLights sees the flyer's current state
        // rather than the value at spawn.
        AirLights.Add(this, transform, template.Layout, () => Flyer.LandingLights, lights);
        // Contrails are attached only to a PathFlyer or to a GroundFlyer whose inner flyer is a
        // PathFlyer; other flyers get none here.
        var pathFlyer = Flyer as PathFlyer ?? (Flyer as GroundFlyer)?.Inner as PathFlyer;
        if (pathFlyer != null) Contrails.Add(this, transform, pathFlyer, template.Engines);
        _contrailFlyer = pathFlyer;
        Live.Add(this);
    }

    /// When a ground flyer moves on to a new path, the contrails follow
    /// the path it is now on, unless it is busy with ground operations.
    private void FollowContrail()
    {
        if (Flyer is not GroundFlyer g) return;
        // Nothing changes while the ground flyer is on ground operations or still on the same path
        // flyer.
        if (g.Inner is not PathFlyer p || g.OnGroundOps || p == _contrailFlyer) return;
        _contrailFlyer = p;
        if (Template != null) Contrails.Add(this, transform, p, Template.Engines);
    }

    private void Start()
    {
        // Subscribed here and unsubscribed in OnDestroy, so the handler is never left on a
        // destroyed airliner.
        if (FloatingOriginScript.Instance != null)
            FloatingOriginScript.Instance.Repositioned += OnRepositioned;

        // Airliners become targets only when the Targetable setting is on in single player.
        if (!Plugin.Targetable.Value || !Plugin.IsSinglePlayer) return;
        var registry = FlightSceneScript.Instance?.TargetRegistry;
        if (registry == null) return;
        try
        {
            _target = new Assets.Scripts.Flight.Combat.BodyTarget(Label, _body, (ushort)2);
            registry.RegisterTarget(_target);
        }
        catch (System.Exception e)
        {
            // A failure to create or register the target leaves the airliner untargeted but
            // otherwise working.
            Plugin.LogOnce("target", "Couldn't make an airliner a target: " + e.Message);
            _target = null;
        }
    }

    private void OnDestroy()
    {
        // Undoes every registration made in Setup and Start, including the ones Explode has
        // already removed.
        Live.Remove(this);
        AirLights.Remove(this);
        Contrails.Detach(this);
        if (FloatingOriginScript.Instance != null)
            FloatingOriginScript.Instance.Repositioned -= OnRepositioned;
        Untarget();
    }

    private void Untarget()
    {
        if (_target == null) return;
        // Any exception from unregistering is swallowed, and _target is cleared either way, so
        // later calls return at once.
        try { FlightSceneScript.Instance?.TargetRegistry?.UnregisterTarget(_target); }
        catch { }
        _target = null;
    }

    /// The flyer works in absolute space; when the floating origin moves,
    /// the model is put back at the flyer's position in the new frame.
    private void OnRepositioned(object sender, FloatingOriginUpdatedEventArgs e)
    {
        // Unity's overloaded null check catches an event that arrives after the component is
        // destroyed.
        if (this == null || GameWorld.Instance == null || Flyer == null) return;
        var local = Flyer.Absolute - GameWorld.Instance.FloatingOriginOffset;
        // An out-of-range or NaN position leaves the model where it is, since every comparison
        // with NaN is false.
        if (!Sane(local)) return;
        transform.position = local;
        if (_body != null) _body.position = local;
    }

    /// <summary>
    /// Accepts only coordinates strictly within plus or minus 1e8; a NaN in any axis fails its
    /// first comparison.
    /// </summary>
    private static bool Sane(Vector3 v) => v.x > -1e8f && v.x < 1e8f && v.y > -1e8f && v.y < 1e8f && v.z > -1e8f && v.z < 1e8f;
    /// <summary>
    /// Rejects components outside plus or minus 2, NaN components, and quaternions with a squared
    /// length of 1e-6 or less.
    /// </summary>
    private static bool Sane(Quaternion q) => q.x is >= -2f and <= 2f && q.y is >= -2f and <= 2f
        && q.z is >= -2f and <= 2f && q.w is >= -2f and <= 2f && q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w > 1e-6f;

    public void Despawn(float delay = 0f)
    {
        Untarget();
        // Untargets at once but destroys after the delay; a negative delay is clamped to zero.
        Destroy(gameObject, Mathf.Max(0f, delay));
    }

    private void FixedUpdate()
    {
        if (Destroyed || Flyer == null || _body == null || GameWorld.Instance == null) return;
        try
        {
            // The flyer steps first; its position and rotation are read afterwards.
            if (!Flyer.Step(Time.fixedDeltaTime, _isOwn)) return;
            // Converted to the local frame again on every step, so a moved floating origin is
            // picked up on the next fixed update.
            var position = Flyer.Absolute - GameWorld.Instance.FloatingOriginOffset;
            var rotation = Flyer.Rotation;
            if (!Sane(position) || !Sane(rotation))
            {
                Plugin.LogOnce("airliner-nan", Label + ": its flight path gave an invalid position or rotation; the model stays where it was.");
                return;
            }
            // MovePosition and MoveRotation on the kinematic body let interpolation and contacts
            // follow the move.
            _body.MovePosition(position);
            _body.MoveRotation(rotation);
        }
        catch (System.Exception e)
        {
            Plugin.LogOnce("airliner-fixed", $"Airliner update failed: {e}");
        }
    }

    /// The start of the path rests on an estimated ground height. Once the
    /// flyer is in its first phase, the ground under it is measured once a
    /// second until found, and the path's start height is corrected to it.
    private void MeasureStartGround()
    {
        var p = PathFlyer;
        // Probes only during the takeoff roll while the start ground is unknown, and at most once
        // per second.
        if (_startGroundKnown || p == null || p.Phase != PuppetPhase.TakeoffRoll || Time.time < _nextGroundCheck) return;
        _nextGroundCheck = Time.time + 1f;
        var ground = Plugin.GroundHeight(p.Absolute, _isOwn, 300f, 1500f);
        // No ground found means another try a second later.
        if (ground == null) return;
        _startGroundKnown = true;
        // Smaller differences are not written: estimated 12.0 m and measured 12.2 m leaves 12.0,
        // but the ground still counts as known.
        if (Mathf.Abs(ground.Value - p.Path.GroundStartY) > 0.3f)
        {
            Plugin.Verbose($"{Label}: runway measured at {ground.Value:F1} m (estimated {p.Path.GroundStartY:F1} m).");
            p.Path.GroundStartY = ground.Value;
        }
    }

    private void Update()
    {
        if (Destroyed || Flyer == null || GameWorld.Instance == null) return;
        try
        {
            // These three run every frame; the distance checks below are throttled.
            MeasureStartGround();
            FollowContrail();
            var bulbs = AirLights.BulbsOn;
            if (bulbs != _bulbs) { _bulbs = bulbs; ApplyVisibility(); }

            bool gear = Flyer.GearDown;
            // The distance checks run every half second, but a gear change forces them at once so
            // the gear appears without delay.
            if (Time.unscaledTime < _nextLod && gear == _gearDown) return;
            _nextLod = Time.unscaledTime + 0.5f;

            var camera = Camera.main;
            var position = transform.position;
            // Without a main camera the distance is zero, which counts as visible, near and within
            // spinner range.
            var distance = camera != null ? (camera.transform.position - position).magnitude : 0f;
            // The setting is in kilometres: 20 hides the airliner beyond 20000 m.
            var visible = distance < Plugin.HideDistanceKm.Value * 1000f;
            // Spinners turn only on visible airliners within 3000 m.
            _spinNear = visible && distance < 3000f;
            var near = visible && distance < Plugin.ShadowDistance.Value;
            if (near != _shadows)
            {
                _shadows = near;
                var mode = near ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                foreach (var renderer in _shadowRenderers)
                    if (renderer != null) renderer.shadowCastingMode = mode;
            }
            if (visible != _visible || gear != _gearDown)
            {
                _visible = visible;
                _gearDown = gear;
                ApplyVisibility();
            }

            // Colliders are on only in single player, when the nearer of the
            // camera and the local player is within the collision distance.
            var player = FlightSceneScript.Instance?.LocalPlayer;
            // Both positions are absolute here; without a local player the camera distance is
            // used.
            float playerDistance = player != null ? (player.GlobalPosition - Flyer.Absolute).magnitude : distance;
            // With a collision distance of 2000 m, a camera at 5000 m and a player at 1500 m, the
            // minimum is 1500, so colliders turn on.
            bool collisions = Plugin.IsSinglePlayer && Mathf.Min(playerDistance, distance) < Plugin.CollisionDistance.Value;
            // Outside single player the airliner is no target.
            if (!Plugin.IsSinglePlayer && _target != null) Untarget();
            if (collisions != _collide)
            {
                _collide = collisions;
                // The toggle runs only on a change of state, so colliders are not written every
                // half second.
                foreach (var collider in _colliders) if (collider != null) collider.enabled = collisions;
            }
        }
        catch (System.Exception e)
        {
            Plugin.LogOnce("airliner-update", $"Airliner update failed: {e}");
        }
    }

    private void ApplyVisibility()
    {
        foreach (var r in _bodyRenderers) if (r != null) r.enabled = _visible;
        // Gear renderers show only when the airliner is visible and the gear is down.
        foreach (var r in _gearRenderers) if (r != null) r.enabled = _visible && _gearDown;
        foreach (var g in _groups) ApplyGroup(g);
    }

    private void ApplyGroup(LightGroup g)
    {
        // Gear light groups go dark with the gear up; the bulb shows only when the group is on, in
        // its lit phase and bulbs are on globally, and otherwise its Off renderers stand in while
        // the group is on.
        bool on = _visible && (!g.Info.Gear || _gearDown);
        bool bulb = on && g.On && _bulbs;
        if (g.Bulb != null) g.Bulb.enabled = bulb;
        foreach (var r in g.Off) if (r != null) r.enabled = on && !bulb;
    }

    private void LateUpdate()
    {
        if (Destroyed) return;

        var dt = Time.deltaTime;
        // Spinners turn every frame, but only on airliners within spinner range.
        if (_spinNear && _spinners.Count > 0) Spin(dt);
        if (_groups.Count == 0) return;
        foreach (var g in _groups)
        {
            g.Timer += dt;
            // Non-blinking groups never toggle; blinking groups flip once their timer passes the
            // current step's duration.
            if (!g.Info.Blinks || !(g.Timer >= g.Duration)) continue;
            g.Timer = 0f;
            g.On = !g.On;
            // Step keeps counting, and BlinkStep wraps it onto the program's steps.
            g.Step++;
            g.Duration = g.Info.BlinkStep(g.Step);
            // With bulbs off globally, the phase change shows nothing, so the renderers are left
            // alone.
            if (_bulbs) ApplyGroup(g);
        }
    }

    private void Spin(float dt)
    {
        float power = 1f;
        // If reading the power throws, spinners keep turning at full rate.
        try { power = Flyer.Power; }
        catch { }                                        // keep turning at full power
        // Power at or below 0.001 stops the spinners where they are.
        if (power <= 1e-3f) return;
        foreach (var spinner in _spinners)
        {
            if (spinner.Node == null) continue;
            // The angle stays within 0 to 360 degrees: 350 plus 20 becomes 10.
            spinner.Angle = Mathf.Repeat(spinner.Angle + spinner.Rate * power * dt, 360f);
            // Each spin is applied on top of the node's base rotation about its own axis.
            spinner.Node.localRotation = spinner.Base * Quaternion.AngleAxis(spinner.Angle, spinner.Axis);
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (Destroyed) return;
        try
        {
            var other = collision.rigidbody;
            // Only bodies carrying a BodyScript of a local, non-remote aircraft can crash the
            // airliner.
            if (other == null || !other.TryGetComponent(out BodyScript body)) return;
            var aircraft = body.Aircraft;
            if (aircraft == null || aircraft.RemoteAircraft) return;

            var ours = Flyer != null ? Flyer.Rotation * Vector3.forward * Flyer.Speed : Vector3.zero;
            // Takes the larger of Unity's relative velocity and the gap between the flyer's
            // velocity and the other body's: 15 and 25 m/s give 25.
            var speed = Mathf.Max(collision.relativeVelocity.magnitude, (ours - other.linearVelocity).magnitude);
            // Contacts below 20 m/s leave the airliner intact.
            if (speed < 20f) return;

            var point = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
            Plugin.Log.LogInfo($"{Label}: hit by {aircraft.name} at {speed:F0} m/s.");
            Explode(point);
        }
        catch (System.Exception e)
        {
            Plugin.LogOnce("airliner-collision", $"Airliner collision handling failed: {e}");
        }
    }

    /// Taking fire is separate from being crashed into: a shot stops at
    /// its health, a ramming takes the airliner with it.
    public Rigidbody RigidBody => _body;
    public void OnDamageReceived(DamageType type, float damage, int? playerId, Vector3? position = null, Vector3? normal = null)
    {
        if (type == DamageType.Physical) return;          // the collision above has already decided this
        TakeDamage(damage, position);
    }
    public void OnExplosiveForce(float force, int? playerId, Vector3 position, Vector3? normal)
    {
        if (Time.time < _ignoreExplosionsUntil) return;
        // Explosive force is scaled by ten: a force of 30 deals 300 damage.
        TakeDamage(force * 10f, position);
    }
    public void OnStandardBulletHit(float damage, int? playerId, Vector3 hitLocation, Vector3 hitNormal)
        => TakeDamage(damage, hitLocation);

    private void TakeDamage(float damage, Vector3? position)
    {
        // Nothing is taken when the Destructible setting is off, the airliner is already
        // destroyed, or the damage is zero or negative.
        if (!Plugin.Destructible.Value || Destroyed || damage <= 0f) return;
        _health -= damage;
        // With 500 health, two hits of 300 bring it to minus 100 and it explodes on the second.
        if (_health <= 0f)
        {
            Plugin.Log.LogInfo(Label + ": shot down.");
            Explode(position ?? transform.position);
        }
    }

    private void Explode(Vector3 framePosition)
    {
        // Guards against a second explosion from a collision and damage arriving together.
        if (Destroyed) return;
        Destroyed = true;
        _ignoreExplosionsUntil = Time.time + 5f;
        AirLights.Remove(this);
        Contrails.Detach(this);
        Untarget();
        foreach (var collider in _colliders) if (collider != null) collider.enabled = false;
        // Disables every renderer under the airliner, lights included, without waiting for the
        // object to be destroyed.
        foreach (var renderer in GetComponentsInChildren<Renderer>()) renderer.enabled = false;

        // Explosion size follows length relative to 35 m: 35 m or longer gives 1, 20 m gives about
        // 0.57, and 10 m is clamped up to 0.35.
        var scale = Template != null ? Mathf.Clamp(Template.Length / 35f, 0.35f, 1f) : 1f;
        // One blast goes at the hit point and a second at the airliner's own position.
        Plugin.CreateExplosion("MissileExplosion", framePosition, 6f * scale);
        Plugin.CreateExplosion("GeneralExplosion", transform.position, 5f * scale);
        // The object goes half a second later, and OnDestroy then removes it from Live and
        // unsubscribes the floating-origin handler.
        Destroy(gameObject, 0.5f);
    }

    /// <summary>
    /// Runtime state of one light group: its renderers, current phase and blink timer.
    /// </summary>
    private class LightGroup
    {
        public LightGroupInfo Info;
        public Renderer Bulb;
        /// <summary>
        /// Starts empty so the loops work when a group has no LightsOff node.
        /// </summary>
        public Renderer[] Off = System.Array.Empty<Renderer>();
        public int Step;
        public float Timer, Duration;
        /// <summary>
        /// Groups start in the lit phase.
        /// </summary>
        public bool On = true;
    }

    /// <summary>
    /// Runtime state of one turning node, with its randomised rate and current angle.
    /// </summary>
    private class Spinner
    {
        public Transform Node;
        public Quaternion Base;
        public Vector3 Axis;
        public float Rate, Angle;
    }
}

/// One light group's blinking program: the duration of each step,
/// repeated in turn.
internal class LightGroupInfo
{
    /// <summary>
    /// Durations of the blink steps, used in a repeating cycle.
    /// </summary>
    public float[] Blink;
    public bool Gear;
    public Color Color;
    public int Count;

    public bool Blinks => Blink != null && Blink.Length > 0;
    /// <summary>
    /// Masking the sign bit keeps the index non-negative; with three steps, step 4 uses index 1,
    /// and a group without steps gets float.MaxValue.
    /// </summary>
    public float BlinkStep(int step) => Blinks ? Blink[(step & int.MaxValue) % Blink.Length] : float.MaxValue;

    /// A beacon's program, read from the part's private list when it has
    /// one, otherwise from its first four steps.
    public static float[] ProgramOf(Assets.Scripts.Craft.Parts.Modifiers.BeaconLightData data)
    {
        if (data == null) return null;
        try
        {
            // The private list is read by reflection; an existing but empty list means no program.
            var program = Reflect.Get<System.Collections.IList>(data, "_blinkProgram", "craft light blink programs");
            if (program != null)
            {
                if (program.Count == 0) return null;
                var values = new float[program.Count];
                // Each entry is converted to float, whatever numeric type the list holds.
                for (var i = 0; i < values.Length; i++) values[i] = System.Convert.ToSingle(program[i]);
                return values;
            }
            var read = new float[4];
            // Without the private list, the first four step durations are read from the public
            // method.
            for (var i = 0; i < 4; i++) read[i] = data.GetDurationForBlinkProgramStep(i);
            // A first step of float.MaxValue is taken to mean the beacon has no program.
            return read[0] >= float.MaxValue ? null : read;
        }
        catch { return null; }
    }
}

/// <summary>
/// Shared by every airliner built from it: Prefab is instantiated per airliner, and Length sets
/// both health and explosion size.
/// </summary>
internal class AirlinerTemplate
{
    public string Craft;
    public GameObject Prefab;
    public GameObject Source;
    public bool FromCache;
    /// <summary>
    /// Entry i matches the model's light nodes G{i}.
    /// </summary>
    public readonly List<LightGroupInfo> LightGroups = new();
    public readonly List<UnityEngine.Object> Owned = new();
    public readonly List<SpinnerInfo> Spinners = new();
    public readonly List<PaintInfo> Paint = new();
    public UnityEngine.Quaternion ModelRotation = Quaternion.identity;
    public float GearHeight, Length;
    public bool HasGear;
    public LightLayout Layout;

    public bool WorldModel;
    public EngineLayout Engines;
    public float Span, Height;
    public Vector3 ModelPivot;
    public int SourceRenderers, Renderers, GearRenderers, Materials, Vertices, Unmerged, Skipped, Lights, Boxes;
    public int TextMaterials, Replaced;
    public float BuildMs;
    public string WindowSource;

    /// <summary>
    /// A one-line summary of the build; a missing Layout or Engines gets fixed text, and skipped
    /// renderers and the window source appear only when present.
    /// </summary>
    public string Describe()
        => $"{SourceRenderers} part renderers -> {Renderers} ({GearRenderers} gear, {Unmerged} drawn separately), " +
           $"{Materials} materials ({TextMaterials} text materials copied), {Vertices:N0} vertices, {Lights} light bulbs in {LightGroups.Count} groups, " +
           $"{Layout?.Describe() ?? "no external lights"}, {Engines?.Describe() ?? "no contrails"}, {Boxes} collider boxes, gear height {GearHeight:F1} m" +
           (Skipped > 0 ? $", {Skipped} skinned/other renderers left out" : "") + (WindowSource != null ? "; cabin windows: " + WindowSource : "");
}
