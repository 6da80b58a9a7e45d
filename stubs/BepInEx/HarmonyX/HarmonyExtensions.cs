// Stand-in for what HarmonyX (the Harmony fork BepInEx ships as 0Harmony) has beyond Lib.Harmony, which serves here:
// Harmony.UnpatchSelf, removing every patch made with this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
