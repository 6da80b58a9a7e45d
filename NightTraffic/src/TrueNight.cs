/*
 * Bind has to run before the sky postfix reads any settings; until then, or while Enabled is off
 * or it is not night, the postfix leaves the light alone. Once installed, every
 * EnviroManager.Update call ends in the postfix, which scales the scene light after the sky has
 * set it. StatusRows reads the settings and the _dimmed flag that the last postfix left behind.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Flight;
using BepInEx.Configuration;
using Enviro;
using HarmonyLib;

namespace NightTraffic
{
    /// <summary>
    /// A darker night: after the sky system has lit the scene for the time of day, the moonlight is
    /// dimmed by Darkness, so the lights on the ground stand out. The patch is made by hand on
    /// install and removed on shutdown.
    /// </summary>
    internal static class TrueNight
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _darkness;
        private static Harmony _harmony;
        /// <summary>
        /// Cleared at the start of every sky update and set only when that update dimmed the light.
        /// Only the status row reads it.
        /// </summary>
        private static bool _dimmed;

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("True Night", "Enabled", true,
                new ConfigDescription("Darker nights: the moonlight is dimmed, so the lights on the ground stand out.",
                    null, "valdaren:label=Enabled"));
            _darkness = config.Bind("True Night", "Darkness", 0.6f,
                new ConfigDescription("How much of the moonlight is taken away at night (0 = as the game has it).",
                    new AcceptableValueRange<float>(0f, 1f), "valdaren:label=Darkness", "valdaren:step=0.05"));
        }

        public static void Install(string harmonyId)
        {
            // A missing Update throws here, before any Harmony instance exists, so Shutdown has
            // nothing to undo and the status row reads "not installed".
            var target = AccessTools.Method(typeof(EnviroManager), "Update")
                ?? throw new MissingMethodException(nameof(EnviroManager), "Update");
            _harmony = new Harmony(harmonyId);
            _harmony.Patch(target, postfix: new HarmonyMethod(typeof(TrueNight), nameof(AfterSkyUpdate)));
        }

        public static void Shutdown()
        {
            _harmony?.UnpatchAll(_harmony.Id);
            _harmony = null;
        }

        private static void AfterSkyUpdate(EnviroManager __instance)
        {
            _dimmed = false;
            if (_enabled == null || !_enabled.Value || !__instance.isNight) return;
            var light = FlightSceneScript.Instance?.Environment?.Light;
            if (light == null) return;
            // Multiplies the intensity as the sky update left it. With Darkness 0.6, an intensity
            // of 0.5 becomes 0.5 × 0.4 = 0.2.
            light.intensity *= 1f - _darkness.Value;
            _dimmed = true;
        }

        public static IEnumerable<(string, string)> StatusRows()
        {
            // With Darkness 0.6 this shows "on, moonlight at 40%", followed by " (night)" when the
            // last sky update dimmed the light.
            string state = _harmony == null ? "not installed"
                : _enabled == null || !_enabled.Value ? "off"
                : $"on, moonlight at {(1f - _darkness.Value) * 100f:0}%{(_dimmed ? " (night)" : "")}";
            yield return ("True Night", state);
        }
    }
}
