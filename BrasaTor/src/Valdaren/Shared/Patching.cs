using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Valdaren.Shared;

/// <summary>Applies Harmony patch classes one at a time, so a single patch that can't apply -
/// because the game renamed what it targets - logs one line and the mod carries on instead of
/// dying before its other fixes have even been tried.</summary>
internal static class Patching
{
    /// <summary>Patches every patch class in the assembly, skipping - and listing - the ones
    /// that don't apply.</summary>
    public static List<Type> PatchAll(Harmony harmony, System.Reflection.Assembly assembly)
    {
        var failed = new List<Type>();
        // Null entries are skipped, and only classes declaring HarmonyPatch themselves count,
        // since inherited attributes are not looked at.
        foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
            if (type != null && type.IsDefined(typeof(HarmonyPatch), false) && !PatchClass(harmony, type))
                failed.Add(type);
        return failed;
    }

    /// <summary>Applies one patch class. <paramref name="consequence"/> goes in the line when
    /// that patch missing would do something user-visible. Returns whether it applied.</summary>
    public static bool PatchClass(Harmony harmony, Type patchClass, string? consequence = null)
    {
        try
        {
            harmony.CreateClassProcessor(patchClass).Patch();
            return true;
        }
        catch (Exception e)
        {
            // GetBaseException unwraps nested exceptions, so the line names the innermost cause
            // rather than a wrapper.
            var inner = e.GetBaseException();
            var effect = string.IsNullOrEmpty(consequence) ? "that part stays off" : consequence;
            // Logged directly rather than through SharedLog.Once, so every failed class gets its
            // own line each time it is patched.
            SharedLog.Source.LogWarning(
                $"Patch {patchClass?.Name} skipped (the game may have changed; {effect}): {inner.GetType().Name}: {inner.Message}");
            return false;
        }
    }
}
