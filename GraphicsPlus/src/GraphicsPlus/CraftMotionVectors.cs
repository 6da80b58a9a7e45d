using HarmonyLib;
using UnityEngine;
using Assets.Scripts.Craft;

namespace GraphicsPlus;

/// <summary>
/// Per-object motion vectors for craft parts. While the plugin wants them, every part
/// group's mesh renderer is set to Object motion vectors; once it no longer does, they
/// are set to ForceNoMotion. A postfix on PartGroupScript.SwitchToCombinedMesh gives a
/// newly combined mesh the Object mode too.
/// </summary>
internal static class CraftMotionVectors
{
    private static AccessTools.FieldRef<PartGroupScript, MeshRenderer> _rendererRef;
    /// <summary>
    /// The failure is remembered, so the lookup and its warning happen at most once per session.
    /// </summary>
    private static bool _rendererRefFailed;
    private static bool _applied;

    private static AccessTools.FieldRef<PartGroupScript, MeshRenderer> RendererRef
    {
        get
        {
            if (_rendererRef == null && !_rendererRefFailed)
            {
                try
                {
                    _rendererRef = AccessTools.FieldRefAccess<PartGroupScript, MeshRenderer>("_meshRenderer");
                }
                catch (System.Exception e)
                {
                    _rendererRefFailed = true;
                    Plugin.Log.LogWarning("PartGroupScript._meshRenderer not found (" + e.Message + "); existing crafts keep their motion vectors.");
                }
            }
            return _rendererRef;
        }
    }

    /// <summary>
    /// Switches every part group renderer between Object motion vectors and
    /// ForceNoMotion, following the plugin's setting.
    /// </summary>
    internal static void ApplyToAll()
    {
        bool wantObject = Plugin.WantsObjectMotionVectors;
        // Renderers are left at the game's own mode until the feature has been on once.
        if (!wantObject && !_applied)
        {
            // Never switched this session: nothing to undo.
            return;
        }
        var rendererRef = RendererRef;
        // If the field is missing, RendererRef stays null for the session and this always returns
        // early.
        if (rendererRef == null)
        {
            return;
        }
        // This is recorded before the loop and tracks the last mode written, not whether every
        // renderer took it.
        _applied = wantObject;
        MotionVectorGenerationMode mode = wantObject
            ? MotionVectorGenerationMode.Object
            : MotionVectorGenerationMode.ForceNoMotion;

        // Inactive part groups are included, so hidden ones switch too. The call searches the
        // whole scene on every invocation.
        var parts = Object.FindObjectsByType<PartGroupScript>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (PartGroupScript part in parts)
        {
            MeshRenderer renderer = rendererRef(part);
            if (renderer != null)
            {
                // Turning the feature off writes ForceNoMotion, not the renderer's earlier mode,
                // because that mode is not kept.
                renderer.motionVectorGenerationMode = mode;
            }
        }
    }

    /// <summary>
    /// A freshly combined part mesh gets Object motion vectors while they are wanted.
    /// </summary>
    [HarmonyPatch(typeof(PartGroupScript), "SwitchToCombinedMesh")]
    private static class CombinePatch
    {
        /// <summary>
        /// __result is the renderer SwitchToCombinedMesh returns. It is left untouched while object
        /// motion vectors are not wanted.
        /// </summary>
        private static void Postfix(MeshRenderer __result)
        {
            if (__result != null && Plugin.WantsObjectMotionVectors)
            {
                __result.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
            }
        }
    }
}
