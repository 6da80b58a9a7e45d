using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using UnityEngine.Rendering.Universal;

namespace GraphicsPlus;

/// <summary>
/// Keeps the aircraft the camera follows out of the per-object motion blur.
///
/// Only with objects-only motion blur (and not under temporal anti-aliasing): every
/// renderer under the followed aircraft is forced to ForceNoMotion, its own mode kept
/// so it can be put back. When the target changes or the option goes off, all kept
/// modes are restored. Rescanned at most once a second unless forced; renderers that
/// were destroyed are dropped.
/// </summary>
internal static class FollowedCraft
{
    /// <summary>
    /// Each renderer's mode from before forcing. The key set is exactly the renderers currently
    /// forced.
    /// </summary>
    private static readonly Dictionary<Renderer, MotionVectorGenerationMode> Originals =
        new Dictionary<Renderer, MotionVectorGenerationMode>();

    /// <summary>
    /// Buffer and Dead are reused across scans to avoid allocating each time.
    /// </summary>
    private static readonly List<Renderer> Buffer = new List<Renderer>();

    private static readonly List<Renderer> Dead = new List<Renderer>();

    private static AircraftScript _target;
    private static float _nextScan;
    internal static int Excluded => Originals.Count;

    private static bool Wanted
    {
        get
        {
            if (Plugin.MotionBlur.Value != MotionBlurChoice.ObjectsOnly)
            {
                return false; // the default keeps the aircraft among the moving things
            }
            Camera main = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.MainCamera : null;
            var additional = main != null ? main.GetUniversalAdditionalCameraData() : null;
            return additional == null || additional.antialiasing != AntialiasingMode.TemporalAntiAliasing;
        }
    }
    internal static void Tick(bool force)
    {
        if (!force && Time.unscaledTime < _nextScan)
        {
            return;
        }
        // Unscaled time keeps the once-a-second rescan independent of the game's time scale.
        _nextScan = Time.unscaledTime + 1f;

        AircraftScript target = Wanted ? FindTarget() : null;
        // Every kept mode is restored before a new target is taken. The target is null when the
        // feature is not wanted, so turning it off restores everything.
        if (target != _target)
        {
            RestoreAll();
            _target = target;
        }
        if (_target == null)
        {
            return;
        }

        Buffer.Clear();
        _target.GetComponentsInChildren(true, Buffer);
        foreach (Renderer renderer in Buffer)
        {
            // A renderer already recorded keeps its first mode. Recording it again would store
            // ForceNoMotion and lose the real one.
            if (renderer != null && !Originals.ContainsKey(renderer))
            {
                Originals[renderer] = renderer.motionVectorGenerationMode;
            }
        }
        Dead.Clear();
        foreach (Renderer renderer in Originals.Keys)
        {
            // Unity's == null is true for a destroyed renderer that is still a dictionary key.
            // Removal is collected into Dead because removing while enumerating throws.
            if (renderer == null) // the renderer was destroyed
            {
                Dead.Add(renderer);
            }
        }
        foreach (Renderer renderer in Dead)
        {
            Originals.Remove(renderer);
        }
        Dead.Clear();

        // Modes are re-forced on every scan in case something else reset them since the last one.
        Reforce();
    }

    internal static void Reforce()
    {
        foreach (Renderer renderer in Originals.Keys)
        {
            if (renderer != null)
            {
                renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            }
        }
    }

    private static void RestoreAll()
    {
        foreach (KeyValuePair<Renderer, MotionVectorGenerationMode> pair in Originals)
        {
            if (pair.Key != null)
            {
                pair.Key.motionVectorGenerationMode = pair.Value;
            }
        }
        Originals.Clear();
    }

    /// <summary>
    /// The aircraft the camera's focal point belongs to; without one, the local
    /// player's aircraft.
    /// </summary>
    private static AircraftScript FindTarget()
    {
        Transform focal = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.CameraFocalPosition : null;
        var aircraft = focal != null ? focal.GetComponentInParent<AircraftScript>() : null;
        // The result is null when there is no focal aircraft, flight scene or local player
        // aircraft.
        return aircraft != null ? aircraft : FlightSceneScript.Instance?.LocalPlayer?.Aircraft;
    }
}
