using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Valdaren.Shared;

/// <summary>
/// Harmony patch discovery with failure isolation. <see cref="Harmony.PatchAll()"/> on an
/// assembly is the all-or-nothing version: the first patch class that throws while
/// creating its processor aborts the rest of the list. This applies every class that
/// applies and logs the ones it had to skip.
/// </summary>
internal static class Patching
{
    /// <summary>
    /// Patches every class in the assembly carrying a [HarmonyPatch], best effort. Returns
    /// the classes that were skipped.
    /// </summary>
    public static List<Type> PatchAll(Harmony harmony, Assembly assembly)
    {
        var skipped = new List<Type>();
        foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
        {
            // Only attributes declared on the class itself count, because inherited ones are not
            // searched.
            if (type == null || !type.IsDefined(typeof(HarmonyPatch), false))
            {
                continue;
            }
            if (!PatchClass(harmony, type))
            {
                skipped.Add(type);
            }
        }
        return skipped;
    }

    /// <summary>
    /// Applies one patch class, isolating the failure: the cost is only ever whatever that
    /// class patches. Pass a consequence phrase for the log line.
    /// </summary>
    public static bool PatchClass(Harmony harmony, Type patchClass, string consequence = null)
    {
        try
        {
            // The processor is created and applied inside one try, so a class that throws stops
            // only itself and the loop carries on.
            harmony.CreateClassProcessor(patchClass).Patch();
            return true;
        }
        catch (Exception e)
        {
            string what = string.IsNullOrEmpty(consequence) ? "that part stays off" : consequence;
            // GetBaseException unwraps wrapper exceptions, so the log shows the root cause.
            SharedLog.Source.LogWarning("Patch " + (patchClass?.Name) + " skipped (the game may have changed; "
                + what + "): " + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message);
            return false;
        }
    }
}
