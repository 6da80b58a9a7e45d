using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Assets.Scripts;
using Assets.Scripts.Flight.Cameras;
using Assets.Scripts.Rendering;
using Enviro;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Beautify.Universal;

namespace GraphicsPlus
{
  /// <summary>Overrides the game's post-processing values with the configured look.</summary>
  internal static class PostFx
  {
    // The values we push, captured before the first push so they can be handed back.
    private class Snapshots
    {
      public readonly Dictionary<VolumeParameter, Action> Originals =
        new Dictionary<VolumeParameter, Action>(ByReference.Instance);

      // If we added a motion blur to a volume, it is the one driven directly.
      public MotionBlur AddedMotionBlur;

      // Which script these values were pushed to, and the flare strength we found,
      // kept per script so two cameras never share values.
      public PostProcessingSettingsScript Owner;
      public ClampedFloatParameter FlareParam;
      public float FlareBase;
      public bool FlareScaled;          // whether the value currently shows the scaled flare
    }

    // Compares parameters by reference, so each one keeps its own original.
    private sealed class ByReference : IEqualityComparer<VolumeParameter>
    {
      public static readonly ByReference Instance = new ByReference();

      public bool Equals(VolumeParameter x, VolumeParameter y)
      {
        return ReferenceEquals(x, y);
      }

      public int GetHashCode(VolumeParameter obj)
      {
        // Matches ReferenceEquals. A value-based hash would change when Override changes the
        // value, and the entry could no longer be found.
        return RuntimeHelpers.GetHashCode(obj);
      }
    }

    // Keyed by the script and dropped with it.
    private static readonly ConditionalWeakTable<PostProcessingSettingsScript, Snapshots> Table =
      new ConditionalWeakTable<PostProcessingSettingsScript, Snapshots>();

    private static readonly MethodInfo ApplyMethod = AccessTools.Method(
        typeof(PostProcessingSettingsScript), "ApplyPostProcessingSettings");

    internal static string BeautifyStatus { get; private set; } = "Not seen yet";
    internal static string FlareStatus { get; private set; } = "Not seen yet";

    /// <summary>Applies the current values again, for when one is changed live.</summary>
    internal static void ReapplyAll()
    {
      foreach (var script in UnityEngine.Object.FindObjectsByType<PostProcessingSettingsScript>(
                 FindObjectsInactive.Exclude, FindObjectsSortMode.None))
      {
        // Invoking the game's method runs the Harmony prefix and postfix too, so every reapply
        // first undoes and then pushes again. Failures are logged once under one key.
        try { ApplyMethod.Invoke(script, null); }
        catch (Exception e) { Plugin.LogOnce("post reapply", e); }
      }
      RefreshVolumeStack();
    }

    // Rebuilds the main camera's volume stack, so this frame's image shows
    // whatever has just changed in what the stack contributes.
    internal static void RefreshVolumeStack()
    {
      var cam = CameraManagerScript.Instance != null
        ? CameraManagerScript.Instance.MainCamera : Camera.main;
      if (cam == null) return;

      var data = cam.GetUniversalAdditionalCameraData();
      // Only where the camera does not already update its stack itself.
      if (data == null || data.requiresVolumeFrameworkUpdate) return;
      cam.UpdateVolumeStack(data);
    }

    /// <summary>Puts back every value we overrode on a script.</summary>
    private static void Undo(Snapshots snap)
    {
      foreach (var reset in snap.Originals.Values)
      {
        reset();
      }
      snap.Originals.Clear();
    }

    /// <summary>Called after the game has set them, so our values are what applies.</summary>
    private static void Apply(PostProcessingSettingsScript script)
    {
      var snap = Table.GetOrCreateValue(script);
      snap.Owner = script;
      if (!FlareSnaps.Contains(snap)) FlareSnaps.Add(snap);

      // Runs before Undo so the scaled flare value is replaced by the pushed strength first; Undo
      // then restores the game's own value over it. In the other order the pushed strength would
      // overwrite the game's value.
      UnscaleFlare(snap);

      // Put our earlier values back first, so every push starts from the game's own.
      Undo(snap);

      var beautify = script.Beautify;
      if (beautify != null)
      {
        ApplyBeautify(snap, beautify);

        // Read after Undo and ApplyBeautify, so FlareBase is the strength this push set, or the
        // game's own if none was set, and never a scaled value.
        snap.FlareParam = beautify.sunFlaresIntensity;
        snap.FlareBase = beautify.sunFlaresIntensity != null
          ? beautify.sunFlaresIntensity.value : 0f;
        snap.FlareScaled = false;
        if (!_flareLogged)
        {
          _flareLogged = true;
          Plugin.Log.LogInfo(
            $"Flares: sun flare strength {snap.FlareBase:0.###} (override {beautify.sunFlaresIntensity?.overrideState}), " +
            $"anamorphic {beautify.anamorphicFlaresIntensity?.value:0.###}, " +
            $"depth occlusion {beautify.sunFlaresDepthOcclusionMode?.value}.");
        }
        // Read after the push, so the status shows a re-enable done by ApplyBeautify.
        BeautifyStatus = beautify.disabled.value ? "Disabled by another mod or setting" : "Active";
      }

      var hbao = script.AmbientOcclusion;
      if (hbao != null)
      {
        ApplyHbao(snap, hbao);
      }

      Volume volume = script.GetComponent<Volume>();
      if (volume != null) ApplyMotionBlur(snap, volume);

    }

    /// <summary>Overrides one parameter, remembering how to hand it back. Generic
    /// because all the parameter types share nothing but their base class.</summary>
    private static void Set<T>(Snapshots snap, VolumeParameter<T> parameter, T value)
    {
      if (parameter == null) return;
      // Only the first Set of a parameter in a push records its original. Undo clears the map, so
      // each push records the game's values afresh.
      if (!snap.Originals.ContainsKey(parameter))
      {
        var original = parameter.value;
        // The override flag is kept too, so a parameter the game never overrode goes back to not
        // overriding.
        bool state = parameter.overrideState;
        snap.Originals[parameter] = () =>
        {
          parameter.value = original;
          parameter.overrideState = state;
        };
      }
      parameter.Override(value);
    }

    private static void ApplyBeautify(Snapshots snap, Beautify.Universal.Beautify b)
    {
      int beforeCount = snap.Originals.Count;
      SetBeautify(snap, b);
      // The Performance mod switches Beautify off when it sets Post Effects to Off.
      // When we pushed values of our own, the effect is switched back on.
      if (snap.Originals.Count > beforeCount && b.disabled.value)
      {
        // Done through Set, so Undo turns Beautify off again and the other mod's choice comes
        // back.
        Set(snap, b.disabled, false);
        if (!_reenableLogged)
        {
          _reenableLogged = true;
          Plugin.Log.LogInfo("Beautify was disabled (the Performance mod's Post Effects = Off); " +
                             "switched back on for the Graphics Plus look.");
        }
      }
    }

    private static bool _reenableLogged;

    private static void SetBeautify(Snapshots snap, Beautify.Universal.Beautify b)
    {
      if (Plugin.Sharpen.Value > 0f)
        Set(snap, b.sharpenIntensity, Plugin.Sharpen.Value);

      if (Plugin.BetterBloom.Value)
      {
        Set(snap, b.bloomAntiflicker, true);
        Set(snap, b.bloomQuickerBlur, false);
        // Raises the resolution to at least 6 and keeps a higher value the game already set.
        Set(snap, b.bloomResolution, Math.Max(b.bloomResolution.value, 6));
        Set(snap, b.anamorphicFlaresAntiflicker, true);
      }

      if (Plugin.AnamorphicFlares.Value > 0f)
        Set(snap, b.anamorphicFlaresIntensity, Plugin.AnamorphicFlares.Value);

      if (Plugin.SunFlares.Value > 0f)
        Set(snap, b.sunFlaresIntensity, Plugin.SunFlares.Value);

      if (Plugin.Tonemap.Value != TonemapChoice.Off)
      {
        // Any choice other than Linear, ACESFitted or ACES falls through to HejlBurgessDawson.
        var op = Plugin.Tonemap.Value == TonemapChoice.Linear
                   ? Beautify.Universal.Beautify.TonemapOperator.Linear
                   : Plugin.Tonemap.Value == TonemapChoice.ACESFitted
                       ? Beautify.Universal.Beautify.TonemapOperator.ACESFitted
                       : Plugin.Tonemap.Value == TonemapChoice.ACES
                           ? Beautify.Universal.Beautify.TonemapOperator.ACES
                           : Beautify.Universal.Beautify.TonemapOperator.HejlBurgessDawson;
        Set(snap, b.tonemap, op);
      }

      var warmth = Plugin.Warmth.Value;
      // Values within 0.001 of zero count as off. For example, warmth 0.6 gives 4500 blended at
      // 0.3, and -0.4 gives 9500 at 0.2.
      if (Mathf.Abs(warmth) > 0.001f)
      {
        // A warm or cool colour temperature, blended in by the strength of the setting.
        Set(snap, b.colorTemp, warmth > 0f ? 4500f : 9500f);
        Set(snap, b.colorTempBlend, Mathf.Abs(warmth) * 0.5f);
      }

      if (Plugin.Vignette.Value > 0f)
        Set(snap, b.vignettingOuterRing, Plugin.Vignette.Value);

      if (Plugin.EyeAdaptation.Value)
      {
        Set(snap, b.eyeAdaptation, true);
      }

      if (Plugin.DepthOfField.Value)
      {
        Set(snap, b.depthOfField, true);
        Set(snap, b.depthOfFieldFocusMode, Beautify.Universal.Beautify.DoFFocusMode.AutoFocus);
        Set(snap, b.depthOfFieldAutofocusMinDistance, 1f);
        Set(snap, b.depthOfFieldAutofocusMaxDistance, 10000f);
        Set(snap, b.depthOfFieldUsePhysicalCamera, false);
        Set(snap, b.depthOfFieldFocalLength, 0.05f);
        Set(snap, b.depthOfFieldAperture, Plugin.DofAperture.Value);
        Set(snap, b.depthOfFieldForegroundBlur, false);
        Set(snap, b.depthOfFieldBokeh, false);
      }
    }

    private static void ApplyHbao(Snapshots snap, HorizonBasedAmbientOcclusion.Universal.HBAO h)
    {
      var choice = Plugin.AmbientOcclusion.Value;
      if (choice == AmbientOcclusionChoice.Off) return;

      var quality = choice == AmbientOcclusionChoice.Highest
                      ? HorizonBasedAmbientOcclusion.Universal.HBAO.Quality.Highest
                      : HorizonBasedAmbientOcclusion.Universal.HBAO.Quality.High;
      // Quality is only ever raised: an overridden value already at or above the choice is left
      // alone.
      if (h.quality != null &&
          (!h.quality.overrideState || h.quality.value < quality))
      {
        Set(snap, h.quality, h.quality.value > quality ? h.quality.value : quality);
      }

      // Rendered at full resolution.
      if (h.resolution != null &&
          (!h.resolution.overrideState ||
           h.resolution.value != HorizonBasedAmbientOcclusion.Universal.HBAO.Resolution.Full))
      {
        Set(snap, h.resolution,
            HorizonBasedAmbientOcclusion.Universal.HBAO.Resolution.Full);
      }

      // At the highest setting the blur is widened as well.
      if (choice == AmbientOcclusionChoice.Highest && h.blurType != null &&
          (!h.blurType.overrideState ||
           h.blurType.value <
             HorizonBasedAmbientOcclusion.Universal.HBAO.BlurType.Wide))
      {
        Set(snap, h.blurType,
            h.blurType.value >
                HorizonBasedAmbientOcclusion.Universal.HBAO.BlurType.Wide
              ? h.blurType.value
              : HorizonBasedAmbientOcclusion.Universal.HBAO.BlurType.Wide);
      }

    }

    // The motion blurs we drive, so an origin shift can zero them for a frame.
    private static readonly List<MotionBlur> DrivenMotionBlurs = new List<MotionBlur>();
    private static int _suppressUntilFrame = -1;
    private static bool _suppressed;

    private static void ApplyMotionBlur(Snapshots snap, Volume volume)
    {
      var profile = volume.profile;
      if (profile == null) return;
      bool wanted = Plugin.MotionBlur.Value != MotionBlurChoice.Off;
      profile.TryGet(out MotionBlur mb);
      // Nothing is added to a profile when motion blur is neither present nor wanted.
      if (mb == null && !wanted) return;
      if (mb == null)
      {
        // Made once per profile that does not have one, then driven in place.
        mb = profile.Add<MotionBlur>(false);
        snap.AddedMotionBlur = mb;
      }

      var mode = Plugin.MotionBlur.Value == MotionBlurChoice.CameraOnly
        ? MotionBlurMode.CameraOnly
        : MotionBlurMode.CameraAndObjects;

      // One we added is ours alone, so it is driven directly and switched off with
      // the setting; the game's own is only overridden while it is wanted.
      if (mb == snap.AddedMotionBlur)
      {
        // Driven with Override rather than Set, so Undo never hands these values back. When
        // unwanted, the effect is switched off and its intensity is zero.
        mb.active = wanted;
        mb.mode.Override(mode);
        mb.quality.Override(Plugin.MotionBlurQuality.Value);
        mb.intensity.Override(wanted ? Plugin.MotionBlurIntensity.Value : 0f);
        mb.clamp.Override(Plugin.MotionBlurClamp.Value);
      }
      else if (wanted)
      {
        Set(snap, mb.mode, mode);
        Set(snap, mb.quality, Plugin.MotionBlurQuality.Value);
        Set(snap, mb.intensity, Plugin.MotionBlurIntensity.Value);
        Set(snap, mb.clamp, Plugin.MotionBlurClamp.Value);
      }

      // Remembered for the suppression on an origin shift.
      DrivenMotionBlurs.RemoveAll(m => m == null);
      if (wanted && !DrivenMotionBlurs.Any(m => ReferenceEquals(m, mb))) DrivenMotionBlurs.Add(mb);
      else if (!wanted) DrivenMotionBlurs.Remove(mb);
      // The pushed intensity is the unsuppressed one. If a suppression window is still open, the
      // next update sees the mismatch and zeroes the blur again.
      _suppressed = false;
    }

    // Zeroes the driven motion blurs while suppressed, and puts them back after.
    internal static void UpdateMotionBlurSuppression()
    {
      if (DrivenMotionBlurs.Count == 0 || Plugin.MotionBlur.Value == MotionBlurChoice.Off)
        return;
      // With the window ending at frame 101, frames 100 and 101 are zeroed and the intensity comes
      // back at 102.
      bool want = Time.frameCount <= _suppressUntilFrame;
      if (want == _suppressed) return;
      _suppressed = want;

      float target = want ? 0f : Plugin.MotionBlurIntensity.Value;
      foreach (var mb in DrivenMotionBlurs)
        if (mb != null) mb.intensity.Override(target);
      RefreshVolumeStack();
    }

    internal static void SuppressFor(int frames)
    {
      // Max means a shorter request never cuts a longer window short.
      _suppressUntilFrame = Math.Max(_suppressUntilFrame, Time.frameCount + frames);
    }

    // Beautify flares whatever light it is given as the sun, so the strength
    // follows that light and the body it stands for.
    private static readonly List<Snapshots> FlareSnaps = new List<Snapshots>();
    private static float _flareApplied = -1f;

    private static bool _flareLogged;

    /// <summary>Hands back the unscaled flare strength before the game reads it.</summary>
    private static void UnscaleFlare(Snapshots snap)
    {
      if (snap.FlareScaled && snap.FlareParam != null)
        snap.FlareParam.value = snap.FlareBase;
      snap.FlareScaled = false;
    }

    /// <summary>Sun flare strength scaled to what the light sends the camera.</summary>
    internal static void UpdateFlares()
    {
      // Drops snapshots whose script is destroyed or that never found a flare parameter.
      FlareSnaps.RemoveAll(s => s.Owner == null || s.FlareParam == null);
      if (FlareSnaps.Count == 0) return;

      float factor = FlareFactor(out string status);

      // Fade the flare out while the camera is under water.
      float underwater = UnderwaterFade();
      if (underwater > 0f)
      {
        factor *= 1f - underwater;
        // At 0.999 or above the fade counts as complete.
        status = underwater >= 0.999f ? "Off: camera underwater" : $"{status}, fading out underwater";
      }
      FlareStatus = status;

      // Also counts as a change when the factor crosses zero, since a step smaller than 0.0005
      // onto 0 would otherwise be missed. The starting value of -1 makes the first call a change.
      bool changed = Math.Abs(factor - _flareApplied) > 0.0005f ||
                     (factor == 0f) != (_flareApplied == 0f);
      foreach (var snap in FlareSnaps)
      {
        // A zero base stays zero however it is scaled, so it is skipped and never marked as
        // scaled.
        if (snap.FlareBase <= 0f) continue;
        float target = snap.FlareBase * factor;
        if (!Mathf.Approximately(snap.FlareParam.value, target))
        {
          snap.FlareParam.value = target;
          changed = true;
        }
        // Marked so the next Apply or Prefix puts the unscaled strength back before the game reads
        // it.
        snap.FlareScaled = true;
      }

      // Rebuild the stack only when the flare changed, so it shows this frame.
      if (changed)
      {
        _flareApplied = factor;
        RefreshVolumeStack();
      }
    }

    /// <summary>How far the flare has faded for a camera under water, 0 to 1.</summary>
    private static float UnderwaterFade()
    {
      bool below = false;
      try
      {
        var water = WaveHarmonic.Crest.Internal.ManagerBehaviour<WaveHarmonic.Crest.WaterRenderer>.Instance;
        below = water != null && water.ViewerHeightAboveWater < 0f;
      }
      catch (Exception e) { Plugin.LogOnce("flare underwater", e); }

      // Moves 4 per unscaled second, so a full fade takes 0.25 s and also runs while game time is
      // paused. SmoothStep eases both ends.
      _underwater = Mathf.MoveTowards(_underwater, below ? 1f : 0f, Time.unscaledDeltaTime * 4f);
      return Mathf.SmoothStep(0f, 1f, _underwater);
    }

    private static float _underwater;
    private static Transform _sunTransform;
    private static Light _sunLight;

    // The strongest flare the moon gets, as a share of the sun's.
    internal const float MoonFlareCeiling = 0.15f;

    private static float FlareFactor(out string status)
    {
      var settings = BeautifySettings.instance;
      var sunT = settings != null ? settings.sun : null;
      // The Light is looked up again only when Beautify's sun transform changes.
      if (sunT != _sunTransform)
      {
        _sunTransform = sunT;
        _sunLight = sunT != null ? sunT.GetComponent<Light>() : null;
      }
      // With no light to follow, the flare keeps its full strength.
      if (sunT == null) { status = "No light found"; return 1f; }

      float intensity = _sunLight != null ? _sunLight.intensity : 1f;
      const float horizonBand = 0.1f;

      // Which body the light follows is checked by comparing directions, with
      // Enviro's night flag deciding a tie.
      bool behindMoon = false;
      try
      {
        var bodies = EnviroManager.instance != null ? EnviroManager.instance.Objects : null;
        if (bodies != null && bodies.moon != null && bodies.sun != null)
        {
          var forward = sunT.forward;
          float toSun = Vector3.Dot(forward, bodies.sun.transform.forward);
          float toMoon = Vector3.Dot(forward, bodies.moon.transform.forward);
          // The larger dot product marks the body whose direction the light is closer to. Within
          // 0.0001 the two count as equal and Enviro's night flag decides.
          behindMoon = toMoon > toSun + 0.0001f ||
                       (Mathf.Abs(toMoon - toSun) <= 0.0001f && EnviroManager.instance.isNight);
        }
      }
      catch (Exception e) { Plugin.LogOnce("flare body", e); }

      if (behindMoon)
      {
        // The moon's flare is the setting's share of the ceiling.
        float moonStrength = Plugin.MoonFlares.Value * MoonFlareCeiling;
        status = moonStrength <= 0f
          ? "Moon: no flare"
          : $"Moon: {Plugin.MoonFlares.Value:P0} of {MoonFlareCeiling:P0}";

        // Softly fades in as the light rises from its lowest intensity.
        var moonLevel = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.02f, intensity));
        return moonStrength * moonLevel;
      }

      // Fades out as the light's intensity drops towards zero.
      {
        // Full at intensity 0.1 and half at 0.05.
        float sunLevel = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, horizonBand, intensity));
        status = sunLevel >= 0.999f ? "Sun" : $"Sun, fading ({sunLevel:P0})";
        return sunLevel;
      }
    }

    // Hands our values back before the game and the Performance mod apply theirs.
    [HarmonyPatch(typeof(PostProcessingSettingsScript), "ApplyPostProcessingSettings")]
    [HarmonyBefore(Plugin.PerformanceGuid)]
    [HarmonyPriority(Priority.High)]
    private static class UndoPatch
    {
      private static void Prefix(PostProcessingSettingsScript __instance)
      {
        try
        {
          // TryGetValue creates no entry, so a script that has never been pushed to is left alone.
          if (Table.TryGetValue(__instance, out Snapshots snap))
          {
            UnscaleFlare(snap);
            Undo(snap);
          }
        }
        catch (Exception e) { Plugin.LogOnce("post undo", e); }
      }
    }

    // Pushes our values after the game and the Performance mod have set theirs.
    [HarmonyPatch(typeof(PostProcessingSettingsScript), "ApplyPostProcessingSettings")]
    [HarmonyAfter(Plugin.PerformanceGuid)]
    [HarmonyPriority(Priority.Low)]
    private static class ApplyPatch
    {
      private static void Postfix(PostProcessingSettingsScript __instance)
      {
        try { Apply(__instance); }
        catch (Exception e) { Plugin.LogOnce("post apply", e); }
      }
    }

    // Motion blur is zeroed for the frame after an origin shift.
    [HarmonyPatch(typeof(GameWorld), "OnFloatingOriginChanged")]
    private static class OriginShiftPatch
    {
      private static void Postfix()
      {
        // A shift at frame 100 suppresses through frame 101.
        _suppressUntilFrame = Time.frameCount + 1;
        try { UpdateMotionBlurSuppression(); }
        catch (Exception e) { Plugin.LogOnce("origin shift", e); }
      }
    }
  }
}
