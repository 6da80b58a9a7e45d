using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Valdaren.Shared;

/// <summary>
/// Harmony patching that survives a game update: a patch whose target signature changed is skipped and logged
/// instead of breaking the rest of the mod or the game.
/// </summary>
internal static class Patching
{
    /// <summary>Patches every <see cref="HarmonyPatch"/> class in the assembly. Returns the ones that failed.</summary>
    public static List<Type> PatchAll(Harmony harmony, Assembly assembly)
    {
        var failed = new List<Type>();
        foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
        {
            if (type == null) continue;
            // Only classes that carry the attribute themselves are patched. With inherit false, a
            // subclass of a patch class is not picked up through its base.
            if (!type.IsDefined(typeof(HarmonyPatch), inherit: false)) continue;
            if (!PatchClass(harmony, type)) failed.Add(type);
        }
        return failed;
    }

    /// <summary>
    /// Never throws. On failure it logs a warning with the consequence text (default "that part
    /// stays off") and returns false.
    /// </summary>
    public static bool PatchClass(Harmony harmony, Type patchClass, string? consequence = null)
    {
        try
        {
            harmony.CreateClassProcessor(patchClass).Patch();
            return true;
        }
        catch (Exception e)
        {
            var how = string.IsNullOrEmpty(consequence) ? "that part stays off" : consequence!;
            // GetBaseException unwraps nested wrapper exceptions, so the log names the root cause
            // and not the wrapper.
            SharedLog.Source.LogWarning(
                $"Patch {patchClass?.Name} skipped (the game may have changed; {how}): "
                + $"{e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}");
            return false;
        }
    }
}
