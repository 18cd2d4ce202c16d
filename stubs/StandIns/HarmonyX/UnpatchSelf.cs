/*
 * Stand-in for HarmonyX's UnpatchSelf extension (Lib.Harmony 2.4.3 lacks it): removes every patch
 * made under this Harmony's id.
 */
namespace HarmonyLib
{
    public static class UnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
