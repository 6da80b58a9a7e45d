using System;
using Assets.Scripts.Character.State;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using Lightbug.CharacterControllerPro.Core;
using UnityEngine;
using HarmonyLib;

namespace WalkableCraft
{
    /// <summary>
    /// The on-foot camera turns with the craft the player is standing on.
    ///
    /// Each frame the change in the craft's orientation since the last frame
    /// is taken. With the setting on Full the whole of it is added to the
    /// camera; otherwise only its turn about the vertical goes into the
    /// camera's heading, and what is left eases back to level. The heading
    /// part always goes into the camera's own angles; the rest is rotated
    /// into the camera after its update, and steering then goes by the
    /// camera's own rotation from before that was added.
    /// </summary>
    internal static partial class CameraFollow
    {
        // A step this large is far more than one frame's worth of flight can
        // produce, so it is a craft that has been put back somewhere, not a
        // turn to follow.
        private const float MaxStepAngle = 60f;

        // A third of a second back to level: enough that it is not a jump,
        // not so long that the horizon stays canted.
        private const float LevelRate = 3f;

        /// <summary>
        /// The body followed last frame and its rotation then. A turn is only measured against the
        /// same body, so a switch gives no turn for that frame.
        /// </summary>
        private static Rigidbody _body;
        private static Quaternion _bodyRotation;

        /// <summary>
        /// The camera the prefix accepted. The postfix acts only on that same one.
        /// </summary>
        private static CameraController _controller;
        private static Transform _steerReference;
        private static CharacterStateController _stateController;
        /// <summary>
        /// What steering used before our reference took over, handed back by RestoreSteering.
        /// </summary>
        private static Transform _originalReference;

        /// <summary>
        /// Switched off by CameraPatchErrors.Report after an error in either camera hook.
        /// </summary>
        internal static bool Enabled { get; set; } = true;

        /// <summary>
        /// When true, the next camera update turns the view to face the way the
        /// player's character faces. Consumed in BeforeCameraUpdate.
        /// </summary>
        internal static bool ResetRequested { get; set; } = false;

        // The angles the interactive camera takes in on its next update;
        // ResetView writes the new heading here.
        private static readonly AccessTools.FieldRef<InteractiveCameraController, Vector2> DeltaRotation =
            AccessTools.FieldRefAccess<InteractiveCameraController, Vector2>("_deltaRotation");

        // The first-person controller's own current angles.
        private static readonly AccessTools.FieldRef<FirstPersonCharacterCameraController, Vector2> FpCurrentRotation =
            AccessTools.FieldRefAccess<FirstPersonCharacterCameraController, Vector2>("_currentRotation");

        private static readonly AccessTools.FieldRef<OrbitCameraController, Vector2> OrbitCurrentRotation =
            AccessTools.FieldRefAccess<OrbitCameraController, Vector2>("_currentRotation");

        /// <summary>
        /// True when the orbit camera is centred on a rigidbody; see IsOnFootCamera.
        /// </summary>
        private static readonly AccessTools.FieldRef<OrbitCameraController, bool> OrbitCenterOnBody =
            AccessTools.FieldRefAccess<OrbitCameraController, bool>("_centerOnRigidBody");

        private static readonly AccessTools.FieldRef<OrbitCameraController, Func<Transform>> OrbitTarget =
            AccessTools.FieldRefAccess<OrbitCameraController, Func<Transform>>("_targetTransform");

        /// <summary>
        /// The part of the craft's turn that is rotated into the camera after
        /// each of its updates. Identity when there is nothing to apply.
        /// </summary>
        private static Quaternion _tilt = Quaternion.identity;

        /// <summary>
        /// The frame the current correction was worked out in, so that a camera
        /// update run more than once a frame is not followed twice.
        /// </summary>
        private static int _frame = -1;

        /// <summary>
        /// The heading the camera has been turned by so far, in degrees, signed
        /// by turn direction. Reported in the diagnostics.
        /// </summary>
        private static float _yawFollowed;

        /// <summary>
        /// The most the camera was turned from level so far, in degrees. Reported in the
        /// diagnostics: it says whether the correction ever fired, while TiltAngle only says
        /// what it is doing now.
        /// </summary>
        private static float _maxTilt;

        /// <summary>
        /// The size of the correction that went into the camera, in degrees.
        /// </summary>
        internal static float TiltAngle => Quaternion.Angle(Quaternion.identity, _tilt);

        /// <summary>
        /// Lets go of the correction when the camera in use is not an on-foot
        /// camera, for callers outside the camera's own update.
        /// </summary>
        internal static void CheckController()
        {
            var controller = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.Controller : null;
            if (controller == null || !IsOnFootCamera(controller))
            {
                // No camera at all also counts as not on foot, so the correction is dropped.
                Reset();
            }
        }

        /// <summary>
        /// Let go of the correction and of the followed body, and hand
        /// steering back to the reference it had before.
        /// </summary>
        internal static void Reset()
        {
            _tilt = Quaternion.identity;
            _body = null;
            _controller = null;
            // The state controller stays cached; only its reference is handed back.
            RestoreSteering();
        }

        /// <summary>
        /// Whether the camera in use is one whose angles are the player's own
        /// rather than the aircraft's: the first-person controller off the
        /// cockpit, or an orbit camera looking at the player while they are
        /// not in an aircraft.
        /// </summary>
        internal static bool IsOnFootCamera(CameraController controller)
        {
            // The gameplay controller is the camera in use both off the craft
            // and at the cockpit itself; the difference is a flag.
            if (controller is FirstPersonCharacterCameraController fp)
            {
                return !fp.IsCockpitMode;
            }
            if (controller is OrbitCameraController orbit)
            {
                // An orbit camera centred on a body is watching that body, not
                // the player. Otherwise it counts only when it looks at the
                // player's own camera target while they are out of an aircraft.
                if (OrbitCenterOnBody(orbit))
                {
                    return false;
                }
                var player = FlightSceneScript.Instance != null ? FlightSceneScript.Instance.LocalPlayer : null;
                var targetGetter = OrbitTarget(orbit);
                return player != null && player.Aircraft == null && targetGetter != null
                    && targetGetter() == player.AvatarCameraTarget;
            }
            return false;
        }

        internal static void BeforeCameraUpdate(InteractiveCameraController camera)
        {
            if (!Enabled || Time.frameCount == _frame)
            {
                return;
            }
            // Stamped before the checks below, so a second update in the same frame is skipped
            // even when this one let go.
            _frame = Time.frameCount;

            // Only a camera whose angles are the player's own is followed.
            if (!IsOnFootCamera(camera))
            {
                Reset();
                return;
            }
            _controller = camera;

            if (ResetRequested)
            {
                ResetRequested = false;
                // Runs before this frame's turn is taken, so the craft's turn still applies on top
                // of the new heading.
                ResetView(camera);
            }

            var mode = Plugin.CameraFollowsCraft.Value;
            // With the mode Off no body is asked for, and _body is cleared. Following then
            // restarts from the body's current rotation, with no jump.
            var body = mode == CameraFollowMode.Off ? null : Plugin.Instance?.CameraFrameBody();
            var turn = Quaternion.identity;
            if (body != null)
            {
                var rotation = body.transform.rotation;
                // The first frame on a body, or the first after a switch, only stores the rotation
                // and gives no turn.
                if (body == _body)
                {
                    // The world-space change since last frame. If the craft yawed from 30° to 32°,
                    // this is a 2° turn about the vertical.
                    turn = rotation * Quaternion.Inverse(_bodyRotation);
                    if (Quaternion.Angle(Quaternion.identity, turn) > MaxStepAngle)
                    {
                        // Too large to be flight; see MaxStepAngle.
                        turn = Quaternion.identity;
                    }
                }
                _body = body;
                _bodyRotation = rotation;
            }
            else
            {
                _body = null;
            }

            // Unscaled, so the easing also runs while game time is slowed or paused. A hitch
            // counts as at most 0.1 s, which closes no more than 1 - e^-0.3 ≈ 26% of the gap in
            // one frame.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
            if (body != null && mode == CameraFollowMode.Full)
            {
                // Full: keep the whole rotation, pitch and roll together,
                // so the horizon rolls as the craft rolls.
                _tilt = Quaternion.Normalize(turn * _tilt);
            }
            else
            {
                if (body != null)
                {
                    // The turn about the vertical alone goes into the heading;
                    // adding pitch would point the camera sideways in every
                    // banked turn.
                    // The swing is dropped here; only the yaw reaches the camera's angles.
                    AddYaw(camera, TwistAboutUp(turn, out _));
                }
                // Ease the accumulated change back out.
                _tilt = Quaternion.Slerp(_tilt, Quaternion.identity, 1f - Mathf.Exp(-LevelRate * dt));
                // At 60 fps the slerp above closes about 4.9% of the gap each frame (1 - e^-0.05).
                // Under 0.05° it snaps to exact identity, so the postfix can stop rotating and
                // hand steering back.
                if (Quaternion.Angle(Quaternion.identity, _tilt) < 0.05f)
                {
                    _tilt = Quaternion.identity;
                }
            }

            // The heading part of what is left goes into the camera's own
            // angles; only the rest stays to be rotated in after the update.
            Quaternion swing;
            // In Full mode as well, the yaw part is moved into the camera's angles every frame.
            // After this, _tilt holds only pitch and roll.
            AddYaw(camera, TwistAboutUp(_tilt, out swing));
            _tilt = swing;
            // Reset leaves this alone, so it is the largest since the class was first used.
            _maxTilt = Mathf.Max(_maxTilt, TiltAngle);
        }

        internal static void AfterCameraUpdate(InteractiveCameraController camera)
        {
            if (!Enabled || camera != _controller)
            {
                return;
            }

            // With no correction there is nothing to rotate, and steering goes back to its own
            // reference.
            if (_tilt == Quaternion.identity)
            {
                RestoreSteering();
                return;
            }

            var transform = camera.CameraTransform;
            var original = transform.rotation;

            // Only Orbit keeps a point it orbits: carry that along, or the
            // rotation moves the camera off it.
            if (camera is OrbitCameraController)
            {
                var focal = camera.CameraManager.CameraFocalPosition.position;
                // Rotating the offset from the focal point keeps the camera at the same distance
                // from it.
                transform.position = focal + _tilt * (transform.position - focal);
            }
            transform.rotation = _tilt * original;

            // Steer by the camera's own rotation, from before the craft's
            // turn was added to it.
            UseLevelSteering(transform.position, original);
        }

        /// <summary>
        /// Turns the view to face the way the player's character faces,
        /// flattened onto the horizontal.
        /// </summary>
        private static void ResetView(InteractiveCameraController camera)
        {
            var player = FlightSceneScript.Instance != null ? FlightSceneScript.Instance.LocalPlayer : null;
            var actor = player != null ? player.CharacterActor : null;
            Vector3 level = actor != null ? Vector3.ProjectOnPlane(actor.transform.forward, Vector3.up) : Vector3.zero;
            // A character facing straight up or down has no horizontal heading. The request is
            // already consumed, so nothing changes.
            if (level.sqrMagnitude < 1e-6f) return;
            _tilt = Quaternion.identity;
            // Measured from +z toward +x. A character facing (1, 0, 0) gives 90°.
            float heading = Mathf.Atan2(level.x, level.z) * Mathf.Rad2Deg;
            // The yaw is turned to the heading; Orbit keeps its pitch, the
            // first person view is levelled.
            ref Vector2 r = ref DeltaRotation(camera);
            // The stored yaw is not wrapped. From 350° to a heading of 10° it becomes 370°, a 20°
            // step rather than -340°.
            r = new Vector2(camera is OrbitCameraController ? r.x : 0f, r.y + Mathf.DeltaAngle(r.y, heading));
        }

        /// <summary>
        /// Splits a rotation into its turn about the vertical, returned in
        /// degrees, and the swing that is left once that turn is taken out.
        /// </summary>
        private static float TwistAboutUp(Quaternion q, out Quaternion swing)
        {
            // Keeping only y and w gives the turn about the vertical. A pure 90° yaw, (0, 0.7071,
            // 0, 0.7071), has length 1, a turn of 90° and an identity swing.
            var axis = new Quaternion(0f, q.y, 0f, q.w);
            float length = Mathf.Sqrt(axis.y * axis.y + axis.w * axis.w);
            // Both near zero means a half turn about a horizontal axis.
            if (length < 1e-6f)
            {
                // No part of it about the vertical at all, so the whole of it
                // is the swing already.
                swing = q;
                return 0f;
            }
            axis = new Quaternion(0f, axis.y / length, 0f, axis.w / length);
            // Taken out on the right, so swing * twist gives q back.
            swing = Quaternion.Normalize(q * Quaternion.Inverse(axis));

            // Signed, and brought into (-180, 180].
            float raw = 2f * Mathf.Atan2(axis.y, axis.w) * Mathf.Rad2Deg;
            // Raw can run up to 360° when w is negative. For example, 350° comes back as -10°.
            return Mathf.DeltaAngle(0f, raw);
        }

        private static void UseLevelSteering(Vector3 position, Quaternion rotation)
        {
            var player = FlightSceneScript.Instance != null ? FlightSceneScript.Instance.LocalPlayer : null;
            var actor = player != null ? player.CharacterActor : null;
            if (actor == null)
            {
                return;
            }
            // Cached per actor. On a new actor the old controller's reference is handed back
            // first.
            if (_stateController == null || _stateController.CharacterActor != actor)
            {
                RestoreSteering();
                _stateController = actor.GetComponentInChildren<CharacterStateController>();
                if (_stateController == null)
                {
                    // Without a state controller, steering stays as the game has it.
                    return;
                }
            }

            if (_steerReference == null)
            {
                // Made once and reused. It survives scene loads and is hidden and never saved.
                var holder = new GameObject("WalkableCraft_SteeringReference");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                holder.hideFlags = HideFlags.HideAndDontSave;
                _steerReference = holder.transform;
            }
            // A copy of the camera's pose from before the correction was rotated in.
            _steerReference.SetPositionAndRotation(position, rotation);

            // The original is saved only on the switch, so our own reference never overwrites it
            // on later frames.
            if (_stateController.ExternalReference != _steerReference)
            {
                _originalReference = _stateController.ExternalReference;
                _stateController.ExternalReference = _steerReference;
            }
        }

        private static void RestoreSteering()
        {
            if (_stateController != null && _steerReference != null
                && _stateController.ExternalReference == _steerReference)
            {
                var original = _originalReference;
                // With nothing saved, steering falls back to the camera itself.
                if (original == null && CameraManagerScript.Instance != null)
                {
                    original = CameraManagerScript.Instance.CameraTransform;
                }
                _stateController.ExternalReference = original;
            }
            _originalReference = null;
        }

        internal static string DiagnosticsText()
        {
            var mode = Plugin.CameraFollowsCraft.Value;
            var controller = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.Controller : null;
            string view = controller == null ? "none" : controller.Name + (IsOnFootCamera(controller) ? " (on foot)" : " (not on foot)");
            bool held = _stateController != null && _steerReference != null
                && _stateController.ExternalReference == _steerReference;
            return $"Camera follows craft: {mode}{(Enabled ? "" : " (camera hook missing)")}; view={view}; "
                + $"following={(_body != null ? _body.name : "nothing")}; "
                + $"tilt now {TiltAngle:F1}° (max {_maxTilt:F1}°); "
                + $"yaw followed {_yawFollowed:F0}° total; "
                + $"steering by {(held ? "level copy of the camera" : "the camera")}.";
        }
    }

    /// <summary>
    /// Hooks the first-person camera's update so the craft's turn is followed
    /// before it and applied after it.
    /// </summary>
    [HarmonyPatch(typeof(FirstPersonCharacterCameraController), "Update", new Type[] { typeof(int) })]
    internal static class FirstPersonCameraPatch
    {
        private static void Prefix(FirstPersonCharacterCameraController __instance)
        {
            try
            {
                // Every hook is wrapped so that no exception leaves into the game's camera update.
                CameraFollow.BeforeCameraUpdate(__instance);
            }
            catch (Exception e)
            {
                CameraPatchErrors.Report(e);
            }
        }

        private static void Postfix(FirstPersonCharacterCameraController __instance)
        {
            try
            {
                CameraFollow.AfterCameraUpdate(__instance);
            }
            catch (Exception e)
            {
                CameraPatchErrors.Report(e);
            }
        }
    }

    /// <summary>
    /// The same for the orbit camera, used when looking at the player from
    /// outside.
    /// </summary>
    [HarmonyPatch(typeof(OrbitCameraController), "Update", new Type[] { typeof(int) })]
    internal static class OrbitCameraPatch
    {
        private static void Prefix(OrbitCameraController __instance)
        {
            try
            {
                CameraFollow.BeforeCameraUpdate(__instance);
            }
            catch (Exception e)
            {
                CameraPatchErrors.Report(e);
            }
        }

        private static void Postfix(OrbitCameraController __instance)
        {
            try
            {
                CameraFollow.AfterCameraUpdate(__instance);
            }
            catch (Exception e)
            {
                CameraPatchErrors.Report(e);
            }
        }
    }

    /// <summary>
    /// One best-effort error catch for the camera patches above, which run on the frame's
    /// camera update and must never be let to throw into the game. A report switches camera
    /// following off and logs once to the plugin's own log, so the same error does not repeat
    /// every frame and the rest of the mod carries on.
    /// </summary>
    internal static class CameraPatchErrors
    {
        private static bool _logged;

        internal static void Report(Exception e)
        {
            // Switched off first, so later frames return at once even if the reset below fails.
            CameraFollow.Enabled = false;
            // Guarded so that a failure in Reset cannot escape the patch's catch.
            try { CameraFollow.Reset(); } catch (Exception) { }
            // Only the first error is logged; later ones only switch following off again.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogError($"Camera following switched off after an error: {e}");
            }
        }
    }
}
