using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace Valdaren.Shared
{
    /// <summary>Harmony plumbing shared by the mods: patching every class in an
    /// assembly, and reporting a patch the running game refuses rather than losing it.</summary>
    internal static class Patching
    {
        /// <summary>Patches every [HarmonyPatch] class in the assembly.
        /// Any PatchAll call fails outright when one patch in the assembly is
        /// broken, which would leave every working patch unpatched as well;
        /// patching class by class keeps the working ones.
        /// Returns the classes that did not apply.</summary>
        public static List<Type> PatchAll(Harmony harmony, Assembly assembly)
        {
            List<Type> failed = new List<Type>();
            foreach (Type patchClass in AccessTools.GetTypesFromAssembly(assembly))
            {
                // Only classes carrying [HarmonyPatch] themselves count; null entries are passed
                // over.
                if (patchClass == null || !patchClass.IsDefined(typeof(HarmonyPatch), false))
                {
                    continue;
                }
                // One failed class does not stop the loop; later classes are still patched.
                if (!PatchClass(harmony, patchClass))
                {
                    failed.Add(patchClass);
                }
            }
            return failed;
        }

        /// <summary>Patches one class, reporting - rather than raising - a patch
        /// the running game refuses. A game update that renames a hooked method
        /// then costs that one feature instead of the whole mod. Returns whether
        /// the patch applied.</summary>
        /// <param name="consequence">What the player loses when this patch does not
        /// apply, in the plain words the warning closes with. Without it the warning
        /// ends in a bare "stays off", which names no feature to look for in the menu.</param>
        public static bool PatchClass(Harmony harmony, Type patchClass, string consequence = null)
        {
            try
            {
                harmony.CreateClassProcessor(patchClass).Patch();
                return true;
            }
            catch (Exception e)
            {
                // Fallback wording for when the caller names no feature.
                string outcome = string.IsNullOrEmpty(consequence) ? "that part stays off" : consequence;
                // Logs at warning level and returns false, so the exception goes no further.
                SharedLog.Source.LogWarning("Patch " + patchClass?.Name + " skipped (the game may have changed; " + outcome + "): " + Root(e));
                return false;
            }
        }

        static string Root(Exception e)
        {
            // Reports the innermost exception, whose type and message name the actual cause rather
            // than a wrapper.
            Exception inner = e.GetBaseException();
            return inner.GetType().Name + ": " + inner.Message;
        }
    }
}
