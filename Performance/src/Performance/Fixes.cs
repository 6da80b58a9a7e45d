using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml.Linq;
using Assets.Scripts;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Design;
using Assets.Scripts.Environment.Roads;
using Assets.Scripts.Flight;
using BepInEx.Logging;
using Enviro;
using Valdaren.Shared;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using WaveHarmonic.Crest;

namespace Performance
{
    /// <summary>
    /// Small independent repairs for behaviour the game gets wrong. Each one is individually
    /// switchable and log-tagged "Fixes.*".
    /// </summary>
    internal static class Fixes
    {
        private static readonly AccessTools.FieldRef<UndoHistory<UndoStep>, List<UndoStep>> UndoSteps =
            AccessTools.FieldRefAccess<UndoHistory<UndoStep>, List<UndoStep>>("_history");
        private static readonly AccessTools.FieldRef<UndoHistory<UndoStep>, int> UndoPosition =
            AccessTools.FieldRefAccess<UndoHistory<UndoStep>, int>("_undoPosition");
        /// <summary>
        /// Resolved inside Patch rather than in a static initialiser, so a missing field costs only
        /// the water fix.
        /// </summary>
        private static AccessTools.FieldRef<PartScript, Collider> _partCollider;
        private static AccessTools.FieldRef<PartScript, bool> _partUnderWater;
        private static AccessTools.FieldRef<PartScript, IPartDragPhysics> _partDrag;

        // Largest extent a sane part renderer's bounds may have.
        private const float MaxPartExtent = 20000f;
        // Largest distance a sane part renderer's bounds centre may sit from its craft.
        private const float MaxPartDistance = 20000f;
        // Ten thousand km.
        private const float MaxCraftDistance = 10000000f;

        // Byte budget for the serialised steps kept in the designer's undo history.
        private const long MaxUndoBytes = 300L * 1024 * 1024;

        #region Periodic work

        /// <summary>
        /// Each step re-derives its state on every call, so toggling a setting takes effect on the
        /// next call.
        /// </summary>
        public static void Periodic()
        {
            Plugin.Run("Fixes.EnviroReflections", ApplyReflectionFix);
            Plugin.Run("Fixes.CatchUp", ApplyCatchUp);
            Plugin.Run("Fixes.WaterQuery.Waves", UpdateExtraWaves);
        }

        public static string Describe()
        {
            var list = new List<string>();
            if (Plugin.FixEnviroReflections.Value) list.Add("sky reflections");
            if (Plugin.FixInactiveAo.Value) list.Add("AO skip");
            if (Plugin.FixRoadSearch.Value) list.Add("road search");
            if (Plugin.FixWaterQuery.Value) list.Add("water checks");
            if (Plugin.FixRainBounds.Value) list.Add("rain bounds");
            if (Plugin.FixBrokenCameras.Value) list.Add("broken cameras");
            if (Plugin.FixUndoMemory.Value) list.Add("undo memory");
            if (Plugin.FixBrokenCrafts.Value) list.Add("broken player crafts");
            // For example a cap of 0.25 is listed as "catch-up max 0.25 s".
            if (Plugin.CapCatchUp.Value) list.Add(string.Format("catch-up max {0:0.00} s", Plugin.MaxCatchUp.Value));
            return list.Count > 0 ? string.Join(", ", list) : "none";
        }

        #endregion

        #region Patches, broken cameras and crafts

        public static void Patch(Harmony h)
        {
            var t = typeof(Fixes);
            Plugin.TryPatch(h, "Fixes.AO (patch)", typeof(HorizonBasedAmbientOcclusion.Universal.HBAORendererFeature), "AddRenderPasses", null, "AoPrefix", null, null, t);
            Plugin.TryPatch(h, "Fixes.RoadSearch (patch)", typeof(CarSpawnerScript), "Update", null, null, null, "RoadSearchTranspiler", t);
            Plugin.TryPatch(h, "Fixes.RainBounds (patch)", typeof(ParticleHandler), "Update", null, null, null, "RainBoundsTranspiler", t);
            Plugin.TryPatch(h, "Fixes.BrokenCameras (patch)", typeof(UniversalRenderPipeline), "TryGetCullingParameters",
                null, null, "CullingParametersPostfix", null, t);
            Plugin.TryPatch(h, "Fixes.UndoMemory (patch)", typeof(Assets.Scripts.Design.Designer), "CreateUndoStepAsync",
                new[] { typeof(string), typeof(string), typeof(XElement) }, "UndoStepPrefix", null, null, t);
            Plugin.TryPatch(h, "Fixes.BrokenCrafts (patch)", typeof(FlightScenePlayer), "RaiseAircraftLoadedEvent",
                null, null, "PlayerCraftLoadedPostfix", null, t);
            // The fields are resolved before patching, so if any is absent the water patch is
            // never applied.
            try
            {
                _partCollider = AccessTools.FieldRefAccess<PartScript, Collider>("_partCollider");
                _partUnderWater = AccessTools.FieldRefAccess<PartScript, bool>("_underWater");
                _partDrag = AccessTools.FieldRefAccess<PartScript, IPartDragPhysics>("_dragPhysics");
                Plugin.TryPatch(h, "Fixes.WaterQuery (patch)", typeof(PartScript), "OnLateUpdate", null, "PartLateUpdatePrefix", null, null, t);
            }
            catch (Exception e) { Plugin.Fail("Fixes.WaterQuery (patch)", e); }
        }

        /// <summary>
        /// Refuses culling for a camera whose position, clip planes or matrices are broken, and logs the
        /// camera's state once.
        /// </summary>
        private static void CullingParametersPostfix(UniversalCameraData cameraData, ref bool __result)
        {
            var camera = cameraData?.camera;
            // Only narrows a successful result; a false result is never turned true.
            if (!__result || camera == null || !Plugin.FixBrokenCameras.Value) return;
            string why = BrokenCamera(camera);
            if (why != null)
            {
                // Reporting failure means no culling parameters for this camera this frame.
                __result = false;
                // Keyed by camera name, so cameras sharing a name share one log line.
                SharedLog.Once("broken camera " + camera.name,
                    string.Format("Skipped camera '{0}' (parent '{1}'): {2}; position {3}, ", camera.name,
                        camera.transform.parent?.name, why, camera.transform.position)
                    + string.Format("scale {0}, near {1}, far {2}, fov {3}.", camera.transform.lossyScale,
                        camera.nearClipPlane, camera.farClipPlane, camera.fieldOfView));
            }
        }

        /// <summary>
        /// When another player's craft loads, hide its renderers whose bounds are impossibly large or far
        /// from the craft, or all of them when the craft itself is impossibly far out.
        /// </summary>
        private static void PlayerCraftLoadedPostfix(FlightScenePlayer __instance, AircraftScript aircraftScript)
        {
            try
            {
                if (!Plugin.FixBrokenCrafts.Value || __instance == null || __instance.IsLocal || aircraftScript == null) return;
                var craftPos = aircraftScript.transform.position;
                // Negated so NaN or infinity counts as insane; the squared distance is compared
                // against MaxCraftDistance squared, (10,000 km)².
                bool insane = !(craftPos.sqrMagnitude < MaxCraftDistance * MaxCraftDistance);
                int hidden = 0, total = 0;
                // True includes inactive renderers, so ones enabled later are checked too.
                foreach (var r in aircraftScript.GetComponentsInChildren<Renderer>(true))
                {
                    total++;
                    // An insane craft position hides every renderer regardless of its bounds.
                    if (!insane && SanePart(r.bounds, craftPos)) continue;
                    r.enabled = false;
                    hidden++;
                }
                // Keyed per craft instance, so each broken craft logs once.
                if (hidden > 0) SharedLog.Once("broken craft " + aircraftScript.GetInstanceID(),
                    string.Format("Another player's craft '{0}': {1} of {2} part renderer(s) impossibly large or far away ", aircraftScript.name, hidden, total)
                    + string.Format("(craft at {0}); not drawn on this screen.", craftPos));
            }
            catch (Exception e) { SharedLog.Once("broken craft error", "Broken craft check skipped: " + e.Message); }
        }

        #endregion

        #region Finite-but-impossible values

        /// <summary>
        /// Strict comparisons reject NaN. For example a centre 25 km from the craft gives 6.25e8,
        /// over the 4e8 limit.
        /// </summary>
        internal static bool SanePart(Bounds bounds, Vector3 craft) =>
            bounds.extents.x < MaxPartExtent && bounds.extents.y < MaxPartExtent && bounds.extents.z < MaxPartExtent
            && (bounds.center - craft).sqrMagnitude < MaxPartDistance * MaxPartDistance;

        /// <summary>
        /// Names what is wrong with the camera's position, clip planes or matrices, or null when the
        /// camera is sound.
        /// </summary>
        internal static string BrokenCamera(Camera camera)
        {
            var position = camera.transform.position;
            // 1e16 is (100,000 km)²; a NaN position fails the comparison too.
            if (!(position.sqrMagnitude < 1e16f)) return "position invalid or over 100,000 km out";
            // Negated comparisons catch NaN planes; orthographic cameras may have a near plane at
            // or below zero.
            if (!(camera.farClipPlane > camera.nearClipPlane) || (!camera.orthographic && !(camera.nearClipPlane > 0f)))
                return "invalid clip planes";
            var view = camera.worldToCameraMatrix;
            var proj = camera.projectionMatrix;
            // The indexer covers all 16 elements of each matrix.
            for (int i = 0; i < 16; i++)
                if (float.IsNaN(view[i]) || float.IsInfinity(view[i]) || float.IsNaN(proj[i]) || float.IsInfinity(proj[i]))
                    return "invalid matrix";
            // A zero x or y projection scale collapses the image; a near-zero view determinant
            // cannot be inverted.
            if (proj.m00 == 0f || proj.m11 == 0f || !(Mathf.Abs(view.determinant) > 1e-9f)) return "singular matrix";
            return null;
        }

        #endregion

        #region Long sessions

        /// <summary>
        /// Cap the undo history's bytes, trimming its OLDEST steps only and shifting the position marker
        /// by the same count, so Undo/Redo still see the kept end.
        /// </summary>
        private static void UndoStepPrefix(Designer __instance)
        {
            try
            {
                if (!Plugin.FixUndoMemory.Value) return;
                var history = __instance.UndoHistory;
                var steps = UndoSteps(history);
                // A ref local, so the write below goes straight into the history's private field.
                ref int position = ref UndoPosition(history);
                // A step with no XML counts as 0 bytes.
                int trim = TrimUndo(steps.Select(s => s.XmlBytes?.Length ?? 0L).ToList(), position, MaxUndoBytes);
                if (trim <= 0) return;
                steps.RemoveRange(0, trim);
                // The position moves by the same count, so it still marks the same step.
                position -= trim;
                SharedLog.Once("undo memory", "Undo history passed 300 MB: dropping its oldest steps.", LogLevel.Info);
            }
            catch (Exception e) { SharedLog.Once("undo memory error", "Undo memory cap skipped: " + e.Message); }
        }

        /// <summary>How many steps to drop from the old end to bring the total under the budget, never
        /// more than `position` (and always keeping the tip step), so the redo marker stays valid.</summary>
        internal static int TrimUndo(IList<long> sizes, int position, long budget)
        {
            // Runs before the new step is added, so only the existing history is measured.
            long total = sizes.Sum();
            int trim = 0;
            while (total > budget && trim < position && trim < sizes.Count - 1) total -= sizes[trim++];
            return trim;
        }

        /// <summary>
        /// While enabled, keeps Enviro's global reflections from updating on position changes; the
        /// manager's original setting is remembered per manager and restored when switched off.
        /// </summary>
        private static Enviro.EnviroManager _reflectionManager;
        private static bool _reflectionOriginal;

        private static void ApplyReflectionFix()
        {
            // A missing field is raised as an error rather than silently skipping the fix.
            if (EnviroInstanceField == null) throw new MissingFieldException("EnviroManager", "_instance");
            var manager = EnviroInstanceField.GetValue(null) as EnviroManager;
            // Forgetting the manager lets a new one capture its own original setting.
            if (manager == null) { _reflectionManager = null; return; }
            var settings = ((EnviroManagerBase)manager).Reflections?.Settings;
            if (settings == null) return;

            // Captured once per manager, before this code changes it, so a value written here is
            // never mistaken for the original.
            if (manager != _reflectionManager)
            {
                _reflectionManager = manager;
                _reflectionOriginal = settings.globalReflectionsUpdateOnPosition;
            }

            bool desired = Plugin.FixEnviroReflections.Value ? false : _reflectionOriginal;
            // Written only on change, so the setting is not rewritten on every call.
            if (settings.globalReflectionsUpdateOnPosition != desired)
                settings.globalReflectionsUpdateOnPosition = desired;
        }

        private static readonly FieldInfo EnviroInstanceField = AccessTools.Field(typeof(EnviroManager), "_instance");

        #endregion

        #region Frame-catch-up cap (speed-up guard)

        /// <summary>
        /// -1 marks "not yet captured"; the first call records Unity's own maximum before any
        /// change.
        /// </summary>
        private static float _originalMaxDelta = -1f;

        // Caps how much fixed-step catch-up Unity runs after a long frame; the floor keeps two fixed
        // steps of headroom. Switched off, the original maximum is restored.
        private static void ApplyCatchUp()
        {
            if (_originalMaxDelta < 0f) _originalMaxDelta = UnityEngine.Time.maximumDeltaTime;
            // For example a cap of 0.01 s with a 0.02 s fixed step becomes 0.04 s.
            float target = Plugin.CapCatchUp.Value
                ? Mathf.Max(Plugin.MaxCatchUp.Value, UnityEngine.Time.fixedDeltaTime * 2)
                : _originalMaxDelta;
            // The tolerance keeps float noise from causing a write on every call.
            if (Mathf.Abs(UnityEngine.Time.maximumDeltaTime - target) > 0.0001f) UnityEngine.Time.maximumDeltaTime = target;
        }

        #endregion

        #region Inactive AO feature

        // Skips HBAORendererFeature.AddRenderPasses when the HBAO profile is inactive or has no
        // intensity. Without a cached profile, the volume stack's HBAO component decides; when none is
        // found the passes run as before.
        private static bool AoPrefix()
        {
            // Returning true lets the original AddRenderPasses run.
            if (!Plugin.FixInactiveAo.Value) return true;
            try
            {
                bool run;
                var profile = Tweaks.ProfileHbao;
                // A missing intensity parameter counts as no intensity.
                if (profile != null) run = profile.active && profile.intensity != null && profile.intensity.value > 0f;
                else
                {
                    var settings = VolumeManager.instance?.stack?.GetComponent<HorizonBasedAmbientOcclusion.Universal.HBAO>();
                    // With no HBAO component in the stack, the passes still run.
                    run = settings == null || settings.IsActive();
                }
                Plugin.Ok("Fixes.AO");
                return run;
            }
            catch (Exception e) { Plugin.Fail("Fixes.AO", e); return true; }
        }

        #endregion

        #region Road search transpiler

        private static IEnumerable<CodeInstruction> RoadSearchTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = instructions.ToList();
            var replacement = AccessTools.Method(typeof(Fixes), nameof(FindWaypoints));
            int changed = 0;

            foreach (var instruction in codes)
            {
                // Only the parameterless generic call returning RoadNetworkWaypoints matches;
                // other calls are left alone.
                if ((instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
                    || !(instruction.operand is MethodInfo method)
                    || method.Name != "FindFirstObjectByType"
                    || !method.IsGenericMethod
                    || method.ReturnType != typeof(RoadNetworkWaypoints)
                    || method.GetParameters().Length != 0)
                    continue;

                // Both calls take no arguments and return the same type, so the stack is
                // unchanged; Call suits the static replacement.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                changed++;
            }

            // With no match the method is left unchanged and the failure reported.
            if (changed == 0) Plugin.Fail("Fixes.RoadSearch", "search call not found in CarSpawnerScript.Update");
            return codes;
        }

        private static RoadNetworkWaypoints _waypoints;
        private static float _nextWaypointSearch;

        /// <summary>
        /// Caches the road network once found, and while it is missing searches the scene at most once
        /// a second instead of every frame.
        /// </summary>
        public static RoadNetworkWaypoints FindWaypoints()
        {
            // Disabled, this is the same per-call scene search.
            if (!Plugin.FixRoadSearch.Value) return UnityEngine.Object.FindFirstObjectByType<RoadNetworkWaypoints>();
            // Unity's null comparison treats a destroyed network as null, so it is searched for
            // again.
            if (_waypoints != null) return _waypoints;
            // Between searches null is returned, the same as a search that finds nothing.
            if (Time.unscaledTime < _nextWaypointSearch) return null;
            _nextWaypointSearch = Time.unscaledTime + 1f;
            _waypoints = UnityEngine.Object.FindFirstObjectByType<RoadNetworkWaypoints>();
            return _waypoints;
        }

        #endregion

        #region Water checks at altitude

        // A part's water query is skipped when its collider clears the sea level by the configured
        // margin; active Crest wave inputs can raise the sea further, so their largest vertical
        // displacement is tracked here and widens the margin.

        private static float _extraWaves;

        private static void UpdateExtraWaves()
        {
            // Outside a flight scene, or disabled, no wave allowance is kept.
            if (!Plugin.FixWaterQuery.Value || FlightSceneScript.Instance == null) { _extraWaves = 0f; return; }
            float extra = 0f;
            foreach (var lod in UnityEngine.Object.FindObjectsByType<AnimatedWavesLodInput>(FindObjectsSortMode.None))
            {
                if (lod == null || !lod.isActiveAndEnabled) continue;
                // The largest single input counts; displacements are not summed.
                extra = Mathf.Max(extra, lod.MaximumDisplacementVertical);
            }
            _extraWaves = extra;
        }

        /// <summary>Static water margin, or the Crest wave height plus 20 m when that is larger.</summary>
        internal static float WaterMargin => _extraWaves > 0f ? Mathf.Max(Plugin.WaterQueryMargin.Value, _extraWaves + 20f) : Plugin.WaterQueryMargin.Value;

        /// <summary>
        /// Skips PartScript.OnLateUpdate for a part that is not under water and whose collider clears the
        /// sea level by the water margin; the drag physics is still updated with the part's underwater
        /// estimate.
        /// </summary>
        private static bool PartLateUpdatePrefix(PartScript __instance)
        {
            if (!Plugin.FixWaterQuery.Value) return true;
            try
            {
                // A part already under water, or a frame with no positive delta time, runs the
                // original.
                if (_partUnderWater(__instance) || !(Time.deltaTime > 0f)) return true;
                var collider = _partCollider(__instance);
                if (collider == null) return true;
                var seaLevel = GameWorld.Instance?.FloatingOriginSeaLevel;
                // Without a sea level the original runs. For example a collider bottom 45 m above
                // sea with a 50 m margin is still queried.
                if (!seaLevel.HasValue || collider.bounds.min.y - seaLevel.Value < WaterMargin) return true;
                // Drag is still updated while skipped, so it does not freeze at its last value.
                _partDrag(__instance)?.Update(__instance.EstimateOfUnderwaterPercent);
                Plugin.Ok("Fixes.WaterQuery");
                // False skips the original OnLateUpdate for this part.
                return false;
            }
            catch (Exception e) { Plugin.Fail("Fixes.WaterQuery", e); return true; }
        }

        #endregion

        #region Rain bounds transpiler

        private static IEnumerable<CodeInstruction> RainBoundsTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = instructions.ToList();
            // Matched by exact MethodInfo, so only the bool overload is replaced.
            var target = AccessTools.Method(typeof(AircraftScript), "CalculateBounds", new[] { typeof(bool) });
            var replacement = AccessTools.Method(typeof(Fixes), nameof(CachedCraftBounds));
            int changed = 0;

            foreach (var instruction in codes)
            {
                // Without the target nothing changes and the failure is reported below.
                if (target == null) break;
                if ((instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) || !(instruction.operand is MethodInfo method) || method != target) continue;
                // The instance call already has craft and bool on the stack, matching the static
                // replacement's parameters.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                changed++;
            }
            if (changed == 0) Plugin.Fail("Fixes.RainBounds", "bounds call not found in ParticleHandler.Update");
            return codes;
        }

        private static AircraftScript _boundsCraft;
        private static Bounds _bounds;
        private static Vector3 _boundsAnchor;
        private static float _boundsUntil;

        /// <summary>
        /// A bounding box recentred on the craft is the same box shifted by the craft's movement, so
        /// reuse it for 200 ms instead of recalculating it on every call.
        /// </summary>
        public static Bounds CachedCraftBounds(AircraftScript craft, bool includeDisconnectedParts)
        {
            if (!Plugin.FixRainBounds.Value) return craft.CalculateBounds(includeDisconnectedParts);
            try
            {
                var position = craft.Position;
                // Recomputed when the craft changes or 200 ms have passed on unscaled time.
                if (craft != _boundsCraft || Time.unscaledTime >= _boundsUntil)
                {
                    _bounds = craft.CalculateBounds(includeDisconnectedParts);
                    _boundsCraft = craft; _boundsAnchor = position; _boundsUntil = Time.unscaledTime + 0.2f;
                    Plugin.Ok("Fixes.RainBounds");
                    return _bounds;
                }
                var shifted = _bounds;
                // Only the centre moves; rotation or lost parts within the window show up at the
                // next recompute.
                shifted.center += position - _boundsAnchor;
                return shifted;
            }
            catch (Exception e) { Plugin.Fail("Fixes.RainBounds", e); return craft.CalculateBounds(includeDisconnectedParts); }
        }

        #endregion
    }
}
