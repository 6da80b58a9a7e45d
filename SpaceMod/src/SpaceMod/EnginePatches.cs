using System;
using System.Runtime.CompilerServices;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts.Modifiers;
using HarmonyLib;
using UnityEngine;

namespace SpaceMod;

/// <summary>
/// Makes air-breathing jets stop above the flame-out altitude and relight on the way down.
///
/// Engines that need no air intake (RequiredAirIntake 0) are left alone.
///
/// Only crafts the local machine simulates: yours, and AI flight you host.
/// </summary>
internal static class EnginePatches
{
    /// <summary>
    /// Per-craft latch. Once set, it holds until the craft drops below the relight altitude.
    /// </summary>
    private class FlameState
    {
        public bool Out;
    }

    /// <summary>
    /// Keys are weak, so an entry goes away with its craft and destroyed crafts need no cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<AircraftScript, FlameState> States = new();

    internal static bool IsFlamedOut(AircraftScript? craft)
    {
        if (craft == null || !Plugin.JetFlameout.Value) return false;

        var net = craft.NetworkAircraft;
        // A networked craft owned by another machine is simulated there. A craft with no network
        // object is treated as local.
        if (net != null && !net.IsOwner) return false;

        var altitude = craft.AtmosphereSample.SampleAltitude; // game's own asl height, metres
        var state = States.GetOrCreateValue(craft);

        var flameoutAltitude = Plugin.FlameoutAltitude.Value;
        // Hysteresis with the defaults: out at 26000 m or higher, relit only below 24000 m. With a
        // margin of 0, anything below 26000 m relights.
        if (altitude >= flameoutAltitude) state.Out = true;
        else if (altitude < flameoutAltitude - Plugin.RelightMargin.Value) state.Out = false;
        // In between, keep the previous state: re-entering doesn't relight right on the threshold.

        return state.Out;
    }

    /// <summary>Records when the local player's jets last flamed out.</summary>
    private static void NoteFlameout(AircraftScript craft)
    {
        // Only the primary local player's craft stamps the time that the status readout and the
        // messages read.
        if (craft.IsPrimaryLocalPlayer) Plugin.LocalFlameoutTime = Time.time;
    }

    /// <summary>Zeroes a replaced jet's output (legacy path) for a flamed-out craft.</summary>
    private static void Suppress(EngineScript engine, ref Vector3 force)
    {
        try
        {
            // There is nothing to cut when the force is already zero or the engine needs no air
            // intake.
            if (force == Vector3.zero || engine.Engine == null || engine.Engine.RequiredAirIntake <= 0f) return;

            var craft = ((PartModifierScript)engine).PartScript?.Aircraft;
            if (IsFlamedOut(craft))
            {
                force = Vector3.zero;
                NoteFlameout(craft!);
            }
        }
        catch (Exception e) { Plugin.LogOnce("legacy jet", e); }
    }

    /// <summary>Zeroes the procedural jet's inlet efficiency (0 = no fuel burned, no thrust) for a flamed-out craft.</summary>
    [HarmonyPatch(typeof(Assets.Scripts.Craft.Parts.Modifiers.Propulsion.Jet.JetEngineScript), "FlightFixedUpdateLocal")]
    private static class ProceduralJetPatch
    {
        /// <summary>
        /// Harmony's three-underscore prefix injects the private field _inletEfficiency by ref.
        /// Setting it here affects this tick's update.
        /// </summary>
        private static void Prefix(Assets.Scripts.Craft.Parts.Modifiers.Propulsion.Jet.JetEngineScript __instance, ref float ____inletEfficiency)
        {
            try
            {
                var craft = (__instance as Assets.Scripts.Craft.Parts.Modifiers.PartModifierScript)?.PartScript?.Aircraft;
                if (IsFlamedOut(craft))
                {
                    ____inletEfficiency = 0f;
                    NoteFlameout(craft!);
                }
            }
            catch (Exception e) { Plugin.LogOnce("jet", e); }
        }
    }

    // The older jet scripts return their output from GetCurrentEngineForce; zeroing that is the flame-out.
    [HarmonyPatch(typeof(Assets.Scripts.Craft.Parts.Modifiers.JetEngineScript), "GetCurrentEngineForce")]
    private static class LegacyJetPatch
    {
        /// <summary>
        /// A postfix, so the game computes its force first and this then zeroes it.
        /// </summary>
        private static void Postfix(Assets.Scripts.Craft.Parts.Modifiers.JetEngineScript __instance, ref Vector3 __result)
        {
            Suppress(__instance, ref __result);
        }
    }

    /// <summary>
    /// The afterburning jet has its own GetCurrentEngineForce, so it needs its own patch.
    /// </summary>
    [HarmonyPatch(typeof(JetEngineAfterburningScript), "GetCurrentEngineForce")]
    private static class LegacyAfterburningJetPatch
    {
        private static void Postfix(JetEngineAfterburningScript __instance, ref Vector3 __result)
        {
            Suppress(__instance, ref __result);
        }
    }
}
