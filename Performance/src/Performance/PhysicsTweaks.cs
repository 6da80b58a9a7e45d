/*
 * Lowers the physics cost of craft in two independent ways, each behind its own config switch:
 * fewer solver iterations on body and joint rigidbodies, and a longer fixed physics step. Patch
 * installs Harmony postfixes on the game's settings methods, so the values take effect whenever
 * the game applies them. ApplyAll asks the game to apply them again after a config change, and it
 * remembers the last pushed state. Describe builds a short status text.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Performance
{
    internal static class PhysicsTweaks
    {
        /// <summary>
        /// Reads BodyScript's private _rigidBodyComponent field. It is set in Patch and used only
        /// by BodyPostfix.
        /// </summary>
        private static AccessTools.FieldRef<Assets.Scripts.Craft.BodyScript, Rigidbody> _bodyRigidbody;
        /// <summary>
        /// Holds the last state pushed to the game, or null before the first ApplyAll. It is
        /// compared by value as a (switch, setting) pair.
        /// </summary>
        private static (bool on, int iters)? _solverApplied;
        private static (bool on, int hz)? _rateApplied;

        public static void Patch(Harmony h)
        {
            var me = typeof(PhysicsTweaks);
            try
            {
                // If this lookup throws, neither solver postfix is installed, but the rate patch
                // below is still attempted.
                _bodyRigidbody = AccessTools.FieldRefAccess<Assets.Scripts.Craft.BodyScript, Rigidbody>("_rigidBodyComponent");
                Plugin.TryPatch(h, "Physics.Solver (patch)", typeof(Assets.Scripts.Craft.BodyScript), "ApplyPhysxActorSettings", postfix: "BodyPostfix", patchClass: me);
                Plugin.TryPatch(h, "Physics.Solver (joint patch)", typeof(Assets.Scripts.Craft.BodyJoint), "ApplyPhysxActorSettings", postfix: "JointPostfix", patchClass: me);
            }
            catch (Exception e) { Plugin.Fail("Physics.Solver (patch)", e); }

            Plugin.TryPatch(h, "Physics.Rate (patch)",
                AccessTools.Inner(typeof(Assets.Scripts.Settings.PhysicsQualitySettings), "PhysicsSettingsApplicator"),
                "GetDesktopFixedDeltaTime", postfix: "FixedDeltaTimePostfix", patchClass: me);
        }

        // Re-push the physx settings once after a change. A no-op when nothing changed; a first
        // call with the tweak off only records the state.
        public static void ApplyAll()
        {
            var solver = (Plugin.LowerSolverIterations.Value, Plugin.SolverIterations.Value);
            if (_solverApplied != solver)
            {
                // On the very first call with the tweak off, the game is already running its own
                // values, so only the state is recorded.
                if (_solverApplied == null && !solver.Item1) { _solverApplied = solver; }
                else if (Plugin.Run("Physics.Solver", () =>
                         {
                             // Calls the game's ApplyPhysxActorSettings on each initialized
                             // aircraft. The state is stored only when Plugin.Run reports success,
                             // so a failure is retried on the next call.
                             foreach (var a in UnityEngine.Object.FindObjectsByType<Assets.Scripts.Craft.AircraftScript>(FindObjectsSortMode.None))
                                 if (a != null && a.IsInitialized) { Tweaks.Invoke(a, "ApplyPhysxActorSettings"); }
                         }))
                { _solverApplied = solver; }
            }

            var rate = (Plugin.LowerPhysicsRate.Value, Plugin.PhysicsRate.Value);
            if (_rateApplied != rate)
            {
                if (_rateApplied == null && !rate.Item1) { _rateApplied = rate; return; }
                var q = Assets.Scripts.Game.Instance?.Settings?.Quality?.Physics;
                // While settings are not yet loaded, the state stays unrecorded so that a later
                // call tries again.
                if (q == null) { Plugin.NotReady("Physics.Rate", "Settings.Quality.Physics"); return; }
                if (Plugin.Run("Physics.Rate", q.ApplyUnityPhysicsSettings)) { _rateApplied = rate; }
            }
        }

        public static string Describe()
        {
            var solver = Plugin.LowerSolverIterations.Value ? $"solver {Plugin.SolverIterations.Value}" : null;
            var rate = Plugin.LowerPhysicsRate.Value
                ? $"{Plugin.PhysicsRate.Value} Hz (now {1f / Mathf.Max(Time.fixedDeltaTime, 0.001f):F0} Hz)" : null;
            if (solver == null && rate == null) { return null; }
            return solver == null ? rate : rate == null ? solver : (solver + ", " + rate);
        }

        private static void BodyPostfix(Assets.Scripts.Craft.BodyScript __instance)
        {
            if (!Plugin.LowerSolverIterations.Value) { return; }
            try
            {
                var rb = _bodyRigidbody.Invoke(__instance);
                if (rb != null) { rb.solverIterations = Plugin.SolverIterations.Value; }
                Plugin.Ok("Physics.Solver");
            }
            catch (Exception e) { Plugin.Fail("Physics.Solver", e); }
        }

        private static void JointPostfix(Assets.Scripts.Craft.BodyJoint __instance)
        {
            if (!Plugin.LowerSolverIterations.Value) { return; }
            try
            {
                var rb = __instance.IntermediaryRigidbody;
                if (rb != null) { rb.solverIterations = Plugin.SolverIterations.Value; }
            }
            catch (Exception e) { Plugin.Fail("Physics.Solver", e); }
        }

        // Only ever lengthens the step, so a 30 Hz game stays at 30 Hz.
        private static void FixedDeltaTimePostfix(ref float __result)
        {
            if (!Plugin.LowerPhysicsRate.Value) { return; }
            try
            {
                if (Assets.Scripts.Game.Instance?.XRDeviceManager?.HmdActive == true) { return; }
                // The rate is clamped to 50–100 Hz. A request of 40 becomes 50, giving dt = 0.02;
                // a game step of 0.0167 (60 Hz) is raised to 0.02, while 0.0333 (30 Hz) is kept.
                var dt = 1f / Mathf.Clamp(Plugin.PhysicsRate.Value, 50, 100);
                if (dt > __result) { __result = dt; }
                Plugin.Ok("Physics.Rate");
            }
            catch (Exception e) { Plugin.Fail("Physics.Rate", e); }
        }
    }
}
