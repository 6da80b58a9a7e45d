using System;
using System.Reflection;
using Enviro;
using HarmonyLib;
using UnityEngine;

namespace SpaceMod;

/// <summary>
/// Turns the game's sky toward its own night sky (dark, with stars) as <see cref="Plugin.SpaceFactor"/> rises. The sun
/// and the lighting are left alone: only the sky's colour and its stars change.
///
/// Patched by hand rather than by a [HarmonyPatch] class, so PatchAll doesn't apply it a second time; Uninstall
/// takes it off again.
/// </summary>
internal static class SkyPatches
{
    private static Harmony? _harmony;
    private static MethodInfo? _target;
    private static readonly MethodInfo Postfix = AccessTools.Method(typeof(SkyPatches), nameof(AfterSkyUpdate));

    internal static void Install()
    {
        // A second Install while installed does nothing.
        if (_harmony != null) return;
        try
        {
            _target = AccessTools.Method(typeof(EnviroSkyModule), nameof(EnviroSkyModule.UpdateModule))
                ?? throw new MissingMethodException(nameof(EnviroSkyModule), nameof(EnviroSkyModule.UpdateModule));
            var harmony = new Harmony(Plugin.Guid + ".sky");
            harmony.Patch(_target, postfix: new HarmonyMethod(Postfix));
            _harmony = harmony;
        }
        catch (Exception e)
        {
            // The same warning as a skipped patch class, naming what stays off.
            Valdaren.Shared.SharedLog.Source.LogWarning(
                $"Patch {nameof(SkyPatches)} skipped (the game may have changed; the space sky stays off): "
                + $"{e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}");
        }
    }

    internal static void Uninstall()
    {
        if (_harmony == null) return;
        _harmony.Unpatch(_target, Postfix);
        _harmony = null;
    }

    /// <summary>
    /// Runs after the game has set the sky for the time of day. The colour goes toward the night sky's by
    /// SpaceFactor × NightSky; the stars go toward the night sky's stars × StarBrightness by SpaceFactor, so the
    /// stars setting holds in space whatever the night sky amount. At SpaceFactor 0 the game's sky stays as it is.
    /// </summary>
    private static void AfterSkyUpdate(EnviroSkyModule __instance)
    {
        var space = Plugin.SpaceFactor;
        if (space <= 0f) return;
        try
        {
            __instance.skyColor = Color.Lerp(__instance.skyColor, __instance.nightSkyColor, space * Plugin.NightSky.Value);
            __instance.starsIntensity = Mathf.Lerp(__instance.starsIntensity,
                __instance.nightStarsIntensity * Plugin.StarBrightness.Value, space);
        }
        catch (Exception e) { Plugin.LogOnce("sky", e); }
    }
}
