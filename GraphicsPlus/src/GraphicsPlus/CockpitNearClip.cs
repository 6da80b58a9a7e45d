using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Assets.Scripts.Flight.Cameras;

namespace GraphicsPlus;

/// <summary>
/// Lowers the flight camera's near clip plane in cockpit and first-person views, so a
/// high FOV setting stops cutting the cockpit walls open around the pilot's eyes.
///
/// A postfix on CameraManagerScript.LateUpdate: the game's own near plane is kept as
/// the baseline, the lowered value is written after the game is done with the camera,
/// and the baseline goes back when the view changes or the option is turned off. The
/// settings are added to the plugin's config the first time the hook runs.
/// </summary>
[HarmonyPatch(typeof(CameraManagerScript), "LateUpdate")]
internal static class CockpitNearClip
{
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _nearClip;
    private static ConfigEntry<bool> _scaleWithFov;
    private static bool _bound;
    /// <summary>
    /// An exception ends binding for the session. A plugin that is not loaded yet just returns
    /// false, so binding is tried again next frame.
    /// </summary>
    private static bool _bindFailed;
    private static bool _logged;

    private static Camera _camera;     // the camera the original clip was kept from
    private static float _original;    // game-written near plane for that camera
    private static bool _applied;      // this feature installed a clip last frame

    private static bool Bind()
    {
        if (_bound || _bindFailed)
        {
            return _bound;
        }
        try
        {
            // The settings go into that plugin's own config file, found through the chainloader by
            // its GUID.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Plugin.Guid, out BepInEx.PluginInfo info)
                || info.Instance == null)
            {
                return false; // config binding waits on the plugin instance
            }
            ConfigFile config = info.Instance.Config;
            _enabled = config.Bind("Cockpit Camera", "LowerNearClip", false,
                new ConfigDescription("Lowers the camera's near clip plane in cockpit and first-person views so high field-of-view settings stop cutting into the canopy and cockpit walls close to your eye. Other views are untouched. Very small values can slightly reduce depth precision for things very far away; the default is safe.", null,
                    new object[] { "valdaren:label=Lower Near Clip in Cockpit" }));
            _nearClip = config.Bind("Cockpit Camera", "NearClip", 0.030f,
                new ConfigDescription("Near clip distance used in cockpit views (metres). The game uses 0.1.",
                    new AcceptableValueRange<float>(0.01f, 0.100f),
                    new object[] { "valdaren:label=Near Clip", "valdaren:unit= m", "valdaren:step=0.005" }));
            _scaleWithFov = config.Bind("Cockpit Camera", "ScaleWithFov", false,
                new ConfigDescription("Scale the near clip with the field of view so the same part of the cockpit is cut off at any FOV: Near Clip is the value at 60 degrees, and it gets smaller as the FOV goes up.", null,
                    new object[] { "valdaren:label=Scale With Field of View" }));
            _bound = true;
        }
        catch (System.Exception e)
        {
            _bindFailed = true;
            Plugin.Log.LogWarning("Cockpit near clip is off (couldn't add its settings): " + e.Message);
        }
        return _bound;
    }

    private static void Postfix(CameraManagerScript __instance)
    {
        try
        {
            if (!Bind())
            {
                return;
            }
            Camera cam = __instance.MainCamera;
            if (cam == null)
            {
                return;
            }

            // A new camera takes its current value as the baseline, and _applied from the old
            // camera no longer applies.
            if (cam != _camera)
            {
                // A different camera: its clip is the baseline, and leftover state from
                // the old one is void.
                _camera = cam;
                _applied = false;
                _original = cam.nearClipPlane;
            }

            CameraController controller = __instance.Controller;
            bool close = controller is CockpitCameraController
                || controller is FirstPersonCameraController
                || controller is FirstPersonCharacterCameraController;

            // While nothing of ours is installed, the baseline is re-read every frame, so the
            // game's own changes are picked up. While ours is installed, the camera holds our
            // value and the baseline is kept.
            if (!_applied)
            {
                // Nothing of ours is installed, so the camera's current value is the
                // game's own and becomes the baseline.
                _original = cam.nearClipPlane;
            }
            float desired = _original;
            // Stereo cameras are left alone.
            if (_enabled.Value && close && !cam.stereoEnabled)
            {
                // Min means the near plane is only ever lowered, never raised above the game's
                // value.
                desired = Mathf.Min(_original, ComputeNear(cam));
            }

            // The tolerance skips rewriting the value for float noise.
            if (Mathf.Abs(cam.nearClipPlane - desired) > 0.00001f)
            {
                cam.nearClipPlane = desired;
                // This logs only the first time the plane is lowered this session.
                if (!_logged && desired < _original)
                {
                    _logged = true;
                    Plugin.Log.LogInfo(
                        $"Cockpit near clip: {_original:0.###} m -> {desired:0.###} m at FOV {cam.fieldOfView:0.#} "
                        + $"(aspect {cam.aspect:0.##}); far clip {cam.farClipPlane:0} m, reversed Z {SystemInfo.usesReversedZBuffer}, "
                        + $"depth format {SystemInfo.GetGraphicsFormat(UnityEngine.Experimental.Rendering.DefaultFormat.DepthStencil)}.");
                }
            }
            // This is true only when the plane is below the baseline. If the two are equal, the
            // next frame re-reads the baseline.
            _applied = desired < _original;
        }
        catch (System.Exception e)
        {
            Plugin.LogOnce("cockpit near clip", e);
        }
    }

    private static float ComputeNear(Camera camera)
    {
        float baseNear = _nearClip.Value;
        if (!_scaleWithFov.Value)
        {
            return baseNear;
        }
        // Keep the frustum corner at the same distance: the reference is 60 degrees at
        // the chosen value (aspect floored at 1).
        float aspect = Mathf.Max(camera.aspect, 1f);
        // Corner is the distance to a frustum corner per unit of depth: sqrt(1 + h²(1 + aspect²)),
        // where h = tan(fov/2).
        float Corner(float fov)
        {
            float halfHeight = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            return Mathf.Sqrt(1f + halfHeight * halfHeight * (1f + aspect * aspect));
        }
        float corner = Corner(Mathf.Clamp(camera.fieldOfView, 20f, 120f));
        // For example, at 16:9, Corner(60) ≈ 1.545 and Corner(90) ≈ 2.272, so 0.03 m at 90° gives
        // ≈ 0.0204 m. FOV is clamped to 20–120 and the result is never below 0.005 m.
        return Mathf.Max(0.005f, baseNear * Corner(60f) / corner);
    }
}
