/*
 * Keeps the local player's on-foot character moving with a craft it stands on or is inside. Before
 * each physics step, the craft's velocity at the character's position is added to the character's
 * rigidbody, and it is taken off again after the step, so the character's own velocity stays
 * relative to the craft. Plugin follows the local CharacterActor every frame, saves its settings
 * and hooks its simulation events, and Harmony prefixes call back into the one Plugin instance.
 * For another player's craft, poses recorded between steps let network moves carry the character
 * along. Other patches handle leaving a seat and collision damage from characters.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Valdaren.Shared;
using UnityEngine;
using UnityEngine.InputSystem;
using Lightbug.CharacterControllerPro.Core;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Craft.Parts.Modifiers;
using Assets.Scripts.Flight;
using CraftBody = Assets.Scripts.Craft.BodyScript;

namespace WalkableCraft
{
    [BepInPlugin(Guid, "Walkable Craft", "0.2.6")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "jalteria.sp2.walkablecraft";
        public const int AircraftLayer = 21;
        public const int CollisionsOffLayer = 25;
        public const int RemoteAircraftLayer = 26;
        /// <summary>
        /// Selects layers 21, 25 and 26, so the mask is 2097152 + 33554432 + 67108864 = 102760448.
        /// It is used both as the character's moving-ground mask and for the proximity search
        /// around the character.
        /// </summary>
        public const int CraftLayersMask = (1 << AircraftLayer) | (1 << CollisionsOffLayer) | (1 << RemoteAircraftLayer);

        // A follow step larger than this is a respawn or teleport, not a network correction.
        private const float MaxNetworkCorrection = 50f;

        /// <summary>
        /// Static so that the Harmony patch classes, which have no instance, can reach the logger,
        /// the settings and the running plugin.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> IgnoreCharacterCollisionDamage;
        internal static ConfigEntry<bool> IgnoreCraftRagdollContacts;
        internal static ConfigEntry<bool> CapRagdollBlast;
        internal static ConfigEntry<bool> CraftReferenceFrame;
        internal static ConfigEntry<float> CraftProximityRadius;
        internal static ConfigEntry<float> CraftLeaveDelay;
        internal static ConfigEntry<bool> DisableWeightAndPushing;
        internal static ConfigEntry<CameraFollowMode> CameraFollowsCraft;
        internal static ConfigEntry<Key> ResetViewKey;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<Key> DiagnosticsKey;

        internal static Plugin Instance;
        /// <summary>
        /// True only when the post-simulation hook is installed. Without that hook the velocity
        /// added before a step would never be taken off, so every frame feature checks this flag.
        /// </summary>
        internal static bool PostSimulationPatched;

        /// <summary>
        /// The CharacterActor whose events are subscribed and whose settings were saved. Tick
        /// compares it with the local player's actor every frame.
        /// </summary>
        private CharacterActor _actor;

        // Original per-actor settings on the local character's CharacterActor, saved when it's first seen
        // and restored when the mod is off or a different character takes over.
        private float _origPlanarInherit = 1f;
        private float _origVerticalInherit = 1f;
        private bool _origSupportDynamicGround = true;
        private LayerMask _origDynamicGroundMask = unchecked((LayerMask)(-1)); // All
        private float _origMaxGroundVelocityChange = 30f;
        private bool _origCanPush = true;
        private bool _origApplyWeight = true;

        // The craft whose frame of reference the character is in.
        private AircraftScript _craft;
        private Rigidbody _craftBody;
        private bool _craftIsRemote;
        private CraftBody _craftBodyScript;
        /// <summary>
        /// Time.time of the last moment the character stood on the craft or was within
        /// CraftProximityRadius of it. It is compared with CraftLeaveDelay.
        /// </summary>
        private float _lastNearCraftTime;

        // Velocity added each fixed step to make the character move with the craft (removed again after the step).
        private Vector3 _addedVelocity;
        /// <summary>
        /// Set only after velocity is actually added. AfterSimulation subtracts only when this is
        /// set, so a step that skipped the addition never has velocity taken away.
        /// </summary>
        private bool _velocityAdded;

        // Status logging, and the poses recorded after each step so that a move of another player's craft
        // between steps can be followed as a network correction.
        private float _nextStatusLogTime;
        private bool _poseRecorded;
        private Vector3 _recordedCharacterPosition;
        private Vector3 _recordedCraftPosition;
        private Quaternion _recordedCraftRotation;
        private int _networkCorrections;
        private float _networkCorrectionTotal;
        private float _networkCorrectionMax;

        private bool _errorLogged;

        private void Awake()
        {
            // Instance must be set before the patches are installed, because the patch prefixes
            // dereference Plugin.Instance.
            Instance = this;
            Log = Logger;
            SharedLog.Source = Log;

            IgnoreCharacterCollisionDamage = Config.Bind("Fixes", "IgnoreCharacterCollisionDamage", true,
                "Craft parts take no collision damage from player characters bumping into them.");
            IgnoreCraftRagdollContacts = Config.Bind("Fixes", "IgnoreCraftRagdollContacts", true,
                "Bumping into craft walls/ceilings while walking inside never knocks the player into ragdoll.");
            CapRagdollBlast = Config.Bind("Fixes", "CapRagdollBlast", true,
                "While knocked down (ragdoll), an explosion pushes the character as hard as it would a standing one. " +
                "The game gave every limb the full blast, which could fling the character away at thousands of km/h.");
            CraftReferenceFrame = Config.Bind("Fixes", "CraftReferenceFrame", true,
                "While on or inside a craft, the character moves in the craft's frame of reference in every state " +
                "(walking, jumping, on slopes, falling), instead of only while standing on flat floor.");
            CraftProximityRadius = Config.Bind("Fixes", "CraftProximityRadius", 3f,
                "How close (metres) the character must stay to the craft's colliders to remain in its frame of reference.");
            CraftLeaveDelay = Config.Bind("Fixes", "CraftLeaveDelay", 0.75f,
                "Seconds out of range of the craft before the character is released into world physics.");
            DisableWeightAndPushing = Config.Bind("Fixes", "DisableWeightAndPushing", true,
                "The character no longer pushes dynamic rigidbodies (craft parts) or presses its weight onto the ground body.");
            CameraFollowsCraft = Config.Bind("Fixes", "CameraFollowsCraft", CameraFollowMode.Full,
                "While you stand on or inside a craft, the on-foot camera (first and third person) moves with it, " +
                "and so does walking, which goes where the camera looks. " +
                "Full = turns, pitches and rolls with the craft (the cabin stays still on screen, like on a real ship); " +
                "YawOnly = turns with the craft, horizon stays level; Off = the view stays fixed to the map (the game's own behaviour).");
            ResetViewKey = Config.Bind("Fixes", "ResetViewHotkey", Key.None,
                "Press while on foot to level the camera and face where your character faces, undoing turns the view picked up from a craft. None = off.");

            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false,
                "Log craft enter/leave events and a periodic status line while in a craft's frame of reference.");
            DiagnosticsKey = Config.Bind("Debug", "DiagnosticsHotkey", Key.None,
                "Press to write character/craft physics info to the log. None = off. (F9 is the game's fly-by camera.)");

            // Each patch type in the returned collection counts as not installed, and the matching
            // features are turned off below.
            var patched = Patching.PatchAll(new Harmony(Guid), typeof(Plugin).Assembly);
            PostSimulationPatched = !patched.Contains(typeof(PostSimulationPatch));
            if (!PostSimulationPatched)
            {
                Log.LogWarning("Craft reference frame disabled: its physics hook couldn't be installed (the game may have changed).");
            }
            else if (patched.Contains(typeof(PreSimulationPatch)))
            {
                Log.LogWarning("Other players' crafts: their network corrections won't carry you along (a physics hook is missing); walking on them still works.");
            }
            // The camera follows the craft only if both camera hooks are installed. If either one
            // is missing, following is turned off completely.
            if (patched.Contains(typeof(FirstPersonCameraPatch)) || patched.Contains(typeof(OrbitCameraPatch)))
            {
                CameraFollow.Enabled = false;
                Log.LogWarning("Camera following off: a camera hook couldn't be installed (the game may have changed).");
            }
            Log.LogInfo("Walkable Craft 0.2.6 loaded.");
        }

        internal static bool IsLocalActor(CharacterActor actor)
            => Instance != null && actor != null && actor == Instance._actor;

        internal static AircraftScript CurrentCraft => Instance != null ? Instance._craft : null;

        private void Update()
        {
            try
            {
                Tick();
            }
            catch (System.Exception e)
            {
                // Only the first exception is logged. Later ones are caught without logging, so a
                // failure that repeats every frame does not flood the log.
                if (!_errorLogged) { _errorLogged = true; Log.LogError($"Update failed: {e}"); }
            }
        }

        private void Tick()
        {
            var player = FlightSceneScript.Instance?.LocalPlayer;
            var actor = player?.CharacterActor;
            // Runs when the local character changes, including the change to or from null such as
            // on respawn or scene change. AttachTo must run before the settings below are written,
            // so that it saves the actor's untouched values.
            if (actor != _actor)
            {
                AttachTo(actor);
                if (actor != null && VerboseLogging.Value)
                {
                    Log.LogInfo("Found local character.");
                    LogDiagnostics(player);
                }
            }
            if (actor == null)
            {
                return;
            }

            // These settings are written every frame rather than once, so a config change made
            // while the game is running takes effect on the next frame.
            if (DisableWeightAndPushing.Value)
            {
                actor.canPushDynamicRigidbodies = false;
                actor.applyWeightToGround = false;
            }
            else
            {
                actor.canPushDynamicRigidbodies = _origCanPush;
                actor.applyWeightToGround = _origApplyWeight;
            }

            if (CraftReferenceFrame.Value && PostSimulationPatched)
            {
                actor.supportDynamicGround = true;
                // Bits are OR-ed in, so any layers the actor already treats as moving ground are
                // kept. The saved mask is put back by RestoreGroundSettings.
                actor.dynamicGroundLayerMask |= CraftLayersMask;
                // A very high limit, far above the saved value. RestoreGroundSettings puts the
                // saved value back whenever the craft frame is off.
                actor.maxGroundVelocityChange = 100000f;
            }
            else
            {
                RestoreGroundSettings(actor);
            }

            CameraFollow.CheckController();

            if (Pressed(ResetViewKey.Value))
            {
                CameraFollow.ResetRequested = true;
            }

            var diagKey = DiagnosticsKey.Value;
            // Reads the key the same way Pressed does: Key.None turns the hotkey off, and a
            // missing keyboard or key counts as not pressed.
            if (diagKey != Key.None && Keyboard.current != null && Keyboard.current[diagKey]?.wasPressedThisFrame == true)
            {
                LogDiagnostics(player);
            }
        }

        private void RestoreGroundSettings(CharacterActor actor)
        {
            actor.supportDynamicGround = _origSupportDynamicGround;
            actor.dynamicGroundLayerMask = _origDynamicGroundMask;
            actor.maxGroundVelocityChange = _origMaxGroundVelocityChange;
        }

        /// <summary>
        /// The order matters. First the old actor's events are removed and the frame is left
        /// without converting velocity. Then the old actor gets its saved settings back. Only after
        /// that are the new actor's values saved. Because the old actor is restored before a swap,
        /// an actor seen again later is saved with clean values.
        /// </summary>
        private void AttachTo(CharacterActor actor)
        {
            if (_actor != null)
            {
                _actor.OnPreSimulation -= OnPreSimulation;
                _actor.OnPostSimulation -= OnPostSimulation;
            }
            // convertVelocity is false because the old character may be gone and is no longer
            // driven. Only its inheritance multipliers are restored.
            LeaveCraft("character changed", convertVelocity: false);
            CameraFollow.Reset();
            if (_actor != null)
            {
                RestoreGroundSettings(_actor);
                _actor.canPushDynamicRigidbodies = _origCanPush;
                _actor.applyWeightToGround = _origApplyWeight;
            }

            _actor = actor;
            if (actor != null)
            {
                _origPlanarInherit = actor.inheritedGroundPlanarVelocityMultiplier;
                _origVerticalInherit = actor.inheritedGroundVerticalVelocityMultiplier;
                _origSupportDynamicGround = actor.supportDynamicGround;
                _origDynamicGroundMask = actor.dynamicGroundLayerMask;
                _origMaxGroundVelocityChange = actor.maxGroundVelocityChange;
                _origCanPush = actor.canPushDynamicRigidbodies;
                _origApplyWeight = actor.applyWeightToGround;

                actor.OnPreSimulation += OnPreSimulation;
                actor.OnPostSimulation += OnPostSimulation;
            }
        }

        // Runs before the character's physics step, so the velocity added here moves it with the craft within this step.
        private void OnPreSimulation(float dt)
        {
            // Cleared first, so every early return below leaves nothing for AfterSimulation to
            // subtract.
            _velocityAdded = false;
            if (!CraftReferenceFrame.Value || !PostSimulationPatched)
            {
                // LeaveCraft returns at once when no frame is held, so calling it every step while
                // the feature is off costs little. Switching off while on a craft hands the craft
                // velocity over to the character.
                LeaveCraft("disabled in config", convertVelocity: true);
                return;
            }

            UpdateCraftMembership();
            if (_craftBody == null)
            {
                return;
            }

            var rb = _actor.RigidbodyComponent;
            // Drag is zeroed while in a frame. Otherwise it would also act on the added craft
            // velocity and slow the character compared with the craft.
            rb.LinearDrag = 0f;

            // Added on top of the character's relative velocity. For example, relative (1,0,0) on
            // a craft moving at (80,0,0) gives (81,0,0) for this step.
            _addedVelocity = FrameVelocity(_actor.Position);
            rb.Velocity += _addedVelocity;
            _velocityAdded = true;

            // Throttled to one status line every 2 seconds of game time.
            if (VerboseLogging.Value && Time.time >= _nextStatusLogTime)
            {
                _nextStatusLogTime = Time.time + 2f;
                // The character's position in the craft body's local axes. This is the same
                // transform BeforeSimulation uses to carry the character.
                var local = Quaternion.Inverse(_craftBody.rotation) * (_actor.Position - _craftBody.position);
                Log.LogInfo($"[Frame] in '{_craft.name}'{RemoteNote(_craftIsRemote)}: local={local:F1} grounded={_actor.IsGrounded} "
                    + $"stable={_actor.IsStable} relVel={_actor.Velocity - _addedVelocity:F1} "
                    + $"craftSpeed={_addedVelocity.magnitude:F0}m/s "
                    + $"ground={(_actor.GroundObject ? _actor.GroundObject.name : "none")} "
                    + $"camera={CameraFollowsCraft.Value} tilt={CameraFollow.TiltAngle:F1}"
                    + (_craftIsRemote ? " netCorrections=" + NetworkCorrectionSummary() : ""));
            }
        }

        // How fast a point of the craft moves. For another player's craft, the synced network velocity of its
        // body is used while that body is not debris and has no parent body.
        private Vector3 FrameVelocity(Vector3 point)
        {
            // A debris body, or one with a parent body, falls through to the rigidbody's own point
            // velocity.
            if (_craftIsRemote && _craftBodyScript != null && !_craftBodyScript.IsDebris)
            {
                var sync = _craftBodyScript.SyncData;
                if (sync != null && sync.ParentBody == null)
                {
                    // Rigid-body point velocity: v + ω × r, where r is measured from the centre of
                    // mass. For example, v=(10,0,0), ω=(0,1,0) rad/s and r=(0,0,2) give
                    // (10,0,0)+(2,0,0) = (12,0,0).
                    return sync.Velocity + Vector3.Cross(sync.AngularVelocity, point - _craftBody.worldCenterOfMass);
                }
            }
            return _craftBody.GetPointVelocity(point);
        }

        // The body the on-foot camera should follow: the craft's, or, while this mod's frame is off, the craft
        // body the character stands on. Null otherwise.
        internal Rigidbody CameraFrameBody()
        {
            if (_actor == null)
            {
                return null;
            }
            // A body held by this mod's frame always wins. It is kept during the leave grace
            // period too, so the camera keeps following while the character jumps.
            if (_craftBody != null)
            {
                return _craftBody;
            }
            // With the mod's frame active, no held frame means the character is not treated as on
            // a craft, so the camera follows nothing.
            if (CraftReferenceFrame.Value && PostSimulationPatched)
            {
                return null;
            }
            var ground = _actor.GroundObject;
            var groundBody = _actor.GroundRigidbody3D;
            // The fallback counts only when the ground object belongs to a craft and has a
            // rigidbody. Static or non-craft ground returns null.
            return ground != null && groundBody != null && ground.GetComponentInParent<AircraftScript>() != null ? groundBody : null;
        }

        private static string RemoteNote(bool remote) => remote ? " (another player's craft)" : "";

        /// <summary>
        /// The average divides the total by the count, so the zero-count case returns "0" before
        /// any division happens.
        /// </summary>
        private string NetworkCorrectionSummary()
            => _networkCorrections == 0
                ? "0"
                : $"{_networkCorrections} (avg {_networkCorrectionTotal / _networkCorrections:F2} m, max {_networkCorrectionMax:F2} m)";

        /// <summary>
        /// Records the poses only for another player's craft. These poses are what BeforeSimulation
        /// compares against before the next step.
        /// </summary>
        private void OnPostSimulation(float dt)
        {
            if (!_craftIsRemote || _craftBody == null || _actor == null)
            {
                _poseRecorded = false;
                return;
            }
            _recordedCharacterPosition = _actor.Position;
            _recordedCraftPosition = _craftBody.position;
            _recordedCraftRotation = _craftBody.rotation;
            _poseRecorded = true;
        }

        // Called before the character's pre-simulation update. If another player's craft was moved since the
        // character's last step while the character stayed put, carry the character along by the same rigid motion.
        internal void BeforeSimulation()
        {
            if (!_poseRecorded)
            {
                return;
            }
            // The recorded pose is used at most once. A new one is recorded only after the next
            // step of a remote frame.
            _poseRecorded = false;
            if (!_craftIsRemote || _craftBody == null || !CraftReferenceFrame.Value || !PostSimulationPatched)
            {
                return;
            }

            var pos = _actor.Position;
            // 1e-6 m² is a distance of 1 mm. If the character moved more than that since the
            // record, something else placed it, so the craft's motion is not applied.
            if ((pos - _recordedCharacterPosition).sqrMagnitude > 1e-6f) // the character moved since: not a network step
            {
                return;
            }

            var bodyPos = _craftBody.position;
            var bodyRot = _craftBody.rotation;
            // Below 0.1 mm (1e-8 m²) of movement and 0.001° of turn, the craft counts as unmoved
            // and nothing is done.
            if ((bodyPos - _recordedCraftPosition).sqrMagnitude < 1e-8f
                && Quaternion.Angle(bodyRot, _recordedCraftRotation) < 0.001f)
            {
                return;
            }

            // Follow a move of up to 50 m; a bigger jump is a respawn or teleport.
            var local = Quaternion.Inverse(_recordedCraftRotation) * (pos - _recordedCraftPosition);
            // Keeps the character at the same spot in the craft's local frame. For example, a
            // craft shifted by (0,0,3) with no rotation gives newPos = pos + (0,0,3) and step 3 m,
            // which is followed.
            var newPos = bodyPos + bodyRot * local;
            var step = (newPos - pos).magnitude;
            // Written as a negated ≤ so that a NaN step also counts as too big and is refused.
            if (!(step <= MaxNetworkCorrection))
            {
                if (VerboseLogging.Value)
                {
                    Log.LogInfo($"[Frame] '{_craft.name}' jumped {step:F0} m (a respawn or teleport); not following it.");
                }
                return;
            }
            // Setting Position moves the character directly, so the correction adds no velocity.
            _actor.Position = newPos;
            _networkCorrections++;
            _networkCorrectionTotal += step;
            _networkCorrectionMax = Mathf.Max(_networkCorrectionMax, step);
        }

        // Called before the character's post-simulation update: removes the velocity added before the step.
        internal void AfterSimulation()
        {
            // Subtracts exactly the value added in OnPreSimulation. This returns the character to
            // a velocity relative to the craft, which is what the game's movement logic sees
            // between steps.
            if (_velocityAdded)
            {
                _actor.RigidbodyComponent.Velocity -= _addedVelocity;
                _velocityAdded = false;
            }
        }

        private void UpdateCraftMembership()
        {
            var ground = _actor.GroundObject;
            // Only a craft found above the current ground object counts. Being near a craft
            // without standing on it never starts a frame.
            var craft = ground != null ? ground.GetComponentInParent<AircraftScript>() : null;

            // Standing on a craft body: that body is the frame.
            if (craft != null && _actor.GroundRigidbody3D != null)
            {
                // Refreshes the timer on every grounded step. EnterCraft returns at once when the
                // craft and body are unchanged.
                EnterCraft(craft, _actor.GroundRigidbody3D, "standing on it");
                _lastNearCraftTime = Time.time;
                return;
            }

            // _craftBody uses Unity's null check, so a destroyed body counts as null and drops the
            // frame without converting velocity, because there is no body left to take a velocity
            // from.
            if (_craft == null || _craftBody == null)
            {
                if (_craft != null) { LeaveCraft("craft body gone", convertVelocity: false); }
                return;
            }

            // Not grounded on any craft: stay for a grace period while the character is still right beside it.
            var nearby = Physics.OverlapSphere(_actor.Position, CraftProximityRadius.Value, CraftLayersMask, QueryTriggerInteraction.Ignore);
            foreach (var c in nearby)
            {
                if (c.GetComponentInParent<AircraftScript>() == _craft)
                {
                    _lastNearCraftTime = Time.time;
                    break;
                }
            }
            // With a 0.75 s delay and the last contact at t=10.0, the character stays in the frame
            // until t=10.75 and is released on the first step after that, keeping its world
            // velocity.
            if (Time.time - _lastNearCraftTime > CraftLeaveDelay.Value)
            {
                LeaveCraft("left the craft", convertVelocity: true);
            }
        }

        /// <summary>
        /// Also used to switch straight from one craft body to another. In that case the previous
        /// frame's velocity is read before SetFrame replaces it.
        /// </summary>
        internal void EnterCraft(AircraftScript craft, Rigidbody body, string reason)
        {
            if (craft == _craft && body == _craftBody)
            {
                return;
            }
            var hadPrevious = _craftBody != null;
            var prevCraftVelocity = hadPrevious ? FrameVelocity(_actor.Position) : Vector3.zero;
            SetFrame(craft, body);
            // When the character is not stable, its velocity is adjusted to keep the same world
            // velocity. For example, leaving a frame moving at (20,0,0) for one moving at (5,0,0)
            // adds (15,0,0) to the relative velocity.
            if (!_actor.IsStable)
            {
                // Keep the world velocity: add the old frame's velocity and subtract the new frame's.
                _actor.Velocity += prevCraftVelocity - FrameVelocity(_actor.Position);
            }
            // The game's own ground velocity inheritance is off while in the frame.
            _actor.inheritedGroundPlanarVelocityMultiplier = 0f;
            _actor.inheritedGroundVerticalVelocityMultiplier = 0f;
            // Logged only on a fresh entry, not when switching between bodies.
            if (VerboseLogging.Value && !hadPrevious)
            {
                Log.LogInfo($"[Frame] Entered '{craft.name}' frame{RemoteNote(_craftIsRemote)} ({reason}). "
                    + $"craftSpeed={FrameVelocity(_actor.Position).magnitude:F0}m/s");
            }
        }

        private void SetFrame(AircraftScript craft, Rigidbody body)
        {
            // Network correction statistics carry over when only the body changes within the same
            // craft. They are reset for a different craft.
            var sameFrame = craft == _craft;
            _craft = craft;
            _craftBody = body;
            _craftIsRemote = craft != null && craft.RemoteAircraft;
            _craftBodyScript = null;
            if (_craftIsRemote && body != null)
            {
                // The body script is looked up only for remote crafts, because FrameVelocity reads
                // synced data only in that case.
                body.TryGetComponent(out _craftBodyScript);
            }
            // Cleared so that a pose recorded against the previous body is never compared with the
            // new one.
            _poseRecorded = false;
            if (!sameFrame)
            {
                _networkCorrections = 0;
                _networkCorrectionTotal = 0f;
                _networkCorrectionMax = 0f;
            }
            _lastNearCraftTime = Time.time;
        }

        private void LeaveCraft(string reason, bool convertVelocity)
        {
            // Returns early when no frame is held, so calling it repeatedly leaves settings and
            // velocity unchanged.
            if (_craft == null && _craftBody == null)
            {
                return;
            }
            if (_actor != null)
            {
                if (convertVelocity && _craftBody != null)
                {
                    // Hand the craft's velocity over so the character keeps its world velocity.
                    _actor.Velocity += FrameVelocity(_actor.Position);
                }
                _actor.inheritedGroundPlanarVelocityMultiplier = _origPlanarInherit;
                _actor.inheritedGroundVerticalVelocityMultiplier = _origVerticalInherit;
            }
            if (VerboseLogging.Value)
            {
                // The log is written before the fields are cleared, because it reads the craft
                // name and the remote flag.
                Log.LogInfo($"[Frame] Left '{(_craft != null ? _craft.name : "?")}' frame{RemoteNote(_craftIsRemote)} ({reason})."
                    + (_craftIsRemote ? " Network corrections followed: " + NetworkCorrectionSummary() + "." : ""));
            }
            _craft = null;
            _craftBody = null;
            _craftIsRemote = false;
            _craftBodyScript = null;
            _poseRecorded = false;
        }

        // Called after the player leaves a seat: puts the character straight into the frame of the craft it sat in,
        // at rest relative to it.
        internal void OnExitedSeat(AircraftScript craft, Rigidbody body)
        {
            if (!CraftReferenceFrame.Value || !PostSimulationPatched || craft == null || body == null || _actor == null)
            {
                return;
            }
            // Entering from a seat goes through SetFrame directly, not EnterCraft. Any old frame
            // is dropped without converting velocity, because the velocity is set to zero next.
            LeaveCraft("re-entering from seat", convertVelocity: false);
            SetFrame(craft, body);
            // Zero relative velocity plus the craft velocity added each step leaves the character
            // at rest relative to the craft.
            _actor.Velocity = Vector3.zero;
            _actor.inheritedGroundPlanarVelocityMultiplier = 0f;
            _actor.inheritedGroundVerticalVelocityMultiplier = 0f;
            if (VerboseLogging.Value)
            {
                Log.LogInfo($"[Frame] Stood up in '{craft.name}'{RemoteNote(_craftIsRemote)}. craftSpeed={FrameVelocity(_actor.Position).magnitude:F0}m/s "
                    + $"exitPos(local)={Quaternion.Inverse(body.rotation) * (_actor.Position - body.position):F1}");
            }
        }

        private void LogDiagnostics(FlightScenePlayer player)
        {
            var actor = player.CharacterActor;
            var layer = actor.gameObject.layer;
            // The check below reports true only when all three craft layer bits are set in the
            // actor's moving-ground mask.
            var groundMask = (int)actor.dynamicGroundLayerMask;
            Log.LogInfo($"[Diag] Character layer={layer} ({LayerMask.LayerToName(layer)}), collides with " +
                $"aircraft(21)={!Physics.GetIgnoreLayerCollision(layer, AircraftLayer)} " +
                $"collisionsOff(25)={!Physics.GetIgnoreLayerCollision(layer, CollisionsOffLayer)} " +
                $"otherPlayers(26)={!Physics.GetIgnoreLayerCollision(layer, RemoteAircraftLayer)}; " +
                $"follows moving ground on 21/25/26={(groundMask & CraftLayersMask) == CraftLayersMask}, " +
                $"bodyMass={actor.CharacterBody.Mass}, rbMass={actor.RigidbodyComponent.Mass}");
            Log.LogInfo($"[Diag] grounded={actor.IsGrounded}, stable={actor.IsStable}, " +
                $"ground={(actor.GroundObject ? actor.GroundObject.name : "none")}, " +
                $"inCraftFrame={(_craft != null ? _craft.name : "no")}, velocity={actor.Velocity:F1}");
            Log.LogInfo($"[Diag] {StandingOnText(actor)}");
            Log.LogInfo($"[Diag] {CameraFollow.DiagnosticsText()}");
        }

        private string StandingOnText(CharacterActor actor)
        {
            var ground = actor.GroundObject;
            var craft = ground != null ? ground.GetComponentInParent<AircraftScript>() : null;
            var standing = craft != null
                ? $"Standing on '{craft.name}', " + (craft.RemoteAircraft
                    ? "another player's craft (remote)"
                    : "a craft simulated here (yours or AI; not remote)")
                  + $", ground layer {ground.layer} ({LayerMask.LayerToName(ground.layer)})"
                : ground != null ? $"Standing on '{ground.name}' (not a craft)" : "Standing on nothing (in the air)";
            var frame = _craft != null
                ? $"moving in '{_craft.name}' frame (remote={_craftIsRemote}"
                    + (_craftIsRemote ? ", network corrections followed: " + NetworkCorrectionSummary() : "") + ")"
                : "not in any craft's frame";
            return $"{standing}; {frame}.";
        }

        private static bool Pressed(Key key)
            => key != Key.None && Keyboard.current != null && Keyboard.current[key]?.wasPressedThisFrame == true;

        internal static bool IsCharacter(Rigidbody rb)
            => rb != null && rb.TryGetComponent<CharacterActor>(out _);
    }

    // ---- Patches ----
    // A patch that can't be installed is reported by Patching.PatchAll; the features that need it are turned off.

    // Before the character's post-simulation update: removes the craft velocity added before the step.
    [HarmonyPatch(typeof(CharacterActor), "PostSimulationUpdate", new[] { typeof(float) })]
    internal static class PostSimulationPatch
    {
        // Acts only for the tracked local actor. Other characters' simulation updates pass through
        // unchanged.
        static void Prefix(CharacterActor __instance)
        {
            if (Plugin.IsLocalActor(__instance))
            {
                Plugin.Instance.AfterSimulation();
            }
        }
    }

    // Before the character's pre-simulation update: follows network corrections of another player's craft.
    [HarmonyPatch(typeof(CharacterActor), "PreSimulationUpdate", new[] { typeof(float) })]
    internal static class PreSimulationPatch
    {
        static void Prefix(CharacterActor __instance)
        {
            if (Plugin.IsLocalActor(__instance))
            {
                // Exceptions from the correction are caught here, so they never reach the
                // character's pre-simulation update.
                try { Plugin.Instance.BeforeSimulation(); }
                catch (System.Exception) { }
            }
        }
    }

    // When the player leaves a seat, puts the character into the frame of the craft it sat in.
    [HarmonyPatch(typeof(FlightScenePlayer), nameof(FlightScenePlayer.ExitAircraft))]
    internal static class ExitAircraftPatch
    {
        /// <summary>
        /// The craft and body are read before the original method runs, so the seat and aircraft
        /// are taken as they were while seated. The seat part's body is used first, then the main
        /// cockpit's body.
        /// </summary>
        static void Prefix(FlightScenePlayer __instance, out (AircraftScript, Rigidbody) __state)
        {
            var craft = __instance.Aircraft;
            var body = __instance.CurrentSeat?.PartScript?.Body?.RigidBody?.PhysxRigidBody
                       ?? craft?.MainCockpit?.Body?.RigidBody?.PhysxRigidBody;
            __state = (craft, body);
        }

        static void Postfix(FlightScenePlayer __instance, (AircraftScript, Rigidbody) __state)
        {
            // Acts only for the primary local player whose actor this plugin tracks. The null
            // checks are done inside OnExitedSeat.
            if (__instance.IsPrimaryLocal && Plugin.IsLocalActor(__instance.CharacterActor))
            {
                Plugin.Instance.OnExitedSeat(__state.Item1, __state.Item2);
            }
        }
    }

    // Craft bodies skip their collision handling for characters, so bumping into parts does no damage.
    [HarmonyPatch(typeof(CraftBody), "OnCollisionEnter")]
    internal static class BodyCollisionPatch
    {
        static bool Prefix(Collision collision)
        {
            // Returning false skips the body's own OnCollisionEnter for that contact. Collisions
            // with anything that is not a character still run it.
            if (Plugin.IgnoreCharacterCollisionDamage.Value && Plugin.IsCharacter(collision.rigidbody))
            {
                return false;
            }
            return true;
        }
    }
}
