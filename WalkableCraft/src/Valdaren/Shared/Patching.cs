using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Valdaren.Shared
{
    /// <summary>
    /// Applying our patches so that a method the game has renamed or
    /// removed costs one warning, not the whole plugin.
    ///
    /// Harmony builds the patch for a missing or changed method when
    /// PatchAll runs, and the exception it throws takes the other,
    /// unrelated patches down with it. Patching one class at a time, a
    /// class that no longer fits is skipped on its own and every patch
    /// that still fits goes on.
    /// </summary>
    internal static class Patching
    {
        /// <summary>
        /// Apply every patch class in <paramref name="assembly"/> one by one,
        /// logging each one that does not fit and skipping it. Returns the
        /// classes that were skipped, for whoever wants to know what came out.
        /// </summary>
        public static List<Type> PatchAll(Harmony harmony, Assembly assembly)
        {
            List<Type> skipped = new List<Type>();
            foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
            {
                // Only classes that carry HarmonyPatch themselves count, since inherited
                // attributes are not looked at. A null entry is passed over rather than tested.
                if (type == null || !type.IsDefined(typeof(HarmonyPatch), false))
                {
                    continue;
                }
                // A class that fails does not stop the loop, so every later class still gets its
                // own attempt.
                if (!PatchClass(harmony, type))
                {
                    skipped.Add(type);
                }
            }
            return skipped;
        }

        /// <summary>
        /// Apply one patch class, logging and returning false if it does not
        /// fit this game version.
        /// </summary>
        public static bool PatchClass(Harmony harmony, Type patchClass, string consequence = null)
        {
            try
            {
                // Each class is processed on its own here, so an exception thrown while building
                // it reaches only this catch.
                harmony.CreateClassProcessor(patchClass).Patch();
                return true;
            }
            catch (Exception e)
            {
                // An empty consequence is treated the same as none given.
                string effect = string.IsNullOrEmpty(consequence) ? "that part stays off" : consequence;
                // Exceptions thrown while a patch is built come back wrapped;
                // the original is the part worth showing.
                Exception cause = e.GetBaseException();
                // Only the type and message go out, not the stack, so one skipped class costs one
                // log line.
                SharedLog.Source.LogWarning(
                    $"Patch {patchClass?.Name} skipped (the game may have changed; {effect}): " +
                    $"{cause.GetType().Name}: {cause.Message}");
                return false;
            }
        }
    }
}
