using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Assets.Scripts.Flight.Cameras;

namespace GraphicsPlus;

/// <summary>
/// URP camera motion vectors for the flight camera.
///
/// A postfix on URP's internal MotionVectorsPersistentData.Update(), which keeps the
/// previous frame's matrices, replaces the main camera's previous view-projection with
/// one built from a chosen previous camera pose. The screen-wide blur then follows the
/// settings: none across a teleport or with objects-only blur; otherwise the craft's
/// own motion stays while the camera's turning is taken out (with the craft in the
/// cockpit, along with the focus point in orbit views), and a share of the real
/// previous pose is lent back by the camera-turn blur setting.
/// </summary>
internal static class CameraMotion
{
    private static int _lastFrame = -1;
    private static FieldInfo _previousViewProjection;
    private static FieldInfo _previousProjection;
    private static bool _hasPrevious;

    private static Vector3 _prevCameraPos;
    private static Vector3 _prevFocusPos;   // resolved look-at point
    private static Quaternion _prevCameraRot;
    private static Quaternion _prevFocusRot;

    /// <summary>
    /// This is 500 m squared. A camera or focus jump of more than 500 m between updates is treated
    /// as a teleport.
    /// </summary>
    private const float TeleportDistanceSqr = 250000f;

    // Unity's camera looks down -Z in view space.
    private static readonly Matrix4x4 FlipZ = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));

    /// <summary>True while the injected previous view-projection is in place for this frame.</summary>
    internal static bool CompensationActive { get; private set; }

    // ============================================================
    //  The per-frame hook
    // ============================================================

    private static void OnUpdate(object persistentData, UniversalCameraData cameraData)
    {
        CameraManagerScript manager = CameraManagerScript.Instance;
        Camera cam = cameraData?.camera;
        Camera main = manager != null ? manager.MainCamera : Camera.main;
        // Only the main flight camera is changed, and any other camera keeps URP's own previous
        // matrices.
        if (cam == null || cam != main)
        {
            return;
        }

        // Only one update per frame is wanted.
        int frame = Time.frameCount;
        // A second call in the same frame returns here, before the flag is reset, so the first
        // call's result and CompensationActive stand.
        if (frame == _lastFrame)
        {
            return;
        }

        Assets.Scripts.GameWorld world = Assets.Scripts.GameWorld.Instance;
        // Poses are kept with the floating-origin offset added, so an origin shift is not read as
        // camera motion or a teleport.
        Vector3 floatOffset = world != null ? world.FloatingOriginOffset : Vector3.zero;

        Transform camT = cam.transform;
        Vector3 camPos = camT.position + floatOffset;
        Quaternion camRot = camT.rotation;

        // The point the camera looks at.
        Transform focal = manager != null ? manager.CameraFocalPosition : null;
        bool hasFocal = focal != null;
        Vector3 focusPos = hasFocal ? focal.position + floatOffset : camPos;
        Quaternion focusRot = hasFocal ? focal.rotation : camRot;

        CameraController ctl = manager != null ? manager.Controller : null;
        bool cockpit = ctl is CockpitCameraController || ctl is FirstPersonCameraController;

        // This is cleared every frame, so it is true only when the matrix below was actually
        // written.
        CompensationActive = false;
        // A gap of more than two frames makes the stored pose stale, so nothing is injected. The
        // pose is still refreshed at the end.
        if (_hasPrevious && (frame - _lastFrame) <= 2 && WantsCompensation(cameraData))
        {
            bool movedCamera = (camPos - _prevCameraPos).sqrMagnitude > TeleportDistanceSqr;
            bool movedFocus = (focusPos - _prevFocusPos).sqrMagnitude > TeleportDistanceSqr;

            Vector3 wantedPos;
            Quaternion wantedRot;
            if (movedCamera || movedFocus)
            {
                // A teleport: no camera motion at all.
                wantedPos = camPos;
                wantedRot = camRot;
                PostFx.SuppressFor(1);
            }
            else if (Plugin.MotionBlur.Value == MotionBlurChoice.ObjectsOnly)
            {
                // The whole frame is left alone: only objects blur.
                wantedPos = camPos;
                wantedRot = camRot;
            }
            else
            {
                Vector3 restPos;
                Quaternion restRot;
                if (!hasFocal)
                {
                    // No focus: keep the camera's translation, drop its turn.
                    restPos = _prevCameraPos;
                    restRot = camRot;
                }
                else if (cockpit)
                {
                    // Cockpit/first person: the camera carried rigidly with the craft, so
                    // the craft's motion stays and the look around it goes.
                    Quaternion rot = _prevFocusRot * Quaternion.Inverse(focusRot);
                    // rot carries the current focus orientation onto the previous one. The
                    // camera's offset from the focus is turned by it and hung on the previous
                    // focus position. If the craft did not turn, rot is identity and only the
                    // focus translation remains.
                    restPos = _prevFocusPos + rot * (camPos - focusPos);
                    restRot = rot * camRot;
                }
                else
                {
                    // Orbit views: the camera translated with the focus point.
                    restPos = camPos + (_prevFocusPos - focusPos);
                    restRot = camRot;
                }

                // Lend back a share of the real camera motion.
                float lend = Mathf.Clamp01(Plugin.CameraTurnBlur.Value);
                // 0 keeps only the rest pose and 1 gives the real previous pose. For example, 0.25
                // moves a quarter of the way toward the real pose.
                wantedPos = Vector3.Lerp(restPos, _prevCameraPos, lend);
                wantedRot = Quaternion.Slerp(restRot, _prevCameraRot, lend);
            }

            // These are URP's own arrays. Writing an element changes the persistent data in place,
            // so no assignment back is needed.
            Matrix4x4[] previousProjection = (Matrix4x4[])_previousProjection.GetValue(persistentData);
            Matrix4x4[] previousViewProjection = (Matrix4x4[])_previousViewProjection.GetValue(persistentData);
            if (previousProjection != null && previousViewProjection != null && previousViewProjection.Length != 0)
            {
                // The view matrix is the inverse of the camera transform, with Z flipped. The
                // offset is taken back off because the renderer works in floating-origin space.
                // Only element 0 is written, since XR is excluded in WantsCompensation.
                Matrix4x4 view = FlipZ * Matrix4x4.TRS(wantedPos - floatOffset, wantedRot, Vector3.one).inverse;
                previousViewProjection[0] = previousProjection[0] * view;
                CompensationActive = true;
            }
        }

        // The pose is stored even when nothing was injected, so the next frame always compares
        // against this one.
        _prevCameraPos = camPos;
        _prevCameraRot = camRot;
        _prevFocusPos = focusPos;
        _prevFocusRot = focusRot;
        _hasPrevious = true;
        _lastFrame = frame;
    }

    private static bool WantsCompensation(UniversalCameraData cameraData)
    {
        if (Plugin.MotionBlur.Value == MotionBlurChoice.Off)
        {
            return false;
        }
        // With the full camera turn lent back there is nothing to change, unless only
        // objects should blur.
        if (Plugin.MotionBlur.Value != MotionBlurChoice.ObjectsOnly
            && Plugin.CameraTurnBlur.Value >= 0.999f)
        {
            return false;
        }
        // TAA, XR and STP upscaling are left with URP's unchanged camera motion.
        if (cameraData.xrRendering || cameraData.antialiasing == AntialiasingMode.TemporalAntiAliasing)
        {
            return false;
        }
        UniversalRenderPipelineAsset pipeline = UniversalRenderPipeline.asset;
        // With no pipeline asset, compensation is allowed.
        return pipeline == null || pipeline.upscalingFilter != UpscalingFilterSelection.STP;
    }

    // ============================================================
    //  Hooking URP's internal MotionVectorsPersistentData.Update
    // ============================================================

    [HarmonyPatch]
    private static class PersistentDataPatch
    {
        private static System.Type _type;

        /// <summary>
        /// Returning false makes Harmony skip this class, so OnUpdate only runs with both fields
        /// resolved.
        /// </summary>
        private static bool Prepare()
        {
            _type = AccessTools.TypeByName("UnityEngine.Rendering.Universal.MotionVectorsPersistentData");
            if (_type != null)
            {
                _previousViewProjection = AccessTools.Field(_type, "m_PreviousViewProjection");
                _previousProjection = AccessTools.Field(_type, "m_PreviousProjection");
            }
            bool ok = _type != null
                && _previousViewProjection != null
                && _previousProjection != null
                && AccessTools.Method(_type, "Update") != null;
            if (!ok)
            {
                Plugin.Log.LogWarning("URP motion-vector internals not found: camera turns will blur.");
            }
            return ok;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(_type, "Update");
        }

        /// <summary>
        /// An exception here is caught and logged once per session under one key, so it never
        /// propagates into URP's update.
        /// </summary>
        private static void Postfix(object __instance, UniversalCameraData cameraData)
        {
            try
            {
                CameraMotion.OnUpdate(__instance, cameraData);
            }
            catch (System.Exception e)
            {
                Plugin.LogOnce("camera motion", e);
            }
        }
    }
}
